using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zalmenia.Monitor.Lib.Data;
using Zalmenia.Monitor.Lib.HubVIA;
using Zalmenia.Monitor.Lib.Interface;
using Zalmenia.Monitor.Lib.Native;

namespace Zalmenia.Monitor.Lib.Services
{
    /// <summary>
    /// VIA hubs: each one is opened through WinUSB and asked for its scaler IC, which decides
    /// whether its MTK or its RTK handler serves the calls. The device id is its interface path.
    /// </summary>
    internal class VIAFWUpdateService : OTAServiceBase
    {
        private static VIAFWUpdateService instance;
        private VIAFWUpdateService() { }
        internal static VIAFWUpdateService Instance => instance ?? (instance = new VIAFWUpdateService());

        /// <summary>
        /// The device GetMonitorInfo or DeviceIni picked for the update and the manual steps.
        /// </summary>
        private string currentDevice;

        #region Devices

        /// <summary>
        /// Closes the devices opened before and opens every VIA hub present now.
        /// </summary>
        private void OpenDevices()
        {
            CloseDevices();

            foreach (var path in NativeHandler.EnumerateDevices().Where(d => d.ToLower().Contains("vid_2109")))
            {
                if (WinUSB.OpenDevice(path, out var dvc, out var usbHandle) != ErrorCode.Success)
                {
                    continue;
                }

                var mtkHandler = new VIAMTKToolHandler(usbHandle);
                int ic = -1;
                var code = mtkHandler.GetScalerIC(ref ic);
                Logger.LogInfo($"[VIA] {path} scaler IC {ic} ({code})");
                GlobalData.VIAToolHandlers[path] = (Constants.GetScalerType(ic), dvc, usbHandle, mtkHandler, new VIARTKToolHandler(usbHandle));
            }
        }

        /// <summary>
        /// The handler that speaks to the scaler of this device; null for an unknown id or a
        /// scaler of another type.
        /// </summary>
        private static IToolHandler GetHandler(ScalerType scalerType, string id)
        {
            if (id == null || !GlobalData.VIAToolHandlers.TryGetValue(id, out var device) || device.type != scalerType)
            {
                return null;
            }
            return scalerType == ScalerType.MTK ? device.mtkHandler : device.rtkHandler;
        }

        private IToolHandler Current(ScalerType scalerType) => GetHandler(scalerType, currentDevice);

        /// <summary>
        /// An id this service has not opened yet (the hubs changed since the last scan) makes it
        /// open the present devices again.
        /// </summary>
        private IToolHandler FindHandler(ScalerType scalerType, string id)
        {
            if (id != null && !GlobalData.VIAToolHandlers.ContainsKey(id))
            {
                OpenDevices();
            }
            return GetHandler(scalerType, id);
        }

        private static ErrorCode GetMonitorInfo(IToolHandler handler, ref CMonitorInfo cMonitorInfo, string modelName) => handler switch
        {
            VIAMTKToolHandler mtk => mtk.GetMonitorInfo(ref cMonitorInfo, modelName),
            _ => VIARTKToolHandler.GetMonitorInfo(handler, ref cMonitorInfo, modelName),
        };

        #endregion

        #region Monitor info

        internal (uint, MonitorInformation) GetMonitorInfo(out HubScalerType hubScalerType, string modelName)
        {
            hubScalerType = HubScalerType.Unknown;
            var info = new MonitorInformation();
            var code = ErrorCode.Fail_DeviceIni_NoDevice;
            OpenDevices();

            foreach (var (path, device) in GlobalData.VIAToolHandlers)
            {
                var handler = GetHandler(device.type, path);
                if (handler == null)
                {
                    code = ErrorCode.Fail_GetMonitorInfo_UnknownScalerIC;
                    continue;
                }

                var otaData = handler.GetOTAData();
                if ((code = GetMonitorInfo(handler, ref otaData.cMonitorInfo, modelName)) != ErrorCode.Success)
                {
                    continue;
                }

                currentDevice = path;
                hubScalerType = Constants.GetVIAHubScalerType(device.type);
                OTAData.CurrentDeviceS = GlobalData.DevicesHardwareIdController.GetDevicesHardwareId(path) ?? path;
                info.ScalerFirmwareVersion = otaData.cMonitorInfo.strFWVersion;
                info.ScalerModelName = otaData.cMonitorInfo.strFWModelNameInfo;
                info.ScalerBomInfo = otaData.cMonitorInfo.strFWPanelName;
                break;
            }

            return ((uint)code, info);
        }

        internal (uint, Dictionary<string, string[]>) GetMonitorInfoDemo(HubScalerType hubScalerType, string modelName)
        {
            var scalerType = Constants.GetScalerType(hubScalerType);
            var monitorInfo = new Dictionary<string, string[]>();
            var code = ErrorCode.Fail_DeviceIni_NoDevice;
            OpenDevices();

            foreach (var path in GlobalData.VIAToolHandlers.Keys)
            {
                var handler = GetHandler(scalerType, path);
                if (handler == null)
                {
                    continue;
                }

                code = handler is VIAMTKToolHandler mtk
                    ? mtk.GetMonitorInfo(out monitorInfo, ref mtk.OTAData.cMonitorInfo, modelName)
                    : VIARTKToolHandler.GetMonitorInfo(handler, out monitorInfo, ref handler.GetOTAData().cMonitorInfo, modelName);
                if (code == ErrorCode.Success)
                {
                    currentDevice = path;
                    break;
                }
            }

            return ((uint)code, monitorInfo);
        }

        #endregion

        #region Manual steps

        /// <summary>
        /// Picks the device whose monitor carries the model name.
        /// </summary>
        internal ErrorCode DeviceIni(string modelName) => (ErrorCode)GetMonitorInfo(out _, modelName).Item1;

        internal void SetFWBaseAddrInFlash(uint addr, ScalerType scalerType, string modelName)
        {
            switch (DeviceHandler(scalerType, modelName))
            {
                case VIAMTKToolHandler mtk: mtk.SetFWBaseAddrInFlash(addr); break;
                case VIARTKToolHandler rtk: rtk.SetFWBaseAddrInFlash(addr); break;
            }
        }

        internal void SetBootFlagAddress(bool result, int address, ScalerType scalerType, string modelName)
        {
            (DeviceHandler(scalerType, modelName) as VIARTKToolHandler)?.SetBootFlagAddress(result, address);
        }

        /// <summary>
        /// The selected device's handler; with none selected yet, DeviceIni picks it first.
        /// </summary>
        private IToolHandler DeviceHandler(ScalerType scalerType, string modelName)
        {
            if (Current(scalerType) == null)
            {
                DeviceIni(modelName);
            }
            return Current(scalerType);
        }

        internal bool EnterISP(ScalerType scalerType) => Current(scalerType) switch
        {
            VIAMTKToolHandler mtk => mtk.Enter_IspMode(),
            IRTKCommands rtk => rtk.EnterISP(),
            _ => false,
        };

        internal bool SetDefaultValue(ScalerType scalerType) => Current(scalerType) switch
        {
            VIAMTKToolHandler mtk => mtk.SetDefaultValue(),
            IRTKCommands rtk => rtk.SetDefaultValue(),
            _ => false,
        };

        internal bool DetectFlashType(ScalerType scalerType) => Current(scalerType) switch
        {
            // The MTK flow takes an ID of 4 or more as a detected flash.
            VIAMTKToolHandler mtk => mtk.MST_ISPRead_ID() >= 0x04,
            IRTKCommands rtk => rtk.DetectFlashType(),
            _ => false,
        };

        internal bool Reset(ScalerType scalerType) => Current(scalerType) switch
        {
            VIAMTKToolHandler mtk => mtk.Reset(),
            IRTKCommands rtk => rtk.Reset_(),
            _ => false,
        };

        internal string ReadFlashData(ScalerType scalerType, uint start, uint end) =>
            (Current(scalerType) as IRTKCommands)?.ReadFlashData(start, end) ?? string.Empty;

        internal void AbortReadFlashData(ScalerType scalerType) => (Current(scalerType) as IRTKCommands)?.AbortReadFlashData();

        internal bool ExecOTAConfig(ScalerType scalerType, string path)
        {
            if (Current(scalerType) == null)
            {
                OpenDevices();
                currentDevice = GlobalData.VIAToolHandlers.FirstOrDefault(d => d.Value.type == scalerType).Key;
            }

            return Current(scalerType) switch
            {
                VIAMTKToolHandler mtk => mtk.ExecOTAConfig(path),
                IRTKCommands rtk => rtk.ExecOTAConfig(path),
                _ => false,
            };
        }

        internal void CloseDevice()
        {
            CloseDevices();
            currentDevice = null;
        }

        private static void CloseDevices()
        {
            foreach (var device in GlobalData.VIAToolHandlers.Values)
            {
                WinUSB.CloseDevice(device.dvc, device.mtkPtr);
            }
            GlobalData.VIAToolHandlers.Clear();
        }

        #endregion

        #region Demos

        /// <summary>
        /// Runs the query on the device that carries the model name, whichever its scaler.
        /// </summary>
        private ErrorCode OnModel(string modelName, Func<IStandardFunction, ErrorCode> query)
        {
            var code = DeviceIni(modelName);
            if (code != ErrorCode.Success)
            {
                return code;
            }
            var device = GlobalData.VIAToolHandlers[currentDevice];
            return query(GetHandler(device.type, currentDevice));
        }

        internal ErrorCode GetVCPDemo(out string VCP, string modelName)
        {
            string vcp = string.Empty;
            var code = OnModel(modelName, handler => handler.GetVCP(out vcp));
            VCP = vcp;
            return code;
        }

        internal ErrorCode GetSNDemo(out string SN, string modelName)
        {
            string sn = string.Empty;
            var code = OnModel(modelName, handler => handler.GetSN(out sn));
            SN = sn;
            return code;
        }

        internal ErrorCode GetBrightDemo(out byte bright, string modelName)
        {
            byte value = byte.MaxValue;
            var code = OnModel(modelName, handler => handler.GetBrightDemo(out value));
            bright = value;
            return code;
        }

        #endregion

        #region DDC

        internal IEnumerable<(ScalerType, string, string)> EnumDDCDevices()
        {
            var devices = new List<(ScalerType, string, string)>();
            OpenDevices();
            foreach (var (path, device) in GlobalData.VIAToolHandlers)
            {
                var cMonitorInfo = new CMonitorInfo();
                var handler = GetHandler(device.type, path);
                if (handler != null && handler.GetModelName(ref cMonitorInfo) == ErrorCode.Success)
                {
                    devices.Add((device.type, cMonitorInfo.strFWModelNameInfo, path));
                }
            }
            return devices;
        }

        internal (ErrorCode, byte[]) GetDDC(ScalerType scalerType, string id, params byte[] commands)
        {
            var handler = FindHandler(scalerType, id);
            return handler == null ? (ErrorCode.Fail_GetStandard_InvalidDeviceID, null) : handler.GetDDC(commands);
        }

        internal ErrorCode SetDDC(ScalerType scalerType, string id, params byte[] commands) =>
            FindHandler(scalerType, id)?.SetDDC(commands) ?? ErrorCode.Fail_GetStandard_InvalidDeviceID;

        internal ErrorCode GetVCP(ScalerType scalerType, string id, out string VCP)
        {
            VCP = string.Empty;
            return FindHandler(scalerType, id)?.GetVCP(out VCP) ?? ErrorCode.Fail_GetStandard_InvalidDeviceID;
        }

        internal ErrorCode GetSN(ScalerType scalerType, string id, out string SN)
        {
            SN = string.Empty;
            return FindHandler(scalerType, id)?.GetSN(out SN) ?? ErrorCode.Fail_GetStandard_InvalidDeviceID;
        }

        #endregion

        #region Update

        /// <summary>
        /// Flashes the device GetMonitorInfo picked, on a background task, reporting progress as
        /// the RTK hub's update does.
        /// </summary>
        internal ErrorCode UpdateFirmversion(string fwFile, Action<double> progress, ScalerType scalerType, string modelName, bool disableCheck = false)
        {
            var handler = DeviceHandler(scalerType, modelName);
            if (handler == null)
            {
                return scalerType == ScalerType.MTK ? ErrorCode.Fail_FirmwareUpdate_VIAToolHandlerNull : ErrorCode.Fail_FirmwareUpdate_RTKVIAToolHandlerNull;
            }

            if (!ExtractFile(fwFile, out string updateBin))
            {
                return ErrorCode.Fail_UpdateFirmversion_ExtractFile;
            }

            progress?.Invoke(0);
            var otaData = handler.GetOTAData();
            var task = Task.Run(() => handler.FirmwareUpdate(otaData.cMonitorInfo, updateBin, disableCheck));
            return WaitWithProgress(task, progress, () => (int)otaData.ProgramProgress);
        }

        #endregion
    }
}
