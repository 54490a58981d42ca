/*
 * Holds process-wide static state: tool handlers by string key, devices by numeric id, a
 * path-keyed hardware id list and mode flags. Assigning Setting recomputes the mode flags and the
 * feature flags on OTAData. DevicesHardwareIdController wraps the private hardware id list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmenia.Monitor.Lib.HubVIA;

namespace Zalmenia.Monitor.Lib.Data;

internal class GlobalData
{
    internal static readonly Dictionary<string, (ScalerType type, IntPtr dvc, IntPtr mtkPtr, VIAMTKToolHandler mtkHandler, VIARTKToolHandler rtkHandler)> VIAToolHandlers = [];
    internal static readonly Dictionary<uint, IntPtr> RTKDevices = [];
    private static readonly List<(Guid deviceType, string devicePath, string hardwareId)> DevicesHardwareId = [];
    internal static bool DEBUG_MODE = false;
    internal static bool DEMO_MODE = false;
    internal static string[] setting = [];
    internal static string[] Setting
    {
        get => setting;
        // Each flag is recomputed by exact, case-sensitive membership in the new array, so a name
        // that is absent turns its flag off. Writing the setting field directly skips these
        // updates.
        set
        {
            setting = value;
            OTAData.ZENTEVIK = setting.Contains("ZENTEVIK");
            OTAData.LANRALIN = setting.Contains("LANRALIN");
            bool newDebugMode = setting.Contains("DEBUG_MODE");
            // The log line is printed only on an actual change, so reassigning the same settings
            // prints nothing.
            if (newDebugMode != DEBUG_MODE)
            {
                DEBUG_MODE = newDebugMode;
                Logger.Print($"DEBUG_MODE = {DEBUG_MODE}");
            }
            DEMO_MODE = setting.Contains("DEMO_MODE");
        }
    }

    internal class DevicesHardwareIdController
    {
        internal static void AddDevicesHardwareId(Guid deviceType, string devicePath, string hardwareId)
        { 
            // devicePath acts as a unique key: an existing entry is overwritten in place, keeping
            // its position, rather than duplicated.
            if (DevicesHardwareId.Exists(d => d.devicePath == devicePath))
            {
                Logger.PrintWarn("DevicesHardwareId is already have key " + devicePath + ", will reset hardwareId");
                DevicesHardwareId[DevicesHardwareId.FindIndex(d => d.devicePath == devicePath)] = (deviceType, devicePath, hardwareId);
            }
            else DevicesHardwareId.Add((deviceType, devicePath, hardwareId));
        }
        internal static string GetDevicesHardwareId(string devicePath)
        {
            // An unknown path returns null after a warning, so callers must handle null.
            if (!DevicesHardwareId.Exists(d => d.devicePath == devicePath))
            {
                Logger.PrintWarn("DevicesHardwareId is not have key " + devicePath);
                return null;
            }
            return DevicesHardwareId[DevicesHardwareId.FindIndex(d => d.devicePath == devicePath)].hardwareId;
        }
        /// <summary>
        /// Where is lazy: results reflect the live list, and changing the list while enumerating
        /// throws.
        /// </summary>
        internal static IEnumerable<string> FindAllDevicesHardwareId(Func<(Guid deviceType, string devicePath, string hardwareId), bool> selector) =>
            DevicesHardwareId.Where(selector).Select(d => d.hardwareId);
        internal static void RemoveDevicesHardwareId(Predicate<(Guid deviceType, string devicePath, string hardwareId)> selector) =>
            DevicesHardwareId.RemoveAll(selector);
        internal static void ClearDevicesHardwareId() => DevicesHardwareId.Clear();
    }
}
