/*
 * Exposes a single shared service over the RTK tool handler singleton. It reads monitor
 * information, sends DDC commands and runs firmware updates with progress reporting. Most members
 * forward straight to the handler. The demo methods instead open each HID device in turn and stop
 * at the first one that answers. Some members read handler state left by earlier calls:
 * CurrentDevicePath uses OTAData.DeviceInstance, and GetMonitorInfo reads OTAData.cMonitorInfo
 * after its handler call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zalmenia.Monitor.Lib.Data;
using Zalmenia.Monitor.Lib.HubRTK;
using Zalmenia.Monitor.Lib.Interface;

namespace Zalmenia.Monitor.Lib.Services
{
    internal class RTKFWUpdateService : OTAServiceBase
    {
        private static RTKFWUpdateService instance;
        private RTKFWUpdateService() { }
        /// <summary>
        /// The object is created on the first access to Instance, and later accesses return that
        /// same object.
        /// </summary>
        internal static RTKFWUpdateService Instance => instance ?? (instance = new RTKFWUpdateService());


        private RTKRTKToolHandler RTKRTKToolHandler => RTKRTKToolHandler.Instance;

        /// <summary>
        /// The path depends on the device instance already recorded in OTAData, so it is only
        /// meaningful after a handler call has set that instance.
        /// </summary>
        internal string CurrentDevicePath => RTKRTKToolHandler.DevicesInfo[RTKRTKToolHandler.OTAData.DeviceInstance];

        /// <summary>
        /// Returns the handler's ErrorCode cast to uint, together with whatever dictionary the
        /// handler wrote through its out parameter. A failure is logged as a warning and returned,
        /// not thrown.
        /// </summary>
        internal (uint Code, Dictionary<string, string[]> MonitorInfoData) GetMonitorInfoDemo(string modelName)
        {
            Dictionary<string, string[]> MonitorInfoData;
            var code = RTKRTKToolHandler.GetMonitorInfo(out MonitorInfoData, modelName);
            if (code != ErrorCode.Success)
            {
                Logger.PrintWarning($"[GetMonitorInfoDemo] Get Monitor Info Fail : Function GetMonitorInfo() return {code}.");
            }
            return ((uint)code, MonitorInfoData);
        }


        #region Demos
        internal void SetFWBaseAddrInFlash(uint addr) => RTKRTKToolHandler.SetFWBaseAddrInFlash(addr);
        internal void SetBootFlagAddress(bool result, int address) => RTKRTKToolHandler.SetBootFlagAddress(result, address);
        internal ErrorCode DeviceIni() => RTKRTKToolHandler.DeviceIni();
        internal bool EnterISP() => (RTKRTKToolHandler as IRTKCommands).EnterISP();
        internal bool SetDefaultValue() => (RTKRTKToolHandler as IRTKCommands).SetDefaultValue();
        internal bool DetectFlashType() => (RTKRTKToolHandler as IRTKCommands).DetectFlashType();
        internal bool Reset() => (RTKRTKToolHandler as IRTKCommands).Reset_();
        internal void CloseDevice() => RTKRTKToolHandler.CloseDevice();
        internal string ReadFlashData(uint start, uint end) => (RTKRTKToolHandler as IRTKCommands).ReadFlashData(start, end);
        internal void AbortReadFlashData() => (RTKRTKToolHandler as IRTKCommands).AbortReadFlashData();
        internal bool ExecOTAConfig(string path) => (RTKRTKToolHandler as IRTKCommands).ExecOTAConfig(path);
        /// <summary>
        /// Runs HidIni and then tries each listed device in order. The first device that opens and
        /// answers GetVCP with Success ends the search. A device that fails to open, or whose
        /// handle in GlobalData.RTKDevices is IntPtr.Zero, returns its code at once instead of
        /// moving on to the next device. If every opened device answers with an error, the last
        /// GetVCP code is returned.
        /// </summary>
        internal ErrorCode GetVCPDemo(out string VCP)
        {
            VCP = string.Empty;
            ErrorCode code;
            if ((code = RTKRTKToolHandler.HidIni(out var hidList)) == ErrorCode.Success)
            {
                // A successful HidIni that finds no device reports Fail_DeviceIni_NoDevice.
                if (hidList.Count < 1) { return ErrorCode.Fail_DeviceIni_NoDevice; }
            }
            foreach (var instance in hidList)
            {
                code = RTKRTKToolHandler.OpenDevice(instance);
                if (code != ErrorCode.Success || GlobalData.RTKDevices[instance] == IntPtr.Zero)
                {
                    return code;
                }
                else
                {
                    if ((code = (RTKRTKToolHandler as IStandardFunction).GetVCP(out VCP)) == ErrorCode.Success)
                    {
                        return code;
                    }
                }
            }
            return code;
        }
        /// <summary>
        /// Uses the same device loop as GetVCPDemo, asking each opened device for its serial
        /// number.
        /// </summary>
        internal ErrorCode GetSNDemo(out string SN)
        {
            SN = string.Empty;
            ErrorCode code;
            if ((code = RTKRTKToolHandler.HidIni(out var hidList)) == ErrorCode.Success)
            {
                if (hidList.Count < 1) { return ErrorCode.Fail_DeviceIni_NoDevice; }
            }
            foreach (var instance in hidList)
            {
                code = RTKRTKToolHandler.OpenDevice(instance);
                if (code != ErrorCode.Success || GlobalData.RTKDevices[instance] == IntPtr.Zero)
                {
                    return code;
                }
                else
                {
                    if ((code = (RTKRTKToolHandler as IStandardFunction).GetSN(out SN)) == ErrorCode.Success)
                    {
                        return code;
                    }
                }
            }
            return code;
        }
        /// <summary>
        /// Uses the same device loop for brightness. The value starts at 255 and stays at 255 only
        /// when the loop makes no device call.
        /// </summary>
        internal ErrorCode GetBrightDemo(out byte bright)
        {
            bright = 255;
            ErrorCode code;
            if ((code = RTKRTKToolHandler.HidIni(out var hidList)) == ErrorCode.Success)
            {
                if (hidList.Count < 1) { return ErrorCode.Fail_DeviceIni_NoDevice; }
            }
            foreach (var instance in hidList)
            {
                code = RTKRTKToolHandler.OpenDevice(instance);
                if (code != ErrorCode.Success || GlobalData.RTKDevices[instance] == IntPtr.Zero)
                {
                    return code;
                }
                else
                {
                    if ((code = (RTKRTKToolHandler as IStandardFunction).GetBrightDemo(out bright)) == ErrorCode.Success)
                    {
                        return code;
                    }
                }
            }
            return code;
        }
        #endregion


        /// <summary>
        /// An exception from the handler call is logged and turned into an empty sequence, so
        /// callers get no exception from this call.
        /// </summary>
        internal IEnumerable<(string USBPath, string MonitorID)> EnumDDCDevices()
        {
            try
            {
                return RTKRTKToolHandler.EnumDDCDevices();
            }
            catch (Exception ex)
            {
                Logger.PrintError(ex);
                return Array.Empty<(string, string)>();
            }
        }

        /// <summary>
        /// Because data is a params array, callers can pass command bytes inline. The code and
        /// reply bytes come straight from the handler.
        /// </summary>
        internal (ErrorCode code, byte[] data) GetDDC(string id, params byte[] data)
        {
            return (RTKRTKToolHandler.GetDDC(id, data));
        }

        internal ErrorCode SetDDC(string id, params byte[] data)
        {
            return (RTKRTKToolHandler.SetDDC(id, data));
        }


        internal ErrorCode GetVCP(string id, out string VCP)
        {
            return RTKRTKToolHandler.GetVCP(id, out VCP);
        }

        internal ErrorCode GetSN(string id, out string SN)
        {
            return RTKRTKToolHandler.GetSN(id, out SN);
        }

        /// <summary>
        /// On success, version, model name and panel name are copied from OTAData.cMonitorInfo,
        /// which is read right after the handler call. On failure the returned object keeps its
        /// default values.
        /// </summary>
        internal (uint code, MonitorInformation monitorInfo) GetMonitorInfo(string modelName)
        {
            var info = new MonitorInformation();
            ErrorCode code;
            if ((code = RTKRTKToolHandler.GetMonitorInfo(modelName)) == ErrorCode.Success)
            {
                info.ScalerFirmwareVersion = RTKRTKToolHandler.OTAData.cMonitorInfo.strFWVersion;
                info.ScalerModelName = RTKRTKToolHandler.OTAData.cMonitorInfo.strFWModelNameInfo;
                info.ScalerBomInfo = RTKRTKToolHandler.OTAData.cMonitorInfo.strFWPanelName;
                Logger.PrintInformation($"[GetMonitorInfo] Got MonitorInfo ScalerFirmwareVersion = {info.ScalerFirmwareVersion}, ScalerModelName = {info.ScalerModelName}, ScalerBomInfo = {info.ScalerBomInfo}");
                return ((uint)code, info);
            }

            Logger.PrintWarning($"[GetMonitorInfo] Get Monitor Info Fail : Function GetMonitorInfo() return {code}.");
            return ((uint)code, info);
        }

        /// <summary>
        /// Extracts the update image from fwFile, flashes it on a worker task, and reports progress
        /// through the callback. disableCheck is passed unchanged to FirmwareUpdate.
        /// </summary>
        internal ErrorCode UpdateFirmversion(string fwFile, Action<double> progress, bool disableCheck = false)
        {
            // If extraction fails, the method returns before any progress is reported.
            if (!ExtractFile(fwFile, out string updateBin))
            {
                return ErrorCode.Fail_UpdateFirmversion_ExtractFile;
            }

            // Progress is reported as 0 before the worker starts. The null-conditional call allows
            // callers to pass no callback.
            progress?.Invoke(0);

            // Flashing runs on a thread-pool task so that WaitWithProgress can poll
            // GetProgramProgress and forward the values to progress while the update is running.
            var task = Task<ErrorCode>.Run(() =>
            {
                return RTKRTKToolHandler.FirmwareUpdate(updateBin, disableCheck);
            });

            return WaitWithProgress(task, progress, RTKRTKToolHandler.GetProgramProgress);
        }
    }
}
