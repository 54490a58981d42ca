using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using Zalmenia.Com.Lib;
using Zalmenia.Monitor.Lib;

namespace ZalmeniaMonitorLib.Tests
{
    /// <summary>
    /// Firmware update and the manual ISP steps on the stand-in monitors' flash.
    /// </summary>
    public class FirmwareTests
    {
        /// <summary>
        /// The service is a process-wide singleton, so anything one test sets on it carries into
        /// the next test.
        /// </summary>
        private static readonly OTAService Service = OTAService.Instance;
        private const uint MtkBase = 0x10000;

        public FirmwareTests()
        {
            StandIn.Stub_Reset();
            Service.SetSetting(SupportType.ZENTEVIK, SupportType.LANRALIN);
        }

        /// <summary>
        /// Seeding Random with the length makes the bytes repeatable for a given size, and the
        /// fresh temp directory keeps any OTAConfig.json written beside the image to this one test.
        /// </summary>
        private static string Image(string name, int length, out byte[] bytes)
        {
            bytes = new byte[length];
            new Random(length).NextBytes(bytes);
            var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// Each stand-in monitor's firmware sits in its dual image bank (64 KiB each), its boot
        /// flag in the sector below.
        /// </summary>
        private static void Select(string hub, string model, HubScalerType hubScalerType, uint fwBase = MtkBase)
        {
            StandIn.Attach(hub);
            // Detection must succeed with code 0 and pick the expected scaler type before a base
            // address can be set for that type and model.
            Assert.Equal(0u, Service.GetMonitorInfo(model).Item1);
            Assert.Equal(hubScalerType, Service.HubScalerType);
            Service.SetFWBaseAddrInFlash(fwBase, hubScalerType, model);
        }

        [Theory]
        [InlineData("VIA_MTK", "ZM24F1", HubScalerType.VIA_MTK, 0x10000u, 0x20000)]
        [InlineData("VIA_RTK", "ZM27Q2", HubScalerType.VIA_RTK, 0x20000u, 0x18000)]
        [InlineData("RTK", "ZM32U3", HubScalerType.RTK_RTK, 0x40000u, 0xA000)]
        public void UpdateFirmversion_FlashesTheImageAtTheBaseAddress(string hub, string model, HubScalerType hubScalerType, uint fwBase, int length)
        {
            Select(hub, model, hubScalerType, fwBase);
            var path = Image($"{model}_V2.bin", length, out var image);
            // The RTK flow runs the OTAConfig.json beside the firmware to unlock the flash.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(path), "OTAConfig.json"),
                "{\"DisableFlashHardwareWriteProtection\": \"S-94-30-5A-P\\r\\nS-94-30-S-95-[v]-P\\r\\nS-94-31-[w]-P <w = v & F0 | 03>\"}");
            // Collects every IsRunning event payload so the test can check that the update raised
            // the running state and then cleared it.
            var running = new List<object>();
            EventSystem.AddListener(Event_Global.IsRunning, running.Add);
            var progress = new List<double>();
            var inUpdate = false;
            uint awake = 0;

            // The callback runs while the update is in progress, so it samples the in-update flag
            // and the thread execution state at that point.
            var code = Service.UpdateFirmversion(path, p =>
            {
                progress.Add(p);
                inUpdate |= Service.InFirmwareUpdate;
                // SetThreadExecutionState returns the previous state, so ORing its results during
                // progress gathers the flags that the update had set.
                awake |= StandIn.SetThreadExecutionState(0);
            }, model);

            Assert.Equal(0u, code);
            Assert.Equal(image, StandIn.ReadFlash(hub, fwBase, image.Length));
            if (hubScalerType != HubScalerType.VIA_MTK)
            {
                // Flows other than VIA_MTK write the two-byte boot flag one 4 KiB sector below the
                // firmware base.
                Assert.Equal(new byte[] { 0xAA, 0x55 }, StandIn.ReadFlash(hub, fwBase - 0x1000, 2));
                // With the script from the JSON above, 0x5A is written to register 0x30 and read
                // back as v, so w = 0x5A & 0xF0 | 0x03 = 0x53 lands in register 0x31.
                Assert.Equal(0x53, StandIn.Stub_ReadRegister(hub, 0x94, 0x31));
                // The RTK flows write the last part block whole, its rest as erased flash.
                var blockEnd = (image.Length + 0xFFFF) & ~0xFFFF;
                Assert.All(StandIn.ReadFlash(hub, fwBase + (uint)image.Length, blockEnd - image.Length), b => Assert.Equal(0xFF, b));
            }
            Assert.Equal(100, progress[^1]);
            Assert.True(inUpdate);
            Assert.False(Service.InFirmwareUpdate);
            Assert.Equal(new object[] { true, false }, running);
            // 0x80000003 is ES_CONTINUOUS with system and display required during the update;
            // afterwards only ES_CONTINUOUS is left.
            Assert.Equal(0x80000003u, awake);
            Assert.Equal(0x80000000u, StandIn.SetThreadExecutionState(0));
        }

        [Fact]
        public void UpdateFirmversion_ExtractsAZipAndSkipsTheNameCheckWhenAsked()
        {
            Select("VIA_MTK", "ZM24F1", HubScalerType.VIA_MTK);
            var bin = Image("other.bin", 0x8000, out var image);
            var zip = Path.Combine(Directory.CreateTempSubdirectory().FullName, "package.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                archive.CreateEntryFromFile(bin, "firmware/other.bin");
            }

            // The zip's only entry is other.bin, which does not match the model name, so the name
            // check refuses the package.
            Assert.Equal((uint)ErrorCode.Fail_FirmwareUpdate_InvalidFileName, Service.UpdateFirmversion(zip, null, "ZM24F1"));
            // With the name check disabled, the bin extracted from the zip is flashed at the
            // VIA_MTK base.
            Assert.Equal(0u, Service.UpdateFirmversion(zip, null, "ZM24F1", disableCheck: true));
            Assert.Equal(image, StandIn.ReadFlash("VIA_MTK", MtkBase, image.Length));
        }

        [Fact]
        public void UpdateFirmversion_FailsOnASmallOrMissingFile()
        {
            Select("RTK", "ZM32U3", HubScalerType.RTK_RTK);
            var small = Image("ZM32U3_V2.bin", 512, out _);
            // A 512-byte image is refused on size before anything is flashed.
            Assert.Equal((uint)ErrorCode.Fail_FirmwareUpdate_InvalidFileSize, Service.UpdateFirmversion(small, null, "ZM32U3"));

            // An update that throws still ends sleep prevention and the running state.
            var missing = Path.Combine(Directory.CreateTempSubdirectory().FullName, "missing.zip");
            // The missing package makes the update throw, and the exception is turned into an
            // error code instead of escaping the call.
            Assert.Equal((uint)ErrorCode.Fail_UpdateFirmversion_Exception, Service.UpdateFirmversion(missing, null, "ZM32U3"));
            Assert.False(Service.InFirmwareUpdate);
            Assert.Equal(0x80000000u, StandIn.SetThreadExecutionState(0));
        }

        [Theory]
        [InlineData("VIA_RTK", "ZM27Q2", HubScalerType.VIA_RTK)]
        [InlineData("RTK", "ZM32U3", HubScalerType.RTK_RTK)]
        public void ManualSteps_DriveTheRtkIsp(string hub, string model, HubScalerType hubScalerType)
        {
            // Both RTK flows use a firmware base of 0x20000 here; the boot flag address is set
            // explicitly in the next call.
            Select(hub, model, hubScalerType, 0x20000);
            Service.SetBootFlagAddress(true, 0x3F000, hubScalerType, model);
            Assert.Equal(ErrorCode.Success, Service.DeviceIni(hubScalerType, model));
            Assert.True(Service.EnterISP(hubScalerType));
            Assert.True(Service.SetDefaultValue(hubScalerType));
            Assert.True(Service.DetectFlashType(hubScalerType));

            // ReadFlashData formats each byte as two hex digits followed by a space, and its end
            // address is inclusive, so 0x100 to 0x107 gives eight bytes.
            var expected = string.Concat(StandIn.ReadFlash(hub, 0x100, 8).Select(b => $"{b:X2} "));
            Assert.Equal(expected, Service.ReadFlashData(hubScalerType, 0x100, 0x107));

            // A 1 MiB read runs on another thread so the abort below can cut it short.
            var read = Task.Run(() => Service.ReadFlashData(hubScalerType, 0, 0xFFFFF));
            // The delay gives the read time to start, so the abort lands while the read is
            // running.
            Task.Delay(300).Wait();
            Service.AbortReadFlashData(hubScalerType);
            Assert.True(read.Wait(10000));
            // An aborted read still returns the bytes read so far, with the abort marker as its
            // last entry.
            Assert.EndsWith("(User Abort) ", read.Result);

            Assert.True(Service.Reset(hubScalerType));
            Service.CloseDevice();
        }

        [Fact]
        public void ManualSteps_DriveTheMtkIspAndRefuseOtherHubs()
        {
            Select("VIA_MTK", "ZM24F1", HubScalerType.VIA_MTK);
            Assert.Equal(ErrorCode.Success, Service.DeviceIni(HubScalerType.VIA_MTK, "ZM24F1"));
            Assert.True(Service.EnterISP(HubScalerType.VIA_MTK));
            Assert.True(Service.SetDefaultValue(HubScalerType.VIA_MTK));
            Assert.True(Service.DetectFlashType(HubScalerType.VIA_MTK));
            Assert.True(Service.Reset(HubScalerType.VIA_MTK));
            // The VIA_MTK flow returns no flash dump, only an empty string.
            Assert.Equal(string.Empty, Service.ReadFlashData(HubScalerType.VIA_MTK, 0, 7));

            // The Genesys and Unknown types are refused by the manual ISP steps: DeviceIni returns
            // NotSupport and the other steps return false.
            Assert.Equal(ErrorCode.Fail_DeviceIni_NotSupport, Service.DeviceIni(HubScalerType.Genesys, "ZM24F1"));
            Assert.False(Service.EnterISP(HubScalerType.Genesys));
            Assert.False(Service.DetectFlashType(HubScalerType.Unknown));
            Service.CloseDevice();
        }

        [Fact]
        public void ExecOTAConfig_RunsTheScriptOnTheScaler()
        {
            Select("RTK", "ZM32U3", HubScalerType.RTK_RTK);
            Assert.Equal(ErrorCode.Success, Service.DeviceIni(HubScalerType.RTK_RTK, "ZM32U3"));
            var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "OTAConfig.json");
            // The script writes 0x5A to register 0x6D, reads it back as v, and writes be = 0x5A &
            // 0xF0 | 0x03 = 0x53 to register 0x6C.
            File.WriteAllText(path, "{\"DisableFlashHardwareWriteProtection\": \"S-94-6D-5A-P\\r\\nS-94-6D-S-95-[v]-P\\r\\nS-94-6C-[be]-P <be = v & 0XF0 | 03>\"}");
            Service.ExecOTAConfig(HubScalerType.RTK_RTK, path);
            Assert.Equal(0x5A, StandIn.Stub_ReadRegister("RTK", 0x94, 0x6D));
            Assert.Equal(0x53, StandIn.Stub_ReadRegister("RTK", 0x94, 0x6C));
            Service.CloseDevice();
        }
    }
}
