/*
 * Updates a monitor scaler's flash firmware over I2C for the VIA_MTK hub type, and reads the
 * monitor's model name, panel name, firmware version, BOM string, dual-image bank and scaler type.
 * All device access goes through the IVIAToolHandler I2C command methods, using 32-byte buffers
 * whose first byte is 0x92, 0x93, 0xB2 or 0xB3. The ISP flow has a fixed order: serial-debug and
 * single-step entry, lifting write protection, the ISP entry frame, a flash ID check, erase,
 * program, status restore, verify, and exit. Lifting write protection uses an OTAConfig.json
 * beside the firmware file, a register sequence chosen by scaler name, or a default sequence.
 * Erase, program and verify take the image, its size and the flash base address from the shared
 * OTAData record, and the flow writes its progress back into that record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Zalmenia.Com.Lib;
using Zalmenia.Monitor.Lib.Data;
using Zalmenia.Monitor.Lib.Interface;
using Zalmenia.Monitor.Lib.Services;

namespace Zalmenia.Monitor.Lib.HubVIA
{
    /// <summary>
    /// Tool handler behind IVIAToolHandler that holds only the USB handle and the OTAData record;
    /// every register, flash and config step is an I2C command issued through the interface methods
    /// on this instance.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
    internal class VIAMTKToolHandler : IVIAToolHandler
    {
        #region -- 关键参数 --
        /// <summary>
        /// GPIO输出电平控制寄存器-高位地址
        /// </summary>
        private const byte GPIOOutRegAddrH = 0x04;
        /// <summary>
        /// GPIO输出电平控制寄存器-低位地址
        /// </summary>
        private const byte GPIOOutRegAddrL = 0x26;
        /// <summary>
        /// GPIO使能寄存器-高位地址
        /// </summary>
        private const byte GPIOEnableRegAddrH = 0x04;
        /// <summary>
        /// GPIO使能寄存器-低位地址
        /// </summary>
        private const byte GPIOEnableRegAddrL = 0x28;
        /// <summary>
        /// 工具的USB句柄
        /// </summary>
        internal IntPtr UsbHandle { get; set; }
        /// <summary>
        /// Update record fetched with the key HubScalerType.VIA_MTK.ToString(). The ISP methods get
        /// the firmware path, image bytes (G_ProgramData), image size (G_ProgramSize), flash base
        /// address, scaler type and progress from it.
        /// </summary>
        internal OTAData OTAData = OTAData.GetOTAData(HubScalerType.VIA_MTK.ToString());

        #endregion
        /// <summary>
        /// Only stores the handle; no I2C traffic happens until a method is called.
        /// </summary>
        public VIAMTKToolHandler(IntPtr handle)
        {
            UsbHandle = handle;
        }

        /// <summary>
        /// Returns the handle passed to the constructor, or the one set later through UsbHandle.
        /// </summary>
        IntPtr IVIAToolHandler.GetUsbHandle()
        {
            return UsbHandle;
        }

        OTAData IStandardFunction.GetOTAData() => OTAData;


        /// <summary>
        /// The generic I2C entry points forward their arguments unchanged to the IVIAToolHandler
        /// command methods, so callers that hold only II2CInterfaceBase reach the same transport.
        /// </summary>
        bool II2CInterfaceBase.I2CWrite(byte[] data, ushort length, int reapeatCount, int timeout)
        {
            return ((IVIAToolHandler)this).I2CWriteCmd(data, length, reapeatCount, timeout);
        }

        bool II2CInterfaceBase.I2CRead(byte[] data, ushort length, int reapeatCount, int timeout)
        {
            return ((IVIAToolHandler)this).I2CReadCmd(data, length, reapeatCount, timeout);
        }

        /// <summary>
        /// OTAConfigService is one shared Instance, so the callbacks set through this property are
        /// set on that shared object, and each ExecOTAConfig call made from here sets them again
        /// first.
        /// </summary>
        private OTAConfigService OTAConfigService => OTAConfigService.Instance;

        /// <summary>
        /// 升级进度
        /// </summary>
        public int ProgramProgress => (int)OTAData.ProgramProgress;

        /// <summary>
        /// 设置监视器固件的基准地址
        /// </summary>
        /// <param name="fwBaseAddrInFlashTmp">固件的基准地址</param>
        public void SetFWBaseAddrInFlash(uint fwBaseAddrInFlashTmp)
        {
            // Item1 marks the address as set. Program, erase and verify read only Item2 and add it
            // to each offset they send.
            OTAData.FWBaseAddrInFlash = (true, fwBaseAddrInFlashTmp);
        }

        internal bool ExecOTAConfig(string path)
        {
            // Installs the MTK write/read callbacks and clears the RTK ones before execution, so
            // the config's I2C steps go to this handler's device.
            OTAConfigService.SetFunction_MTK(((IVIAToolHandler)this).I2CWriteCmd, ((IVIAToolHandler)this).I2CReadCmd);
            OTAConfigService.SetFunction_RTK(null, null);
            return OTAConfigService.ExecOTAConfig(path);
        }

        /// <summary>
        /// 重置工具
        /// </summary>
        /// <returns></returns>
        internal bool Reset() => MST_ExitIspMode();


        #region -- 3.0.1 查询关于升级的信息 --

        /// <summary>
        /// 获取一键升级所需关键信息
        /// </summary>
        /// <param name="cMonitorInfo">监视器信息类</param>
        /// <param name="modelName">型号名</param>
        /// <returns>执行情况ErrorCode</returns>
        public ErrorCode GetMonitorInfo(ref CMonitorInfo cMonitorInfo, string modelName)
        {
            // Up to three attempts. cTryTimes starts at 1, and the post-increment test passes for
            // 1 and 2 and stops at 3. A failed attempt sleeps 150 ms, the last one included.
            const byte cTryTimesMax = 3;
            byte cTryTimes = 1;
            ErrorCode eResult;

            do
            {
                // GetModelName exec success
                if ((eResult = ((IStandardFunction)this).GetModelName(ref cMonitorInfo)) == ErrorCode.Success)
                {
                    // Check ModelName In AvailableMonitor
                    if (!Utils.CheckTargetModelName(ref cMonitorInfo, modelName))
                    {
                        // A model name that is read but is not the target ends the query at once,
                        // with no retry.
                        return ErrorCode.Fail_GetModelName_NotTarget;
                    }

                    ((IStandardFunction)this).GetScalerType(out _);

                    // The return value of GetScalerType above is discarded. The BOM result picks
                    // the path: success reads the dual-image bank and then the version; NotSupport
                    // blanks the fields and returns; any other failure falls back to panel name
                    // and then version.
                    ErrorCode eBOMResult = ((IStandardFunction)this).GetBOMString(ref cMonitorInfo);
                    if (eBOMResult == ErrorCode.Success)
                    {
                        // GetDualImage, then GetVersion
                        if ((eResult = ((IStandardFunction)this).GetDualImage(ref cMonitorInfo)) == ErrorCode.Success)
                        {
                            eResult = ((IStandardFunction)this).GetVersion(ref cMonitorInfo);
                        }
                    }
                    // Fail_GetBOMString_NotSupport
                    else if (eBOMResult == ErrorCode.Fail_GetBOMString_NotSupport)
                    {
                        // Modify output string
                        cMonitorInfo.strFWModelNameInfo = string.Empty;
                        cMonitorInfo.strFWPanelName = string.Empty;
                        cMonitorInfo.strFWVersion = string.Empty;
                        cMonitorInfo.iDualImageBank = 0;
                        // NotSupport is returned at once after the model, panel and version
                        // strings are emptied and the bank is set to 0, and no further attempt is
                        // made.
                        return eBOMResult;
                    }
                    else
                    {
                        // GetPanelName, then GetVersion
                        if ((eResult = ((IStandardFunction)this).GetPanelName(ref cMonitorInfo)) == ErrorCode.Success)
                        {
                            eResult = ((IStandardFunction)this).GetVersion(ref cMonitorInfo);
                        }
                    }
                }

                // eResult holds the code of the last step run; when GetModelName itself fails, it
                // holds that failure and the attempt is repeated.
                if (eResult == ErrorCode.Success)
                {
                    break;
                }

                System.Threading.Thread.Sleep(150);

            } while (cTryTimes++ < cTryTimesMax);

            // The record is logged whether or not the query succeeded.
            Logger.LogInfo("cMonitorInfo:" + cMonitorInfo.ToString());
            return eResult;
        }


        /// <summary>
        /// Diagnostic variant that runs every query in turn and records each one as {ErrorCode
        /// text, value or empty string} under a fixed key. result keeps the last failing code among
        /// model name, panel name and version only; the BOM, dual-image and scaler-type codes
        /// appear only in the dictionary.
        /// </summary>
        public ErrorCode GetMonitorInfo(out Dictionary<string, string[]> monitorInfo, ref CMonitorInfo cMonitorInfo, string modelName)
        {
            byte cTryTimes = 1;
            // The caller's record is replaced by a new one, so values from an earlier query are
            // not carried into this one.
            cMonitorInfo = new CMonitorInfo();
            ErrorCode result;

            do
            {
                result = ErrorCode.Success;
                // Both result and the dictionary are rebuilt on each attempt, so the output
                // reflects the final attempt only.
                monitorInfo = new Dictionary<string, string[]>();

                var res1 = ((IStandardFunction)this).GetModelName(ref cMonitorInfo);
                // A failed model-name read is recorded and the other queries still run. Only a
                // model name that is read and is not the target returns early, and then
                // monitorInfo holds nothing from this attempt.
                if (res1 == ErrorCode.Success && !Utils.CheckTargetModelName(ref cMonitorInfo, modelName))
                {
                    return ErrorCode.Fail_GetModelName_NotTarget;
                }
                monitorInfo.Add("ModelName", new string[] { $"{res1}", res1 == ErrorCode.Success ? cMonitorInfo.strFWModelNameInfo : "" });
                if (res1 != ErrorCode.Success)
                    result = res1;

                var res2 = ((IStandardFunction)this).GetPanelName(ref cMonitorInfo);
                monitorInfo.Add("PanelName", new string[] { $"{res2}", res2 == ErrorCode.Success ? cMonitorInfo.strFWPanelName : "" });
                if (res2 != ErrorCode.Success)
                    result = res2;

                var res3 = ((IStandardFunction)this).GetVersion(ref cMonitorInfo);
                monitorInfo.Add("FWVersion", new string[] { $"{res3}", res3 == ErrorCode.Success ? cMonitorInfo.strFWVersion : "" });
                if (res3 != ErrorCode.Success)
                    result = res3;

                var res4 = ((IStandardFunction)this).GetBOMString(ref cMonitorInfo);
                monitorInfo.Add("BOMString", new string[] { $"{res4}", res4 == ErrorCode.Success ? cMonitorInfo.strFWPanelName : "" });

                var res5 = ((IStandardFunction)this).GetDualImage(ref cMonitorInfo);
                // The bank is also shown as a flash address at 64 KiB per bank. For example, bank
                // 2 gives 2 * 64 * 1024 = 0x20000.
                monitorInfo.Add("DualImageBank", new string[] { $"{res5}", res5 == ErrorCode.Success ? "0x" + cMonitorInfo.iDualImageBank.ToString("X") + " (FWBaseAddrInFlash : 0x" + (cMonitorInfo.iDualImageBank * 64u * 1024u).ToString("X") + ")" : "" });

                var res6 = ((IStandardFunction)this).GetScalerType(out string str);
                monitorInfo.Add("ScalerType", new string[] { $"{res6}", res6 == ErrorCode.Success ? str : "" });

                // The loop ends when the scaler type was read. Otherwise it pauses 150 ms and ends
                // if model name, panel name and version all succeeded, or else tries again, for
                // three attempts at most.
                if (res6 == ErrorCode.Success)
                {
                    break;
                }
                Thread.Sleep(150);

                if (result == ErrorCode.Success)
                {
                    break;
                }
            } while (cTryTimes++ < 3);

            return result;
        }

        /// <summary>
        /// 获取连接监视器IC ID
        /// </summary>
        /// <param name="ic">监视器IC ID</param>
        /// <returns></returns>
        internal ErrorCode GetScalerIC(ref int ic)
        {
            // Forwards to the IStandardFunction implementation through an explicit interface cast.
            return ((IStandardFunction)this).GetScalerIC(ref ic);
        }

        #endregion

        #region -- 3.0.2 ISP流程 --

        /// <summary>
        /// The path is stored first because DisableWriteProtect looks for OTAConfig.json in its
        /// folder. Each failing step logs and returns its own ErrorCode, and progress moves through
        /// 0, 10, 30, 70 and 100 as the steps complete.
        /// </summary>
        ErrorCode IToolHandler.ISPFlow(string binFilePath)
        {
            OTAData.BinFilePath = binFilePath;
            OTAData.ProgramProgress = 0d;

            // 启动ISP模式
            if (Enter_IspMode() == false)
            {
                Logger.LogError("Enter_IspMode = fail");
                return ErrorCode.Fail_ISPFlow_Enter_IspMode;
            }

            // 解除写保护
            if (DisableWriteProtect() == false)
            {
                Logger.LogError("DisableWriteProtect = fail");
                return ErrorCode.Fail_ISPFlow_DisableFlashHardwareWriteProtection;
            }

            // 写入默认值
            if (SetDefaultValue() == false)
            {
                Logger.LogError("SetDefaultValue = fail");
                return ErrorCode.Fail_ISPFlow_SetDefaultValue;
            }

            // 读取ID
            if (!Utils.TryActionRepeat(() => MST_ISPRead_ID() >= 0x04, 10, 177))
            {
                // Reached when no repetition produced an ID of 4 or more. MST_ISPRead_ID maps byte
                // 0x12..0x17 to 1..6, so only 0x15, 0x16 or 0x17 pass.
                Logger.LogError("wait for ready");
                return ErrorCode.Fail_ISPFlow_MST_ISPRead_ID;
            }
            // Next, the original flash status byte is saved in cStatus, the flash is
            // write-enabled, and its status is set to 0. cStatus is written back only after
            // programming, just before verification.
            OTAData.ProgramProgress = 10;

            // 读取flash保护状态
            byte cStatus = MST_ISPReadStatus();
            // 写入使能
            MST_ISPWriteEnable();
            // 写入Flash状态寄存器
            MST_ISPWriteStatus(0);
            // 轮询等待flash是否busy (0：not busy;1:busy)
            if (!Utils.TryActionRepeat(() => !Utils.HandleResult(MST_ISPReadStatus()), 10, 177))
            {
                // A flash that stays busy after the status write is only logged. The flow goes on
                // to the erase, which does its own busy polling.
                Logger.LogError("wait for flash busy status fail");
            }
            // Flash的编译和擦除操作
            if (ISP_ProgramErase() == false)
            {
                Logger.LogError("ISP_ProgramErase fail");
                return ErrorCode.Fail_ISPFlow_ISP_ProgramErase;
            }
            OTAData.ProgramProgress = 30;

            // Flash写入固件数据
            if (ISP_ChipProgram() == false)
            {
                // A first failure is logged and the whole image is programmed again once from
                // offset 0; only a second failure ends the flow.
                Logger.LogError("ISP_ChipProgram fail");
                if (ISP_ChipProgram() == false)
                {
                    return ErrorCode.Fail_ISPFlow_WriteData;
                }
            }
            OTAData.ProgramProgress = 70;

            // 恢复到初始保护状态
            MST_ISPWriteStatus(cStatus);

            //  数据校验
            if (ISP_VerifyCheck() == false)
            {
                Logger.LogError("ISP_VerifyCheck fail");
                return ErrorCode.Fail_ISPFlow_ISP_VerifyCheck;
            }
            // MST_ExitIspMode is reached only when every step has succeeded. Each earlier return
            // skips it and leaves the device in whatever mode it had reached.
            OTAData.ProgramProgress = 100;

            // 重启监视器
            MST_ExitIspMode();
            return ErrorCode.Success;
        }

        /// <summary>
        /// 进入Flash写操作
        /// </summary>
        internal bool Enter_IspMode()
        {
            // The order is serial-debug entry, then bus control, then single-step entry. Only the
            // result of the last step is returned.
            Entry_SerialDebugMode();
            MST_IICBusCtrl();
            return Enter_SingleStepMode();
        }

        /// <summary>
        /// 解除flash硬件层写保护
        /// </summary>
        /// <returns></returns>
        internal bool DisableWriteProtect()
        {
            // Order of preference: an OTAConfig.json beside the firmware that passes TestOTAConfig
            // and then executes; otherwise a register sequence chosen by scaler name; otherwise
            // DisableWriteProtect_. A config that fails its test or its execution falls through to
            // the name-based choice.
            string binDir = Path.GetDirectoryName(OTAData.BinFilePath);
            // GetDirectoryName gives null for a null path or a root path, and then the config
            // lookup is skipped.
            if (binDir != null)
            {
                string jsonPath = Path.Combine(binDir, "OTAConfig.json");
                if (File.Exists(jsonPath))
                {
                    Logger.Print($"[DisableWriteProtect] 测试 OTA 配置文件：{jsonPath}...");
                    Logger.Print(new string('=', 100));
                    if (OTAConfigService.TestOTAConfig(jsonPath))
                    {
                        Logger.Print(new string('=', 100));
                        Logger.Print($"[DisableWriteProtect] 测试通过，将执行配置文件 {jsonPath}...");
                        Logger.Print(new string('=', 100));
                        // As in ExecOTAConfig, the shared service is given this handler's MTK
                        // callbacks and no RTK ones before it runs the file.
                        OTAConfigService.SetFunction_MTK(((IVIAToolHandler)this).I2CWriteCmd, ((IVIAToolHandler)this).I2CReadCmd);
                        OTAConfigService.SetFunction_RTK(null, null);
                        if (OTAConfigService.ExecOTAConfig(jsonPath))
                        {
                            Logger.Print(new string('=', 100));
                            Logger.Print($"[DisableWriteProtect] 执行配置文件 {jsonPath} 成功");
                            return true;
                        }
                        else
                        {
                            Logger.Print(new string('=', 100));
                            Logger.PrintError($"[DisableWriteProtect] 执行配置文件 {jsonPath} 失败！将尝试默认方法");
                        }
                    }
                    else
                    {
                        Logger.Print(new string('=', 100));
                        Logger.PrintError($"[DisableWriteProtect] 配置文件 {jsonPath} 测试失败！将尝试默认方法");
                    }
                }
                else
                {
                    Logger.Print($"[DisableWriteProtect] 未找到 OTA 配置文件 {jsonPath}，将尝试默认方法");
                }
            }
            else
            {
                Logger.PrintError($"[DisableWriteProtect] 找不到固件所在文件夹，将尝试默认方法");
            }

            // Without a valid scaler type there is no name to match, so the default GPIO sequence
            // is used.
            if (!OTAData.ScalerType.Valid)
            {
                Logger.PrintWarn($"[DisableWriteProtect] 未获取 scalerType，将使用默认方法");
                return DisableWriteProtect_();
            }

            #region 分支判断
            // 主体 scaler 名称，例如 MSD9P09SDG、MST9U91SDS、TSUM2V-F
            var matchResult = Regex.Match(OTAData.ScalerType.Value, @"[^\dA-Z]", RegexOptions.IgnoreCase);
            // mainScaler is the name cut at the first character that is not a digit or a letter,
            // ignoring case. TSUM2V-F becomes TSUM2V, and a name with no such character is kept
            // whole. A separator at index 0 leaves an empty string, which matches no pattern and
            // takes the default method.
            var mainScaler = OTAData.ScalerType.Value;
            if (matchResult.Success)
            {
                mainScaler = OTAData.ScalerType.Value[..matchResult.Index];
            }

            // Patterns are tried in order and the first match wins. MST9U anywhere in the name
            // takes this branch. For TSUM names, the last letter after at least one word character
            // picks the series; for example, TSUM2V takes the V branch. A name such as MSD9P09SDG
            // matches none and gets the default.
            if (Regex.IsMatch(mainScaler, @"(MST9U)|(TSUM\w+G$)", RegexOptions.IgnoreCase))
            {
                return DisableWriteProtect_MST9U_series_TSUMxxxG_series();
            }
            // MSD9PX9SDG 和 TSUM9二代GG 则没有写保护
            else if (Regex.IsMatch(mainScaler, @"(TSUM\w+C$)|(TSUM\w+D$)", RegexOptions.IgnoreCase))
            {
                return DisableWriteProtect_TSUMxxxC_series_TSUMxxxD_series();
            }
            else if (Regex.IsMatch(mainScaler, @"TSUM\w+2$", RegexOptions.IgnoreCase))
            {
                return DisableWriteProtect_TSUMxxx2_series();
            }
            else if (Regex.IsMatch(mainScaler, @"TSUM\w+V$", RegexOptions.IgnoreCase))
            {
                return DisableWriteProtect_TSUMxxxV_series();
            }
            else if (Regex.IsMatch(mainScaler, @"TSUM\w+B$", RegexOptions.IgnoreCase))
            {
                return DisableWriteProtect_TSUMxxxB_series();
            }
            else if (Regex.IsMatch(mainScaler, @"(MST8556)|(TSUM\w+U$)", RegexOptions.IgnoreCase))
            {
                return DisableWriteProtect_MST8556_TSUMxxxU_series();
            }
            else
            {
                Logger.PrintWarn($"[DisableWriteProtect] scalerType {OTAData.ScalerType.Value} 不匹配任何已知 scaler，将尝试默认方法");
                return DisableWriteProtect_();
            }
            #endregion
        }

        /// <summary>
        /// 解除写保护默认方法
        /// </summary>
        /// <returns></returns>
        private bool DisableWriteProtect_()
        {
            // Two read-modify-writes whose reads are not checked. Bit 0 of the output register
            // (0x04, 0x26) is set, for example 0x3C becomes 0x3D. Bit 0 of the enable register
            // (0x04, 0x28) is cleared, for example 0x3D becomes 0x3C. Only the final write's
            // result is returned.
            byte temp = MST_ReadScalerReg(GPIOOutRegAddrH, GPIOOutRegAddrL);
            temp |= 0x01;
            MST_WriteScalerReg(GPIOOutRegAddrH, GPIOOutRegAddrL, temp);
            temp = MST_ReadScalerReg(GPIOEnableRegAddrH, GPIOEnableRegAddrL);
            temp &= 0xFE;
            return MST_WriteScalerReg(GPIOEnableRegAddrH, GPIOEnableRegAddrL, temp);
        }
        /// <summary>
        /// Puts the payload behind a 0xB2 prefix in a 32-byte buffer, so at most 31 payload bytes
        /// fit. The length sent is payload + 1; for example, (0x10, 0x04, 0x26) goes out as 4
        /// bytes. Null or oversized input is logged and returns false with no I2C traffic.
        /// </summary>
        private bool I2CWrite_DWP(params byte[] ucValue)
        {
            if (ucValue == null)
            {
                Logger.PrintFatal("[I2CWrite_DWP] | FATAL | I2CWrite parameter is null!");
                return false;
            }

            if (ucValue.Length > 31)
            {
                Logger.PrintFatal($"[I2CWrite_DWP] | FATAL | I2CWrite bytes {Logger.ToLog(ucValue)} over than 0x{31:X2}.");
                return false;
            }

            byte[] ucTemp = new byte[0x20];
            ucTemp[0] = 0xB2;
            Array.Copy(ucValue, 0, ucTemp, 1, ucValue.Length);

            return ((IVIAToolHandler)this).I2CWriteCmd(ucTemp, (ushort)(ucValue.Length + 1), 3, 0xB1);
        }
        /// <summary>
        /// Reads one byte through a 0xB3-prefixed buffer and takes ucTemp[0] after the call as the
        /// value. ucReadValue is assigned even when the read fails, so callers must check the
        /// returned bool.
        /// </summary>
        private bool I2CRead_DWP(out byte ucReadValue)
        {
            byte[] ucTemp = new byte[0x20];
            ucTemp[0] = 0xB3;
            bool ret = ((IVIAToolHandler)this).I2CReadCmd(ucTemp, 0x01, 3, 0xB1);
            ucReadValue = ucTemp[0];
            return ret;
        }
        /// <summary>
        /// Each series routine does two read-modify-writes like DisableWriteProtect_, but every
        /// step is checked. It writes (0x10, bank, offset) alone, reads one byte, changes bits, and
        /// writes (0x10, bank, offset, value). Here it uses bank 0x04 and offsets 0x26 and 0x28,
        /// the default's registers, setting bit 0 in the first and clearing it in the second.
        /// </summary>
        private bool DisableWriteProtect_MST9U_series_TSUMxxxG_series()
        {
            if (I2CWrite_DWP(0x10, 0x04, 0x26) == false)
            {
                return false;
            }
            if (I2CRead_DWP(out byte value) == false)
            {
                return false;
            }
            Logger.Log($"[DisableWriteProtect_MST9U_series_TSUMxxxG_series] Read Data (0) : {value:X2}.");
            value |= 0x01;
            Logger.Log($"[DisableWriteProtect_MST9U_series_TSUMxxxG_series] Write Data (0) : {value:X2}.");
            if (I2CWrite_DWP(0x10, 0x04, 0x26, value) == false)
            {
                return false;
            }

            if (I2CWrite_DWP(0x10, 0x04, 0x28) == false)
            {
                return false;
            }
            if (I2CRead_DWP(out value) == false)
            {
                return false;
            }
            Logger.Log($"[DisableWriteProtect_MST9U_series_TSUMxxxG_series] Read Data (1) : {value:X2}.");
            // Only bit 0 changes and the other bits are written back as read; for example, 0x0F
            // becomes 0x0E.
            value &= 0xfe;
            Logger.Log($"[DisableWriteProtect_MST9U_series_TSUMxxxG_series] Write Data (1) : {value:X2}.");
            if (I2CWrite_DWP(0x10, 0x04, 0x28, value) == false)
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Same steps and bit 0 as above, but on bank 0x02 with offsets 0x26 and 0x28.
        /// </summary>
        private bool DisableWriteProtect_TSUMxxxC_series_TSUMxxxD_series()
        {
            if (I2CWrite_DWP(0x10, 0x02, 0x26) == false)
            {
                return false;
            }
            if (I2CRead_DWP(out byte value) == false)
            {
                return false;
            }
            Logger.Log($"[DisableWriteProtect_TSUMxxxC_series_TSUMxxxD_series] Read Data (0) : {value:X2}.");
            value |= 0x01;
            Logger.Log($"[DisableWriteProtect_TSUMxxxC_series_TSUMxxxD_series] Write Data (0) : {value:X2}.");
            if (I2CWrite_DWP(0x10, 0x02, 0x26, value) == false)
            {
                return false;
            }

            if (I2CWrite_DWP(0x10, 0x02, 0x28) == false)
            {
                return false;
            }
            if (I2CRead_DWP(out value) == false)
            {
                return false;
            }
            Logger.Log($"[DisableWriteProtect_TSUMxxxC_series_TSUMxxxD_series] Read Data (1) : {value:X2}.");
            value &= 0xfe;
            Logger.Log($"[DisableWriteProtect_TSUMxxxC_series_TSUMxxxD_series] Write Data (1) : {value:X2}.");
            if (I2CWrite_DWP(0x10, 0x02, 0x28, value) == false)
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Bank 0x02 with adjacent offsets 0x02 and then 0x03; bit 0 is set in the first and
        /// cleared in the second.
        /// </summary>
        private bool DisableWriteProtect_TSUMxxx2_series()
        {
            if (I2CWrite_DWP(0x10, 0x02, 0x02) == false)
            {
                return false;
            }
            if (I2CRead_DWP(out byte value) == false)
            {
                return false;
            }
            Logger.Log($"[DisableWriteProtect_TSUMxxx2_series] Read Data (0) : {value:X2}.");
            value |= 0x01;
            Logger.Log($"[DisableWriteProtect_TSUMxxx2_series] Write Data (0) : {value:X2}.");
            if (I2CWrite_DWP(0x10, 0x02, 0x02, value) == false)
            {
                return false;
            }

            if (I2CWrite_DWP(0x10, 0x02, 0x03) == false)
            {
                return false;
            }
            if (I2CRead_DWP(out value) == false)
            {
                return false;
            }
            Logger.Log($"[DisableWriteProtect_TSUMxxx2_series] Read Data (1) : {value:X2}.");
            value &= 0xfe;
            Logger.Log($"[DisableWriteProtect_TSUMxxx2_series Write Data (1) : {value:X2}.");
            if (I2CWrite_DWP(0x10, 0x02, 0x03, value) == false)
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Bank 0x1B with offsets 0x26 and 0x28, but two bits change. Mask 0x06 sets bits 1 and 2
        /// in the first register, and mask 0xF9 clears the same bits in the second. For example,
        /// 0x01 becomes 0x07 and 0xFF becomes 0xF9.
        /// </summary>
        private bool DisableWriteProtect_TSUMxxxV_series()
        {
            if (I2CWrite_DWP(0x10, 0x1B, 0x26) == false)
            {
                return false;
            }
            if (I2CRead_DWP(out byte value) == false)
            {
                return false;
            }
            Logger.Log($"[DisableWriteProtect_TSUMxxxV_series] Read Data (0) : {value:X2}.");
            value |= 0x06;
            Logger.Log($"[DisableWriteProtect_TSUMxxxV_series] Write Data (0) : {value:X2}.");
            if (I2CWrite_DWP(0x10, 0x1B, 0x26, value) == false)
            {
                return false;
            }

            if (I2CWrite_DWP(0x10, 0x1B, 0x28) == false)
            {
                return false;
            }
            if (I2CRead_DWP(out value) == false)
            {
                return false;
            }
            Logger.Log($"[DisableWriteProtect_TSUMxxxV_series] Read Data (1) : {value:X2}.");
            value &= 0xF9;
            Logger.Log($"[DisableWriteProtect_TSUMxxxV_series] Write Data (1) : {value:X2}.");
            if (I2CWrite_DWP(0x10, 0x1B, 0x28, value) == false)
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Same bank and offsets as the V series, but only bit 0 changes, as in the default
        /// sequence.
        /// </summary>
        private bool DisableWriteProtect_TSUMxxxB_series()
        {
            if (I2CWrite_DWP(0x10, 0x1B, 0x26) == false)
            {
                return false;
            }
            if (I2CRead_DWP(out byte value) == false)
            {
                return false;
            }
            Logger.Log($"[DisableWriteProtect_TSUMxxxB_series] Read Data (0) : {value:X2}.");
            value |= 0x01;
            Logger.Log($"[DisableWriteProtect_TSUMxxxB_series] Write Data (0) : {value:X2}.");
            if (I2CWrite_DWP(0x10, 0x1B, 0x26, value) == false)
            {
                return false;
            }

            if (I2CWrite_DWP(0x10, 0x1B, 0x28) == false)
            {
                return false;
            }
            if (I2CRead_DWP(out value) == false)
            {
                return false;
            }
            Logger.Log($"[DisableWriteProtect_TSUMxxxB_series] Read Data (1) : {value:X2}.");
            value &= 0xfe;
            Logger.Log($"[DisableWriteProtect_TSUMxxxB_series] Write Data (1) : {value:X2}.");
            if (I2CWrite_DWP(0x10, 0x1B, 0x28, value) == false)
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Bank 0x02 with offsets 0x00 and then 0x01, using bit 7. Mask 0x80 sets it and 0x7F
        /// clears it; for example, 0x12 becomes 0x92 and 0xC3 becomes 0x43.
        /// </summary>
        private bool DisableWriteProtect_MST8556_TSUMxxxU_series()
        {
            if (I2CWrite_DWP(0x10, 0x02, 0x00) == false)
            {
                return false;
            }
            if (I2CRead_DWP(out byte value) == false)
            {
                return false;
            }
            Logger.Log($"[DisableWriteProtect_MST8556_TSUMxxxU_series] Read Data (0) : {value:X2}.");
            value |= 0x80;
            Logger.Log($"[DisableWriteProtect_MST8556_TSUMxxxU_series] Write Data (0) : {value:X2}.");
            if (I2CWrite_DWP(0x10, 0x02, 0x00, value) == false)
            {
                return false;
            }

            if (I2CWrite_DWP(0x10, 0x02, 0x01) == false)
            {
                return false;
            }
            if (I2CRead_DWP(out value) == false)
            {
                return false;
            }
            Logger.Log($"[DisableWriteProtect_MST8556_TSUMxxxU_series] Read Data (1) : {value:X2}.");
            value &= 0x7f;
            Logger.Log($"[DisableWriteProtect_MST8556_TSUMxxxU_series] Write Data (1) : {value:X2}.");
            if (I2CWrite_DWP(0x10, 0x02, 0x01, value) == false)
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// 设置Flash硬件控制相关的默认值
        /// </summary>
        internal bool SetDefaultValue() => MNT_EntryISPMode();

        /// <summary>
        /// 退出ISP模式
        /// </summary>
        internal bool MST_ExitIspMode()
        {
            // Leaves single-step mode before serial-debug mode, the reverse of the entry order in
            // Enter_IspMode. It then sends two 0x92 frames, 0x24 and then 0x12, and returns only
            // the last frame's result.
            Exit_SingleStepMode();
            Exit_SerialDebugMode();

            // FR_IIC_CLKOEN - unset
            byte[] pData = new byte[0x20];
            pData[0] = 0x92;
            pData[1] = 0x24;
            ((IVIAToolHandler)this).I2CWriteCmd(pData, 0x02, 0x03, 0xB1);
            pData[0] = 0x92;
            pData[1] = 0x12;
            return ((IVIAToolHandler)this).I2CWriteCmd(pData, 0x02, 0x03, 0xB1);
        }

        /// <summary>
        /// 读取flash Id
        /// </summary>
        /// <returns></returns>
        internal byte MST_ISPRead_ID()
        {
            // Sends the ID command 0x9F in a 0x92 0x10 frame, then a 0x92 0x11 frame, and waits
            // 0x4D (77) ms. It then reads 32 bytes with up to 10 repeats into a fresh buffer and
            // keeps byte 2. A closing 0x92 0x12 frame follows the read.
            byte[] pData = new byte[0x20];
            byte Id = 0x00;

            pData[0] = 0x92;
            pData[1] = 0x10;
            pData[2] = 0x9F;
            ((IVIAToolHandler)this).I2CWriteCmd(pData, 0x03, 0x03, 0xB1);

            pData[0] = 0x92;
            pData[1] = 0x11;
            ((IVIAToolHandler)this).I2CWriteCmd(pData, 0x02, 0x03, 0xB1);
            Thread.Sleep(0x4D);

            pData = new byte[0x20];
            pData[0] = 0x93;
            ((IVIAToolHandler)this).I2CReadCmd(pData, 0x20, 10, 0xB1);

            Logger.Print(@"[MST_ISPRead_ID] | INFO | pData = " + Logger.ToLog(pData));
            byte val = pData[2];
            pData[0] = 0x92;
            pData[1] = 0x12;
            ((IVIAToolHandler)this).I2CWriteCmd(pData, 0x02, 0x03, 0xB1);

            // Bytes 0x12..0x17 map in order to IDs 1..6, so 0x15 gives 4. Any other byte gives 0,
            // which ISPFlow treats as not ready.
            if (val == 0x12)
                Id = 0x01;
            else if (val == 0x13)
                Id = 0x02;
            else if (val == 0x14)
                Id = 0x03;
            else if (val == 0x15)
                Id = 0x04;
            else if (val == 0x16)
                Id = 0x05;
            else if (val == 0x17)
                Id = 0x06;

            return Id;
        }

        /// <summary>
        /// 读取flash状态，判断flash是否处于忙碌状态
        /// </summary>
        /// <returns></returns>
        internal byte MST_ISPReadStatus()
        {
            // Uses the ID read's framing: command 0x05 in a 0x92 0x10 frame, then 0x92 0x11, a
            // one-byte read through 0x93, and a 0x92 0x12 close. No I2C result is checked, so a
            // failed read returns whatever is in pData[0].
            byte[] pData = new byte[0x20];
            pData[0] = 0x92;
            pData[1] = 0x10;
            pData[2] = 0x05;
            ((IVIAToolHandler)this).I2CWriteCmd(pData, 0x03, 0x03, 0xB1);
            pData[0] = 0x92;
            pData[1] = 0x11;
            ((IVIAToolHandler)this).I2CWriteCmd(pData, 0x02, 0x03, 0xB1);
            pData[0] = 0x93;
            ((IVIAToolHandler)this).I2CReadCmd(pData, 0x01, 0x03, 0xB1);

            // The status byte must be taken before the close frame reuses pData[0].
            byte temp = pData[0];
            pData[0] = 0x92;
            pData[1] = 0x12;
            ((IVIAToolHandler)this).I2CWriteCmd(pData, 0x02, 0x03, 0xB1);
            return temp;
        }

        /// <summary>
        /// Flash写使能开
        /// </summary>
        /// <returns></returns>
        internal bool MST_ISPWriteEnable()
        {
            // Command 0x06 in a 0x92 0x10 frame, then the 0x92 0x12 close. Erase calls it before
            // each block and program calls it before each 256-byte page.
            byte[] pData = new byte[0x20];
            pData[0] = 0x92;
            pData[1] = 0x10;
            pData[2] = 0x06;
            ((IVIAToolHandler)this).I2CWriteCmd(pData, 0x03, 0x03, 0xB1);
            pData[0] = 0x92;
            pData[1] = 0x12;
            return ((IVIAToolHandler)this).I2CWriteCmd(pData, 0x02, 0x03, 0xB1);
        }

        /// <summary>
        /// Flash写使能关
        /// </summary>
        private void MST_ISPWriteDisable()
        {
            byte[] pData = new byte[0x20];
            pData[0] = 0x92;
            pData[1] = 0x10;
            pData[3] = 0x04;
            ((IVIAToolHandler)this).I2CWriteCmd(pData, 0x03, 0x03, 0xB1);
            pData[0] = 0x92;
            pData[1] = 0x12;
            ((IVIAToolHandler)this).I2CWriteCmd(pData, 0x02, 0x03, 0xB1);
        }

        /// <summary>
        /// Flash状态寄存器写操作
        /// </summary>
        /// <param name="WriteData"></param>
        internal void MST_ISPWriteStatus(byte WriteData)
        {
            // Command 0x01 and WriteData go out as one 4-byte frame, followed by the close.
            // ISPFlow calls it with 0 before erasing and with the saved status after programming.
            byte[] pData = new byte[0x20];
            pData[0] = 0x92;
            pData[1] = 0x10;
            pData[2] = 0x01;
            pData[3] = WriteData;
            ((IVIAToolHandler)this).I2CWriteCmd(pData, 0x04, 3, 0xB1);
            pData[0] = 0x92;
            pData[1] = 0x12;
            ((IVIAToolHandler)this).I2CWriteCmd(pData, 0x02, 3, 0xB1);
        }

        private bool MST_IICBusCtrl()
        {
            // Two 0xB2 frames, 0x35 and then 0x71, sent between serial-debug entry and single-step
            // entry. Only the second frame's result is returned.
            byte[] pData = new byte[0x20];
            pData[0] = 0xB2;
            pData[1] = 0x35;
            ((IVIAToolHandler)this).I2CWriteCmd(pData, 0x02, 3, 0xB1);
            pData[0] = 0xB2;
            pData[1] = 0x71;
            return ((IVIAToolHandler)this).I2CWriteCmd(pData, 0x02, 3, 0xB1);
        }


        /// <summary>
        ///  读取釰指令下面板寄存器
        /// </summary>
        /// <param name="bank"></param>
        /// <param name="addr"></param>
        private byte MST_ReadScalerReg(byte bank, byte addr)
        {
            // Selects the bank and address with a 4-byte 0xB2 0x10 write, then reads one byte
            // through a 0xB3 frame. Neither result is checked, so the return value is whatever
            // sits in pData[0] after the read.
            byte[] pData = new byte[0x20];
            pData[0] = 0xB2;
            pData[1] = 0x10;
            pData[2] = bank;
            pData[3] = addr;
            ((IVIAToolHandler)this).I2CWriteCmd(pData, 0x04, 0x03, 0xB1);
            pData[0] = 0xB3;
            ((IVIAToolHandler)this).I2CReadCmd(pData, 0x01, 0x03, 0xB1);
            return pData[0];
        }

        /// <summary>
        /// 往釰指令下面板寄存器写d値
        /// </summary>
        /// <param name="bank"></param>
        /// <param name="addr"></param>
        /// <param name="val"></param>
        private bool MST_WriteScalerReg(byte bank, byte addr, byte val)
        {
            // Bank, address and value travel together in one 5-byte 0xB2 0x10 frame, and the bool
            // is that write's result.
            byte[] pData = new byte[0x20];
            pData[0] = 0xB2;
            pData[1] = 0x10;
            pData[2] = bank;
            pData[3] = addr;
            pData[4] = val;
            return ((IVIAToolHandler)this).I2CWriteCmd(pData, 0x05, 3, 0xB1);
        }


        #region -- 默认ISP处理 --

        /// <summary>
        /// flash编程操作实现函数
        /// </summary>
        internal bool ISP_ChipProgram()
        {
            // Streams G_ProgramSize bytes in 32-byte chunks. Each 256-byte page opens with
            // write-enable and a 6-byte start frame holding command 0x02 and the 24-bit address
            // counter + base; the chunks then go out as data with no stop. For example, base
            // 0x10000 and counter 0x100 give address bytes 0x01, 0x01, 0x00.
            bool RetError = true;
            byte[] i2cpkt = new byte[0x20];

            // With G_ProgramSize 0x150, pages open at 0 and 0x100. Chunk 0xE0 closes the first
            // page, and chunk 0x140 closes the second because 0x140 + 0x20 >= 0x150.
            for (uint counter = 0; counter < OTAData.G_ProgramSize; counter += 0x20)
            {
                if (counter % 0x100 == 0)
                {
                    // Write data pattern into program buffer with start address
                    MST_ISPWriteEnable();
                    i2cpkt[0] = 0x92;
                    i2cpkt[1] = 0x10;
                    i2cpkt[2] = 0x02;
                    i2cpkt[3] = (byte)((uint)(counter + OTAData.FWBaseAddrInFlash.Item2) >> 16);
                    i2cpkt[4] = (byte)((uint)(counter + OTAData.FWBaseAddrInFlash.Item2) >> 8);
                    i2cpkt[5] = (byte)((uint)(counter + OTAData.FWBaseAddrInFlash.Item2) >> 0);

                    if (((IVIAToolHandler)this).I2CWriteCmd_Start(i2cpkt, 6, 10, 0xB1) == false)
                    { return false; }
                }

                // Each chunk copies a full 32 bytes, so G_ProgramData must reach the next 32-byte
                // boundary at or past G_ProgramSize, or Array.Copy throws.
                Array.Copy(OTAData.G_ProgramData, counter, i2cpkt, 0, 0x20);

                if (((IVIAToolHandler)this).I2CWriteCmd_DataNP(i2cpkt, 0x20, 10, 0xB1) == false)
                { return false; }

                // Offset 0xE0 is the last 32-byte chunk of a 256-byte page, and the image's last
                // chunk ends its part page. Here the burst is closed with a stop, the frame ends
                // with 0x12, and the loop waits until the flash reports not busy.
                if ((counter % 0x100) == 0xE0 || counter + 0x20 >= OTAData.G_ProgramSize)
                {
                    if (((IVIAToolHandler)this).I2CWriteCmd_DataP(i2cpkt, 0, 10, 0xB1) == false) { return false; }

                    i2cpkt[0] = 0x92;
                    i2cpkt[1] = 0x12;
                    if (((IVIAToolHandler)this).I2CWriteCmd(i2cpkt, 2, 10, 0xB1) == false) { return false; }
                    Thread.Sleep(0x01);

                    // A flash still busy when polling ends stops programming with false, in the
                    // middle of the image.
                    if (!Utils.TryActionRepeat(() => !Utils.HandleResult(MST_ISPReadStatus()), 10, 177)) { return false; }
                }
            }

            // RetError keeps its initial true, so reaching this line means every write and every
            // busy poll succeeded.
            return RetError;
        }

        /// <summary>
        /// 每次 4KB 执行Flash Erase操作,直到把lFirmwareLen 的数据全部擦除
        /// </summary>
        internal bool ISP_ProgramErase()
        {
            // A write-enable and a 3-byte frame with command 0x60 are sent, and the busy poll must
            // clear before the block loop starts.
            MST_ISPWriteEnable();

            byte[] pData01 = new byte[0x20];
            pData01[0] = 0x92;
            pData01[1] = 0x10;
            pData01[2] = 0x60;
            ((IVIAToolHandler)this).I2CWriteCmd(pData01, 0x03, 0x03, 0xB1);

            if (!Utils.TryActionRepeat(() => !Utils.HandleResult(MST_ISPReadStatus()), 10, 177))
            {
                return false;
            }

            const uint EraseBlockSize = 0x1000;    // 4KB
            long iEraseLen = 0;

            while (iEraseLen < OTAData.G_ProgramSize)
            {
                MST_ISPWriteEnable();

                // Each pass erases one 4 KB block with command 0x20 and a 24-bit address whose low
                // byte is 0. For example, base 0x20000 and iEraseLen 0x1000 give 0x02, 0x10, 0x00.
                // Each block is followed by the close frame, a 0x2F (47) ms pause and a busy poll.
                pData01[0] = 0x92;
                pData01[1] = 0x10;
                pData01[2] = 0x20;
                pData01[3] = (byte)((uint)((uint)(iEraseLen + OTAData.FWBaseAddrInFlash.Item2) >> 16));
                pData01[4] = (byte)((uint)((uint)(iEraseLen + OTAData.FWBaseAddrInFlash.Item2) >> 8));
                pData01[5] = 0x00;
                ((IVIAToolHandler)this).I2CWriteCmd(pData01, 0x06, 0x03, 0xB1);

                pData01[0] = 0x92;
                pData01[1] = 0x12;
                ((IVIAToolHandler)this).I2CWriteCmd(pData01, 0x02, 0x03, 0xB1);
                Thread.Sleep(0x2F);

                if (!Utils.TryActionRepeat(() => !Utils.HandleResult(MST_ISPReadStatus()), 10, 177))
                {
                    return false;
                }

                iEraseLen += (long)EraseBlockSize;
            }

            // Size 0x2800 erases the blocks at 0, 0x1000 and 0x2000 and ends with iEraseLen
            // 0x3000, so this is true. A size of 0 skips the loop and is also true.
            return iEraseLen >= OTAData.G_ProgramSize;
        }

        /// <summary>
        /// flash数据校验
        /// </summary>
        internal bool ISP_VerifyCheck()
        {
            // Reads flash back in 1 KB windows. Each window opens with command 0x03 and the 24-bit
            // address i + base, then 0x92 0x11 and 0x93 start frames, and the bytes are compared
            // with G_ProgramData 32 at a time.
            bool RetError = true;
            byte[] i2cpkt = new byte[0x20];

            // 32Bytes * 32

            for (uint i = 0; i < OTAData.G_ProgramSize; i += 0x400)
            {
                i2cpkt[0] = 0x92;
                i2cpkt[1] = 0x10;
                i2cpkt[2] = 0x03;
                i2cpkt[3] = (byte)((uint)((i + OTAData.FWBaseAddrInFlash.Item2) >> 16));
                i2cpkt[4] = (byte)((uint)((i + OTAData.FWBaseAddrInFlash.Item2) >> 8));
                i2cpkt[5] = (byte)(i + OTAData.FWBaseAddrInFlash.Item2);
                ((IVIAToolHandler)this).I2CWriteCmd(i2cpkt, 0x06, 0x03, 0xB1);

                i2cpkt[0] = 0x92;
                i2cpkt[1] = 0x11;
                ((IVIAToolHandler)this).I2CWriteCmd_Start(i2cpkt, 0x02, 0x03, 0xB1);

                i2cpkt[0] = 0x93;
                ((IVIAToolHandler)this).I2CWriteCmd_Start(i2cpkt, 1, 0x03, 0xB1);

                uint j = 0;
                for (; j < 0x400; j += 0x20)
                {
                    if ((i + j) >= OTAData.G_ProgramSize)
                        break;

                    // In a full window, the last chunk (j = 0x3E0) is read with NACK and all
                    // earlier chunks with ACK.
                    if (j < 0x3E0)
                    {
                        if (((IVIAToolHandler)this).I2CReadCmd_DataACK(i2cpkt, 0x20, 10, 0xB1) == false)
                        { return false; }
                    }
                    else
                    {
                        if (((IVIAToolHandler)this).I2CReadCmd_DataNACK(i2cpkt, 0x20, 10, 0xB1) == false)
                        { return false; }
                    }

                    // A mismatch ends the window early, so j stays short of 0x400 and the check
                    // below fails.
                    int k = 0;
                    while (k < 0x20 && i2cpkt[k].Equals(OTAData.G_ProgramData[i + j + k]))
                    {
                        k++;
                    }
                    if (k < 0x20)
                    {
                        break;
                    }
                }

                // Every window is closed with a stop frame and 0x92 0x12 before the decision
                // below, including a window cut short by a mismatch.
                if (((IVIAToolHandler)this).I2CWriteCmd_DataP(i2cpkt, 0, 10, 0xB1) == false)
                { return false; }

                i2cpkt[0] = 0x92;
                i2cpkt[1] = 0x12;
                ((IVIAToolHandler)this).I2CWriteCmd(i2cpkt, 0x02, 0x03, 0xB1);

                // Reaching G_ProgramSize means success; otherwise a window that ended before 0x400
                // means a mismatch. For size 0x500, window 0 reads the full 0x400 and continues.
                // Window 0x400 stops at j = 0x100 because 0x400 + 0x100 >= 0x500, so the result is
                // true.
                if (i + j >= OTAData.G_ProgramSize)
                {
                    RetError = true;
                    break;
                }
                else if (j != 0x400) //Check Data Error
                {
                    RetError = false;
                    break;
                }
            }

            return RetError;
        }

        /// <summary>
        /// 数据是否被擦除检查
        /// </summary>
        /// <returns></returns>
        private bool ISP_ChipBlankingCheck()
        {
            // Uses ISP_VerifyCheck's window framing, reads each 1 KB window in 32-byte chunks and
            // compares the bytes with 0xFF. It returns false only when a window's chunk loop ends
            // with j other than 0x400.
            byte[] i2cpkt = new byte[0x20];
            bool RetError = true;

            for (uint i = 0; i < OTAData.G_ProgramSize; i += 0x400)
            {
                i2cpkt[0] = 0x92;
                i2cpkt[1] = 0x10;
                i2cpkt[2] = 0x03;
                i2cpkt[3] = (byte)((uint)(i + OTAData.FWBaseAddrInFlash.Item2) >> 16);
                i2cpkt[4] = (byte)((uint)(i + OTAData.FWBaseAddrInFlash.Item2) >> 8);
                i2cpkt[5] = (byte)((uint)(i + OTAData.FWBaseAddrInFlash.Item2) & 0xFF);
                ((IVIAToolHandler)this).I2CWriteCmd(i2cpkt, 0x06, 0x03, 0xB1);

                i2cpkt[0] = 0x92;
                i2cpkt[1] = 0x11;
                ((IVIAToolHandler)this).I2CWriteCmd_Start(i2cpkt, 2, 3, 0xB1);

                i2cpkt[0] = 0x93;
                ((IVIAToolHandler)this).I2CWriteCmd_Start(i2cpkt, 1, 3, 0xB1);

                uint j = 0;
                for (; j < 0x400; j += 0x20)
                {
                    if (j < 0x3FF)
                    {
                        if (((IVIAToolHandler)this).I2CReadCmd_DataACK(i2cpkt, 0x20, 10, 0xB1) == false)
                        { return false; }
                    }
                    else
                    {
                        if (((IVIAToolHandler)this).I2CReadCmd_DataNACK(i2cpkt, 0x20, 10, 0xB1) == false)
                        { return false; }
                    }

                    for (int k = 0; k < 0x20; k++)
                    {
                        if (!i2cpkt[k].Equals((byte)0xFF))
                        {
                            break;
                        }
                    }
                }

                ((IVIAToolHandler)this).I2CWriteCmd_DataP(i2cpkt, 0, 3, 0xB1);

                i2cpkt[0] = 0x92;
                i2cpkt[1] = 0x12;
                ((IVIAToolHandler)this).I2CWriteCmd(i2cpkt, 0x02, 0x03, 0xB1);

                if (j != 0x400)
                {
                    RetError = false;
                    break;
                }
            }

            return RetError;
        }

        #endregion

        #region 双核监视器的特殊处理
        /// <summary>
        /// Sends 0xB2 followed by the five ASCII bytes shown, six bytes in all. This is the first
        /// step of Enter_IspMode.
        /// </summary>
        private bool Entry_SerialDebugMode()
        {
            byte[] pData = new byte[0x20];
            pData[0] = 0xb2;
            pData[1] = 0x53;    // 'S'
            pData[2] = 0x45;    // 'E'
            pData[3] = 0x52;    // 'R'
            pData[4] = 0x44;    // 'D'
            pData[5] = 0x42;    // 'B'

            return ((IVIAToolHandler)this).I2CWriteCmd(pData, 0x06, 0x03, 0xB1);
        }

        /// <summary>
        /// Two 5-byte frames write 0x53 at (0xC0, 0xC1) and then at (0x1F, 0xC1).
        /// Exit_SingleStepMode writes 0xFF to the same pairs. Only the second write's result is
        /// returned.
        /// </summary>
        private bool Enter_SingleStepMode()
        {
            byte[] pData = new byte[0x20];
            pData[0] = 0xb2;
            pData[1] = 0x10;
            pData[2] = 0xc0;
            pData[3] = 0xc1;
            pData[4] = 0x53;    // 'S'

            ((IVIAToolHandler)this).I2CWriteCmd(pData, 0x05, 0x03, 0xB1);

            pData[0] = 0xb2;
            pData[1] = 0x10;
            pData[2] = 0x1f;
            pData[3] = 0xc1;
            pData[4] = 0x53;    // 'S'
            return ((IVIAToolHandler)this).I2CWriteCmd(pData, 0x05, 0x03, 0xB1);
        }

        private bool Exit_SingleStepMode()
        {
            byte[] pData = new byte[0x20];
            pData[0] = 0xb2;
            pData[1] = 0x10;
            pData[2] = 0xc0;
            pData[3] = 0xc1;
            pData[4] = 0xff;

            ((IVIAToolHandler)this).I2CWriteCmd(pData, 0x05, 0x03, 0xB1);

            pData[0] = 0xb2;
            pData[1] = 0x10;
            pData[2] = 0x1f;
            pData[3] = 0xc1;
            pData[4] = 0xff;
            return ((IVIAToolHandler)this).I2CWriteCmd(pData, 0x05, 0x03, 0xB1);
        }

        /// <summary>
        /// A 2-byte 0xB2 frame, sent by MST_ExitIspMode after it leaves single-step mode.
        /// </summary>
        private bool Exit_SerialDebugMode()
        {
            byte[] pData = new byte[0x20];
            pData[0] = 0xb2;
            pData[1] = 0x45;    // 'E'
            return ((IVIAToolHandler)this).I2CWriteCmd(pData, 0x02, 0x03, 0xB1);
        }
        /// <summary>
        /// Reached through SetDefaultValue in ISPFlow after write protection is lifted. It sends
        /// 0x92 followed by the five ASCII bytes shown, with a repeat count of 2 where the other
        /// frames use 3.
        /// </summary>
        private bool MNT_EntryISPMode()
        {
            byte[] pData = new byte[0x20];
            pData[0] = 0x92;
            pData[1] = 0x4D;    // 'M'
            pData[2] = 0x53;    // 'S'
            pData[3] = 0x54;    // 'T'
            pData[4] = 0x41;    // 'A'
            pData[5] = 0x52;    // 'R'

            return ((IVIAToolHandler)this).I2CWriteCmd(pData, 0x06, 0x02, 0xB1);
        }
        #endregion

        #endregion
    }
}
