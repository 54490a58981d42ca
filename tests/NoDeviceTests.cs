/*
 * Tests the service features that run without a monitor: VCP capability parsing, dry runs of OTA
 * config scripts in the JSON and sectioned formats, Lua scripts calling registered .NET methods,
 * the child-process runner and the permission-gated Test entry. Log output is captured by swapping
 * the Logger sinks and restoring them in a finally block. Test parallelization is turned off for
 * the whole assembly because every class shares the OTAService singleton and the process
 * environment.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Zalmenia.Monitor.Lib;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalmeniaMonitorLib.Tests
{
    /// <summary>
    /// The jobs that need no device: capabilities parsing, OTA config dry runs, Lua scripts, the
    /// tool runner.
    /// </summary>
    public class NoDeviceTests
    {
        private static readonly OTAService Service = OTAService.Instance;

        [Fact]
        public void AnalysisVCP_ParsesCodesAndTheirValues()
        {
            // Each VCP code is two hex digits, optionally followed by a parenthesized list of
            // two-digit hex values; a code with no list maps to an empty list, and the keys keep
            // their order in the string.
            Assert.True(Utils.AnalysisVCP("(prot(monitor)vcp(02 10 14(05 06 08) 60(01 0F 11))mccs_ver(2.2))", out var vcp));
            Assert.Equal(new[] { 0x02, 0x10, 0x14, 0x60 }, vcp.Keys);
            Assert.Empty(vcp[0x10]);
            Assert.Equal(new List<byte> { 0x05, 0x06, 0x08 }, vcp[0x14]);
            Assert.Equal(new List<byte> { 0x01, 0x0F, 0x11 }, vcp[0x60]);
        }

        [Theory]
        [InlineData("")]
        [InlineData("(prot(monitor)type(lcd))")]
        [InlineData("(vcp(10 1(01)))")]
        [InlineData("(vcp(10 14(0 1)))")]
        [InlineData("(vcp(10 14(0G)))")]
        public void AnalysisVCP_RefusesMalformedCapabilities(string caps)
        {
            // The cases are refused because the string is empty, there is no vcp section, a code
            // has one digit, a value has one digit, or a value has a non-hex digit.
            Assert.False(Utils.AnalysisVCP(caps, out _));
        }

        private static string RunAndCapture(System.Action action)
        {
            var printed = new List<string>();
            Logger.SetLogger((l, s) => { }, (l, s) => printed.Add(s));
            try
            {
                action();
            }
            finally
            {
                Logger.SetLogger(null);
            }
            // Joins all captured log lines so a test can check how the run ended.
            return string.Join("\n", printed);
        }

        [Fact]
        public void TestOTAConfig_DryRunsTheJsonScript()
        {
            var good = Path.GetTempFileName();
            File.WriteAllText(good, "{\"DisableFlashHardwareWriteProtection\": \"S-94-6F-80-P\\r\\nS-94-10-S-95-[v]-P\\r\\nS-94-10-[w]-P <w = v & F0 | 02>\"}");
            // The dry run ends with the pass message when every step parses and each expression's
            // variables were read earlier.
            Assert.EndsWith("测试通过，请进一步检查以上指令步骤和内容是否对上", RunAndCapture(() => Service.TestOTAConfig(good)));

            var bad = Path.GetTempFileName();
            File.WriteAllText(bad, "{\"DisableFlashHardwareWriteProtection\": \"S-94-10-[w]-P <w = undefined & F0>\"}");
            // The expression uses a variable that no earlier step reads, so the dry run ends with
            // the fail message.
            Assert.EndsWith("测试失败", RunAndCapture(() => Service.TestOTAConfig(bad)));
        }

        [Fact]
        public void TestOTAConfigV2_DryRunsTheNamedSection()
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "[Other]\r\nS-94-10-[w]-P <w = undefined & F0>\r\n[Unlock]\r\nS-B2-35-P\r\nS-B3-S-[v]-P\r\nS-B2-10-[w]-P <w = v | 01>\r\n");
            Assert.EndsWith("测试通过，请进一步检查以上指令步骤和内容是否对上", RunAndCapture(() => Service.TestOTAConfigV2(path, "Unlock")));
            // Only the named section is run: Other fails on its undefined variable, and a section
            // that does not exist also fails.
            Assert.EndsWith("测试失败", RunAndCapture(() => Service.TestOTAConfigV2(path, "Other")));
            Assert.EndsWith("测试失败", RunAndCapture(() => Service.TestOTAConfigV2(path, "Missing")));
        }

        [Fact]
        public void Executor_ChildNeverStallsOnItsStreams()
        {
            // Each call hangs if a pipe is left undrained or stdin is left open.
            T Run<T>(System.Func<T> call)
            {
                var task = Task.Run(call);
                Assert.True(task.Wait(System.TimeSpan.FromSeconds(30)));
                return task.Result;
            }
            // cat exits only when its stdin is closed, so a return of 0 within the timeout shows
            // the runner closes stdin.
            Assert.Equal(0, Run(() => Executor.Execute("cat", "", null)));
            var sync = Run(() => Executor.Execute(new System.Diagnostics.ProcessStartInfo("head", "-c 200000 /dev/zero")
                { RedirectStandardOutput = true, RedirectStandardError = true }, asynchronous: false));
            // head writes 200000 bytes, more than a pipe buffer holds, so the call would block
            // unless the output is drained while the child runs.
            Assert.Equal((0, 200002), (sync.Item1, sync.Item2.Length));

            var marker = Path.Combine(Directory.CreateTempSubdirectory().FullName, "done");
            // Even without waiting, the marker only appears after head's output has been drained,
            // so this checks draining in the fire-and-forget mode.
            Executor.Execute(fileName: "sh", workingDirectory: null, arguments: $"-c \"head -c 200000 /dev/zero; touch {marker}\"", wait: false, printOnScreen: false);
            Assert.True(SpinWait.SpinUntil(() => File.Exists(marker), 30000));
        }

        /// <summary>
        /// Storing the result in LastValue lets the test see that the Lua call reached this method.
        /// </summary>
        public static int Twice(int value) => LastValue = value * 2;

        public static int LastValue;

        [Fact]
        public void ExecuteLua_CallsARegisteredFunction()
        {
            Service.RegisterFunctions(("twice", (typeof(NoDeviceTests).GetMethod(nameof(Twice)), "doubles a value")));
            Assert.Contains(Service.GetRegisteredFunctions(), f => f.Item1 == "twice" && f.Item2.Item2 == "doubles a value");

            var file = Path.GetTempFileName();
            File.WriteAllText(file, "base = 20");
            // The file sets base to 20 first, so the chunk calls twice(21) and LastValue becomes
            // 42.
            Assert.True(Service.ExecuteLua(file, "twice(base + 1)"));
            Assert.Equal(42, LastValue);

            // A syntax error and a call to an unregistered function both return false instead of
            // throwing.
            Assert.False(Service.ExecuteLua(null, "twice("));
            Assert.False(Service.ExecuteLua(null, "undefined_function()"));
        }

        [Fact]
        public void Test_RefusesWithoutThePermissionArgument()
        {
            // Without the second argument the call returns null; with it, the call returns an
            // object array.
            Assert.Null(Service.Test("{1BC94FE5-CEE6-4FCE-906D-A829B2B7BC24}"));
            var answer = Assert.IsType<object[]>(Service.Test("{1F00341D-B0F3-4604-AE5D-E8D42A17F7C0}", "{1BC94FE5-CEE6-4FCE-906D-A829B2B7BC24}"));
            Assert.NotNull(answer[1]);
        }
    }
}
