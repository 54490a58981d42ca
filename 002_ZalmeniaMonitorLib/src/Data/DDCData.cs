/*
 * Merges the VIA tool handlers and the RTK devices from GlobalData into one lookup from (hub
 * scaler type, device key) to native handle, which DeviceInstances rebuilds on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Zalmenia.Monitor.Lib.Data
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
    class DDCData
    {
        internal static Dictionary<(HubScalerType, string), IntPtr> DeviceInstances
        {
            get
            {
                Dictionary<(HubScalerType, string), IntPtr> VIA = GlobalData.VIAToolHandlers
                    .ToDictionary(
                    k => (Constants.GetVIAHubScalerType(k.Value.Item1), k.Key),
                    v => v.Value.Item3
                    );
                Dictionary<(HubScalerType, string), IntPtr> RTK = GlobalData.RTKDevices.ToDictionary(
                    k => (HubScalerType.RTK_RTK, k.Key.ToString()),
                    v => v.Value
                    );

                // Concat keeps both sets, and ToDictionary throws ArgumentException if a key
                // occurs twice, whether within one source or across the two.
                return VIA.Concat(RTK).ToDictionary(k => k.Key, v => v.Value);
            }
        }
    }
}
