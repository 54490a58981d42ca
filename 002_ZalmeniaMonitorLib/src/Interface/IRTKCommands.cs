using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Zalmenia.Monitor.Lib.Data;
using Zalmenia.Monitor.Lib.Services;

namespace Zalmenia.Monitor.Lib.Interface
{
    /// <summary>
    /// 对接有关 RTK 方案的相关操作的接口类。
    /// </summary>
    interface IRTKCommands
    {
        #region 需要外部实现的函数，有关 OTA 程序的底层 I2C 通信

        /// <summary>
        /// 获取 OTA 数据。
        /// </summary>
        internal OTAData GetOTAData();

        /// <summary>
        /// I2C 写入数据。
        /// </summary>
        /// <param name="ucValue">将要写入的数据值。</param>
        internal bool I2CWrite(params byte[] ucValue);

        /// <summary>
        /// I2C 读取数据。
        /// </summary>
        /// <param name="ucValue">将要读取的数据的 I2C 值。</param>
        /// <param name="data">用于用于存储读取结果的数组。成功时和读取到的数据长度相同。</param>
        internal bool I2CRead(byte ucValue, out byte[] data);

        /// <summary>
        /// I2C 读取数据并检查结果。
        /// </summary>
        /// <param name="ucValue">将要读取的数据的 I2C 值。</param>
        /// <param name="checkValue">将要检查读取的数据的值。</param>
        /// <param name="checkResult">检查时的模式。0 为全等，非 0 时结果为 receiveValue &amp; flagValue == checkValue。</param>
        /// <param name="timeout">读取的超时时间，单位为秒。</param>
        internal bool I2CReadAndCheck(byte ucValue, byte checkValue, byte checkResult = 0x00, double timeout = 3);

        /// <summary>
        /// 获取是否继续读取 Flash 数据。
        /// </summary>
        internal bool GetIsReadFlashData();

        /// <summary>
        /// 设置是否继续读取 Flash 数据。
        /// </summary>
        internal void SetIsReadFlashData(bool readFlashData);

        #endregion

        /// <summary>
        /// OTA 配置文件服务。
        /// </summary>
        private OTAConfigService OTAConfigService => OTAConfigService.Instance;

        /// <summary>
        /// 终止读取 Flash 数据。
        /// </summary>
        internal void AbortReadFlashData()
        {
            // Only clears the flag. A running ReadFlashData loop sees it at its next per-address
            // check and returns the bytes gathered so far, followed by "(User Abort) ".
            SetIsReadFlashData(false);
        }

        /// <summary>
        /// 读取 Flash 数据。
        /// </summary>
        /// <param name="start">起始地址。</param>
        /// <param name="end">6位截止地址。</param>
        /// <returns>用于返回读取到的结果。</returns>
        internal string ReadFlashData(uint start, uint end)
        {
            // The flag is set true first so that an abort left over from an earlier dump does not
            // stop this one at once. It is re-read before every address, so an abort ends the loop
            // between bytes rather than in the middle of a device read.
            SetIsReadFlashData(true);
            var result = new StringBuilder();
            var readValue = (byte)0;
            // Both ends are inclusive, so start 0x000010 and end 0x000012 read three bytes. A
            // start above end reads nothing and returns no bytes. Only the low 24 bits of each
            // address reach the device.
            for (var i = start; i <= end; i++)
            {
                if (!GetIsReadFlashData())
                {
                    result.Append("(User Abort) ");
                    return result.ToString();
                }
                // The address is split into block, page and byte for the per-byte overload. For
                // example, i = 0x012345 gives b1 = 0x01, b2 = 0x23 and b3 = 0x45; any bits above
                // 23 are dropped by the byte casts.
                var b1 = (byte)(i >> 16);
                var b2 = (byte)(i >> 8);
                var b3 = (byte)i;
                // On a failed read, the text gathered so far is kept and the error note ends it,
                // so the caller gets a partial dump rather than nothing. readValue still holds the
                // previous byte at that point, so it is not appended.
                if (!ReadFlashData(b1, b2, b3, ref readValue))
                {
                    // The address is printed as 0x00 followed by the three bytes, e.g. 0x00012345
                    // for i = 0x012345.
                    result.Append($"(Error occur when read 0x00{b1:X2}{b2:X2}{b3:X2}.) ");
                    return result.ToString();
                }
                // Each byte becomes two uppercase hex digits and a space, so three reads give text
                // such as "1F A0 FF ".
                result.Append($"{readValue:X2} ");
            }
            return result.ToString();
        }

        /// <summary>
        /// 运行 OTA 配置文件。
        /// </summary>
        /// <param name="path">OTA 配置文件路径。</param>
        /// <returns>返回是否执行成功。</returns>
        internal bool ExecOTAConfig(string path)
        {
            // OTAConfigService is reached through its shared Instance, so the MTK hooks are
            // cleared and this implementer's I2CWrite and I2CRead are bound right before each run.
            // DisableFlashHardwareWriteProtection makes the same two calls before its own
            // ExecOTAConfig.
            OTAConfigService.SetFunction_MTK(null, null);
            OTAConfigService.SetFunction_RTK(I2CWrite, I2CRead);
            // The service's result is returned unchanged; nothing here checks that the path
            // exists.
            return OTAConfigService.ExecOTAConfig(path);
        }

        /// <summary>
        /// 获取 VCP。
        /// </summary>
        /// <param name="VCP">用于存储 VCP 的变量。</param>
        /// <returns>返回执行的结果。值为 <see cref="ErrorCode"/>。</returns>
        internal ErrorCode GetVCP(out string VCP)
        {
            // The implementing type must also implement IStandardFunction; otherwise this cast
            // throws InvalidCastException instead of returning an ErrorCode.
            return ((IStandardFunction)this).GetVCP(out VCP);
        }

        // 流程分为五大部分的操作，分别是：
        // 设置IIC，发送命令进入ISP，
        // 发送一些设定值，
        // 判断 Flash 类型进行擦除，
        // 写入，
        // 发送命令重启。

        /// <summary>
        /// RTK 方案的 ISP 流程。
        /// </summary>
        /// <returns>返回执行的结果。值为 <see cref="ErrorCode"/>。</returns>
        internal ErrorCode ISPFlow()
        {
            // Progress is always written through GetOTAData(), so a caller watching
            // ProgramProgress sees these milestones only if GetOTAData returns the same object on
            // every call. It is reset to 0 before anything is sent to the device.
            GetOTAData().ProgramProgress = 0;
            // Logs the inputs that later steps depend on. The firmware base address fixes which
            // blocks WriteData erases and writes. The boot-flag fields decide whether the
            // boot-flag sector is erased and rewritten. The scaler type picks the
            // hardware-protection routine.
            Logger.Print($"[ISPFlow] | INFO | {"ISPFlow Function Start."}    \r\n" +
                              $"Parameters : iFWBaseAddrInFlash = {GetOTAData().FWBaseAddrInFlash.Item2:X8}, \r\n" +
                              $"    FWBaseAddrHasBeenSetted = {GetOTAData().FWBaseAddrInFlash.Item1}, \r\n" +
                              $"    bootFlagAddress.result = {GetOTAData().BootFlagAddress.Item1}, \r\n" +
                              $"    bootFlagAddress.address = {GetOTAData().BootFlagAddress.Item2:X8}, \r\n" +
                              $"    scalerType = {GetOTAData().ScalerType}.");
            // GlobalData.DEBUG_MODE only adds banner lines. The I2C traffic is the same either
            // way.
            if (GlobalData.DEBUG_MODE)
            {
                Logger.LogDebug("===================================================================================================");
                Logger.LogDebug("◆ Function EnterISP ◆");
                Logger.LogDebug("===================================================================================================");
            }

            // 1. 使 Device 进入 ISP 状态。
            if (!EnterISP()) return ErrorCode.Fail_ISPFlow_EnterISP;
            // From here on, each failing step returns its own ErrorCode at once. ProgramProgress
            // keeps the last value it reached, so a caller can tell how far the flow got.
            Logger.LogInfo($"ISPFlow : {"EnterISP Passed."}");
            GetOTAData().ProgramProgress = 1;

            if (GlobalData.DEBUG_MODE)
            {
                Logger.LogDebug("===================================================================================================");
                Logger.LogDebug("◆ Function SetDefaultValue ◆");
                Logger.LogDebug("===================================================================================================");
            }

            // 2. 设定初始值。
            if (!SetDefaultValue()) return ErrorCode.Fail_ISPFlow_SetDefaultValue;
            // SetDefaultValue, DetectFlashType and the two software-protection steps report only a
            // bool, so ISPFlow maps each false to a fixed code. Steps that return ErrorCode pass
            // their own code straight through.
            Logger.LogInfo($"ISPFlow : {"SetDefaultValue Passed."}");
            GetOTAData().ProgramProgress = 2;

            if (GlobalData.DEBUG_MODE)
            {
                Logger.LogDebug("===================================================================================================");
                Logger.LogDebug("◆ Function DetectFlashType ◆");
                Logger.LogDebug("===================================================================================================");
            }

            // Must run before DisableFlashHardwareWriteProtection, whose default routine derives
            // its two bytes from the DetectedFlashType bytes filled in here.
            if (!DetectFlashType()) return ErrorCode.Fail_ISPFlow_DetectFlashType;
            Logger.LogInfo($"ISPFlow : {"DetectFlashType Passed."}");
            GetOTAData().ProgramProgress = 3;

            if (GlobalData.DEBUG_MODE)
            {
                Logger.LogDebug("===================================================================================================");
                Logger.LogDebug("◆ Function DisableFlashHardwareWriteProtection ◆");
                Logger.LogDebug("===================================================================================================");
            }

            // This is Success when the config file ran, or the chosen scaler-specific or default
            // routine's own code.
            var result = DisableFlashHardwareWriteProtection();
            if (result != ErrorCode.Success) return result;
            Logger.LogInfo($"ISPFlow : {"DisableFlashHardwareWriteProtection Passed."}");
            GetOTAData().ProgramProgress = 4;

            if (GlobalData.DEBUG_MODE)
            {
                Logger.LogDebug("===================================================================================================");
                Logger.LogDebug("◆ Function DisableFlashSoftwareWriteProtection ◆");
                Logger.LogDebug("===================================================================================================");
            }

            // Software protection is lifted here and set again by
            // EnableFlashSoftwareWriteProtection after the data and boot flag are written. The two
            // calls send the same sequence and differ only in the byte written to register 0x64.
            if (!DisableFlashSoftwareWriteProtection()) return ErrorCode.Fail_ISPFlow_DisableFlashSoftwareWriteProtection;
            Logger.LogInfo($"ISPFlow : {"DisableFlashSoftwareWriteProtection Passed."}");
            GetOTAData().ProgramProgress = 5;

            // The boot-flag sector is erased before any block is written, and WriteBootFlag runs
            // only after WriteData returns Success. Both skip with a warning and return Success
            // when no usable boot-flag address is set.
            result = EraseBootFlagSector();
            if (result != ErrorCode.Success) return result;
            GetOTAData().ProgramProgress = 6;

            if (GlobalData.DEBUG_MODE)
            {
                Logger.LogDebug("===================================================================================================");
                Logger.LogDebug("◆ Function WriteData ◆");
                Logger.LogDebug("===================================================================================================");
            }

            // WriteData moves ProgramProgress itself, from 6 up to just under 96. ISPFlow sets the
            // 96 milestone only after every block has passed its CRC check.
            result = WriteData();
            if (result != ErrorCode.Success) return result;
            Logger.LogInfo($"ISPFlow : {"WriteData Passed."}");
            GetOTAData().ProgramProgress = 96;

            result = WriteBootFlag();
            if (result != ErrorCode.Success) return result;
            GetOTAData().ProgramProgress = 97;

            if (GlobalData.DEBUG_MODE)
            {
                Logger.LogDebug("===================================================================================================");
                Logger.LogDebug("◆ Function EnableFlashSoftwareWriteProtection ◆");
                Logger.LogDebug("===================================================================================================");
            }

            // A false result becomes Fail_ISPFlow_EnableFlashSoftwareProtection, and Reset is then
            // not attempted.
            if (!EnableFlashSoftwareWriteProtection()) return ErrorCode.Fail_ISPFlow_EnableFlashSoftwareProtection;
            Logger.LogInfo($"ISPFlow : {"EnableFlashSoftwareWriteProtection Passed."}");
            GetOTAData().ProgramProgress = 99;

            if (GlobalData.DEBUG_MODE)
            {
                Logger.LogDebug("===================================================================================================");
                Logger.LogDebug("◆ Function Reset ◆");
                Logger.LogDebug("===================================================================================================");
            }

            // Reset can report Success even when its bus calls failed, if
            // OTAData.IgnoreResetResult is set.
            result = Reset();
            if (result != ErrorCode.Success) return result;

            Logger.LogInfo($"ISPFlow : {"Reset Passed."}");
            // 100 is reached only after Reset returns Success, so any earlier value means the flow
            // stopped before the end.
            GetOTAData().ProgramProgress = 100;
            return ErrorCode.Success;
        }

        /// <summary>
        /// 进入 ISP。
        /// </summary>
        internal bool EnterISP()
        {
            //1.1 
            if (!I2CWrite(0x6F, 0x80)) return false;
            // Masked mode: after 0x80 is written to register 0x6F, this polls it for up to 3 s
            // until (value & 0x80) == 0x80. Only bit 7 matters; the other bits may hold anything.
            if (!I2CReadAndCheck(0x6F, 0x80, 0x80, 3)) return false;
            //1.2 
            if (!I2CWrite(0xF4, 0x9F)) return false;
            // Register 0xF4 is written before every access to 0xF5 throughout this interface; each
            // pair must stay in that order.
            if (!I2CWrite(0xF5, 0x06)) return false;
            //1.3 
            if (!I2CWrite(0xF4, 0xA0)) return false;
            if (!I2CWrite(0xF5, 0x74)) return false;
            // True only when all six writes and the poll succeeded.
            return true;
        }

        /// <summary>
        /// 设置默认值。
        /// </summary>
        internal bool SetDefaultValue()
        {
            //2.1
            if (!I2CWrite(0x1B, 0x02)) return false;
            // Each group writes consecutive registers in ascending order. A failure returns false
            // at once and leaves the groups already written in place, with no rollback.
            if (!I2CWrite(0x1C, 0x30)) return false;
            if (!I2CWrite(0x1D, 0x1C)) return false;

            //2.2
            if (!I2CWrite(0x1E, 0x02)) return false;
            if (!I2CWrite(0x1F, 0x00)) return false;
            if (!I2CWrite(0x20, 0x1C)) return false;

            //2.3:
            if (!I2CWrite(0x2C, 0x02)) return false;
            if (!I2CWrite(0x2D, 0x00)) return false;
            if (!I2CWrite(0x2E, 0x1C)) return false;

            //2.4: bypass burning bond
            if (!I2CWrite(0x62, 0x06)) return false;
            if (!I2CWrite(0x63, 0x50)) return false;

            //2.5: 
            if (!I2CWrite(0x6A, 0x03)) return false;
            if (!I2CWrite(0x6B, 0x0B)) return false;
            if (!I2CWrite(0x6C, 0x00)) return false;

            //2.6: 
            if (!I2CWrite(0xED, 0x88)) return false;
            // Register 0xEE gets 0x04 here. Reset_ later reads it back and sets bit 1, so if it
            // still reads 0x04 at that point, 0x06 is written.
            if (!I2CWrite(0xEE, 0x04)) return false;
            return true;
        }

        /// <summary>
        /// 确认 Flash 类型。
        /// </summary>
        internal bool DetectFlashType()
        {
            // 3.1 Check id
            if (!I2CWrite(0x60, 0x46)) return false;
            if (!I2CWrite(0x61, 0x9f)) return false;
            if (!I2CWrite(0x60, 0x47)) return false; // !Auto
            // Exact-match mode (checkResult 0): this waits up to 10 s for register 0x60 to read
            // exactly 0x01. The later checks on 0x60 allow only 3 s.
            if (!I2CReadAndCheck(0x60, 0x01, 0, 10)) return false; // !FlashIdle;

            // Only byte 0 of each read is used. The three reads fill DetectedFlashType[0] to [2],
            // and slot [3] is set further down, so the array needs at least four slots.
            if (!I2CRead(0x67, out var readBytes)) return false;
            GetOTAData().DetectedFlashType[0] = readBytes[0];
            Logger.Print($"[DetectFlashType] | INFO | Read 67 Data (1) : {readBytes[0]:X2}");
            if (!I2CRead(0x68, out readBytes)) return false;
            GetOTAData().DetectedFlashType[1] = readBytes[0];
            Logger.Print($"[DetectFlashType] | INFO | Read 68 Data (2) : {readBytes[0]:X2}");
            if (!I2CRead(0x69, out readBytes)) return false;
            GetOTAData().DetectedFlashType[2] = readBytes[0];
            Logger.Print($"[DetectFlashType] | INFO | Read 69 Data (3) : {readBytes[0]:X2}");

            // 3.2 Check ST or Macronix Type
            if (!I2CWrite(0x60, 0x5A)) return false;
            // This second command first sets 0x64 to 0x66 to zero and then writes 0x5B to 0x60,
            // the value the existing comment marks as Auto. Only register 0x67 is read back, into
            // slot 3.
            if (!I2CWrite(0x61, 0xAB)) return false;
            if (!I2CWrite(0x64, 0x00)) return false;
            if (!I2CWrite(0x65, 0x00)) return false;
            if (!I2CWrite(0x66, 0x00)) return false;
            if (!I2CWrite(0x60, 0x5b)) return false; // !Auto
            if (!I2CReadAndCheck(0x60, 0x01, 0, 3)) return false; // !FlashIdle;
            if (!I2CRead(0x67, out readBytes)) return false;
            GetOTAData().DetectedFlashType[3] = readBytes[0];
            Logger.Print($"[DetectFlashType] | INFO | Read 67 Data (4) : {readBytes[0]:X2}");
            // Nothing here checks the ID bytes. They are interpreted only by
            // Constants.GetBytesOfDisableFlashHardwareWriteProtection in the default protection
            // routine.
            return true;
        }

        /// <summary>
        /// 关闭写入保护。
        /// </summary>
        public ErrorCode DisableFlashHardwareWriteProtection()
        {
            // 优先测试并执行 OTA 配置文件
            var folder = Path.GetDirectoryName(GetOTAData().BinFilePath);
            // Path.GetDirectoryName returns null for a null path or for a root path. In that case
            // the config file is not looked for and the scaler-based selection runs directly.
            if (folder != null)
            {
                // The config file must sit in the same folder as the firmware file and carry
                // exactly this name.
                var configPath = Path.Combine(folder, "OTAConfig.json");
                if (File.Exists(configPath))
                {
                    Logger.Print("[DisableFlashHardwareWriteProtection] 测试 OTA 配置文件：" + configPath + "...");
                    Logger.Print(new string('=', 100));
                    // TestOTAConfig runs before the I2C hooks are bound. ExecOTAConfig is reached
                    // only when the test passes.
                    if (OTAConfigService.TestOTAConfig(configPath))
                    {
                        Logger.Print(new string('=', 100));
                        Logger.Print("[DisableFlashHardwareWriteProtection] 测试通过，将执行配置文件 " + configPath + "...");
                        Logger.Print(new string('=', 100));
                        OTAConfigService.SetFunction_MTK(null, null);
                        OTAConfigService.SetFunction_RTK(I2CWrite, I2CRead);
                        // On success this returns at once and skips every scaler-specific and
                        // default routine. A failed run is logged and falls through to the
                        // scaler-based selection below.
                        if (OTAConfigService.ExecOTAConfig(configPath))
                        {
                            Logger.Print(new string('=', 100));
                            Logger.Print("[DisableFlashHardwareWriteProtection] 执行配置文件 " + configPath + " 成功");
                            return ErrorCode.Success;
                        }
                        Logger.Print(new string('=', 100));
                        Logger.PrintError("[DisableFlashHardwareWriteProtection] 执行配置文件 " + configPath + " 失败！将尝试默认方法");
                    }
                    else
                    {
                        Logger.Print(new string('=', 100));
                        Logger.PrintError("[DisableFlashHardwareWriteProtection] 配置文件 " + configPath + " 测试失败！将尝试默认方法");
                    }
                }
                else
                {
                    Logger.Print("[DisableFlashHardwareWriteProtection] 未找到 OTA 配置文件 " + configPath + "，将尝试默认方法");
                }
            }
            else
            {
                Logger.PrintError("[DisableFlashHardwareWriteProtection] 找不到固件所在文件夹，将尝试默认方法");
            }

            // 根据芯片选择不同的代码
            if (!GetOTAData().ScalerType.Item1)
            {
                // When ScalerType.Item1 is false, the name in Item2 is never looked at, and the
                // ID-based default routine runs.
                Logger.LogWarn("未能获取 scalerType，将尝试默认方法。");
                return DisableFlashHardwareWriteProtection_();
            }
            // The patterns are tested from top to bottom and the first match wins. They are
            // unanchored and case-insensitive, so a name that contains more than one matching
            // piece takes the earliest branch; reordering the branches changes which routine runs.
            if (Regex.IsMatch(GetOTAData().ScalerType.Item2, @"RTD25\w{2}AR(-CG)?", RegexOptions.IgnoreCase))
            {
                return DisableFlashHardwareWriteProtection_RTD25xxAR_CG();
            }
            else if (Regex.IsMatch(GetOTAData().ScalerType.Item2, @"(RTD2785)|(RTD2775)", RegexOptions.IgnoreCase))
            {
                return DisableFlashHardwareWriteProtection_RTD2785_RTD2775_series();
            }
            else if (Regex.IsMatch(GetOTAData().ScalerType.Item2, @"RTD27\w8R", RegexOptions.IgnoreCase))
            {
                return DisableFlashHardwareWriteProtection_RTD27x8R_series();
            }
            else if (Regex.IsMatch(GetOTAData().ScalerType.Item2, @"(RTD2798)|(RTD2727Q)|(RTD2788M)", RegexOptions.IgnoreCase))
            {
                return DisableFlashHardwareWriteProtection_RTD2798_RTD2727Q_RTD2788M_series();
            }
            else if (Regex.IsMatch(GetOTAData().ScalerType.Item2, @"(RTD2718)|(RTD2719)", RegexOptions.IgnoreCase))
            {
                return DisableFlashHardwareWriteProtection_RTD2718_RTD2719_series();
            }
            else if (Regex.IsMatch(GetOTAData().ScalerType.Item2, @"(RTD2799(-CG)?)|(RTD2797PM(-CG)?)|(RTD2797UPM(-CG)?)", RegexOptions.IgnoreCase))
            {
                return DisableFlashHardwareWriteProtection_RTD2799_CG_RTD2797PM_CG_RTD2797UPM_CG();
            }
            else if (Regex.IsMatch(GetOTAData().ScalerType.Item2, @"RTD2738", RegexOptions.IgnoreCase))
            {
                return DisableFlashHardwareWriteProtection_RTD2738_series();
            }
            else if (Regex.IsMatch(GetOTAData().ScalerType.Item2, @"RTD2795QT", RegexOptions.IgnoreCase))
            {
                return DisableFlashHardwareWriteProtection_RTD2795QT_series();
            }
            else if (Regex.IsMatch(GetOTAData().ScalerType.Item2, @"RTD25\w{2}BR", RegexOptions.IgnoreCase))
            {
                return DisableFlashHardwareWriteProtection_RTD25xxBR_series();
            }
            else
            {
                // A name that matches no pattern ends in the same ID-based default as an unknown
                // scaler type.
                Logger.LogWarn($"scalerType {GetOTAData().ScalerType} 不在支持范围内，将尝试默认方法。");
                return DisableFlashHardwareWriteProtection_();
            }
        }

        /// <summary>
        /// 默认关闭写入保护。
        /// </summary>
        public ErrorCode DisableFlashHardwareWriteProtection_()
        {
            // byte1 and byte2 come from the four detected ID bytes. If Constants reports no match,
            // the routine fails before any bus traffic. This routine's error codes carry a double
            // underscore, unlike those of the scaler-specific routines.
            var (result, byte1, byte2) = Constants.GetBytesOfDisableFlashHardwareWriteProtection(GetOTAData().DetectedFlashType);
            if (!result) return ErrorCode.Fail_DisableFlashHardwareWriteProtection__FalseBytes;

            // 4.1 Disable Read Protect
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection__I2CWrite;
            if (!I2CRead(0xF5, out var readBytes)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection__I2CRead;
            // The values read back from 0xF5 in this routine only feed the log. Everything written
            // is either a constant or byte1/byte2, so the reads do not change what is sent.
            Logger.LogInfo($"DisableFlashHardwareWriteProtection_ Read F5 Data (1) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection__I2CWrite;
            if (!I2CWrite(0xF5, 0x00)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection__I2CWrite;
            if (!I2CWrite(0xF4, 0x00)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection__I2CWrite;
            if (!I2CRead(0xF5, out readBytes)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection__I2CRead;
            Logger.LogInfo($"DisableFlashHardwareWriteProtection_ Read F5 Data (2) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF4, 0x0F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection__I2CWrite;
            if (!I2CRead(0xF5, out readBytes)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection__I2CRead;
            Logger.LogInfo($"DisableFlashHardwareWriteProtection_ Read F5 Data (3) : {readBytes[0]:X2}");

            // 4.2 Change 0x1x10 for Macronix flash, 0x4x30 for winbond flash
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection__I2CWrite;
            if (!I2CWrite(0xF5, 0x06)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection__I2CWrite;
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection__I2CWrite;
            if (!I2CWrite(0xF5, 0x10)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection__I2CWrite;
            // byte1 is written to 0xF4 twice: once before 0xF5 is read for the log, and again
            // before 0x01 is written to 0xF5.
            if (!I2CWrite(0xF4, byte1)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection__I2CWrite;
            if (!I2CRead(0xF5, out readBytes)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection__I2CRead;
            Logger.LogInfo($"DisableFlashHardwareWriteProtection_ Read F5 Data (4) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF4, byte1)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection__I2CWrite;
            if (!I2CWrite(0xF5, 0x01)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection__I2CWrite;

            // 4.3 Change 0x1xFE for Macronix flash, 0x4x31 for winbond flash
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection__I2CWrite;
            if (!I2CWrite(0xF5, 0xFE)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection__I2CWrite;
            // The same pattern as above, with byte2: it selects, reads for the log, selects again,
            // then writes 0x01.
            if (!I2CWrite(0xF4, byte2)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection__I2CWrite;
            if (!I2CRead(0xF5, out readBytes)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection__I2CRead;
            Logger.LogInfo($"DisableFlashHardwareWriteProtection_ Read F5 Data (5) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF4, byte2)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection__I2CWrite;
            if (!I2CWrite(0xF5, 0x01)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection__I2CWrite;

            // Success means all reads and writes went through. The read-back values are never
            // compared against anything.
            return ErrorCode.Success;
        }

        /// <summary>
        /// RTD25xxAR-CG 系列关闭写入保护。
        /// </summary>
        private ErrorCode DisableFlashHardwareWriteProtection_RTD25xxAR_CG()
        {
            // 2.1 Disable Read Protect
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF5, 0x10)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF4, 0x2A)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            // Unlike the default routine, these scaler-specific routines write back a byte derived
            // from the value read here, so the read is needed and not only for logging.
            if (!I2CRead(0xF5, out var readBytes)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CRead;
            Logger.LogInfo($"[DisableFlashHardwareWriteProtection_RTD25xxAR_CG] Read F5 Data (1) : {readBytes[0]:X2}");
            // The three writes that preceded the read are sent again, and only then does the
            // computed byte go to 0xF5. Every scaler-specific step below keeps this read,
            // select-again, write order.
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF5, 0x10)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF4, 0x2A)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            // Keeps the high nibble, clears bits 1 to 3 and sets bit 0. For example, 0x5C becomes
            // 0x51.
            readBytes[0] = (byte)((readBytes[0] & 0xF0) | 0x01);
            Logger.LogInfo($"[DisableFlashHardwareWriteProtection_RTD25xxAR_CG] Write F5 Data (1) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF5, readBytes[0])) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;

            // 2.2 
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF5, 0xFE)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF4, 0x1A)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CRead(0xF5, out readBytes)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CRead;
            Logger.LogInfo($"[DisableFlashHardwareWriteProtection_RTD25xxAR_CG] Read F5 Data (2) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF5, 0xFE)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF4, 0x1A)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            // Changes only bit 0. For example, 0x42 becomes 0x43, and a byte that already has bit
            // 0 set is written back unchanged.
            readBytes[0] = (byte)((readBytes[0] & 0xFE) | 0x01);
            Logger.LogInfo($"[DisableFlashHardwareWriteProtection_RTD25xxAR_CG] Write F5 Data (2) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF5, readBytes[0])) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            // Both read-modify-write steps must succeed. Any failed call returns the
            // single-underscore I2CWrite or I2CRead code.
            return ErrorCode.Success;
        }

        /// <summary>
        /// RTD2785/RTD2775 系列关闭写入保护。
        /// </summary>
        private ErrorCode DisableFlashHardwareWriteProtection_RTD2785_RTD2775_series()
        {
            // 2.1 Disable Read Protect
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF5, 0x10)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            // Same two-step shape as the routine above. Only the selection bytes (0x29, then 0x19)
            // and the first mask differ.
            if (!I2CWrite(0xF4, 0x29)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CRead(0xF5, out var readBytes)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CRead;
            Logger.LogInfo($"[DisableFlashHardwareWriteProtection_RTD2785_RTD2775_series] Read F5 Data (1) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF5, 0x10)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF4, 0x29)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            // (x & 0xF8) | 0x01 keeps bits 3 to 7, clears bits 1 and 2, and sets bit 0. For
            // example, 0x5E becomes 0x59.
            readBytes[0] = (byte)((readBytes[0] & 0xF8) | 0x01);
            Logger.LogInfo($"[DisableFlashHardwareWriteProtection_RTD2785_RTD2775_series] Write F5 Data (1) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF5, readBytes[0])) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;

            // 2.2 
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF5, 0xFE)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF4, 0x19)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CRead(0xF5, out readBytes)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CRead;
            Logger.LogInfo($"[DisableFlashHardwareWriteProtection_RTD2785_RTD2775_series] Read F5 Data (2) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF5, 0xFE)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF4, 0x19)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            // Sets bit 0 and keeps the rest, as in the other second steps.
            readBytes[0] = (byte)((readBytes[0] & 0xFE) | 0x01);
            Logger.LogInfo($"[DisableFlashHardwareWriteProtection_RTD2785_RTD2775_series] Write F5 Data (2) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF5, readBytes[0])) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            return ErrorCode.Success;
        }

        /// <summary>
        /// RTD27x8R 系列关闭写入保护。
        /// </summary>
        private ErrorCode DisableFlashHardwareWriteProtection_RTD27x8R_series()
        {
            // 2.1 Disable Read Protect
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF5, 0x10)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            // Same shape again, with selection bytes 0x12 and 0x02.
            if (!I2CWrite(0xF4, 0x12)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CRead(0xF5, out var readBytes)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CRead;
            Logger.LogInfo($"[DisableFlashHardwareWriteProtection_RTD27x8R_series] Read F5 Data (1) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF5, 0x10)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF4, 0x12)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            // Same mask as the routine above: 0x5E becomes 0x59.
            readBytes[0] = (byte)((readBytes[0] & 0xF8) | 0x01);
            Logger.LogInfo($"[DisableFlashHardwareWriteProtection_RTD27x8R_series] Write F5 Data (1) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF5, readBytes[0])) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;

            // 2.2 
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF5, 0xFE)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF4, 0x02)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CRead(0xF5, out readBytes)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CRead;
            Logger.LogInfo($"[DisableFlashHardwareWriteProtection_RTD27x8R_series] Read F5 Data (2) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF5, 0xFE)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF4, 0x02)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            readBytes[0] = (byte)((readBytes[0] & 0xFE) | 0x01);
            Logger.LogInfo($"[DisableFlashHardwareWriteProtection_RTD27x8R_series] Write F5 Data (2) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF5, readBytes[0])) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            return ErrorCode.Success;
        }

        /// <summary>
        /// RTD2798/RTD2727Q/RTD2788M 系列关闭写入保护。
        /// </summary>
        private ErrorCode DisableFlashHardwareWriteProtection_RTD2798_RTD2727Q_RTD2788M_series()
        {
            // 2.1 Disable Read Protect
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF5, 0x10)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            // Same shape, with selection bytes 0x64 and 0x54.
            if (!I2CWrite(0xF4, 0x64)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CRead(0xF5, out var readBytes)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CRead;
            Logger.LogInfo($"[DisableFlashHardwareWriteProtection_RTD2798_RTD2727Q_RTD2788M_series] Read F5 Data (1) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF5, 0x10)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF4, 0x64)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            // Keeps bits 3 to 7 and sets bit 0, as above.
            readBytes[0] = (byte)((readBytes[0] & 0xF8) | 0x01);
            Logger.LogInfo($"[DisableFlashHardwareWriteProtection_RTD2798_RTD2727Q_RTD2788M_series] Write F5 Data (1) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF5, readBytes[0])) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;

            // 2.2 
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF5, 0xFE)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF4, 0x54)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CRead(0xF5, out readBytes)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CRead;
            Logger.LogInfo($"[DisableFlashHardwareWriteProtection_RTD2798_RTD2727Q_RTD2788M_series] Read F5 Data (2) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF5, 0xFE)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF4, 0x54)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            readBytes[0] = (byte)((readBytes[0] & 0xFE) | 0x01);
            Logger.LogInfo($"[DisableFlashHardwareWriteProtection_RTD2798_RTD2727Q_RTD2788M_series] Write F5 Data (2) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF5, readBytes[0])) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            return ErrorCode.Success;
        }


        /// <summary>
        /// RTD2718/RTD2719 系列关闭写入保护。
        /// </summary>
        private ErrorCode DisableFlashHardwareWriteProtection_RTD2718_RTD2719_series()
        {
            // 2.1 Disable Read Protect
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF5, 0x10)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            // The first step matches the others, with selection byte 0x0A.
            if (!I2CWrite(0xF4, 0x0A)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CRead(0xF5, out var readBytes)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CRead;
            Logger.LogInfo($"DisableFlashHardwareWriteProtection_RTD2718_RTD2719_series Read F5 Data (1) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF5, 0x10)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF4, 0x0A)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            readBytes[0] = (byte)((readBytes[0] & 0xF8) | 0x01);
            Logger.LogInfo($"DisableFlashHardwareWriteProtection_RTD2718_RTD2719_series Write F5 Data (1) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF5, readBytes[0])) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;

            // 2.2 
            if (!I2CRead(0xE3, out readBytes)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CRead;
            Logger.LogInfo($"DisableFlashHardwareWriteProtection_RTD2718_RTD2719_series Read E3 Data (2) : {readBytes[0]:X2}");
            // Sets bit 2 and keeps the others. For example, 0x10 becomes 0x14, and a byte that
            // already has bit 2 set is unchanged.
            readBytes[0] = (byte)((readBytes[0] & 0xFB) | 0x04);
            Logger.LogInfo($"DisableFlashHardwareWriteProtection_RTD2718_RTD2719_series Write E3 Data (2) : {readBytes[0]:X2}");
            if (!I2CWrite(0xE3, readBytes[0])) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            return ErrorCode.Success;
        }

        /// <summary>
        /// RTD2799-CG/RTD2797PM-CG/RTD2797UPM-CG 系列关闭写入保护。
        /// </summary>
        private ErrorCode DisableFlashHardwareWriteProtection_RTD2799_CG_RTD2797PM_CG_RTD2797UPM_CG()
        {
            // 2.1 Disable Read Protect
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF5, 0x10)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            // Same shape, with selection bytes 0x38 and 0x28.
            if (!I2CWrite(0xF4, 0x38)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CRead(0xF5, out var readBytes)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CRead;
            Logger.LogInfo($"[DisableFlashHardwareWriteProtection_RTD2799_CG_RTD2797PM_CG_RTD2797UPM_CG] Read F5 Data (1) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF5, 0x10)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF4, 0x38)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            // Keeps bits 3 to 7, clears bits 1 and 2, and sets bit 0.
            readBytes[0] = (byte)((readBytes[0] & 0xF8) | 0x01);
            Logger.LogInfo($"[DisableFlashHardwareWriteProtection_RTD2799_CG_RTD2797PM_CG_RTD2797UPM_CG] Write F5 Data (1) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF5, readBytes[0])) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;

            // 2.2 
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF5, 0xFE)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF4, 0x28)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CRead(0xF5, out readBytes)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CRead;
            Logger.LogInfo($"[DisableFlashHardwareWriteProtection_RTD2799_CG_RTD2797PM_CG_RTD2797UPM_CG] Read F5 Data (2) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF5, 0xFE)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF4, 0x28)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            readBytes[0] = (byte)((readBytes[0] & 0xFE) | 0x01);
            Logger.LogInfo($"[DisableFlashHardwareWriteProtection_RTD2799_CG_RTD2797PM_CG_RTD2797UPM_CG] Write F5 Data (2) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF5, readBytes[0])) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            return ErrorCode.Success;

        }

        /// <summary>
        /// RTD2738 系列关闭写入保护。
        /// </summary>
        private ErrorCode DisableFlashHardwareWriteProtection_RTD2738_series()
        {
            // 2.1 Disable Read Protect
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF5, 0x10)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            // 0x9b here and 0x9B below are the same value, so the read and the write use the same
            // selection.
            if (!I2CWrite(0xF4, 0x9b)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CRead(0xF5, out var readBytes)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CRead;
            Logger.LogInfo($"[DisableFlashHardwareWriteProtection_RTD2738_series] Read F5 Data (1) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF5, 0x10)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF4, 0x9B)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            // Keeps the high nibble, like the first routine: 0x5C becomes 0x51.
            readBytes[0] = (byte)((readBytes[0] & 0xF0) | 0x01);
            Logger.LogInfo($"[DisableFlashHardwareWriteProtection_RTD2738_series] Write F5 Data (1) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF5, readBytes[0])) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;

            // 2.2 
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            // The second step writes 0x22 to 0xF5 before selection byte 0x3B, where the other
            // routines write 0xFE.
            if (!I2CWrite(0xF5, 0x22)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF4, 0x3B)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CRead(0xF5, out readBytes)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CRead;
            Logger.LogInfo($"[DisableFlashHardwareWriteProtection_RTD2738_series] Read F5 Data (2) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF5, 0x22)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF4, 0x3B)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            readBytes[0] = (byte)((readBytes[0] & 0xFE) | 0x01);
            Logger.LogInfo($"[DisableFlashHardwareWriteProtection_RTD2738_series] Write F5 Data (2) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF5, readBytes[0])) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            return ErrorCode.Success;
        }

        /// <summary>
        /// RTD2795QT 系列关闭写入保护。
        /// </summary>
        private ErrorCode DisableFlashHardwareWriteProtection_RTD2795QT_series()
        {
            // 2.1 Disable Read Protect
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF5, 0x10)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            // Same shape, with selection bytes 0x36 and 0x26.
            if (!I2CWrite(0xF4, 0x36)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CRead(0xF5, out var readBytes)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CRead;
            Logger.LogInfo($"[DisableFlashHardwareWriteProtection_RTD2795QT_series] Read F5 Data (1) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF5, 0x10)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF4, 0x36)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            // Keeps bits 3 to 7 and sets bit 0.
            readBytes[0] = (byte)((readBytes[0] & 0xF8) | 0x01);
            Logger.LogInfo($"[DisableFlashHardwareWriteProtection_RTD2795QT_series] Write F5 Data (1) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF5, readBytes[0])) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;

            // 2.2 
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF5, 0xFE)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF4, 0x26)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CRead(0xF5, out readBytes)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CRead;
            Logger.LogInfo($"[DisableFlashHardwareWriteProtection_RTD2795QT_series] Read F5 Data (2) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF5, 0xFE)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF4, 0x26)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            readBytes[0] = (byte)((readBytes[0] & 0xFE) | 0x01);
            Logger.LogInfo($"[DisableFlashHardwareWriteProtection_RTD2795QT_series] Write F5 Data (2) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF5, readBytes[0])) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            return ErrorCode.Success;
        }

        /// <summary>
        /// RTD25xxBR 系列关闭写入保护。
        /// </summary>
        private ErrorCode DisableFlashHardwareWriteProtection_RTD25xxBR_series()
        {
            // 2.1 Disable Read Protect
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF5, 0x10)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            // Same shape, with selection bytes 0x2D and 0x1D.
            if (!I2CWrite(0xF4, 0x2D)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CRead(0xF5, out var readBytes)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CRead;
            Logger.LogInfo($"[DisableFlashHardwareWriteProtection_RTD25xxBR_series] Read F5 Data (1) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF5, 0x10)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF4, 0x2D)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            // (x & 0xE0) | 0x01 keeps bits 5 to 7 and sets bit 0. For example, 0xFF becomes 0xE1.
            readBytes[0] = (byte)((readBytes[0] & 0xE0) | 0x01);
            Logger.LogInfo($"[DisableFlashHardwareWriteProtection_RTD25xxBR_series] Write F5 Data (1) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF5, readBytes[0])) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;

            // 2.2 
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF5, 0xFE)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF4, 0x1D)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CRead(0xF5, out readBytes)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CRead;
            Logger.LogInfo($"[DisableFlashHardwareWriteProtection_RTD25xxBR_series] Read F5 Data (2) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF4, 0x9F)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF5, 0xFE)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            if (!I2CWrite(0xF4, 0x1D)) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            // Sets bit 0 only, as in every second step that goes through 0xF5.
            readBytes[0] = (byte)((readBytes[0] & 0xFE) | 0x01);
            Logger.LogInfo($"[DisableFlashHardwareWriteProtection_RTD25xxBR_series] Write F5 Data (2) : {readBytes[0]:X2}");
            if (!I2CWrite(0xF5, readBytes[0])) return ErrorCode.Fail_DisableFlashHardwareWriteProtection_I2CWrite;
            return ErrorCode.Success;
        }

        /// <summary>
        /// 关闭软件写入保护。
        /// </summary>
        public bool DisableFlashSoftwareWriteProtection()
        {
            // 4.1
            if (!I2CWrite(0x60, 0x68)) return false;
            // Same command sequence as EnableFlashSoftwareWriteProtection, except that 0x00
            // instead of 0xFF goes to register 0x64 before the trigger write.
            if (!I2CWrite(0x61, 0x01)) return false;
            if (!I2CWrite(0x64, 0x00)) return false;
            if (!I2CWrite(0x60, 0x69)) return false; // !Auto
            // Exact-match wait of up to 3 s for 0x60 to read 0x01.
            if (!I2CReadAndCheck(0x60, 0x01, 0, 3)) return false; // !FlashIdle;
            return true;
        }

        /// <summary>
        /// 擦除 Block。
        /// </summary>
        /// <param name="blockIndex">Flash 的内部 Block 号。</param>
        public bool EraseBlock(byte blockIndex)
        {
            // The block index goes to 0x64, and 0x65/0x66 are zeroed, so the erase is aimed at the
            // start of that block. Block n covers addresses n << 16 through (n << 16) + 0xFFFF,
            // matching the split in ReadFlashData.
            if (!I2CWrite(0x64, blockIndex)) return false;
            if (!I2CWrite(0x65, 0x00)) return false;
            if (!I2CWrite(0x66, 0x00)) return false;
            if (!I2CWrite(0x60, 0xB8)) return false;
            if (!I2CWrite(0x61, 0xD8)) return false; // !Block erase, 64K
            if (!I2CWrite(0x60, 0xB9)) return false; // !Auto
            // A block erase gets up to 30 s to go idle, against 3 s for a sector erase.
            if (!I2CReadAndCheck(0x60, 0x01, 0, 30)) return false; // !FlashIdle
            return true;
        }

        /// <summary>
        /// 擦除 Sector。
        /// </summary>
        /// <param name="blockIndex">Flash 的内部 Block 号。</param>
        /// <param name="sectorIndex">Flash 的扇区编号。可设置为需擦除的 16 个 Sector 中的其中一个，也可设置为 0 代表擦除整个 Block。</param>
        public bool EraseSector(byte blockIndex, byte sectorIndex)
        {
            // sectorIndex goes to 0x65, the page byte. EraseBootFlagSector passes a page rounded
            // down to a multiple of 16, so the erased range is 16 pages of 256 bytes starting
            // there.
            if (!I2CWrite(0x64, blockIndex)) return false;
            if (!I2CWrite(0x65, sectorIndex)) return false;
            if (!I2CWrite(0x66, 0x00)) return false;
            if (!I2CWrite(0x60, 0xB8)) return false;
            if (!I2CWrite(0x61, 0x20)) return false; // !Sector erase, 4K
            if (!I2CWrite(0x60, 0xB9)) return false; // !Auto
            if (!I2CReadAndCheck(0x60, 0x01, 0, 3)) return false; // !FlashIdle
            return true;
        }

        /// <summary>
        /// 验证 CRC 结果是否相同。
        /// </summary>
        /// <param name="blockIndex">Flash 的内部 Block 号。</param>
        /// <param name="blockEnd">block 结束地址</param>
        /// <param name="checkValue">检查值。验证时会用此值比较读取到的 CRC 值。</param>
        /// <param name="enableBlockEnd">是否启用读取 BlockEnd。</param>
        /// <param name="pageIndexStart">Page 起始编号。仅当 <paramref name="enablePageIndex"/> 置为 <see langword="true"/> 时有效。</param>
        /// <param name="pageIndexEnd">Page 结束编号。仅当 <paramref name="enablePageIndex"/> 置为 <see langword="true"/> 时有效。</param>
        /// <param name="enablePageIndex">是否启用读取 PageIndex.</param>
        /// <param name="byteIndexStart">Byte 起始编号。仅当 <paramref name="enableByteIndex"/> 置为 <see langword="true"/> 时有效。</param>
        /// <param name="byteIndexEnd">Byte 结束编号。仅当 <paramref name="enableByteIndex"/> 置为 <see langword="true"/> 时有效。</param>
        /// <param name="enableByteIndex">是否启用 ByteIndex。</param>
        public bool CheckCRC(byte blockIndex, byte blockEnd = 0x00, byte checkValue = 0xDE, bool enableBlockEnd = false, byte pageIndexStart = 0x00, byte pageIndexEnd = 0x00, bool enablePageIndex = false, byte byteIndexStart = 0x00, byte byteIndexEnd = 0x00, bool enableByteIndex = false)
        {
            // A failed read returns false before any comparison. False therefore means either a
            // bus failure or a CRC mismatch, and only the mismatch is logged here.
            if (!ReadCRC(out var crc, blockIndex, blockEnd, enableBlockEnd, pageIndexStart, pageIndexEnd, enablePageIndex, byteIndexStart, byteIndexEnd, enableByteIndex)) return false;
            // Logs at error level on a mismatch, and on every call in debug mode even when the
            // values agree. The message states the value about to be returned.
            if (crc != checkValue || GlobalData.DEBUG_MODE)
            {
                Logger.LogError($"CheckCRC will return {crc == checkValue}! " +
                                $"Parameters : blockIndex = {blockIndex:X2}, blockEnd = {blockEnd:X2}, checkValue = {checkValue:X2}, enableBlockEnd = {enableBlockEnd}, " +
                                $"pageIndexStart = {pageIndexStart:X2}, pageIndexEnd = {pageIndexEnd:X2}, enablePageIndex = {enablePageIndex}, " +
                                $"byteIndexStart = {byteIndexStart:X2}, byteIndexEnd = {byteIndexEnd:X2}, enableByteIndex = {enableByteIndex}. " +
                                $"CRC ReadValue = {crc:X2}");
            }
            // Only the single byte from ReadCRC is compared. Erased blocks use the default 0xDE,
            // the boot-flag sector uses 0x09, and written blocks use the value computed from the
            // buffer.
            return crc == checkValue;
        }

        /// <summary>
        /// 读取 CRC，无验证。
        /// </summary>
        /// <param name="crc">用于存储 CRC 读取值的变量。</param>
        /// <param name="blockIndex">Flash 的内部 Block 号。</param>
        /// <param name="blockEnd">block 结束地址</param>
        /// <param name="enableBlockEnd">是否启用读取 BlockEnd。</param>
        /// <param name="pageIndexStart">Page 起始编号。仅当 <paramref name="enablePageIndex"/> 置为 <see langword="true"/> 时有效。</param>
        /// <param name="pageIndexEnd">Page 结束编号。仅当 <paramref name="enablePageIndex"/> 置为 <see langword="true"/> 时有效。</param>
        /// <param name="enablePageIndex">是否启用读取 PageIndex.</param>
        /// <param name="byteIndexStart">Byte 起始编号。仅当 <paramref name="enableByteIndex"/> 置为 <see langword="true"/> 时有效。</param>
        /// <param name="byteIndexEnd">Byte 结束编号。仅当 <paramref name="enableByteIndex"/> 置为 <see langword="true"/> 时有效。</param>
        /// <param name="enableByteIndex">是否启用 ByteIndex。</param>
        public bool ReadCRC(out byte crc, byte blockIndex, byte blockEnd = 0x00, bool enableBlockEnd = false, byte pageIndexStart = 0x00, byte pageIndexEnd = 0x00, bool enablePageIndex = false, byte byteIndexStart = 0x00, byte byteIndexEnd = 0x00, bool enableByteIndex = false)
        {
            // crc stays 0 on every false return, so callers must check the bool before using it.
            crc = 0x00;
            if (!I2CWrite(0x64, blockIndex)) return false;
            // With the index flags off, the range is the whole block: from page 0, byte 0
            // (0x65/0x66) to page 0xFF, byte 0xFF (0x73/0x74). EraseBootFlagSector instead narrows
            // the pages, for example to 0xA0 through 0xAF, while keeping bytes 0x00 to 0xFF.
            if (!I2CWrite(0x65, enablePageIndex ? pageIndexStart : (byte)0x00)) return false;
            if (!I2CWrite(0x66, enableByteIndex ? byteIndexStart : (byte)0x00)) return false;
            // 0x72 takes the end block. With enableBlockEnd false it equals blockIndex, so exactly
            // one block is covered; WriteData passes blockEnd 0, which is ignored for that reason.
            if (!I2CWrite(0x72, enableBlockEnd ? blockEnd : blockIndex)) return false; // blockIndex and blockEnd, select one block to calculate CRC
            if (!I2CWrite(0x73, enablePageIndex ? pageIndexEnd : (byte)0xFF)) return false;
            if (!I2CWrite(0x74, enableByteIndex ? byteIndexEnd : (byte)0xFF)) return false;
            if (!I2CRead(0x6F, out var result)) return false;
            // Read-modify-write of 0x6F: (x & 0xFB) | 0x04 sets bit 2 and keeps the others. For
            // example, 0x80 becomes 0x84.
            if (!I2CWrite(0x6F, (byte)((result[0] & 0xFB) | 0x04))) return false; // !Flash_CRC Enable
            // Exact-match mode: waits up to 30 s for 0x6F to read exactly 0x04 before the result
            // register is read.
            if (!I2CReadAndCheck(0x6F, 0x04, 0, 30)) return false;  // !Flash_CRC_Busy
            if (!I2CRead(0x75, out result)) return false;  // !Flash_CRC16_Out[15:8]
            // Only byte 0 of the 0x75 read is kept, so the check works on that one byte.
            crc = result[0];
            return true;
        }

        /// <summary>
        /// 擦除 Boot-Flag 所在的 Sector。
        /// </summary>
        public ErrorCode EraseBootFlagSector()
        {
            // The same three-part condition guards WriteBootFlag and the address choice in
            // WriteBootFlag_, so changing it here alone would erase one place and write another.
            // It needs a reported address that is above zero, and a non-zero firmware base.
            if (GetOTAData().BootFlagAddress.Item1 && (GetOTAData().FWBaseAddrInFlash.Item2 != 0) && (GetOTAData().BootFlagAddress.Item2 > 0))
            {
                // Example: a boot-flag address of 0x0003A123 gives block 0x03. The page byte 0xA1
                // becomes sectorStart 0xA0 and sectorEnd 0xAF, so pages 0xA0 to 0xAF are erased
                // and checked.
                var blockIndex = (byte)(GetOTAData().BootFlagAddress.Item2 >> 16);
                var sectorStart = (byte)((GetOTAData().BootFlagAddress.Item2 >> 8) & 0xF0);
                var sectorEnd = (byte)((GetOTAData().BootFlagAddress.Item2 >> 8) | 0x0F);
                Logger.LogInfo($"ISPFlow : bootFlagAddress EraseSector Start, bootFlagAddress = 0x{GetOTAData().BootFlagAddress.Item2:X8}" +
                                    $"parameters : bootBlockIndex = {blockIndex}, bootSectorIndex = {sectorStart}, bootSectorEnd = {sectorEnd}.");
                if (GlobalData.DEBUG_MODE)
                {
                    Logger.LogDebug("===================================================================================================");
                    Logger.LogDebug("◆ Erase boot flag address EraseSector ◆");
                    Logger.LogDebug("===================================================================================================");
                }
                // Only the 16-page sector holding the flag is erased, not its whole block.
                if (!EraseSector(blockIndex, sectorStart)) return ErrorCode.Fail_ISPFlow_EraseBootFlagSector;

                if (GlobalData.DEBUG_MODE)
                {
                    Logger.LogDebug("===================================================================================================");
                    Logger.LogDebug("◆ Erase boot flag address CheckCRC ◆");
                    Logger.LogDebug("===================================================================================================");
                }
                // The CRC covers one block (blockIndex passed as both start and end, with
                // enableBlockEnd true), pages sectorStart to sectorEnd, and bytes 0x00 to 0xFF;
                // the result must equal 0x09.
                if (!CheckCRC(blockIndex, blockIndex, 0x09, true, sectorStart, sectorEnd, true)) return ErrorCode.Fail_ISPFlow_CheckEraseBootFlagCRC;
                Logger.LogInfo($"ISPFlow : {"bootFlagAddress EraseSector Passed."}");
            }
            else
            {
                Logger.LogWarn("ISPFlow : no bootFlagAddress to erase.");
            }
            return ErrorCode.Success;
        }

        /// <summary>
        /// 写入数据。
        /// </summary>
        public ErrorCode WriteData()
        {
            // Block numbers come from division by 64 KiB. With base 0x20000 and a program size of
            // 0x30000, start = 2, end = 5, and blocks 2, 3 and 4 are written. A part block past a
            // whole multiple of 64 KiB counts as a whole one; its rest is written as erased flash.
            var start = (int)(GetOTAData().FWBaseAddrInFlash.Item2 / 65536);
            // end is exclusive and rounds the size up to whole blocks. For example, base 0x20000
            // with size 0x28000 gives start 2 and (0x28000 + 0xFFFF) / 0x10000 = 3 blocks, so end
            // is 5.
            var end = start + (int)((GetOTAData().G_ProgramSize + 65535) / 65536);
            var blockCount = end - start;
            // Pads from the end of the program to the end of the last block. In the example, bytes
            // 0x28000 to 0x2FFFF become 0xFF. G_ProgramData must hold at least blockCount * 65536
            // bytes, since Array.Fill throws ArgumentOutOfRangeException when the range passes its
            // end.
            Array.Fill(GetOTAData().G_ProgramData, (byte)0xFF, (int)GetOTAData().G_ProgramSize, blockCount * 65536 - (int)GetOTAData().G_ProgramSize);
            var progressRange = 90;
            var progressStart = 6;
            // Each block gets an equal share of 90 progress points, starting at 6, so progress
            // ends just below 96 after the last block. With 3 blocks the share is 30, and block
            // starts sit at 6, 36 and 66.
            var progressPerPage = ((double)1 / (blockCount)) * (progressRange);

            if (GlobalData.DEBUG_MODE)
            {
                Logger.LogDebug("---------------------------------------------------------------------------------------------------");
                Logger.LogDebug("◆ Function WriteData Start ◆");
                Logger.LogDebug("---------------------------------------------------------------------------------------------------");
            }

            Logger.LogInfo($"{$"WriteData : WriteData Start. " + $"Parameters : startBlock = {start:X2}, endBlock = {end:X2}, blockCount = {blockCount}"}");
            // maxWriteDataLength sets the chunk size. Register 0x71 receives length - 1, and each
            // chunk is sent as length + 1 bytes with a leading 0x70.
            var maxWriteDataLength = GetOTAData().MaxWriteDataLength;
            Logger.Print($"[WriteData] maxWriteDataLength = 0x{GetOTAData().MaxWriteDataLength:X}");

            // blockIndex is the absolute block number sent to the device, while blockIndex - start
            // indexes the buffer. With size 0, the block count is 0 and this loop never runs, so
            // the infinite per-block share is never used.
            for (var blockIndex = start; blockIndex < end; blockIndex++)
            {
                var blockProgress = (int)(progressStart + ((blockIndex - start) * progressPerPage));
                GetOTAData().ProgramProgress = blockProgress;

                // 1.4 Erase block
                if (GlobalData.DEBUG_MODE)
                {
                    Logger.LogDebug("---------------------------------------------------------------------------------------------------");
                    Logger.LogDebug($"◆ EraseBlock {blockIndex:X2} ◆");
                    Logger.LogDebug("---------------------------------------------------------------------------------------------------");
                }
                // Each block is erased whole, even the last, partly filled one; its tail is
                // written from the 0xFF padding.
                if (!EraseBlock((byte)blockIndex))
                {
                    Logger.LogError($"EraseBlock Failed in WriteData! Parameters : blockIndex = {blockIndex:X2}");
                    return ErrorCode.Fail_WriteData_EraseBlock;
                }

                if (GlobalData.DEBUG_MODE)
                {
                    Logger.LogDebug("---------------------------------------------------------------------------------------------------");
                    Logger.LogDebug($"◆ CheckCRC for erase block {blockIndex:X2} ◆");
                    Logger.LogDebug("---------------------------------------------------------------------------------------------------");
                }
                // An erased block must give the default 0xDE over its whole range before anything
                // is written to it.
                if (!CheckCRC((byte)blockIndex))
                {
                    Logger.LogError($"EraseBlock CheckCRC Failed in WriteData! Parameters : blockIndex = {blockIndex:X2}");
                    return ErrorCode.Fail_WriteData_CheckEraseBlockCRC;
                }
                // The erase and its check take the first 20% of the block's share. With share 30
                // and a block starting at 36, progress becomes 42.
                GetOTAData().ProgramProgress = (int)(blockProgress + (progressPerPage * 0.2));

                // 1.5 Set data length
                if (!I2CWrite(0x6D, 0x02)) return ErrorCode.Fail_WriteData_I2CWrite;
                // The length is set once per block, before its pages. For example, a length of 64
                // writes 0x3F; WriteBootFlag_ uses the same pair with 0x01 for its two bytes.
                if (!I2CWrite(0x71, (byte)(maxWriteDataLength - 1))) return ErrorCode.Fail_WriteData_I2CWrite;

                // 1.5 Write/Check every page
                for (var pageIndex = 0; pageIndex <= 255; pageIndex++)
                {
                    // byteIndex steps by maxWriteDataLength. With 64, the chunks start at 0, 64,
                    // 128 and 192, which gives 4 writes per page and 1024 per block. A length that
                    // divides 256 fills each page exactly.
                    for (var byteIndex = 0; byteIndex <= 255; byteIndex += maxWriteDataLength)
                    {
                        if (GlobalData.DEBUG_MODE)
                        {
                            Logger.LogDebug("---------------------------------------------------------------------------------------------------");
                            Logger.LogDebug($"◆ Write block {blockIndex:X2} page {pageIndex:X2} data {byteIndex:X2} ◆");
                            Logger.LogDebug("---------------------------------------------------------------------------------------------------");
                        }
                        // The full block, page and byte address is written before every chunk.
                        if (!I2CWrite(0x64, (byte)blockIndex)) return ErrorCode.Fail_WriteData_I2CWrite;
                        if (!I2CWrite(0x65, (byte)pageIndex)) return ErrorCode.Fail_WriteData_I2CWrite;
                        if (!I2CWrite(0x66, (byte)byteIndex)) return ErrorCode.Fail_WriteData_I2CWrite;
                        // Masked mode: waits up to 3 s for bit 4 of 0x6F to be set before the
                        // chunk is sent.
                        if (!I2CReadAndCheck(0x6F, 0x10, 0x10, 3)) return ErrorCode.Fail_WriteData_I2CReadAndCheck;

                        // The first byte is 0x70, the same leading byte WriteBootFlag_ puts before
                        // its data and the register that ReadFlashData reads back.
                        var writeBytes = new byte[maxWriteDataLength + 1];
                        writeBytes[0] = 0x70;
                        // Example: the second block, page 2, byteIndex 64 copies from offset 65536
                        // + 512 + 64 = 66112.
                        Array.Copy(GetOTAData().G_ProgramData,
                            (blockIndex - start) * 65536 + pageIndex * 256 + byteIndex,
                            writeBytes, 1, maxWriteDataLength);
                        if (!I2CWrite(writeBytes)) return ErrorCode.Fail_WriteData_I2CWrite;
                        if (!I2CWrite(0x6F, 0xA0)) return ErrorCode.Fail_WriteData_I2CWrite;
                        // After 0xA0 is written to 0x6F, this waits up to 3 s for 0x6F to read
                        // exactly 0x20 before the next chunk.
                        if (!I2CReadAndCheck(0x6F, 0x20, 0, 3)) return ErrorCode.Fail_WriteData_I2CReadAndCheck;
                    }
                    // The pages share the remaining 80% of the block's share. With share 30, a
                    // block start of 36 and page 127, progress is 36 + 6 + (127 / 255) * 24, which
                    // truncates to 53; page 255 reaches 66.
                    GetOTAData().ProgramProgress = (int)(blockProgress + (0.2 * progressPerPage) + ((pageIndex / 255.0) * progressPerPage * 0.8));
                }

                // 1.6 Check Block CRC
                if (GlobalData.DEBUG_MODE)
                {
                    Logger.LogDebug("---------------------------------------------------------------------------------------------------");
                    Logger.LogDebug($"◆ CheckCRC for write block {blockIndex:X2} ◆");
                    Logger.LogDebug("---------------------------------------------------------------------------------------------------");
                }
                // The expected value is Utils.CRC8 over this block's 65536-byte slice of the
                // buffer, padding included, passed as start and end offsets.
                var crc = Utils.CRC8(GetOTAData().G_ProgramData, (int)((blockIndex - start) * 65536), (uint)((blockIndex - start + 1) * 65536));
                // The check covers the whole block with default page and byte ranges. Any mismatch
                // stops the write with no retry.
                if (!CheckCRC((byte)blockIndex, 0, crc))
                {
                    Logger.LogError($"WriteData CheckCRC Failed! BinCRC = {crc:X2}");
                    return ErrorCode.Fail_WriteData_CheckWriteDataCRC;
                }
            }
            return ErrorCode.Success;
        }

        /// <summary>
        /// 写入 Boot Flag。
        /// </summary>
        public bool WriteBootFlag_()
        {
            // 1.6 Write bootFlagAddress
            if (!I2CWrite(0x6D, 0x02)) return false;
            // 0x71 = 0x01 means two data bytes, following the length - 1 rule in WriteData.
            if (!I2CWrite(0x71, 0x01)) return false;
            // These defaults (block 0, page 0x70, byte 0) apply only when the guard below is
            // false. WriteBootFlag calls this only when it is true, so in ISPFlow the address
            // always comes from BootFlagAddress.
            byte blockIndex = 0, pageIndex = 0x70, byteIndex = 0;
            if (GetOTAData().BootFlagAddress.Item1 && (GetOTAData().FWBaseAddrInFlash.Item2 != 0)
                    && (GetOTAData().BootFlagAddress.Item2 > 0))
            {
                // Example: 0x0003A123 gives block 0x03, page 0xA1 and byte 0x23, which lies inside
                // the sector that EraseBootFlagSector cleared.
                blockIndex = (byte)((GetOTAData().BootFlagAddress.Item2 & 0x00FF0000) >> 16);
                pageIndex = (byte)((GetOTAData().BootFlagAddress.Item2 & 0x0000FF00) >> 8);
                byteIndex = (byte)(GetOTAData().BootFlagAddress.Item2 & 0x000000FF);
            }
            if (!I2CWrite(0x64, blockIndex)) return false;
            if (!I2CWrite(0x65, pageIndex)) return false;
            if (!I2CWrite(0x66, byteIndex)) return false;
            if (!I2CReadAndCheck(0x6F, 0x10, 0x10, 3)) return false;
            // 0x70 leads the two data bytes 0xAA and 0x55, the same layout as a WriteData chunk.
            var writeBytes = new byte[] { 0x70, 0xAA, 0x55 };
            if (!I2CWrite(writeBytes)) return false;
            if (!I2CWrite(0x6F, 0xA0)) return false;
            // The same commit and exact 0x20 wait as each WriteData chunk.
            if (!I2CReadAndCheck(0x6F, 0x20, 0, 3)) return false;
            return true;
        }

        /// <summary>
        /// Wraps WriteBootFlag_ behind the same guard as EraseBootFlagSector. It returns Success
        /// with a warning when there is no usable boot-flag address, and maps a false from the
        /// write to Fail_ISPFlow_WriteBootFlag_.
        /// </summary>
        public ErrorCode WriteBootFlag()
        {

            if (GetOTAData().BootFlagAddress.Item1 && (GetOTAData().FWBaseAddrInFlash.Item2 != 0)
                    && (GetOTAData().BootFlagAddress.Item2 > 0))
            {
                if (GlobalData.DEBUG_MODE)
                {
                    Logger.LogDebug("===================================================================================================");
                    Logger.LogDebug("◆ Function WriteBootFlag_ ◆");
                    Logger.LogDebug("===================================================================================================");
                }
                if (!WriteBootFlag_()) return ErrorCode.Fail_ISPFlow_WriteBootFlag_;
                Logger.LogInfo($"ISPFlow : {"WriteBootFlag_ Passed."}");
            }
            else
            {
                Logger.LogWarn("ISPFlow : no bootFlagAddress to write.");
            }
            return ErrorCode.Success;
        }

        /// <summary>
        /// 使能固件写入保护。
        /// </summary>
        public bool EnableFlashSoftwareWriteProtection()
        {
            // 4.1
            if (!I2CWrite(0x60, 0x68)) return false;
            if (!I2CWrite(0x61, 0x01)) return false;
            // 0xFF here, against 0x00 in DisableFlashSoftwareWriteProtection, is the only
            // difference between the two sequences.
            if (!I2CWrite(0x64, 0xFF)) return false;
            if (!I2CWrite(0x60, 0x69)) return false; // !Auto
            if (!I2CReadAndCheck(0x60, 0x01, 0, 3)) return false; // !FlashIdle
            return true;
        }

        /// <summary>
        /// Read-modify-write of register 0xEE that sets bit 1 and keeps the others. It returns
        /// false if either the read or the write fails.
        /// </summary>
        internal bool Reset_()
        {
            if (!I2CRead(0xEE, out var readBytes)) return false;
            // For example, 0x04 (the value SetDefaultValue wrote) becomes 0x06, and 0x06 stays
            // 0x06.
            if (!I2CWrite(0xEE, (byte)((readBytes[0] & 0xFD) | 0x02))) return false;
            return true;
        }

        /// <summary>
        /// Turns Reset_'s bool into an ErrorCode. When OTAData.IgnoreResetResult is set, a failure
        /// is logged as a warning and reported as Success.
        /// </summary>
        internal ErrorCode Reset()
        {
            if (!Reset_())
            {
                if (GetOTAData().IgnoreResetResult)
                {
                    Logger.PrintWarn("[ISPFlow] Reset 返回了失败，将忽略结果并视为成功。");
                }
                else
                {
                    return ErrorCode.Fail_ISPFlow_Reset;
                }
            }
            return ErrorCode.Success;
        }

        /// <summary>
        /// 读取 Flash 数据。
        /// </summary>
        /// <param name="ucBlockIndex">Flash 中的 Block 编号。</param>
        /// <param name="PageIndex">Flash 中的 Page 编号。</param>
        /// <param name="ByteIndex">Flash 中的 Byte 编号。</param>
        /// <param name="readValue">用于存储读取结果的变量。</param>
        public bool ReadFlashData(byte ucBlockIndex, byte PageIndex, byte ByteIndex, ref byte readValue)
        {
            // 5.1 
            if (!I2CWrite(0x6F, 0x80)) return false;
            // Starts with 0x80 to 0x6F as EnterISP does. It then reuses DetectFlashType's 0x46
            // then 0x47 pair on 0x60, with 0x03 in 0x61 and the address in 0x64 to 0x66.
            if (!I2CWrite(0x60, 0x46)) return false;
            if (!I2CWrite(0x61, 0x03)) return false;
            if (!I2CWrite(0x64, ucBlockIndex)) return false;
            if (!I2CWrite(0x65, PageIndex)) return false;
            if (!I2CWrite(0x66, ByteIndex)) return false;
            if (!I2CWrite(0x6A, 0x03)) return false;
            if (!I2CWrite(0x60, 0x47)) return false;
            // Exact-match wait of up to 3 s for 0x60 to read 0x01 before the data register is
            // read.
            if (!I2CReadAndCheck(0x60, 0x01, 0, 3)) return false;
            if (!I2CRead(0x70, out var readBytes)) return false;
            // Only byte 0 is taken. On any failure readValue keeps whatever the caller passed in,
            // which is why the range dump stops instead of appending it.
            readValue = readBytes[0];
            return true;
        }


    }

}
