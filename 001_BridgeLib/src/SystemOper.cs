using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Zalmenia.Com.Lib;
using Zalmenia.Equipment.Option.Lib.Native;
using Zalmenia.Monitor.Lib;

namespace Zalmenia.Equipment.Option.Lib
{
    /// <summary>
    /// The product's monitor operations behind Bridge. The one instance (Singleton) holds the
    /// monitors found by the last Rescan, sorted by hub type and id, and the selected one: the first
    /// found until SwitchDisplay picks another by model name. Every setting is checked here, then
    /// sent to the selected monitor with OTAService.SetStandardDDC.
    /// <para>Values: numbers are decimal strings; an enumerated setting takes the decimal of its VCP
    /// value as the monitor's capabilities list it (input source "15" for 0x0F); a continuous one
    /// 0..the max the monitor reports; flags are exactly "true" or "false"; SetHourMinute takes
    /// "HH:mm" (sent as hour * 256 + minute); SetDayOfWeeks a bitmask, bit 0 Monday; SetResolution
    /// "WIDTHxHEIGHT"; SetOrientation the Windows DMDO value 0..3 (0, 90, 180, 270 degrees).</para>
    /// <para>Codes: 0 success; the library's ErrorCode (as int) when the monitor call fails; 1 a
    /// refused value; 2 no monitor selected; 3 a code the selected monitor does not list; 4 a
    /// display change Windows refused.</para>
    /// <para>Data: the value sent; for the timer and power-program setters the fields of that group
    /// sent so far to the selected monitor (VCP code -> value); for reads, see each method.</para>
    /// </summary>
    public class SystemOper
    {
        private const int Refused = 1, NoDisplay = 2, NotSupported = 3, DisplayChange = 4;

        private enum Kind { Range, List, Flag, Time, Fixed, Read }

        private sealed record Display(int Type, string Name, string Id);

        /// <summary>
        /// Setting (the method's name) -> VCP code, how its value is checked, the values sent for
        /// "true"/"false" (Flag) or the value sent (Fixed), and the group whose fields are kept.
        /// </summary>
        private static readonly Dictionary<string, (byte Code, Kind Kind, ushort On, ushort Off, string Group)> Table = new()
        {
            [nameof(SetBrightness)] = (0x10, Kind.Range, 0, 0, null),
            [nameof(SetContrast)] = (0x12, Kind.Range, 0, 0, null),
            [nameof(SetPictureFormat)] = (0x86, Kind.List, 0, 0, null),
            [nameof(SetGamma)] = (0x72, Kind.List, 0, 0, null),
            [nameof(CleanVision)] = (0xE0, Kind.List, 0, 0, null),
            [nameof(SetECOMode)] = (0xE1, Kind.List, 0, 0, null),
            [nameof(SetOverDrive)] = (0xE2, Kind.List, 0, 0, null),
            [nameof(SetDCR)] = (0xE3, Kind.Flag, 1, 0, null),
            [nameof(SetLowBlueModel)] = (0xE4, Kind.List, 0, 0, null),
            [nameof(SetDCBModel)] = (0xE5, Kind.List, 0, 0, null),
            [nameof(SetHDR)] = (0xE6, Kind.List, 0, 0, null),
            [nameof(SetInputSource)] = (0x60, Kind.List, 0, 0, null),
            [nameof(SetActivationTimer)] = (0xE7, Kind.Flag, 1, 0, "timer"),
            [nameof(SetStandbyTimer)] = (0xE8, Kind.Range, 0, 0, "timer"),
            [nameof(SetShutdownTimer)] = (0xE9, Kind.Range, 0, 0, "timer"),
            [nameof(SetActivationShutdown)] = (0xEA, Kind.Flag, 1, 0, "timer"),
            [nameof(SetHourMinute)] = (0xEB, Kind.Time, 0, 0, "timer"),
            [nameof(SetDayOfWeeks)] = (0xEC, Kind.Range, 0, 0, "timer"),
            [nameof(SetRed)] = (0x16, Kind.Range, 0, 0, null),
            [nameof(SetGreen)] = (0x18, Kind.Range, 0, 0, null),
            [nameof(SetBlue)] = (0x1A, Kind.Range, 0, 0, null),
            [nameof(SetColorTemplate)] = (0x14, Kind.List, 0, 0, null),
            [nameof(ResetRGB)] = (0x08, Kind.Fixed, 1, 0, null),
            [nameof(SetDisplayPowerSaving)] = (0xED, Kind.Fixed, 0, 0, "power"),
            [nameof(SetDisplayPowerSchedule)] = (0xED, Kind.Fixed, 1, 0, "power"),
            [nameof(SetDisplayPowerIdleTimer)] = (0xEE, Kind.Range, 0, 0, "power"),
            [nameof(SetDisplayPowerTimer)] = (0xEF, Kind.Range, 0, 0, "power"),
            [nameof(SetDisplayPowerOffTime)] = (0xF0, Kind.Range, 0, 0, "power"),
            [nameof(SetDisplayPowerStandby)] = (0xD6, Kind.Fixed, 2, 0, null),
            [nameof(SetDisplayPowerOff)] = (0xD6, Kind.Fixed, 4, 0, null),
            [nameof(SetMute)] = (0x8D, Kind.Flag, 1, 2, null),
            [nameof(SetVolume)] = (0x62, Kind.Range, 0, 0, null),
            [nameof(AutoVGA)] = (0x1E, Kind.Fixed, 1, 0, null),
            [nameof(SetClock)] = (0x0E, Kind.Range, 0, 0, null),
            [nameof(SetHPosition)] = (0x20, Kind.Range, 0, 0, null),
            [nameof(SetVPosition)] = (0x30, Kind.Range, 0, 0, null),
            [nameof(SetPhase)] = (0x3E, Kind.Range, 0, 0, null),
            [nameof(ResetClock)] = (0x06, Kind.Fixed, 1, 0, null),
            [nameof(ResetHPosition)] = (0x06, Kind.Fixed, 1, 0, null),
            [nameof(ResetVPosition)] = (0x06, Kind.Fixed, 1, 0, null),
            [nameof(ResetPhase)] = (0x06, Kind.Fixed, 1, 0, null),
            [nameof(SetLanguage)] = (0xCC, Kind.List, 0, 0, null),
            [nameof(Reset)] = (0x04, Kind.Fixed, 1, 0, null),
            [nameof(ReadScreenOrientation)] = (0xAA, Kind.Read, 0, 0, null),
        };

        private static OTAService Service => OTAService.Instance;

        private readonly object gate = new();
        private List<Display> displays = new();
        private Display selected;
        private readonly Dictionary<string, Dictionary<int, List<byte>>> capabilities = new();
        private readonly Dictionary<string, Dictionary<int, int>> kept = new();
        private bool resolutionNotifier;

        private SystemOper() { }

        public JsonResult SetPictureFormat(string value) => Set(nameof(SetPictureFormat), value);
        public JsonResult SetBrightness(string value) => Set(nameof(SetBrightness), value);
        public JsonResult SetContrast(string value) => Set(nameof(SetContrast), value);
        public JsonResult SetGamma(string value) => Set(nameof(SetGamma), value);
        public JsonResult CleanVision(string value) => Set(nameof(CleanVision), value);
        public JsonResult SetECOMode(string value) => Set(nameof(SetECOMode), value);
        public JsonResult SetOverDrive(string value) => Set(nameof(SetOverDrive), value);
        public JsonResult SetDCR(string flag) => Set(nameof(SetDCR), flag);
        public JsonResult SetLowBlueModel(string value) => Set(nameof(SetLowBlueModel), value);
        public JsonResult SetDCBModel(string value) => Set(nameof(SetDCBModel), value);
        public JsonResult SetHDR(string value) => Set(nameof(SetHDR), value);
        public JsonResult SetInputSource(string value) => Set(nameof(SetInputSource), value);
        public JsonResult SetActivationTimer(string flag) => Set(nameof(SetActivationTimer), flag);
        public JsonResult SetStandbyTimer(string minutes) => Set(nameof(SetStandbyTimer), minutes);
        public JsonResult SetShutdownTimer(string minutes) => Set(nameof(SetShutdownTimer), minutes);
        public JsonResult SetActivationShutdown(string flag) => Set(nameof(SetActivationShutdown), flag);
        public JsonResult SetHourMinute(string hourMinute) => Set(nameof(SetHourMinute), hourMinute);
        public JsonResult SetDayOfWeeks(string mask) => Set(nameof(SetDayOfWeeks), mask);
        public JsonResult SetRed(string value) => Set(nameof(SetRed), value);
        public JsonResult SetGreen(string value) => Set(nameof(SetGreen), value);
        public JsonResult SetBlue(string value) => Set(nameof(SetBlue), value);
        public JsonResult SetColorTemplate(string value) => Set(nameof(SetColorTemplate), value);
        public JsonResult ResetRGB() => Set(nameof(ResetRGB));
        public JsonResult SetDisplayPowerSaving() => Set(nameof(SetDisplayPowerSaving));
        public JsonResult SetDisplayPowerSchedule() => Set(nameof(SetDisplayPowerSchedule));
        public JsonResult SetDisplayPowerIdleTimer(string minutes) => Set(nameof(SetDisplayPowerIdleTimer), minutes);
        public JsonResult SetDisplayPowerTimer(string minutes) => Set(nameof(SetDisplayPowerTimer), minutes);
        public JsonResult SetDisplayPowerOffTime(string minutes) => Set(nameof(SetDisplayPowerOffTime), minutes);
        public JsonResult SetDisplayPowerOff() => Set(nameof(SetDisplayPowerOff));
        public JsonResult SetDisplayPowerStandby() => Set(nameof(SetDisplayPowerStandby));
        public JsonResult SetMute(string flag) => Set(nameof(SetMute), flag);
        public JsonResult SetVolume(string value) => Set(nameof(SetVolume), value);
        public JsonResult AutoVGA() => Set(nameof(AutoVGA));
        public JsonResult SetClock(string value) => Set(nameof(SetClock), value);
        public JsonResult SetHPosition(string value) => Set(nameof(SetHPosition), value);
        public JsonResult SetVPosition(string value) => Set(nameof(SetVPosition), value);
        public JsonResult SetPhase(string value) => Set(nameof(SetPhase), value);
        public JsonResult ResetPhase() => Set(nameof(ResetPhase));
        public JsonResult ResetClock() => Set(nameof(ResetClock));
        public JsonResult ResetHPosition() => Set(nameof(ResetHPosition));
        public JsonResult ResetVPosition() => Set(nameof(ResetVPosition));
        public JsonResult SetLanguage(string value) => Set(nameof(SetLanguage), value);
        public JsonResult Reset() => Set(nameof(Reset));

        /// <summary>
        /// The monitor's own orientation report (VCP 0xAA: 1 = 0, 2 = 90, 3 = 180, 4 = 270 degrees).
        /// </summary>
        public JsonResult ReadScreenOrientation() => OnSelected(d =>
        {
            var code = Service.GetStandardDDC(d.Type, d.Id, Table[nameof(ReadScreenOrientation)].Code, out var value, out _);
            return code == 0 ? JsonResult.Success((int)value) : Failed(code, "read orientation");
        });

        /// <summary>
        /// Enumerates the monitors again (Data: their model names); the selection stays while its
        /// monitor is still found, else moves to the first one.
        /// </summary>
        public JsonResult Rescan()
        {
            lock (gate)
            {
                try
                {
                    displays = Service.EnumDDCDevices().Select(d => new Display(d.Item1, d.Item2, d.Item3))
                        .OrderBy(d => d.Type).ThenBy(d => d.Id, StringComparer.Ordinal).ToList();
                }
                catch (Exception e)
                {
                    displays = new List<Display>();
                    Select(null);
                    return JsonResult.Fail(NoDisplay, $"Rescan failed: {e.Message}");
                }
                capabilities.Clear();
                Select(displays.FirstOrDefault(d => d == selected) ?? displays.FirstOrDefault());
                var names = displays.Select(d => d.Name).ToList();
                return selected == null ? JsonResult.Fail(NoDisplay, "No monitor found") : JsonResult.Success(names, selected.Name);
            }
        }

        /// <summary>
        /// Selects the first monitor of the last Rescan with this model name; an unknown name is
        /// refused and the selection kept.
        /// </summary>
        public JsonResult SwitchDisplay(string name)
        {
            lock (gate)
            {
                var display = displays.FirstOrDefault(d => d.Name == name);
                if (display == null)
                {
                    return JsonResult.Fail(Refused, $"SwitchDisplay: unknown display \"{name}\"");
                }
                Select(display);
                return JsonResult.Success(display.Name);
            }
        }

        /// <summary>
        /// Whether SetResolution's result tells that the new mode is not the native one.
        /// </summary>
        public JsonResult SetResolutionNotifier(string flag)
        {
            if (flag != "true" && flag != "false")
            {
                return Refuse(nameof(SetResolutionNotifier), flag, "expected \"true\" or \"false\"");
            }
            lock (gate)
            {
                resolutionNotifier = flag == "true";
                return JsonResult.Success(resolutionNotifier);
            }
        }

        /// <summary>
        /// Changes the display mode to "WIDTHxHEIGHT", one the display lists (Data: the new mode).
        /// </summary>
        public JsonResult SetResolution(string resolution)
        {
            var match = Regex.Match(resolution ?? string.Empty, @"^(\d{1,5})x(\d{1,5})$");
            if (!match.Success)
            {
                return Refuse(nameof(SetResolution), resolution, "expected WIDTHxHEIGHT");
            }
            (uint W, uint H) mode = (uint.Parse(match.Groups[1].Value), uint.Parse(match.Groups[2].Value));
            lock (gate)
            {
                var modes = new List<(uint W, uint H)>();
                var dm = User32.DEVMODE.Create();
                for (int i = 0; User32.EnumDisplaySettings(null, i, ref dm); i++)
                {
                    modes.Add((dm.dmPelsWidth, dm.dmPelsHeight));
                }
                if (!modes.Contains(mode))
                {
                    return Refuse(nameof(SetResolution), resolution, "not a mode the display lists");
                }
                var result = ChangeMode(m =>
                {
                    (m.dmPelsWidth, m.dmPelsHeight) = mode;
                    m.dmFields = User32.DM_PELSWIDTH | User32.DM_PELSHEIGHT;
                    return m;
                });
                var native = modes.OrderByDescending(m => (ulong)m.W * m.H).First();
                if (result.Code == 0 && resolutionNotifier && mode != native)
                {
                    result.Message = $"{mode.W}x{mode.H} is not the display's native resolution {native.W}x{native.H}";
                }
                result.Data = $"{mode.W}x{mode.H}";
                return result;
            }
        }

        /// <summary>
        /// Rotates the display (DMDO 0..3), swapping width and height between landscape and portrait.
        /// </summary>
        public JsonResult SetOrientation(string orientation)
        {
            if (!TryNumber(nameof(SetOrientation), orientation, 3, out var value, out var refusal))
            {
                return refusal;
            }
            lock (gate)
            {
                return ChangeMode(m =>
                {
                    if (((m.dmDisplayOrientation ^ (uint)value) & 1) == 1)
                    {
                        (m.dmPelsWidth, m.dmPelsHeight) = (m.dmPelsHeight, m.dmPelsWidth);
                    }
                    m.dmDisplayOrientation = (uint)value;
                    m.dmFields = User32.DM_DISPLAYORIENTATION | User32.DM_PELSWIDTH | User32.DM_PELSHEIGHT;
                    return m;
                });
            }
        }

        /// <summary>
        /// The selected monitor's firmware data (Data: ModelName, FirmwareVersion, Bom, HubType).
        /// </summary>
        public JsonResult GetFirmwareData() => OnSelected(d =>
        {
            var (code, info) = Service.GetMonitorInfo(d.Name);
            return code != 0 ? Failed(code, "GetMonitorInfo") : JsonResult.Success(new Dictionary<string, string>
            {
                ["ModelName"] = info.ScalerModelName,
                ["FirmwareVersion"] = info.ScalerFirmwareVersion,
                ["Bom"] = info.ScalerBomInfo,
                ["HubType"] = Service.HubScalerType.ToString(),
            });
        });

        /// <summary>
        /// Flashes the image at binPath (a .bin named after the model, or an archive holding one)
        /// into the selected monitor (Data: the last progress reported).
        /// </summary>
        public JsonResult UpdateFirmware(string binPath)
        {
            if (string.IsNullOrWhiteSpace(binPath))
            {
                return Refuse(nameof(UpdateFirmware), binPath, "empty path");
            }
            return OnSelected(d =>
            {
                // GetMonitorInfo picks the hub and scaler the update then runs on.
                var (code, _) = Service.GetMonitorInfo(d.Name);
                double progress = 0;
                if (code == 0)
                {
                    code = Service.UpdateFirmversion(binPath, p => progress = p, d.Name);
                }
                return code != 0 ? Failed(code, "UpdateFirmware") : JsonResult.Success(progress);
            });
        }

        /// <summary>
        /// The selected monitor's identity (Data: Name, Id, HubType, SN).
        /// </summary>
        public JsonResult GetRemoteControlDeviceBodyData() => OnSelected(d =>
        {
            var code = Service.GetSN(d.Type, d.Id, out var sn);
            return code != 0 ? Failed(code, "GetSN") : JsonResult.Success(new Dictionary<string, string>
            {
                ["Name"] = d.Name,
                ["Id"] = d.Id,
                ["HubType"] = ((HubScalerType)d.Type).ToString(),
                ["SN"] = sn,
            });
        });

        /// <summary>
        /// The codes the selected monitor supports (Data: VCP code -> its listed values, empty for a
        /// continuous code).
        /// </summary>
        public JsonResult GetRemoteControlSupportData() => OnSelected(d =>
        {
            var caps = Capabilities(d, out var code);
            return caps == null ? Failed(code, "GetVCP") : JsonResult.Success(caps);
        });

        /// <summary>
        /// The current value and max of each supported code (Data: VCP code -> {Value, Max}).
        /// </summary>
        public JsonResult GetRemoteControlConfigData() => OnSelected(d =>
        {
            var caps = Capabilities(d, out var code);
            if (caps == null)
            {
                return Failed(code, "GetVCP");
            }
            var config = new Dictionary<int, Dictionary<string, int>>();
            foreach (var vcp in caps.Keys)
            {
                if ((code = Service.GetStandardDDC(d.Type, d.Id, (byte)vcp, out var value, out var max)) != 0)
                {
                    return Failed(code, $"read VCP 0x{vcp:X2}");
                }
                config[vcp] = new Dictionary<string, int> { ["Value"] = value, ["Max"] = max };
            }
            return JsonResult.Success(config);
        });

        /// <summary>
        /// Checks text against the setting's rule and sends it to the selected monitor.
        /// </summary>
        private JsonResult Set(string setting, string text = null) => OnSelected(d =>
        {
            var (vcp, kind, on, off, group) = Table[setting];
            var caps = Capabilities(d, out var code);
            if (caps == null)
            {
                return Failed(code, "GetVCP");
            }
            if (!caps.TryGetValue(vcp, out var listed))
            {
                return JsonResult.Fail(NotSupported, $"{setting}: {d.Name} does not list VCP 0x{vcp:X2}");
            }
            int value;
            JsonResult refusal;
            switch (kind)
            {
                case Kind.Fixed:
                    value = on;
                    break;
                case Kind.Flag:
                    if (text != "true" && text != "false")
                    {
                        return Refuse(setting, text, "expected \"true\" or \"false\"");
                    }
                    value = text == "true" ? on : off;
                    break;
                case Kind.Time:
                    if (!DateTime.TryParseExact(text, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
                    {
                        return Refuse(setting, text, "expected HH:mm");
                    }
                    value = time.Hour * 256 + time.Minute;
                    break;
                case Kind.List:
                    if (!TryNumber(setting, text, 255, out value, out refusal))
                    {
                        return refusal;
                    }
                    if (!listed.Contains((byte)value))
                    {
                        return Refuse(setting, text, $"not one of {string.Join(", ", listed)}");
                    }
                    break;
                default:
                    if ((code = Service.GetStandardDDC(d.Type, d.Id, vcp, out _, out var max)) != 0)
                    {
                        return Failed(code, $"read VCP 0x{vcp:X2}");
                    }
                    if (!TryNumber(setting, text, max, out value, out refusal))
                    {
                        return refusal;
                    }
                    break;
            }
            if ((code = Service.SetStandardDDC(d.Type, d.Id, vcp, (ushort)value)) != 0)
            {
                return Failed(code, setting);
            }
            if (group == null)
            {
                return JsonResult.Success(value);
            }
            if (!kept.TryGetValue(group, out var fields))
            {
                kept[group] = fields = new Dictionary<int, int>();
            }
            fields[vcp] = value;
            return JsonResult.Success(new Dictionary<int, int>(fields));
        });

        /// <summary>
        /// Runs action on the selected monitor under the instance's lock, or refuses with no selection.
        /// </summary>
        private JsonResult OnSelected(Func<Display, JsonResult> action)
        {
            lock (gate)
            {
                return selected == null ? JsonResult.Fail(NoDisplay, "No monitor selected: Rescan first") : action(selected);
            }
        }

        private void Select(Display display)
        {
            if (display != selected)
            {
                kept.Clear();
            }
            selected = display;
        }

        /// <summary>
        /// The monitor's capabilities parsed by Utils.AnalysisVCP, read once per Rescan.
        /// </summary>
        private Dictionary<int, List<byte>> Capabilities(Display d, out uint code)
        {
            code = 0;
            if (capabilities.TryGetValue(d.Id, out var caps))
            {
                return caps;
            }
            if ((code = Service.GetVCP(d.Type, d.Id, out var text)) != 0)
            {
                return null;
            }
            if (!Utils.AnalysisVCP(text, out caps))
            {
                code = (uint)ErrorCode.Fail_GetVCP_GetStandardData;
                return null;
            }
            return capabilities[d.Id] = caps;
        }

        private static JsonResult ChangeMode(Func<User32.DEVMODE, User32.DEVMODE> change)
        {
            var dm = User32.DEVMODE.Create();
            if (!User32.EnumDisplaySettings(null, User32.ENUM_CURRENT_SETTINGS, ref dm))
            {
                return JsonResult.Fail(DisplayChange, "EnumDisplaySettings failed");
            }
            dm = change(dm);
            var result = User32.ChangeDisplaySettingsEx(null, ref dm, IntPtr.Zero, User32.CDS_UPDATEREGISTRY, IntPtr.Zero);
            return result == User32.DISP_CHANGE_SUCCESSFUL
                ? JsonResult.Success()
                : JsonResult.Fail(DisplayChange, $"ChangeDisplaySettingsEx returned {result}");
        }

        private static bool TryNumber(string setting, string text, int max, out int value, out JsonResult refusal)
        {
            value = 0;
            var why = string.IsNullOrEmpty(text) ? "empty value"
                : !int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value) ? "not a number"
                : value < 0 || value > max ? $"out of range 0..{max}" : null;
            refusal = why == null ? null : Refuse(setting, text, why);
            return why == null;
        }

        private static JsonResult Refuse(string setting, string text, string why) =>
            JsonResult.Fail(Refused, $"{setting}: \"{text}\" refused, {why}");

        private static JsonResult Failed(uint code, string what) =>
            JsonResult.Fail(unchecked((int)code), $"{what} failed: {(ErrorCode)code}");
    }
}
