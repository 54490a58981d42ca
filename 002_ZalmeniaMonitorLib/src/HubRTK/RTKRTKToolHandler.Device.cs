using System;
using System.Collections.Generic;
using System.Threading;
using Zalmenia.Monitor.Lib.Data;
using Zalmenia.Monitor.Lib.HubVIA;
using Zalmenia.Monitor.Lib.Interface;

namespace Zalmenia.Monitor.Lib.HubRTK
{
    internal partial class RTKRTKToolHandler
    {
        /// <summary>
        /// Opens the HID device and makes it the device of the calling thread, so the DDC requests
        /// of II2CInterfaceBase reach it; the bridge is left on the DDC slave.
        /// </summary>
        internal ErrorCode OpenDevice(uint devInst)
        {
            var device = RTKRTKApi.RH_OpenHid(devInst);
            if (device == IntPtr.Zero)
            {
                Logger.LogWarn($"| WARN | RH_OpenHid({devInst}) Fail.");
                return ErrorCode.Fail_DeviceIni_NoDeviceCanOpen;
            }

            lock (threadDeviceLock)
            {
                GlobalData.RTKDevices[devInst] = device;
                // Each thread keeps its own name, so parallel tasks never share a device entry.
                Thread.CurrentThread.Name ??= GetAThreadName();
                SetThreadDevice(Thread.CurrentThread.Name, device);
            }

            return ChangeI2CMode(devInst, false);
        }

        internal void CloseDevice()
        {
            if (GlobalData.RTKDevices.TryGetValue(OTAData.DeviceInstance, out var device))
            {
                RTKRTKApi.RH_CloseDev(device);
            }
        }

        public ErrorCode GetMonitorInfo(ref CMonitorInfo cMonitorInfo, string modelName)
        {
            var info = cMonitorInfo;
            var code = FindDevice(() => VIARTKToolHandler.GetMonitorInfo(this, ref info, modelName));
            cMonitorInfo = info;
            return code;
        }

        internal ErrorCode GetMonitorInfo(out Dictionary<string, string[]> monitorInfo, string modelName)
        {
            var data = new Dictionary<string, string[]>();
            var code = FindDevice(() => VIARTKToolHandler.GetMonitorInfo(this, out data, ref OTAData.cMonitorInfo, modelName));
            monitorInfo = data;
            return code;
        }

        /// <summary>
        /// Runs the query on each listed device until one succeeds; that device becomes the one
        /// the update and the manual steps work on.
        /// </summary>
        private ErrorCode FindDevice(Func<ErrorCode> query)
        {
            var code = HidIni(out var devs);
            if (code == ErrorCode.Success && devs.Count < 1)
            {
                return ErrorCode.Fail_DeviceIni_NoDevice;
            }

            foreach (var dev in devs)
            {
                if ((code = OpenDevice(dev)) != ErrorCode.Success)
                {
                    continue;
                }

                code = query();
                RTKRTKApi.RH_CloseDev(GlobalData.RTKDevices[dev]);
                if (code == ErrorCode.Success)
                {
                    OTAData.DeviceInstance = dev;
                    break;
                }
            }

            return code;
        }

        ErrorCode IToolHandler.ISPFlow(string binFilePath)
        {
            OTAData.BinFilePath = binFilePath;
            ErrorCode code;
            // DeviceIni opens the device and moves the bridge to the ISP slave 0x94.
            if ((code = DeviceIni()) != ErrorCode.Success)
            {
                return code;
            }

            return ((IRTKCommands)this).ISPFlow();
        }
    }
}
