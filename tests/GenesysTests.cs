using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;
using Zalmenia.Monitor.Lib;

namespace ZalmeniaMonitorLib.Tests
{
    /// <summary>
    /// The Genesys hub jobs, with only the Genesys hub attached (the device stand-in reads
    /// ZALMENIA_STUB_HUBS with getenv, hence libc setenv) and the tool stand-in on a fresh state.
    /// </summary>
    public class GenesysTests : IDisposable
    {
        private static readonly OTAService Service = OTAService.Instance;
        private readonly string state = Directory.CreateTempSubdirectory("genesys").FullName;
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the hub list from
        /// before setenv replaces it.
        /// </summary>
        private readonly string previousHubs = Marshal.PtrToStringAnsi(getenv("ZALMENIA_STUB_HUBS"));

        [DllImport("libc")] private static extern IntPtr getenv(string name);
        [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);
        [DllImport("libc")] private static extern int unsetenv(string name);

        public GenesysTests()
        {
            setenv("ZALMENIA_STUB_HUBS", "GENESYS", 1);
            Environment.SetEnvironmentVariable("ZALMENIA_GENESYS_STATE", state);
        }

        public void Dispose()
        {
            // Restores the earlier hub list, or removes the variable if there was none, so that
            // later test classes see the environment as it was.
            if (previousHubs == null) unsetenv("ZALMENIA_STUB_HUBS"); else setenv("ZALMENIA_STUB_HUBS", previousHubs, 1);
            Environment.SetEnvironmentVariable("ZALMENIA_GENESYS_STATE", null);
            Environment.SetEnvironmentVariable("ZALMENIA_GENESYS_TOOL", null);
            Directory.Delete(state, true);
        }

        private string Image(string name, byte[] content)
        {
            var path = Path.Combine(state, name);
            File.WriteAllBytes(path, content);
            return path;
        }

        [Fact]
        public void InitAndRuntimeVersion_CarryTheToolVersion()
        {
            var printed = new List<string>();
            // Only the second logger delegate records messages, and a null message is stored as
            // empty so the EndsWith checks do not throw.
            Logger.SetLogger((l, s) => { }, (l, s) => printed.Add(s ?? ""));
            try
            {
                Service.Init();
                Assert.Contains(printed, p => p.EndsWith("GenesysHubTool.exe version 1.0.0.0"));
                Assert.Equal(("GENESYS_DRIVER", "1.0.0.0"), Service.GetRuntimeVersion().Single());

                // Tool absent: Init only logs, and the entry falls back to 0.0.0.0.
                Environment.SetEnvironmentVariable("ZALMENIA_GENESYS_TOOL", Path.Combine(state, "missing.exe"));
                Service.Init();
                Assert.Contains(printed, p => p.EndsWith("missing.exe version 0.0.0.0"));
                Assert.Equal(("GENESYS_DRIVER", "0.0.0.0"), Service.GetRuntimeVersion().Single());
            }
            finally
            {
                Logger.SetLogger(null);
            }
        }

        [Fact]
        public void GetMonitorInfo_ReadsTheHubThroughTheTool()
        {
            File.WriteAllText(Path.Combine(state, "genesys_state.txt"), "ModelName=ZG27Q1\nVersion=4.5.6\nBOM=B07\n");

            var (code, info) = Service.GetMonitorInfo("ZG27Q1");
            Assert.Equal((uint)ErrorCode.Success, code);
            Assert.Equal(HubScalerType.Genesys, Service.HubScalerType);
            Assert.Equal(("ZG27Q1", "4.5.6", "B07"), (info.ScalerModelName, info.ScalerFirmwareVersion, info.ScalerBomInfo));

            // The demo call returns each field as a status and a value, with the keys in the order
            // the state file lists them.
            var (demoCode, fields) = Service.GetMonitorInfoDemo(HubScalerType.Genesys, "ZG27Q1");
            Assert.Equal((uint)ErrorCode.Success, demoCode);
            Assert.Equal(new[] { "Success", "4.5.6" }, fields["Version"]);
            Assert.Equal(new[] { "ModelName", "Version", "BOM" }, fields.Keys);
        }

        [Fact]
        public void UpdateFirmversion_HandsTheImageToTheTool()
        {
            // Detection runs first, so the service has HubScalerType Genesys for this model before
            // the update.
            Assert.Equal("ZG34W9", Service.GetMonitorInfo("ZG34W9").Item2.ScalerModelName);
            var content = "VER=2.1.0\n"u8.ToArray().Concat(Enumerable.Range(0, 4096).Select(i => (byte)i)).ToArray();
            var progress = new List<double>();

            Assert.Equal((uint)ErrorCode.Success, Service.UpdateFirmversion(Image("ZG34W9_fw.bin", content), progress.Add, "ZG34W9"));
            // The maximum is checked rather than the last value, so the test does not depend on
            // the order of the progress reports.
            Assert.Equal(100, progress.Max());
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(state, "genesys_firmware.bin")));
            Assert.Equal("2.1.0", Service.GetMonitorInfo("ZG34W9").Item2.ScalerFirmwareVersion);

            // Too short to be an image: the tool refuses it and the hub keeps its firmware.
            Assert.Equal((uint)ErrorCode.Fail_ISPFlow_Genesys, Service.UpdateFirmversion(Image("ZG34W9_short.bin", new byte[16]), null, "ZG34W9"));
            // The refused update leaves the earlier image in place, byte for byte.
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(state, "genesys_firmware.bin")));
        }

        [Fact]
        public void GatherInfo_ListsTheGenesysDevicePaths()
        {
            // Of the seven tuple fields, only the scaler type and the device path log are checked.
            var (type, _, _, log, _, _, _) = Service.GatherInfo(HubScalerType.Genesys);
            Assert.Equal(HubScalerType.Genesys, type);
            // The device interface of the hub and the USB device itself, and nothing else.
            Assert.Contains(@"\\?\usb#vid_05e3&pid_0610#genesys0001#{f18a0e88-c30c-11d0-8815-00a0c906bed8}", log);
            Assert.Contains(@"\\?\usb#vid_05e3&pid_0610#genesys0002#{a5dcbf10-6530-11d2-901f-00c04fb951ed}", log);
            // The log joins paths with ", ", so exactly two parts means only the two paths above
            // are listed.
            Assert.Equal(2, log.Split(", ").Length);
        }
    }
}
