using Zalmenia.Monitor.Lib.Data;
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace Zalmenia.Monitor.Lib.Interface
{
    /// <summary>
    /// Methods here send checksummed frames through I2CWrite/I2CRead from II2CInterfaceBase, and
    /// record scaler type and boot flag address in the OTAData that GetOTAData returns.
    /// </summary>
    internal interface IStandardFunction : II2CInterfaceBase
    {
        internal OTAData GetOTAData();

        /// <summary>
        /// <para> Byte18h - Data0: Option code for this command </para>
        /// <para> Byte18h - Data1: Data length </para>
        /// <para> Byte18h - Data2: Data 0 </para>
        /// <para> Byte18h - Data(0x80+length): Data (length-1) </para>
        /// <para> Byte0Fh: CheckSum Byte0Fh = Check-Sum+(Byte18h)^(Byte18h+1)^…^(Byte 18h + length) </para>
        /// </summary>
        /// <param name="data">MUST length &lt; 32 - 1 </param>
        /// <returns></returns>
        internal (UInt16 length, Byte[] bytes) GetStandardBytes(params Byte[] data)
        {
            // Input over 31 bytes is refused because the XOR byte goes at buffer[length] inside a
            // fixed 32-byte buffer. An empty array fails at data[0] with IndexOutOfRangeException.
            var length = data.Length;
            if (length >= 32)
            {
                throw new ArgumentException($"data.Length {length} must less than 32");
            }

            Byte[] buffer = new Byte[32];
            Array.Copy(data, buffer, length);
            // The checksum byte is the XOR of all input bytes and is appended right after them.
            // For example, {0x6E, 0x51, 0x82, 0x01, 0x10} gives 0x6E^0x51^0x82^0x01^0x10 = 0xAC at
            // index 5.
            buffer[length] = data[0];
            for (int i = 1; i < length; i++)
            {
                buffer[length] ^= buffer[i];
            }

            // The write length counts the checksum byte as well, so 5 data bytes are sent as 6.
            return ((UInt16)(data.Length + 1), buffer);
        }

        /// <summary>
        /// <para> Byte18h - Data0: Option code for this command </para> 
        /// <para> Byte18h - Data1: Data length </para>
        /// <para> Byte18h - Data2: Data 0 </para>
        /// <para> Byte18h - Data(0x80+length): Data (length-1) </para>
        /// <para> Byte0Fh: CheckSum Byte0Fh = Check-Sum+(Byte18h)^(Byte18h+1)^…^(Byte 18h + length) </para>
        /// </summary>
        /// <param name="data">MUST length == 32 </param>
        /// <returns></returns>
        private (bool, Byte[]) GetStandardData(UInt16 dataLength, Byte[] data, UInt16 readLength = 32, Int32 sleepTime = 150)
        {
            // The caller must pass the full 32-byte frame built by GetStandardBytes. dataLength
            // sets how much of it goes on the wire.
            if (data.Length != 32)
            {
                throw new ArgumentException($"data Length {data.Length} must is 32");
            }

            Int32 index = 0;
            var ret = false;
            Byte[] retData = new Byte[32];

            // At most three write/read attempts. A failed write, a failed read or a bad reply
            // checksum moves on to the next attempt.
            while (!ret && index++ < 3)
            {
                var stopWatch = Stopwatch.StartNew();
                stopWatch.Start();

                if (!this.I2CWrite(data, dataLength))
                {
                    Logger.LogWarn($"GetStandardData I2CWrite({Logger.ToLog(data)}, {dataLength}) Fail.");
                    continue;
                }

                stopWatch.Stop();
                double elapsedMs = stopWatch.Elapsed.TotalMilliseconds;

                retData = new Byte[32];
                // Byte 0 is set to 0x6F before the read. The read helpers in IVIAToolHandler use
                // data[0] as the setup-packet Index.
                retData[0] = 0x6F;

                // The wait is measured from the start of the write. Time spent writing counts
                // toward sleepTime, and the wait is never under 15 ms. For example, a 40 ms write
                // with sleepTime 150 sleeps 110 ms.
                Thread.Sleep(elapsedMs > sleepTime ? 15 : sleepTime - (Int32)elapsedMs);

                if (!this.I2CRead(retData, readLength))
                {
                    Logger.LogWarn($"GetStandardData I2CRead Fail.");
                    continue;
                }

                // Byte 1 of the reply is 0x80 plus the payload length. Only lengths from 1 to 29
                // are checked, so the frame fits in 32 bytes. Any other length goes to the next
                // attempt without logging.
                Int32 index2 = retData[1] - 128;
                if (index2 > 0 && (index2 + 3) <= 32)
                {
                    // The reply checksum starts from 0x50 and is XORed over bytes 0..length+2. A
                    // valid reply XORs to zero. For example, a length of 5 covers bytes 0..7.
                    Byte check = 0x50; // 0x50=MonitorAddress(Write)
                    for (Int32 i = 0; i < index2 + 3; i++)
                    {
                        check ^= retData[i];
                    }
                    if (check == 0)
                    {
                        ret = true;
                    }
                    else
                    {
                        Logger.PrintError(new Object[] { "[GetStandardData] Invalid Get Data " + Logger.ToLog(retData) });
                    }
                }
            }

            if (!ret)
            {
                // All three attempts failed. Callers must handle the null buffer.
                return (false, null);
            }

            if (GlobalData.DEMO_MODE)
            {
                Logger.Log(new Object[] { "[GetStandardData] Write " + Logger.ToLog(data) + ", Read " + Logger.ToLog(retData) + "." });
            }

            return (true, retData);
        }

        /// <summary>
        /// <para> Byte18h - Data0: Option code for this command </para> 
        /// <para> Byte18h - Data1: Data length </para>
        /// <para> Byte18h - Data2: Data 0 </para>
        /// <para> Byte18h - Data(0x80+length): Data (length-1) </para>
        /// <para> Byte0Fh: CheckSum Byte0Fh = Check-Sum+(Byte18h)^(Byte18h+1)^…^(Byte 18h + length) </para>
        /// </summary>
        /// <param name="data">MUST length &lt; 32 - 1 </param>
        /// <returns></returns>
        private (bool, Byte[]) GetStandardData(params Byte[] data)
        {
            (var dataLength, var buffer) = this.GetStandardBytes(data);
            return this.GetStandardData(dataLength, buffer);
        }


        /// <summary>
        /// <para> Byte0Ah - Data0: Get PC into I2C loop </para>
        /// <para> Byte0Fh - Data0: Get I2C loop content </para>
        /// </summary>
        /// <returns>(false, null) or (true, Data)</returns>
        internal (bool, Byte[]) GetCustomStandardData(UInt16 readLength, int sleepTime, params Byte[] data)
        {
            (var dataLength, var buffer) = this.GetStandardBytes(data);
            return this.GetStandardData(dataLength, buffer, readLength, sleepTime);
        }

        /// <summary>
        /// <para> Byte18h - Data0: 将接下来两个I2C命令记录下来 </para>
        /// <para> Byte18h - Data1~Datax: 数据量+1，需要多少写多少 </para>
        /// </summary>
        /// <returns>false or true</returns>
        internal Boolean WriteCustomI2C(UInt16 dataLength, Byte[] data)
        {
            if (data.Length != 32)
            {
                throw new ArgumentException($"data Length {data.Length} must is 32");
            }

            if (!this.I2CWrite(data, dataLength))
            {
                Logger.LogWarn($"WriteCustomI2C I2CWrite({Logger.ToLog(data)}, {dataLength}) Fail.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Byte0Fh: Reset 指令，get &amp; set 缓冲内容
        /// </summary>
        internal (Boolean, Byte[]) ReadCustomI2C(Byte[] data, UInt16 readLength = 32)
        {
            if (data.Length != 32)
            {
                throw new ArgumentException($"data Length {data.Length} must is 32");
            }

            Byte[] retData = new Byte[32];
            retData[0] = 0x6F;

            if (!this.I2CRead(retData, readLength))
            {
                Logger.LogWarn($"ReadCustomI2C I2CRead Fail.");
                return (false, null);
            }

            return (true, retData);
        }

        /// <summary>
        /// <para> Byte18h - Data0: Option code for this command </para> 
        /// <para> Byte18h - Data1: Data length </para>
        /// <para> Byte18h - Data2: Data 0 </para>
        /// <para> Byte18h - Data(0x80+length): Data (length-1) </para>
        /// <para> Byte0Fh: CheckSum Byte0Fh = Check-Sum+(Byte18h)^(Byte18h+1)^…^(Byte 18h + length) </para>
        /// </summary>
        /// <param name="data">MUST length == 32 </param>
        /// <returns></returns>
        private Boolean SetStandardData(UInt16 dataLength, Byte[] data)
        {
            if (data.Length != 32)
            {
                throw new ArgumentException($"data Length {data.Length} must is 32");
            }

            if (!this.I2CWrite(data, dataLength))
            {
                Logger.LogWarn($"SetStandardData I2CWrite({Logger.ToLog(data)}, {dataLength}) Fail.");
                return false;
            }

            if (GlobalData.DEMO_MODE)
            {
                Logger.Log(new Object[] { "[SetStandardData] Write " + Logger.ToLog(data) + "." });
            }
            return true;
        }

        /// <summary>
        /// <para> Byte18h - Data0: Option code for this command </para> 
        /// <para> Byte18h - Data1: Data length </para>
        /// <para> Byte18h - Data2: Data 0 </para>
        /// <para> Byte18h - Data(0x80+length): Data (length-1) </para>
        /// <para> Byte0Fh: CheckSum Byte0Fh = Check-Sum+(Byte18h)^(Byte18h+1)^…^(Byte 18h + length) </para>
        /// </summary>
        /// <param name="data">MUST length &lt; 32 - 1 </param>
        /// <returns></returns>
        internal Boolean SetCustomStandardData(params Byte[] data)
        {
            (var dataLength, var buffer) = this.GetStandardBytes(data);
            return this.SetStandardData(dataLength, buffer);
        }

        private (ErrorCode, Byte[]) GetAndCheckStandardData(params Byte[] data)
        {
            (var success, var buffer) = this.GetStandardData(data);

            if (success == false)
            {
                return (ErrorCode.Fail_GetMonitorInfo_I2CWriteRead, buffer);
            }

            // Beyond the checksum, a reply counts as valid only if its first byte is 0x6E and it
            // has a nonzero payload length.
            return (success && buffer != null && buffer[0] == 0x6E && buffer[1] > 0x80 ? ErrorCode.Success : ErrorCode.Fail_GetMonitorInfo_InvalidData, buffer);
        }

        private Byte[] GetStandardContent(Byte[] data)
        {
            // The payload length comes from byte 1 minus 0x80. If byte 5 is zero, the content
            // starts at byte 6 and is 4 bytes shorter than that length. Otherwise it starts at
            // byte 5 and is 3 bytes shorter. The rest of the array stays zero.
            Byte[] datas = new Byte[data[1] - 0x80];
            if (data[5] == 0)
            {
                Array.Copy(data, 6, datas, 0, datas.Length - 4);
            }
            else
            {
                Array.Copy(data, 5, datas, 0, datas.Length - 3);
            }
            return datas;
        }

        private String GetStandardContentString(Byte[] data)
        {
            return Utils.StrInfoCombination(Encoding.ASCII.GetChars(this.GetStandardContent(data)));
        }


        /// <summary>
        /// <para> Byte18h - Data0: 设定以下字串所储存的位址高 byte, 00h </para>
        /// <para> Byte18h - Data1: 设定以下字串所储存的位址中间 byte, 11h </para>
        /// <para> Byte18h - Data2: 设定以下字串所储存的位址低 byte, B2h </para>
        /// <para> Byte18h - Data3: 设定读取 OSD Bright 与 Contrast 的 Data 长度为 1 Bytes </para>
        /// <para> Byte18h - Data4: 设定读取 Bright 的 Data 为 10h </para>
        /// <para> Byte0Fh: PC Bypass Command Byte0Fh </para>
        /// </summary>
        internal ErrorCode GetBrightDemo(out Byte bright)
        {
            bright = Byte.MaxValue;
            (var errCode, var buffer) = this.GetAndCheckStandardData(0x6E, 0x51, 0x82, 0x01, 0x10);

            if (errCode != ErrorCode.Success || buffer == null)
            {
                return errCode;
            }

            try
            {
                Int32 index = buffer[1] - 0x80;
                // The byte just before the checksum is taken as the value. For example, reply byte
                // 1 = 0x84 gives index 4, so buffer[5] is read.
                bright = buffer[index + 1];
                return ErrorCode.Success;
            }
            catch (Exception ex)
            {
                Logger.PrintError($"[GetBright] | ERROR | {ex}");
                return ErrorCode.Fail_GetScalerIC_Exception;
            }
        }


        /// <summary>
        /// <para> Byte0Ah - Data0: Get PC into I2C loop </para>
        /// <para> Byte0Fh - Data0: Get I2C loop content </para>
        /// </summary>
        internal (ErrorCode, Byte[]) GetDDC(params Byte[] commands)
        {
            // 27 command bytes plus the 4-byte header makes 31, the most GetStandardBytes accepts
            // before it appends the checksum.
            if (commands.Length > 27)
            {
                return (ErrorCode.Fail_GetDDC_CommandTooLong, null);
            }
            Byte[] options = new Byte[commands.Length + 4];
            options[0] = 0x6E;
            options[1] = 0x51;
            // The length byte counts the 0x01/0x03 opcode byte plus the commands, with bit 7 set.
            // For example, 2 commands give 0x83.
            options[2] = (Byte)(0x80 + commands.Length + 1);
            options[3] = 0x01;
            Array.Copy(commands, 0, options, 4, commands.Length);

            (var success, var retData) = this.GetCustomStandardData(32, 100, options);
            return (success ? ErrorCode.Success : ErrorCode.Fail_GetDDC_GetStandardData, retData);
        }

        /// <summary>
        /// <para> Byte0Ah - Data0: Get PC into I2C loop </para>
        /// <para> Byte0Fh - Data0: Get I2C loop content </para>
        /// </summary>
        internal ErrorCode SetDDC(params Byte[] commands)
        {
            if (commands.Length > 27)
            {
                return ErrorCode.Fail_SetDDC_CommandTooLong;
            }
            Byte[] options = new Byte[commands.Length + 4];
            options[0] = 0x6E;
            options[1] = 0x51;
            options[2] = (Byte)(0x80 + commands.Length + 1);
            options[3] = 0x03;
            Array.Copy(commands, 0, options, 4, commands.Length);

            var success = this.SetCustomStandardData(options);

            return success ? ErrorCode.Success : ErrorCode.Fail_SetDDC_SetStandardData;
        }




        /// <summary>
        /// <para> 0x6E - Byte00h: Host address 0x6E </para>
        /// <para> 0x51 - Byte01h: Source address 0x51 </para>
        /// <para> 0x86 - Byte02h: message length 0x83 </para>
        /// <para> 0x01       - Data00h: Design Level : 0x01 </para>
        /// <para> 0xFE       - Data01h: Function code : 0xFEh ForProduct option </para>
        /// <para> 0xEF       - Data02h: String pointer in block (25bit): 0A 93 EF </para>
        /// <para> 0x13       - Data03h: String pointer in block (08bit): 0A 93 EF </para>
        /// <para> 0x00, 0x20 - Data04h: Max length of the String 0x2000, 32Bytes </para>
        /// <para> 0x01       - Data05h: Data type 0x01, ASCII </para>
        /// <para> 0x00       - Data06h: CheckSum </para>
        /// <para> 0xFE       - Get String [0xEF13, 0x20] Length </para>
        /// </summary>
        internal ErrorCode GetSN(out String SN)
        {
            var status = ErrorCode.Success;
            SN = String.Empty;
            try
            {
                var stopWatch = Stopwatch.StartNew();
                stopWatch.Start();
                (var success, var buffer) = this.GetCustomStandardData(32, 100, 0x6E, 0x51, 0x86, 0x01, 0xFE, 0xEF, 0x13, 0x00, 0x20);
                if (!success)
                {
                    return ErrorCode.Fail_GetStandard_GetStandardData;
                }
                UInt16 length;
                // A full 32-byte payload is cut by 2. Otherwise the whole length is used, starting
                // at byte 2.
                if (32 == buffer[1] - 0x80)
                {
                    length = (UInt16)(buffer[1] - 0x80 - 2);
                }
                else
                {
                    length = (UInt16)((int)buffer[1] - 0x80);
                }
                SN = Utils.Str(buffer[2..(length + 2)]);

                stopWatch.Stop();
                Logger.PrintInfo(String.Format("[GetSN] | INFO |【GetSN Span Time : {0}】", stopWatch.Elapsed.TotalSeconds));
                return status;
            }
            catch (Exception ex)
            {
                Logger.PrintError($"[GetSN] | ERROR | {ex}");
                return ErrorCode.Fail_GetStandard_Exception;
            }
        }

        /// <summary>
        /// <para> 0x6E - Byte00h: Host address 0x6E </para>
        /// <para> 0x51 - Byte01h: Source address 0x51 </para>
        /// <para> 0x83 - Byte02h: message length 0x83 </para>
        /// <para> 0xF3 - Data00h: Design Level : 0x01 </para>
        /// <para> 0x??       - Data01h: Function code 0xF3h EnhancementDataEntry </para>
        /// <para> 0x??       - Data02h: String pointer in block (25bit): 0A 93 EF </para>
        /// <para> 0x??       - Data03h: String pointer in block (08bit): 0A 93 EF </para>
        /// <para> 0x??       - Data04h: CheckSum </para>
        /// <para> 0x?? - Get String [0xEF13, 0x20] Length </para>
        /// </summary>
        internal ErrorCode GetVCP(out String VCP)
        {
            var status = ErrorCode.Success;
            VCP = String.Empty;
            try
            {
                var stopWatch = Stopwatch.StartNew();
                stopWatch.Start();
                var str = new StringBuilder();

                Int32 offset = 0;
                Int32 retry = 3;
                // The request is repeated with a growing offset until a short chunk arrives. Three
                // failed requests are allowed in total, not per chunk.
                while (true)
                {
                    (var success, var buffer) = this.GetCustomStandardData(32, 100, 0x6E, 0x51, 0x83, 0xF3, (Byte)(offset >> 8), (Byte)(offset & 0xFF));
                    if (!success)
                    {
                        if (retry-- > 0)
                        {
                            continue;
                        }
                        return ErrorCode.Fail_GetVCP_GetStandardData;
                    }

                    // Each chunk must have a payload and 0xE3 in byte 2. Otherwise the whole read
                    // fails, and text already gathered is dropped.
                    if (buffer[1] <= 0x80 || buffer[2] != 0xE3)
                    {
                        return ErrorCode.Fail_GetVCP_GetStandardData;
                    }

                    UInt16 length;
                    if (32 == buffer[1] - 0x80)
                    {
                        length = (UInt16)(buffer[1] - 0x80 - 2);
                    }
                    else
                    {
                        length = (UInt16)(buffer[1] - 0x80);
                    }
                    if (length > 30)
                    {
                        length = 30;
                    }
                    // The chunk is capped at 30 bytes. The first 3 bytes of the slice are a header
                    // and are skipped before text is appended.
                    var outPut = buffer[2..(length + 2)];
                    length -= 3;
                    str.Append(Utils.Str(outPut[3..]));
                    // A chunk with fewer than 26 text bytes is taken as the last one. The offset
                    // advances by the number of text bytes, at most 27.
                    if (length < 26)
                    {
                        break;
                    }
                    offset += length;
                }

                VCP = str.ToString();

                stopWatch.Stop();

                var span = stopWatch.Elapsed.TotalSeconds;
                Logger.PrintInfo(String.Format("[GetVCP] | INFO |【GetVCP Span Time : {0}】", span));
                return status;
            }
            catch (Exception ex)
            {
                Logger.PrintError($"[GetVCP] | ERROR | {ex}");
                return ErrorCode.Fail_GetVCP_Exception;
            }
        }

        /// <summary>
        /// <para> 0x6E - Byte00h: Host address 0x6E </para>
        /// <para> 0x51 - Byte01h: Source address 0x51 </para>
        /// <para> 0x83 - Byte02h: message length 0x83 </para>
        /// <para> 0x01 - Data00h: Design Level : 0x01 </para>
        /// <para> 0x01 - Data01h: Function code 0x02h DisplaySettings </para>
        /// <para> 0xC8 - Data02h: Function 02h - Query DisplaySettings </para>
        /// </summary>
        internal ErrorCode GetScalerIC(ref Int32 ic)
        {
            ic = -1;
            (var errCode, var buffer) = this.GetAndCheckStandardData(0x6E, 0x51, 0x82, 0x01, 0xC8);

            if (errCode != ErrorCode.Success || buffer == null)
            {
                return errCode;
            }

            try
            {
                Byte[] datas = new Byte[buffer[1] - 0x80];
                // Copies the payload from byte 5. The value used is the fifth byte, buffer[9].
                Array.Copy(buffer, 5, datas, 0, datas.Length);
                ic = datas[4];
                return ErrorCode.Success;
            }
            catch (Exception ex)
            {
                Logger.PrintError($"[GetModelName] | ERROR | {ex}");
                return ErrorCode.Fail_GetScalerIC_Exception;
            }
        }

        /// <summary>
        /// <para> 0x6E - Byte00h: Host address 0x6E </para>
        /// <para> 0x51 - Byte01h: Source address 0x51 </para>
        /// <para> 0x83 - Byte02h: message length 0x83 </para>
        /// <para> 0x01 - Data00h: Design Level : 0x01 </para>
        /// <para> 0xFE - Data01h: Function code 0xFEh ForProduct option </para>
        /// <para> 0xE9 - Data02h: To get &amp;FwModelName string pointer in block 25-bit (addr:0FDAE9h) </para>
        /// <para> 0x0D - Data03h: To get &amp;FwModelName string pointer in block 16-bit (addr:0FDAE9h) </para>
        /// <para> 0x00 - Data04h: To get FwModelName string length </para>
        /// <para> 0x00 - Data05h: Data type 00 ASCII format, End with Null </para> 
        /// </summary>
        internal ErrorCode GetModelName(ref CMonitorInfo cMonitorInfo)
        {
            (var errCode, var buffer) = this.GetAndCheckStandardData(0x6E, 0x51, 0x86, 0x01, 0xFE, 0xE9, 0x0D, 0x00, 0x00);

            if (errCode != ErrorCode.Success || buffer == null)
            {
                return errCode;
            }

            try
            {
                cMonitorInfo.strFWModelNameInfo = this.GetStandardContentString(buffer);
                return ErrorCode.Success;
            }
            catch (Exception ex)
            {
                Logger.PrintError($"[GetModelName] | ERROR | {ex}");
                return ErrorCode.Fail_GetModelName_Exception;
            }
        }

        /// <summary>
        /// <para> 0x6E - Byte00h: Host address 0x6E </para>
        /// <para> 0x51 - Byte01h: Source address 0x51 </para>
        /// <para> 0x83 - Byte02h: message length 0x83 </para>
        /// <para> 0x01 - Data00h: Design Level : 0x01 </para>
        /// <para> 0xFE - Data01h: Function code 0xFEh </para>
        /// <para> 0xE1 - Data02h: To get &amp;BOM string pointer in block 25-bit </para>
        /// <para> 0xE6 - Data03h: To get &amp;BOM string pointer in block 16-bit </para>
        /// <para> 0x1D - Data04h: To get BOM string length 0x1D </para>
        /// <para> 0x00 - Data05h: Data type 00 ASCII format, End with Null </para>
        /// </summary>
        internal ErrorCode GetBOMString(ref CMonitorInfo cMonitorInfo)
        {
            (var errCode, var buffer) = this.GetAndCheckStandardData(0x6E, 0x51, 0x86, 0x01, 0xFE, 0xE1, 0xE6, 0x1D, 0x00);

            if (errCode != ErrorCode.Success || buffer == null)
            {
                return errCode;
            }

            try
            {
                Byte[] data = this.GetStandardContent(buffer);
                Boolean success = false;
                // The BOM is accepted only when byte 4 matches the enabled brand flag: 'P' for
                // ZENTEVIK, 'A' for LANRALIN. With neither flag set, it is always refused.
                if (OTAData.ZENTEVIK && data[4] == 'P')
                {
                    success = true;
                }

                if (OTAData.LANRALIN && data[4] == 'A')
                {
                    success = true;
                }

                if (!success)
                {
                    return ErrorCode.Fail_GetBOMString_NotSupport;
                }

                // The BOM text is written into strFWPanelName, the same field GetPanelName sets.
                cMonitorInfo.strFWPanelName = Utils.StrInfoCombination(Encoding.ASCII.GetChars(data));
                return ErrorCode.Success;
            }
            catch (Exception ex)
            {
                Logger.PrintError($"[GetBOMString] | ERROR | {ex}");
                return ErrorCode.Fail_GetBOMString_Exception;
            }
        }

        /// <summary>
        /// <para> 0x6E - Byte00h: Host address 0x6E </para>
        /// <para> 0x51 - Byte01h: Source address 0x51 </para>
        /// <para> 0x83 - Byte02h: message length 0x83 </para>
        /// <para> 0x01 - Data00h: Design Level : 0x01 </para>
        /// <para> 0xFE - Data01h: Function code 0xFEh </para>
        /// <para> 0xE1 - Data02h: To get &amp;ImageBankNo string pointer in block 25-bit (addr:0F10E1h) </para>
        /// <para> 0xA1 - Data03h: To get &amp;ImageBankNo string pointer in block 16-bit (addr:0F10E1h) </para>
        /// <para> 0x01 - Data04h: To get ImageBankNo string length 0x00 </para>
        /// <para> 0x00 - Data05h: Data type 00 ASCII format, End with Null </para>
        /// </summary>
        internal ErrorCode GetDualImage(ref CMonitorInfo cMonitorInfo)
        {
            (var errCode, var buffer) = this.GetAndCheckStandardData(0x6E, 0x51, 0x86, 0x01, 0xFE, 0xE1, 0xA1, 0x01, 0x00);

            if (errCode != ErrorCode.Success || buffer == null)
            {
                return errCode;
            }

            try
            {
                Byte[] datas = this.GetStandardContent(buffer);
                cMonitorInfo.iDualImageBank = datas[2];
                return ErrorCode.Success;
            }
            catch (Exception ex)
            {
                Logger.PrintError($"[GetDualImage] | ERROR | {ex}");
                return ErrorCode.Fail_GetDualImage_Exception;
            }
        }

        /// <summary>
        /// <para> 0x6E - Byte00h: Host address 0x6E </para>
        /// <para> 0x51 - Byte01h: Source address 0x51 </para>
        /// <para> 0x83 - Byte02h: message length 0x83 </para>
        /// <para> 0x01 - Data00h: Design Level : 0x01 </para>
        /// <para> 0xFE - Data01h: Function code 0xFEh </para>
        /// <para> 0xE1 - Data02h: To get &amp;PanelName string pointer in block 25-bit (addr:0F10E1h) </para>
        /// <para> 0xA7 - Data03h: To get &amp;PanelName string pointer in block 16-bit (addr:0F10E1h) </para>
        /// <para> 0x07 - Data04h: To get PanelName string length 0x07 </para>
        /// <para> 0x00 - Data05h: Data type 00 ASCII format, End with Null </para>
        /// </summary>
        internal ErrorCode GetPanelName(ref CMonitorInfo cMonitorInfo)
        {
            (var errCode, var buffer) = this.GetAndCheckStandardData(0x6E, 0x51, 0x86, 0x01, 0xFE, 0xE1, 0xA7, 0x07, 0x00);

            if (errCode != ErrorCode.Success || buffer == null)
            {
                return errCode;
            }

            try
            {
                cMonitorInfo.strFWPanelName = this.GetStandardContentString(buffer);
                return ErrorCode.Success;
            }
            catch (Exception ex)
            {
                Logger.PrintError($"[GetPanelName] | ERROR | {ex}");
                return ErrorCode.Fail_GetPanelName_Exception;
            }
        }

        /// <summary>
        /// <para>0x6E - Byte00h: Host address 0x6E</para>
        /// <para>0x51 - Byte01h: Source address 0x51</para>
        /// <para>0x83 - Byte02h: message length 0x83</para>
        /// <para>0x01 - Data00h: Design Level : 0x01</para>
        /// <para>0xFE - Data01h: Function code 0xFEh</para>
        /// <para>0xE1 - Data02h: To get &amp;FwVersion string pointer in block 25-bit</para>
        /// <para>0xE6 - Data03h: To get &amp;FwVersion string pointer in block 16-bit</para>
        /// <para>0x06 - Data04h: To get FwVersion string length 0x06</para>
        /// <para>0x00 - Data05h: Data type 00 ASCII format, End with Null</para>
        /// </summary>
        internal ErrorCode GetVersion(ref CMonitorInfo cMonitorInfo)
        {
            (var errCode, var buffer) = this.GetAndCheckStandardData(0x6E, 0x51, 0x86, 0x01, 0xFE, 0xE1, 0xE6, 0x06, 0x00);

            if (errCode != ErrorCode.Success || buffer == null)
            {
                return errCode;
            }

            try
            {
                cMonitorInfo.strFWVersion = this.GetStandardContentString(buffer);
                return ErrorCode.Success;
            }
            catch (Exception ex)
            {
                Logger.PrintError($"[GetVersion] | ERROR | {ex}");
                return ErrorCode.Fail_GetVersion_Exception;
            }
        }

        /// <summary>
        /// Reads the scaler type string and records it in the OTA data.
        /// </summary>
        internal ErrorCode GetScalerType(out String scalerType)
        {
            scalerType = String.Empty;
            (var errCode, var buffer) = this.GetAndCheckStandardData(0x6E, 0x51, 0x86, 0x01, 0xFE, 0xE1, 0xE8, 0x00, 0x00);

            if (errCode != ErrorCode.Success || buffer == null)
            {
                return errCode;
            }

            try
            {
                // The scaler type is marked invalid first, so an exception while parsing leaves it
                // invalid and not stale.
                this.GetOTAData().ScalerType = (false, "");
                scalerType = this.GetStandardContentString(buffer);
                this.GetOTAData().ScalerType = (true, scalerType);
                return ErrorCode.Success;
            }
            catch (Exception ex)
            {
                Logger.LogError($"[GetScalerType] | ERROR | {ex}");
                return ErrorCode.Fail_GetScalerType_Exception;
            }
        }

        /// <summary>
        /// Reads the 4-byte boot flag address and records it in the OTA data; an address of 0 disables writing the boot flag.
        /// </summary>
        internal ErrorCode GetBootFlagAddress(out Int32 bootFlagAddress)
        {
            bootFlagAddress = -1;

            // The address is marked invalid before the request, so any failure path leaves it
            // invalid.
            this.GetOTAData().BootFlagAddress = (false, bootFlagAddress);
            (var errCode, var buffer) = this.GetAndCheckStandardData(0x6E, 0x51, 0x86, 0x01, 0xFE, 0xE1, 0xA1, 0x01, 0x01);

            if (errCode != ErrorCode.Success || buffer == null)
            {
                return errCode;
            }

            try
            {
                Byte[] datas = this.GetStandardContent(buffer);
                // Big-endian from content bytes 1..4. For example, 00 0F 10 E1 gives 0x000F10E1.
                bootFlagAddress = (datas[1] << 24) + (datas[2] << 16) + (datas[3] << 8) + datas[4];
                if (bootFlagAddress == 0)
                {
                    this.GetOTAData().BootFlagAddress = (false, bootFlagAddress);
                    Logger.LogWarn("GetRTKISPBootFlagAddress May Success, but bootFlagAddress is 0! Will return ErrorCode.Success and disable write bootFlag.");
                }
                else
                {
                    this.GetOTAData().BootFlagAddress = (true, bootFlagAddress);
                }
                return ErrorCode.Success;
            }
            catch (Exception ex)
            {
                Logger.LogError($"[GetBootFlagAddress] | ERROR | {ex}");
                return ErrorCode.Fail_GetBootFlagAddress_Exception;
            }
        }
    }
}
