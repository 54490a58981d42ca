/*
 * Drives a Realtek (RTK) scaler reached through a VIA hub's USB handle, exposing one object
 * through several interfaces. Generic I2C calls are forwarded to the IVIAToolHandler commands. RTK
 * writes put the RTK flash write address in front of the payload and split anything longer than 32
 * bytes into a start frame followed by data frames. Both GetOTAData implementations return the
 * same OTAData instance, so ISP settings, the read-flash flag and progress are shared between the
 * standard functions and the RTK command flow. The static GetMonitorInfo helpers query identity
 * data through any IStandardFunction, making up to three attempts with 150 ms pauses between them.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Zalmenia.Monitor.Lib.Interface;
using Zalmenia.Monitor.Lib.Data;


namespace Zalmenia.Monitor.Lib.HubVIA
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
    internal class VIARTKToolHandler : IVIAToolHandler, IToolHandler, IStandardFunction, II2CInterfaceBase, IRTKCommands
    {
        /// <summary>
        /// Chunk size for split writes and the fixed buffer length for reads.
        /// </summary>
        const ushort viaCommandLength = 32;
        internal nint UsbHandle { get; set; }
        /// <summary>
        /// Holds the per-scaler OTA state that the setters below write and ProgramProgress reads.
        /// </summary>
        internal OTAData OTAData = OTAData.GetOTAData(nameof(HubScalerType.VIA_RTK));
        
        public VIARTKToolHandler(nint handle)
        {
            UsbHandle = handle;
        }
        OTAData IStandardFunction.GetOTAData()
        {
            return OTAData;
        }

        OTAData IRTKCommands.GetOTAData()
        {
            return OTAData;
        }

        nint IVIAToolHandler.GetUsbHandle()
        {
            return UsbHandle;
        }

        /// <summary>
        /// Passes the same buffer, length, retry count and timeout straight to the VIA write
        /// command; I2CRead below does the same for reads.
        /// </summary>
        bool II2CInterfaceBase.I2CWrite(byte[] data, ushort length, int reapeatCount, int timeout)
        {
            return ((IVIAToolHandler)this).I2CWriteCmd(data, length, reapeatCount, timeout);
        }

        bool II2CInterfaceBase.I2CRead(byte[] data, ushort length, int reapeatCount, int timeout)
        {
            return ((IVIAToolHandler)this).I2CReadCmd(data, length, reapeatCount, timeout);
        }

        bool IRTKCommands.GetIsReadFlashData()
        {
            return OTAData.ReadFlashData;
        }

        void IRTKCommands.SetIsReadFlashData(bool readFlashData)
        {
            OTAData.ReadFlashData = readFlashData;
        }

        public void SetFWBaseAddrInFlash(uint fwBaseAddrInFlashTmp)
        {
            // The true in the tuple marks the address as explicitly set; BootFlagAddress instead
            // takes its flag from the caller.
            OTAData.FWBaseAddrInFlash = (true, fwBaseAddrInFlashTmp);
        }
        public void SetBootFlagAddress(bool result, int address)
        {
            OTAData.BootFlagAddress = (result, address);
        }
        public int ProgramProgress => (int)OTAData.ProgramProgress;

        bool IRTKCommands.I2CWrite(params byte[] ucValue)
        {
            if (GlobalData.DEBUG_MODE) Logger.LogDebug($"VIA_RTK I2C Write: {Logger.ToLog(ucValue)}");

            // The frame is the payload plus one leading byte for the RTK flash write address, so a
            // 3-byte payload is sent as 4 bytes in a single I2CWriteCmd.
            byte[] m_WriteData = new byte[ucValue.Length + 1];

            m_WriteData[0] = VIA_Constants.I2C_Slave_AdrFlash_RTK_Write;
            ucValue.CopyTo(m_WriteData, 1);
            var dataLength = m_WriteData.Length;
            
            // Example with a 40-byte payload, giving 41 bytes: the start call sends bytes 0 and 1,
            // the first loop pass sends bytes 2 to 33 through DataNP, and the second pass sends
            // the last 7 bytes through DataP and exits.
            if (dataLength > viaCommandLength)
            {
                var tmp_WriteData = new byte[viaCommandLength];
                tmp_WriteData[0] = m_WriteData[0];
                tmp_WriteData[1] = m_WriteData[1];
                // Only the address and the first payload byte go out with the start call, so the
                // chunks that follow begin at index 2.
                if (!((IVIAToolHandler)this).I2CWriteCmd_Start(tmp_WriteData, 2, 3, 177))
                    return false;
                
                for (int i = 2; i < dataLength; i = i + viaCommandLength)
                {
                    // The test uses >=, so a chunk that ends exactly at the frame end is sent as
                    // the final DataP and never as DataNP.
                    if (i + viaCommandLength >= dataLength)
                    {
                        // tmp_WriteData is reused for every chunk, and the length argument limits
                        // what is sent from it.
                        Array.Copy(m_WriteData, i, tmp_WriteData, 0, dataLength - i);
                        if (((IVIAToolHandler)this).I2CWriteCmd_DataP(tmp_WriteData, (ushort)(dataLength - i), 3, 177))
                            break;
                        else
                            return false;
                    }
                    Array.Copy(m_WriteData, i, tmp_WriteData, 0, viaCommandLength);
                    if (!((IVIAToolHandler)this).I2CWriteCmd_DataNP(tmp_WriteData, viaCommandLength, 3, 177))
                        return false;
                }
                return true;
            }
            else
                return ((IVIAToolHandler)this).I2CWriteCmd(m_WriteData, (ushort)(dataLength), 3, 177);
        }

        bool IRTKCommands.I2CRead(byte ucValue, out byte[] data)
        {
            int dataLength = 2;
            // data first carries the two-byte request (write address and register byte); it is
            // then replaced by a 32-byte buffer whose first byte is the read address.
            data = new byte[2];
            data[0] = VIA_Constants.I2C_Slave_AdrFlash_RTK_Write; //write address
            data[1] = ucValue;
            // If this start call fails, the out array is still the two-byte request.
            if (!((IVIAToolHandler)this).I2CWriteCmd_Start(data, (ushort)dataLength, 3, 177))
                return false;

            data = new byte[viaCommandLength];
            data[0] = VIA_Constants.I2C_Slave_AdrFlash_RTK_Read;
            if (!((IVIAToolHandler)this).I2CReadCmd(data, viaCommandLength, 3, 177))
                return false;
            // The empty DataP call follows the read and completes the transaction; if it fails,
            // the read is reported as failed even though the buffer was already filled.
            if (!((IVIAToolHandler)this).I2CWriteCmd_DataP(Array.Empty<byte>(), 0, 3, 177))
                return false;

            if (GlobalData.DEBUG_MODE) Logger.LogDebug($"VIA_RTK I2C Read {ucValue:X2}: {Logger.ToLog(data)}");
            return true;
        }

        /// <summary>
        /// Polls a register until its masked first byte matches. For example, checkValue 0x01 with
        /// checkResult 0x00 waits for bit 0 to clear. Any read failure ends the poll at once with
        /// false, and running out of time also returns false. A timeout of zero or less skips the
        /// loop and returns false.
        /// </summary>
        bool IRTKCommands.I2CReadAndCheck(byte ucValue, byte checkValue, byte checkResult, double timeout)
        {
            bool result = false;
            DateTime startTime = DateTime.Now;
            double messureTime = timeout;

            // In debug mode the window is tripled, which allows for the time spent logging each
            // read.
            if (GlobalData.DEBUG_MODE) messureTime = timeout * 3;

            while (Utils.GetTimeSpan(startTime, DateTime.Now) < messureTime)
            {
                if (!((IRTKCommands)this).I2CRead(ucValue, out byte[] data))
                {
                    Thread.Sleep(2);
                    Logger.Print("[IRTKCommands.I2CReadAndCheck] | ERROR | RH_I2CRead return false");
                    return false;
                }
                if ((data[0] & checkValue) == checkResult)
                {
                    result = true;
                    break;
                }
                // A 2 ms pause between reads keeps the polling from saturating the bus.
                Thread.Sleep(2);
            }
            return result;
        }

        ErrorCode IToolHandler.ISPFlow(string binFilePath)
        {
            // These OTAData settings and the bin path must be in place before IRTKCommands.ISPFlow
            // runs, because it reads them from the shared OTAData.
            OTAData.MaxWriteDataLength = 256;
            OTAData.IgnoreResetResult = true;

            OTAData.BinFilePath = binFilePath;
            return ((IRTKCommands)this).ISPFlow();
        }

        /// <summary>
        /// Shared by the RTK scaler behind a VIA hub and behind an RTK hub: handler is the bridge
        /// the DDC requests go through.
        /// </summary>
        internal static ErrorCode GetMonitorInfo(IStandardFunction handler, ref CMonitorInfo cMonitorInfo, string modelName)
        {
            ErrorCode monitorInfoResult = ErrorCode.Success;
            for (int iTry = 1; iTry <= 3; iTry++)
            {
                // A failed model-name read skips the whole chain, and the next attempt starts from
                // the beginning.
                monitorInfoResult = handler.GetModelName(ref cMonitorInfo);
                if (monitorInfoResult == ErrorCode.Success)
                {
                    // A model-name mismatch returns immediately and is never retried.
                    if (!Utils.CheckTargetModelName(ref cMonitorInfo, modelName)) return ErrorCode.Fail_GetModelName_NotTarget;
                    // Only called for its effect; the scaler type result and error code are
                    // ignored here.
                    handler.GetScalerType(out string _);

                    // When the BOM string is readable, the chain continues with dual image, boot
                    // flag and version. When it fails for another reason, only panel name and
                    // version are read.
                    monitorInfoResult = handler.GetBOMString(ref cMonitorInfo);

                    if (monitorInfoResult == ErrorCode.Success)
                    {
                        monitorInfoResult = handler.GetDualImage(ref cMonitorInfo);
                        if (monitorInfoResult == ErrorCode.Success)
                        {
                            monitorInfoResult = handler.GetBootFlagAddress(out _);
                            if (monitorInfoResult == ErrorCode.Success)
                                monitorInfoResult = handler.GetVersion(ref cMonitorInfo);
                        }
                    }
                    else
                    {
                        if (monitorInfoResult == ErrorCode.Fail_GetBOMString_NotSupport)
                        {
                            // A scaler without BOM support gets its firmware fields cleared and
                            // returns without any retry.
                            cMonitorInfo.strFWModelNameInfo = string.Empty;
                            cMonitorInfo.strFWPanelName = string.Empty;
                            cMonitorInfo.strFWVersion = string.Empty;
                            cMonitorInfo.iDualImageBank = 0;
                            return monitorInfoResult; //no support bom will not get other information.
                        }
                        else
                        {
                            monitorInfoResult = handler.GetPanelName(ref cMonitorInfo);
                            if (monitorInfoResult == ErrorCode.Success)
                            {
                                monitorInfoResult = handler.GetVersion(ref cMonitorInfo);
                            }
                        }
                    }
                }
                if (monitorInfoResult == ErrorCode.Success)
                {
                    break;
                }
                else
                {
                    // The pause also happens after the third failed attempt, before the result is
                    // returned.
                    Thread.Sleep(150);
                }
            }
            Logger.LogInfo("cMonitorInfo:" + cMonitorInfo.ToString());
            return monitorInfoResult;
        }

        /// <summary>
        /// Records every query as name mapped to [error code text, value or empty string]. Only
        /// model name, panel name and version failures set the returned code. BOM, dual image, boot
        /// flag and scaler type are recorded only.
        /// </summary>
        internal static ErrorCode GetMonitorInfo(IStandardFunction handler, out Dictionary<string, string[]> monitorInfo, ref CMonitorInfo cMonitorInfo, string modelName)
        {
            ErrorCode monitorInfoResult = ErrorCode.Success;
            cMonitorInfo = new CMonitorInfo();
            monitorInfo = new Dictionary<string, string[]>();
            for (int iTry = 1; iTry <= 3;iTry++)
            {
                monitorInfoResult = ErrorCode.Success;
                // Rebuilt on each attempt, so the caller sees only the last attempt's entries.
                monitorInfo = new Dictionary<string, string[]>();
                ErrorCode getInfoErrorCode = handler.GetModelName(ref cMonitorInfo);
                // On a mismatch the method returns right after the model-name read, before any
                // entry is added for this attempt, so monitorInfo comes back empty.
                if (getInfoErrorCode == ErrorCode.Success && !Utils.CheckTargetModelName(ref cMonitorInfo, modelName)) return ErrorCode.Fail_GetModelName_NotTarget;
                monitorInfo.Add("ModelName", new string[] { string.Format("{0}", getInfoErrorCode), getInfoErrorCode == ErrorCode.Success ? cMonitorInfo.strFWModelNameInfo : "" });
                if (getInfoErrorCode != ErrorCode.Success)
                {
                    monitorInfoResult = getInfoErrorCode;
                }

                getInfoErrorCode = handler.GetPanelName(ref cMonitorInfo);
                monitorInfo.Add("PanelName",    new string[] { string.Format("{0}", getInfoErrorCode), getInfoErrorCode == ErrorCode.Success ? cMonitorInfo.strFWPanelName : "" });
                if (getInfoErrorCode != ErrorCode.Success)
                {
                    monitorInfoResult = getInfoErrorCode;
                }

                getInfoErrorCode = handler.GetVersion(ref cMonitorInfo);
                monitorInfo.Add("FWVersion",    new string[] { string.Format("{0}", getInfoErrorCode), getInfoErrorCode == ErrorCode.Success ? cMonitorInfo.strFWVersion : "" });
                if (getInfoErrorCode != ErrorCode.Success)
                {
                    monitorInfoResult = getInfoErrorCode;
                }

                getInfoErrorCode = handler.GetBOMString(ref cMonitorInfo);
                monitorInfo.Add("BOMString",    new string[] { string.Format("{0}", getInfoErrorCode), getInfoErrorCode == ErrorCode.Success ? cMonitorInfo.strFWPanelName : "" });
                
                getInfoErrorCode = handler.GetDualImage(ref cMonitorInfo);
                // The bank is also shown as a flash offset of bank × 64 KiB. For example, bank 2
                // gives "0x2 (FWBaseAddrInFlash : 0x20000)".
                monitorInfo.Add("DualImageBank", new string[] { string.Format("{0}", getInfoErrorCode), getInfoErrorCode == ErrorCode.Success
                    ? "0x" + cMonitorInfo.iDualImageBank.ToString("X") + " (FWBaseAddrInFlash : 0x" + (cMonitorInfo.iDualImageBank * 64 * 1024).ToString("X") + ")"
                    : "" });
                
                getInfoErrorCode = handler.GetBootFlagAddress(out int bootFlagAddress);
                monitorInfo.Add("BootFlagAddress", new string[] { string.Format("{0}", getInfoErrorCode), getInfoErrorCode == ErrorCode.Success
                    ? "0x" + bootFlagAddress.ToString("X8")
                    : "" });

                getInfoErrorCode = handler.GetScalerType(out string scalerType);
                monitorInfo.Add("ScalerType", new string[] { string.Format("{0}", getInfoErrorCode), getInfoErrorCode == ErrorCode.Success
                    ? scalerType
                    : "" });
                // A successful scaler-type read ends the attempts even when a tracked query
                // failed, and that failure is still returned.
                if (getInfoErrorCode == ErrorCode.Success)
                {
                    break;
                }
                Thread.Sleep(150);
                // Another attempt is made only when both the scaler-type read and at least one
                // tracked query failed.
                if (monitorInfoResult == ErrorCode.Success)
                {
                    break;
                }
            }
            return monitorInfoResult;
        }
    }
}
