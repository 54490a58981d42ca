/*
 * Drives Bridge's public calls with string arguments as a front end would, then checks each effect
 * by reading the monitor through OTAService directly or the display mode through User32. Read and
 * Write look up their target from Bridge's own body data on every call, so they always follow the
 * monitor Bridge has selected at that moment. Sets and AllRefused work as a pair: accepted calls
 * are read back one by one, and refused calls must return code 1 and leave the earlier values in
 * place. Tests that change the display mode start and end with NativeLandscape, so the next test
 * finds 3840x2160 landscape.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;
using Zalmenia.Com.Lib;
using Zalmenia.Equipment.Option.Lib.Native;
using Zalmenia.Monitor.Lib;
using B = Bridge.Lib.Bridge;

namespace ZalmeniaMonitorLib.Tests
{
    /// <summary>
    /// Bridge called as a front end would, on the stand-in monitors (VIA_MTK "ZM24F1" selected
    /// first, RTK hub "ZM32U3") and the stand-in display; each effect is read back from the
    /// monitor with OTAService.GetStandardDDC or from the display with EnumDisplaySettings.
    /// </summary>
    public class BridgeTests
    {
        /// <summary>
        /// The Code every refusing Bridge call returns; success is 0.
        /// </summary>
        private const int Refused = 1;
        /// <summary>
        /// Bridge works through this same singleton, so values Bridge writes can be read back here
        /// without going through Bridge.
        /// </summary>
        private static readonly OTAService Service = OTAService.Instance;

        /// <summary>
        /// xUnit builds a fresh instance for each test, so this runs before every test. It attaches
        /// the two hubs, resets their monitors to their starting values and enables both brands.
        /// Rescan must succeed so that ZM24F1, the first monitor found, is selected before any test
        /// body runs.
        /// </summary>
        public BridgeTests()
        {
            StandIn.Attach("VIA_MTK,RTK");
            StandIn.Stub_Reset();
            Service.SetSetting("ZENTEVIK", "LANRALIN");
            Assert.Equal(0, B.Rescan().Code);
        }

        /// <summary>
        /// Fails the test unless the body call succeeds, then casts its Data to the string map
        /// holding keys such as Name, HubType, Id and SN.
        /// </summary>
        private static Dictionary<string, string> Body() => (Dictionary<string, string>)Ok(B.GetRemoteControlDeviceBodyData()).Data;

        /// <summary>
        /// Turns the selected monitor's HubType text, e.g. "VIA_MTK", into its HubScalerType and
        /// then an int, the hub argument that GetStandardDDC and SetStandardDDC take next to the
        /// Id.
        /// </summary>
        private static (int Type, string Id) Selected()
        {
            var body = Body();
            return ((int)Enum.Parse<HubScalerType>(body["HubType"]), body["Id"]);
        }

        /// <summary>
        /// Reads the current value of one VCP code from the selected monitor; the maximum that
        /// GetStandardDDC also returns is dropped.
        /// </summary>
        private static int Read(byte code)
        {
            var (type, id) = Selected();
            Assert.Equal(0u, Service.GetStandardDDC(type, id, code, out var value, out _));
            return value;
        }

        /// <summary>
        /// Reads several codes in the order given, e.g. ReadAll(0x14, 0x16) gives { template, red
        /// gain }.
        /// </summary>
        private static int[] ReadAll(params byte[] codes) => codes.Select(Read).ToArray();

        /// <summary>
        /// Writes straight to the monitor and skips Bridge's input checks; used to set a value that
        /// Bridge only reads.
        /// </summary>
        private static void Write(byte code, ushort value)
        {
            var (type, id) = Selected();
            Assert.Equal(0u, Service.SetStandardDDC(type, id, code, value));
        }

        /// <summary>
        /// Asserts success and uses Bridge's Message as the failure text, so a refused call shows
        /// its reason.
        /// </summary>
        private static JsonResult Ok(JsonResult result)
        {
            Assert.True(result.Code == 0, result.Message);
            return result;
        }

        /// <summary>
        /// Each call succeeds and the monitor then holds the expected value at the code.
        /// </summary>
        private static void Sets(params (Func<JsonResult> Call, byte Code, int Expected)[] cases)
        {
            // Each case is read back right after its own call, so a later case on the same code,
            // such as SetDCR "true" then "false" on 0xE3, checks the later write.
            foreach (var (call, code, expected) in cases)
            {
                Ok(call());
                Assert.Equal(expected, Read(code));
            }
        }

        private static void AllRefused(params JsonResult[] results)
        {
            // The arguments are evaluated before this runs, so every refused call has already been
            // made when the codes are checked; callers then read the monitor to show that none of
            // them changed anything.
            Assert.All(results, r => Assert.Equal(Refused, r.Code));
        }

        /// <summary>
        /// A null device name with ENUM_CURRENT_SETTINGS asks for the mode the primary display is
        /// using now.
        /// </summary>
        private static User32.DEVMODE CurrentMode()
        {
            var dm = User32.DEVMODE.Create();
            Assert.True(User32.EnumDisplaySettings(null, User32.ENUM_CURRENT_SETTINGS, ref dm));
            return dm;
        }

        /// <summary>
        /// Sets 3840x2160 in orientation 0. Tests that change the display call this first and last,
        /// so the mode they leave does not reach other tests.
        /// </summary>
        private static void NativeLandscape()
        {
            // The struct must marshal to 220 bytes, the size of the native wide DEVMODE; otherwise
            // the width, height and orientation fields would not sit where the native call reads
            // them.
            Assert.Equal(220, Marshal.SizeOf<User32.DEVMODE>());
            var dm = User32.DEVMODE.Create();
            (dm.dmPelsWidth, dm.dmPelsHeight, dm.dmDisplayOrientation) = (3840, 2160, 0);
            // Only the fields flagged in dmFields are taken from the struct.
            dm.dmFields = User32.DM_PELSWIDTH | User32.DM_PELSHEIGHT | User32.DM_DISPLAYORIENTATION;
            // 0 is DISP_CHANGE_SUCCESSFUL.
            Assert.Equal(0, User32.ChangeDisplaySettingsEx(null, ref dm, IntPtr.Zero, 0, IntPtr.Zero));
        }

        [Fact]
        public void PictureSettings_ReachTheMonitor_BadValuesAreRefused()
        {
            // Values in range land at their VCP codes unchanged. SetDCR is the exception: it maps
            // exactly "true" to 1 and "false" to 0. Gamma 100 is accepted.
            Sets((() => B.SetBrightness("40"), 0x10, 40), (() => B.SetContrast("60"), 0x12, 60),
                (() => B.SetPictureFormat("5"), 0x86, 5), (() => B.SetGamma("100"), 0x72, 100),
                (() => B.CleanVision("1"), 0xE0, 1), (() => B.SetECOMode("3"), 0xE1, 3),
                (() => B.SetOverDrive("2"), 0xE2, 2), (() => B.SetDCR("true"), 0xE3, 1),
                (() => B.SetLowBlueModel("4"), 0xE4, 4), (() => B.SetDCBModel("1"), 0xE5, 1),
                (() => B.SetHDR("2"), 0xE6, 2), (() => B.SetDCR("false"), 0xE3, 0));
            // Refused: empty, non-numeric, null and above-100 brightness, gamma 99, DCR "True"
            // with a capital, and HDR 3. The reads after show brightness still 40 and gamma still
            // 100.
            AllRefused(B.SetBrightness(""), B.SetBrightness("abc"), B.SetBrightness("101"), B.SetBrightness(null),
                B.SetGamma("99"), B.SetDCR("True"), B.SetHDR("3"));
            Assert.Equal(40, Read(0x10));
            Assert.Equal(100, Read(0x72));
        }

        [Fact]
        public void InputSource_TakesOnlyListedSources()
        {
            // Decimal text is taken, so "17" writes 0x11. "2" is a number but not a listed source,
            // and the hex text "0x0F" is refused even though 0x0F is listed.
            Sets((() => B.SetInputSource("17"), 0x60, 0x11), (() => B.SetInputSource("1"), 0x60, 0x01));
            AllRefused(B.SetInputSource("2"), B.SetInputSource(""), B.SetInputSource("0x0F"));
            Assert.Equal(0x01, Read(0x60));
        }

        [Fact]
        public void Timers_EachSendOneField_AndTheFieldsAreKept()
        {
            // HourMinute packs "07:45" with hours in the high byte and minutes in the low: 7 * 256
            // + 45 = 1837 = 0x072D.
            Sets((() => B.SetActivationTimer("true"), 0xE7, 1), (() => B.SetStandbyTimer("30"), 0xE8, 30),
                (() => B.SetShutdownTimer("1440"), 0xE9, 1440), (() => B.SetActivationShutdown("false"), 0xEA, 0),
                (() => B.SetHourMinute("07:45"), 0xEB, 7 * 256 + 45), (() => B.SetDayOfWeeks("31"), 0xEC, 31));
            // A timer call's Data holds all six timer codes with their current values, so setting
            // standby to 45 returns the other five fields as set above.
            var kept = (Dictionary<int, int>)Ok(B.SetStandbyTimer("45")).Data;
            Assert.Equal(new Dictionary<int, int> { [0xE7] = 1, [0xE8] = 45, [0xE9] = 1440, [0xEA] = 0, [0xEB] = 0x072D, [0xEC] = 31 }, kept);
            // Refused: 1441 minutes, hour 24, a dot in place of the colon, "yes", and day mask
            // 128. The values 1440 and 31 were accepted above.
            AllRefused(B.SetShutdownTimer("1441"), B.SetHourMinute("24:00"), B.SetHourMinute("7.45"),
                B.SetActivationTimer("yes"), B.SetDayOfWeeks("128"));
            Assert.Equal(0x072D, Read(0xEB));
        }

        [Fact]
        public void Colour_GainsTemplateAndResetRGB()
        {
            Sets((() => B.SetRed("90"), 0x16, 90), (() => B.SetGreen("80"), 0x18, 80), (() => B.SetBlue("70"), 0x1A, 70),
                (() => B.SetColorTemplate("8"), 0x14, 8));
            // Negative and exponent forms are refused, and template 2 is refused while 8 is
            // accepted.
            AllRefused(B.SetRed("-1"), B.SetBlue("1e2"), B.SetColorTemplate("2"));
            Assert.Equal(90, Read(0x16));
            // ResetRGB restores template 0x05 and sets all three gains to 50.
            Ok(B.ResetRGB());
            Assert.Equal(new[] { 0x05, 50, 50, 50 }, ReadAll(0x14, 0x16, 0x18, 0x1A));
        }

        [Fact]
        public void Power_ProgramFields_StandbyAndOff()
        {
            // Schedule and Saving write 1 and 0 to the same code 0xED. Standby and Off write 2 and
            // 4 to 0xD6, the MCCS power mode code.
            Sets((() => B.SetDisplayPowerSchedule(), 0xED, 1), (() => B.SetDisplayPowerIdleTimer("15"), 0xEE, 15),
                (() => B.SetDisplayPowerTimer("120"), 0xEF, 120), (() => B.SetDisplayPowerOffTime("600"), 0xF0, 600),
                (() => B.SetDisplayPowerSaving(), 0xED, 0), (() => B.SetDisplayPowerStandby(), 0xD6, 2),
                (() => B.SetDisplayPowerOff(), 0xD6, 4));
            // As with the timers, one call's Data carries all four program fields: idle 15 and off
            // time 600 are kept while the timer becomes 90.
            var kept = (Dictionary<int, int>)Ok(B.SetDisplayPowerTimer("90")).Data;
            Assert.Equal(new Dictionary<int, int> { [0xED] = 0, [0xEE] = 15, [0xEF] = 90, [0xF0] = 600 }, kept);
            AllRefused(B.SetDisplayPowerIdleTimer("x"), B.SetDisplayPowerOffTime("2000"));
        }

        [Fact]
        public void Sound_MuteAndVolume()
        {
            // Mute "true" writes 1 and "false" writes 2, the MCCS muted and unmuted values; unmute
            // is not 0.
            Sets((() => B.SetMute("true"), 0x8D, 1), (() => B.SetVolume("80"), 0x62, 80), (() => B.SetMute("false"), 0x8D, 2));
            // Mute takes only "true" and "false", so "1" and "" are refused; the read after shows
            // the unmuted 2 kept.
            AllRefused(B.SetMute("1"), B.SetMute(""), B.SetVolume("101"));
            Assert.Equal(2, Read(0x8D));
        }

        [Fact]
        public void Geometry_SettingsAutoVGAAndResets()
        {
            Sets((() => B.AutoVGA(), 0x1E, 1));
            // Each reset is checked against all four geometry codes: whichever one is called,
            // clock, H position, V position and phase all return to 50.
            foreach (var reset in new Func<JsonResult>[] { B.ResetClock, B.ResetHPosition, B.ResetVPosition, B.ResetPhase })
            {
                Sets((() => B.SetClock("40"), 0x0E, 40), (() => B.SetHPosition("45"), 0x20, 45),
                    (() => B.SetVPosition("55"), 0x30, 55), (() => B.SetPhase("60"), 0x3E, 60));
                Ok(reset());
                Assert.Equal(new[] { 50, 50, 50, 50 }, ReadAll(0x0E, 0x20, 0x30, 0x3E));
            }
            AllRefused(B.SetPhase(""), B.SetClock("big"));
        }

        [Fact]
        public void Orientation_RotatesTheDisplay_AndReadsTheMonitorReport()
        {
            NativeLandscape();
            // Orientation 1 is portrait, and the display reports 2160x3840, with width and height
            // swapped.
            Ok(B.SetOrientation("1"));
            var dm = CurrentMode();
            Assert.Equal((1u, 2160u, 3840u), (dm.dmDisplayOrientation, dm.dmPelsWidth, dm.dmPelsHeight));
            // Orientation 2 is the flipped landscape, so the size swaps back to 3840x2160.
            Ok(B.SetOrientation("2"));
            dm = CurrentMode();
            Assert.Equal((2u, 3840u, 2160u), (dm.dmDisplayOrientation, dm.dmPelsWidth, dm.dmPelsHeight));
            // Out-of-range and named orientations are refused and leave the display at 2.
            AllRefused(B.SetOrientation("4"), B.SetOrientation("left"));
            Assert.Equal(2u, CurrentMode().dmDisplayOrientation);

            // The monitor's own report at 0xAA is written directly; ReadOSD_MonitorOrientation
            // returns it whatever the display mode is.
            Write(0xAA, 2);
            Assert.Equal(2, Ok(B.ReadOSD_MonitorOrientation()).Data);
            NativeLandscape();
        }

        [Fact]
        public void Language_AndFactoryReset()
        {
            // Moves the language and five other values away from their defaults so the reset below
            // has something to undo.
            Sets((() => B.SetLanguage("10"), 0xCC, 0x0A), (() => B.SetBrightness("40"), 0x10, 40), (() => B.SetContrast("60"), 0x12, 60),
                (() => B.SetVolume("80"), 0x62, 80), (() => B.SetRed("10"), 0x16, 10), (() => B.SetClock("40"), 0x0E, 40));
            AllRefused(B.SetLanguage("5"), B.SetLanguage(""));
            Assert.Equal(0x0A, Read(0xCC));
            // Reset returns language to 0x02, brightness to 70, contrast 50, volume 30, red gain
            // 50 and clock 50. The value 70 matches the untouched brightness of the VIA monitor in
            // the rescan test.
            Ok(B.Reset());
            Assert.Equal(new[] { 0x02, 70, 50, 30, 50, 50 }, ReadAll(0xCC, 0x10, 0x12, 0x62, 0x16, 0x0E));
        }

        [Fact]
        public void RescanAndSwitchDisplay_LaterSettingsReachTheSelectedMonitor()
        {
            // Rescan's Data lists the found model names in order and selects the first.
            Assert.Equal(new[] { "ZM24F1", "ZM32U3" }, (List<string>)Ok(B.Rescan()).Data);
            Assert.Equal("ZM24F1", Body()["Name"]);
            var via = Selected();

            Ok(B.SwitchDisplay("ZM32U3"));
            // The write goes through Bridge's selection: the RTK monitor holds 33 while the VIA
            // monitor keeps its starting brightness of 70.
            Sets((() => B.SetBrightness("33"), 0x10, 33));
            Assert.Equal("RTK_RTK", Body()["HubType"]);
            Assert.Equal(0u, Service.GetStandardDDC(via.Type, via.Id, 0x10, out var viaBrightness, out _));
            Assert.Equal(70, viaBrightness);

            // An unknown model name is refused, and the selection stays on ZM32U3.
            Assert.Equal(Refused, B.SwitchDisplay("ZM00X0").Code);
            Assert.Equal("ZM32U3", Body()["Name"]);

            // The selection stays while its monitor is still found, though it is no longer first.
            StandIn.Attach("VIA_RTK,RTK");
            Assert.Equal(new[] { "ZM27Q2", "ZM32U3" }, (List<string>)Ok(B.Rescan()).Data);
            Assert.Equal("ZM32U3", Body()["Name"]);
            // Once ZM32U3 is gone, the next Rescan falls back to the first model found.
            StandIn.Attach("VIA_RTK");
            Ok(B.Rescan());
            Assert.Equal("ZM27Q2", Body()["Name"]);
        }

        [Fact]
        public void Resolution_ListedModesOnly_NotifierTellsNonNative()
        {
            // Starts at native 3840x2160 so the notifier has a native size to compare against.
            NativeLandscape();
            Ok(B.SetResolutionNotifier("true"));
            // With the notifier on, a listed non-native mode is applied and the Message names the
            // native size. The native mode itself gives an empty Message.
            Assert.Contains("not the display's native resolution 3840x2160", Ok(B.SetResolution("1920x1080")).Message);
            Assert.Equal((1920u, 1080u), (CurrentMode().dmPelsWidth, CurrentMode().dmPelsHeight));
            Assert.Empty(Ok(B.SetResolution("3840x2160")).Message);

            Ok(B.SetResolutionNotifier("false"));
            Assert.Empty(Ok(B.SetResolution("1280x720")).Message);
            // 1920x1200 is not a listed mode, and the notifier takes only "true" or "false"; the
            // display stays at 1280x720.
            AllRefused(B.SetResolution("1920x1200"), B.SetResolution(""), B.SetResolution("wide"), B.SetResolutionNotifier("on"));
            Assert.Equal((1280u, 720u), (CurrentMode().dmPelsWidth, CurrentMode().dmPelsHeight));
            NativeLandscape();
        }

        [Fact]
        public void Firmware_DataAndUpdate_TheFlashHoldsTheImage()
        {
            var data = (Dictionary<string, string>)Ok(B.GetFirmwareData()).Data;
            Assert.Equal(("ZM24F1", "V1.02", "ZM24P-B01", "VIA_MTK"), (data["ModelName"], data["FirmwareVersion"], data["Bom"], data["HubType"]));

            // A seeded Random gives the same 64 KiB image on every run.
            var image = new byte[0x10000];
            new Random(6).NextBytes(image);
            // The file name carries the model and a newer version, in the form model_version.bin.
            var bin = Path.Combine(Directory.CreateTempSubdirectory().FullName, "ZM24F1_V1.03.bin");
            File.WriteAllBytes(bin, image);
            Ok(B.UpdateFirmware(bin));
            // The VIA_MTK hub's flash, read with 0x10000 and the image length, must equal the file
            // byte for byte.
            Assert.Equal(image, StandIn.ReadFlash("VIA_MTK", 0x10000, image.Length));
            AllRefused(B.UpdateFirmware(""));
        }

        [Fact]
        public void RemoteControl_BodySupportAndConfig()
        {
            var body = Body();
            Assert.Equal(("ZM24F1", "VIA_MTK", "ZMA24F1000101"), (body["Name"], body["HubType"], body["SN"]));

            // Support maps each VCP code to its allowed values: input source 0x60 lists five,
            // brightness 0x10 lists none.
            var support = (Dictionary<int, List<byte>>)Ok(B.GetRemoteControlSupportData()).Data;
            Assert.Equal(new byte[] { 0x01, 0x03, 0x0F, 0x11, 0x12 }, support[0x60]);
            Assert.Empty(support[0x10]);

            Ok(B.SetBrightness("55"));
            var config = (Dictionary<int, Dictionary<string, int>>)Ok(B.GetRemoteControlConfigData()).Data;
            // Config covers exactly the codes that support lists.
            Assert.Equal(support.Keys.OrderBy(k => k), config.Keys.OrderBy(k => k));
            Assert.Equal((55, 100), (config[0x10]["Value"], config[0x10]["Max"]));
            // Input source reports its current value 0x0F, with 0x12, the highest listed source,
            // as Max.
            Assert.Equal((0x0F, 0x12), (config[0x60]["Value"], config[0x60]["Max"]));
        }
    }
}
