/*
 * Routes log text to two sinks that the host installs as delegates taking a level number and a
 * string. Log calls reach only the log sink, while Print calls reach the log sink and then the
 * print sink. An unset sink is skipped, and anything a sink throws is swallowed. The ToLog helpers
 * turn sequences into bracketed, comma-separated text for those messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Zalmenia.Monitor.Lib
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
    public class Logger
    {
        /// <summary>
        /// Passed to the sinks as its int value, from 0 for Debug up to 4 for Fatal.
        /// </summary>
        enum LogLevel
        {
            Debug,
            Information,
            Warning,
            Error,
            Fatal
        }
        /// <summary>
        /// Static and shared by every caller; while null, calls to it are skipped.
        /// </summary>
        private static Action<int, string> logFunction;
        private static Action<int, string> printFunction;

        public static void SetPrinter(Action<int, string> logger)
        {
            printFunction = logger;
        }

        /// <summary>
        /// Replaces both sinks together, so calling it without a printer clears any printer set
        /// earlier by SetPrinter.
        /// </summary>
        public static void SetLogger(Action<int, string> logger, Action<int, string>? printer = null)
        {
            logFunction = logger;
            printFunction = printer;
        }

        internal static string ToLog(IEnumerable<object> os)
        {
            return ToLog(os.Select(o => o.ToString() ?? string.Empty));
        }

        /// <summary>
        /// An empty sequence gives "[]". For items A and B the builder holds "[A, B, ", and the
        /// last two characters are cut before the closing bracket, giving "[A, B]".
        /// </summary>
        internal static string ToLog(IEnumerable<string> ss)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('[');
            foreach (var item in ss)
            {
                sb.Append(item);
                sb.Append(", ");
            }
            if (sb.Length > 2)
                sb.Remove(sb.Length - 2, 2);
            sb.Append(']');
            return sb.ToString();
        }

        internal static string ToLog(IEnumerable<byte> bytes)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append('[');
                foreach (var item in bytes)
                {
                    // Each byte becomes two uppercase hex digits, so {0x0A, 0xFF} yields "[0A,
                    // FF]".
                    sb.AppendFormat("{0:X2}, ", item);
                }
                if (sb.Length > 2)
                    sb.Remove(sb.Length - 2, 2);
                sb.Append(']');
                return sb.ToString();
            }
            catch (Exception ex)
            {
                // An exception while enumerating is logged, and the result is empty text rather
                // than a partial list.
                Log(ex);
            }
            return string.Empty;
        }
        static void Log(LogLevel logLevel, string log)
        {
            try
            {
                logFunction?.Invoke((int)logLevel, log);
            }
            catch { }
        }

        /// <summary>
        /// Each argument is sent as its own message at the same level; a null argument is sent as a
        /// null string.
        /// </summary>
        static void Log(LogLevel logLevel, params object[] logs)
        {
            foreach (var l in logs)
            {
                try
                {
                    Log(logLevel, l?.ToString());
                }
                catch (Exception ex)
                {
                    // Only a throwing ToString can reach here, since the inner call already
                    // swallows sink errors.
                    LogError(ex.ToString());
                }
            }
        }

        internal static void Log(params object[] logs) => Log(LogLevel.Information, logs);

        internal static void LogDebug(params object[] logs) => Log(LogLevel.Debug, logs);

        internal static void LogInfo(params object[] logs) => Log(LogLevel.Information, logs);

        internal static void LogInformation(params object[] logs) => Log(LogLevel.Information, logs);

        internal static void LogWarn(params object[] logs) => Log(LogLevel.Warning, logs);

        internal static void LogWarning(params object[] logs) => Log(LogLevel.Warning, logs);

        internal static void LogError(params object[] logs) => Log(LogLevel.Error, logs);

        internal static void LogFatal(params object[] logs) => Log(LogLevel.Fatal, logs);

        static void Print(LogLevel logLevel, string log)
        {
            try
            {
                logFunction?.Invoke((int)logLevel, log);
                printFunction?.Invoke((int)logLevel, log);
            }
            catch { }
        }

        static void Print(LogLevel logLevel, params object[] logs)
        {
            foreach (var l in logs)
            {
                try
                {
                    Print(logLevel, l?.ToString());
                }
                catch (Exception ex)
                {
                    // The failure text is printed at Information level, not at the level of the
                    // original call.
                    Print(ex.ToString());
                }
            }
        }
        internal static void Print(params object[] logs) => Print(LogLevel.Information, logs);

        internal static void PrintDebug(params object[] logs) => Print(LogLevel.Debug, logs);

        internal static void PrintInfo(params object[] logs) => Print(LogLevel.Information, logs);

        internal static void PrintInformation(params object[] logs) => Print(LogLevel.Information, logs);

        internal static void PrintWarn(params object[] logs) => Print(LogLevel.Warning, logs);

        internal static void PrintWarning(params object[] logs) => Print(LogLevel.Warning, logs);

        internal static void PrintError(params object[] logs) => Print(LogLevel.Error, logs);

        internal static void PrintFatal(params object[] logs) => Print(LogLevel.Fatal, logs);


    }
}
