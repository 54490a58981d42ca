/*
 * Starts external processes through layered overloads, each filling in defaults and handing on to
 * the next, down to one that runs a ProcessStartInfo. That last step attaches output handlers
 * before starting, closes stdin, and reads output either by events or by whole-stream reads. When
 * told to wait, it returns the exit code with any text read synchronously. Failures are logged and
 * returned as the exception's HResult and text rather than thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Zalmenia.Monitor.Lib
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
    public class Executor
    {
        /// <summary>
        /// Redirects every stream, reads them by events that print each line, and waits. Only the
        /// exit code is returned, so the output reaches the logger rather than the caller.
        /// </summary>
        public static int Execute(string fileName, string arguments = "", string? workingDirectory = null)
        {
            return Execute(
                fileName,
                arguments,
                workingDirectory,
                true,
                true,
                true,
                true,
                ProcessWindowStyle.Hidden,
                false,
                true,
                true,
                true)
                .Item1;
        }

        public static (int, string) Execute(
            string fileName,
            string arguments = "",
            ProcessWindowStyle windowStyle = ProcessWindowStyle.Hidden,
            bool runAsAdministrator = false,
            bool createNoWindow = true,
            bool wait = true,
            bool printOnScreen = true,
            DataReceivedEventHandler? errorDataRecived = null,
            DataReceivedEventHandler? outputDataRecived = null)
        {
            try
            {
                // 工作目录设为命令路径
                var wd = Path.GetDirectoryName(fileName);
                // A bare file name gives an empty directory here, which leaves the child in the
                // current directory.
                return Execute(
                    fileName,
                    arguments,
                    wd,
                    true,
                    true,
                    true,
                    true,
                    windowStyle,
                    runAsAdministrator,
                    createNoWindow,
                    wait,
                    printOnScreen,
                    errorDataRecived,
                    outputDataRecived);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex);
                return (ex.HResult, ex.ToString());
            }
        }

        public static (int, string) Execute(
            string fileName,
            string arguments,
            string? workingDirectory = null,
            bool redirectStandardError = true,
            bool redirectStandardOutput = true,
            bool redirectStandardInput = true,
            bool asynchronous = true,
            ProcessWindowStyle windowStyle = ProcessWindowStyle.Hidden,
            bool runAsAdministrator = false,
            bool createNoWindow = true,
            bool wait = true,
            bool printOnScreen = true,
            DataReceivedEventHandler? errorDataRecived = null,
            DataReceivedEventHandler? outputDataRecived = null)
        {
            // Elevation needs shell execution, which cannot redirect streams. Asking for it
            // therefore turns off all three redirections and sets the runas verb; otherwise the
            // shell is not used.
            return Execute(
                new()
                {
                    FileName = fileName,
                    Arguments = arguments,
                    WorkingDirectory = workingDirectory,
                    WindowStyle = windowStyle,
                    CreateNoWindow = createNoWindow,
                    RedirectStandardError = !runAsAdministrator && redirectStandardError,
                    RedirectStandardOutput = !runAsAdministrator && redirectStandardOutput,
                    RedirectStandardInput = !runAsAdministrator && redirectStandardInput,
                    Verb = runAsAdministrator ? "runas" : "",
                    UseShellExecute = runAsAdministrator
                },
                wait,
                printOnScreen,
                asynchronous,
                errorDataRecived,
                outputDataRecived);
        }
        /// <summary>
        /// 执行指定文件
        /// </summary>
        /// <param name="psi">进程信息</param>
        /// <param name="wait">是否需要等待执行完毕</param>
        /// <param name="printOnScreen">是否当即打印标准输出流和标准错误流</param>
        /// <param name="asynchronous">是否异步读取标准输出流和标准错误流</param>
        /// <param name="errorDataRecived">错误输出接收器</param>
        /// <param name="outputDataRecived">一般输出接收器</param>
        /// <returns>退出代码(未正常执行返回ex.HResult)和输出信息(带ex.Message)</returns>
        public static (int, string) Execute(
            ProcessStartInfo psi,
            bool wait = true,
            bool printOnScreen = true,
            bool asynchronous = true,
            DataReceivedEventHandler? errorDataRecived = null,
            DataReceivedEventHandler? outputDataRecived = null)
        {
            try
            {
                Process p;
                p = new Process
                {
                    StartInfo = psi
                };
                // A waited process is released on return; one not waited for keeps its handle and
                // readers.
                using Process? waited = wait ? p : null;
                // Handlers are attached whenever output is redirected and reading is asynchronous,
                // waited for or not, so the child never stalls on a full pipe.
                if (psi.RedirectStandardError & asynchronous)
                    p.ErrorDataReceived += errorDataRecived ??
                        (printOnScreen ? PrintData : LogData);
                // A caller's handler wins. Without one, each line is printed to both logger sinks
                // when printOnScreen is set, or only logged otherwise.
                if (psi.RedirectStandardOutput & asynchronous)
                    p.OutputDataReceived += outputDataRecived ??
                        (printOnScreen ? PrintData : LogData);
                // Reading by events can begin only once the process has started. That is why the
                // Begin calls come after Start, while the handlers are attached before it.
                p.Start();
                // Nothing is ever written to a redirected stdin, so it is closed at once and a
                // child reading it sees end of input.
                if (psi.RedirectStandardInput)
                    p.StandardInput.Close();
                if (psi.RedirectStandardError & asynchronous)
                    p.BeginErrorReadLine();
                if (psi.RedirectStandardOutput & asynchronous)
                    p.BeginOutputReadLine();
                if (wait)
                {
                    // Synchronous mode reads both streams while the child runs, so neither pipe
                    // can fill and stall it. The two parts are joined with CRLF even when both
                    // are empty.
                    var output = (psi.RedirectStandardOutput && !asynchronous)
                        ? p.StandardOutput.ReadToEndAsync()
                        : Task.FromResult(string.Empty);
                    var error = (psi.RedirectStandardError && !asynchronous)
                        ? p.StandardError.ReadToEndAsync()
                        : Task.FromResult(string.Empty);
                    p.WaitForExit();
                    // With asynchronous reading, both tasks are already-complete empty strings, so
                    // the returned text is just CRLF and the lines went to the handlers instead.
                    // An elevated run, having no redirected streams, likewise returns its exit
                    // code with that bare CRLF.
                    return (p.ExitCode, output.Result + "\r\n" + error.Result);
                }
                // Without waiting no exit code is known yet, so this fixed value is returned in
                // its place.
                return (-1234567890, string.Empty);
            }
            catch (Exception ex)
            {
                // Start failures, such as a file that cannot be found, land here. The caller gets
                // the HResult and the full exception text, stack trace included.
                Logger.LogError(ex);
                return (ex.HResult, ex.ToString());
            }
        }
        /// <summary>
        /// At the end of each stream the event arrives with null Data, which is forwarded to the
        /// sink as a null string.
        /// </summary>
        private static void LogData(object sender, DataReceivedEventArgs e) => Logger.Log(e.Data);
        private static void PrintData(object sender, DataReceivedEventArgs e) => Logger.Print(e.Data);
        
    }
}
