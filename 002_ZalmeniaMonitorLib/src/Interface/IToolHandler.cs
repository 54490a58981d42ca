/*
 * Firmware update is guarded here and the flashing itself is handed off. FirmwareUpdate can first
 * require the bin file name to contain the monitor's model name, and may derive the flash base
 * address from the dual image bank. It then loads the file into the shared OTA data and checks its
 * size and end bank. Only then does it call ISPFlow, which works from the same OTA data.
 */
using System;
using Zalmenia.Monitor.Lib.Data;

namespace Zalmenia.Monitor.Lib.Interface
{
    internal interface IToolHandler : IStandardFunction
    {
        internal ErrorCode ISPFlow(String binFilePath);

        /// <summary>
        /// With disableCheck false, a null cMonitorInfo, an empty model name or the default empty
        /// path all end in Fail_FirmwareUpdate_InvalidFileName. The caller's status from ISPFlow is
        /// returned unchanged.
        /// </summary>
        public ErrorCode FirmwareUpdate(CMonitorInfo cMonitorInfo, String binFilePath = "", Boolean disableCheck = false)
        {
            if (!disableCheck)
            {
                if (cMonitorInfo != null && !String.IsNullOrEmpty(cMonitorInfo.strFWModelNameInfo) && binFilePath.Contains(cMonitorInfo.strFWModelNameInfo))
                {
                    // An address already marked valid is kept. Otherwise a positive bank N gives N
                    // * 64 KiB, so bank 2 gives 131072 (0x20000).
                    if (!this.GetOTAData().FWBaseAddrInFlash.isValid)
                    {
                        // 如果没从协议中取得对应的物理地址，则使用DualImageBank的方式进行判断
                        if (cMonitorInfo.iDualImageBank > 0)
                        {
                            this.GetOTAData().FWBaseAddrInFlash.data = cMonitorInfo.iDualImageBank * 64 * 1024;
                        }
                    }
                }
                else
                {
                    Logger.LogInfo("binFilePath Error:" + binFilePath);
                    return ErrorCode.Fail_FirmwareUpdate_InvalidFileName;
                }
            }

            // The file is read into G_ProgramData, and G_ProgramSize is set through the ref. A
            // false result means the read failed.
            if (Utils.FileBinaryReader(binFilePath, this.GetOTAData().G_ProgramData, ref this.GetOTAData().G_ProgramSize, 1024))
            {
                if (this.GetOTAData().G_ProgramSize < 1024)
                {
                    Logger.LogInfo("binFilePath Error:" + binFilePath);
                    return ErrorCode.Fail_FirmwareUpdate_InvalidFileSize;
                }

                // This is the 64 KiB block where the image ends. For example, base 0x20000 with
                // size 0x30000 gives 2 + 3 = 5. Anything above 0xFF is rejected.
                var bank = (Int32)(this.GetOTAData().FWBaseAddrInFlash.data / 0x10000 + this.GetOTAData().G_ProgramSize / 0x10000);
                if (bank > 0xFF)
                {
                    Logger.PrintError($"Invalid EndBlock = {bank:X2}");
                    return ErrorCode.Fail_FirmwareUpdate_InvalidFileSize;
                }
            }
            else
            {
                return ErrorCode.Fail_FirmwareUpdate_ReadFile;
            }

            // Runs only after every check above has passed.
            var status = this.ISPFlow(binFilePath);

            if (status != ErrorCode.Success)
            {
                Logger.LogInfo($"ISPFlow fail {status}");
            }

            return status;
        }
    }
}
