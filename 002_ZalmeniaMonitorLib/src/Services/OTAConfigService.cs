/*
 * Turns a text script of I2C byte lines into calls on two pluggable bus back ends, RTK and MTK,
 * and runs them in order. A section comes either from a key of a JSON file or from a bracketed
 * section of a text file. ReadI2CConfigSection turns each 'S ... -P' line into a (type, arguments)
 * pair, and ExecCommands hands each pair to ExecCommand, which parses the hex strings and calls a
 * delegate through the logging Try wrappers. Read commands store one byte under a name in a shared
 * table. Later WriteVariable commands combine that byte with & and | masks before writing it. The
 * delegates must be set with SetFunction_RTK and SetFunction_MTK before a run, because an unset
 * delegate makes every call of its kind return false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zalmenia.Monitor.Lib.Services
{
    /// <summary>
    /// One shared object holds the delegates and the variable table, so every caller that goes
    /// through Instance sees the same back ends and the same variables.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
    internal class OTAConfigService
    {
        #region 委托
        /// <summary>
        /// RTK 写入数据方法
        /// </summary>
        /// <param name="ucValue">待写入的数据</param>
        /// <returns>调用匹配方法成功与否</returns>
        internal delegate bool RTKWrite(params byte[] ucValue);

        /// <summary>
        /// RTK 读取数据方法
        /// </summary>
        /// <param name="data">读取的数据</param>
        /// <returns>调用匹配方法成功与否</returns>
        internal delegate bool RTKRead(byte ucValue, out byte[] data);

        /// <summary>
        /// MTK I2C 写指令
        /// </summary>
        /// <param name="data">待写入的数据</param>
        /// <param name="length">数据长度</param>
        /// <param name="reapeatCount">重试次数</param>
        /// <param name="timeout">超时时限</param>
        /// <returns>调用匹配方法成功与否</returns>
        internal delegate bool MTKWrite(byte[] data, ushort length, int reapeatCount = 3, int timeout = 0x00B1);

        /// <summary>
        /// MTK I2C 读指令
        /// </summary>
        /// <param name="data">读取的数据</param>
        /// <param name="length">数据长度</param>
        /// <param name="reapeatCount">重试次数</param>
        /// <param name="timeout">超时时限</param>
        /// <returns>调用匹配方法成功与否</returns>
        internal delegate bool MTKRead(byte[] data, ushort length, int reapeatCount = 3, int timeout = 0x00B1);
        #endregion

        #region 属性
        /// <summary>
        /// Created on the first read of Instance and reused afterwards; the private constructor
        /// leaves Instance as the only way to get an object.
        /// </summary>
        private static OTAConfigService instance;

        public static OTAConfigService Instance
        {
            get { return instance ??= new OTAConfigService(); }
        }
        #endregion

        #region 设置通信方法
        /// <summary>
        /// 设置通信方法
        /// </summary>
        /// <param name="rtkWrite"></param>
        /// <param name="rtkRead"></param>
        internal void SetFunction_RTK(RTKWrite rtkWrite, RTKRead rtkRead)
        {
            // Replaces both RTK delegates together. Passing null makes later RTK commands return
            // false rather than throw, because the Try wrappers fall back to false.
            this.rtkWrite = rtkWrite;
            this.rtkRead = rtkRead;
        }

        /// <summary>
        /// 设置通信方法
        /// </summary>
        /// <param name="mtkWrite"></param>
        /// <param name="mtkRead"></param>
        internal void SetFunction_MTK(MTKWrite mtkWrite, MTKRead mtkRead)
        {
            // The pair stays in force until it is replaced, including by the stubs that
            // TestOTAConfig installs.
            this.mtkWrite = mtkWrite;
            this.mtkRead = mtkRead;
        }

        /// <summary>
        /// Null until a SetFunction call; the Try wrappers turn a null delegate into a false
        /// result.
        /// </summary>
        private RTKWrite rtkWrite;
        private RTKRead rtkRead;
        private MTKWrite mtkWrite;
        private MTKRead mtkRead;
        #endregion

        /// <summary>
        /// Named bytes captured by the read commands and produced by the WriteVariable commands.
        /// The table is cleared at the start of each ExecCommands run, so names live only within
        /// one script run, and keys are case-sensitive.
        /// </summary>
        private readonly Dictionary<string, byte> variables = new Dictionary<string, byte>();

        private OTAConfigService() { }

        #region 执行 RTK
        /// <summary>
        /// RTK 通信：依照 RTK I2C 协议发送指令
        /// </summary>
        /// <param name="ucValue">待发送的数据</param>
        /// <returns>发送成功与否</returns>
        private bool TryRTKWrite(params byte[] ucValue)
        {
            try
            {
                // ?. skips the call when no delegate is set, and ?? turns that null into false, so
                // a missing back end reads as a failed write.
                var result = rtkWrite?.Invoke(ucValue) ?? false;

                // Logs the outcome and the bytes whether or not the write succeeded.
                Logger.Print($"[{nameof(TryRTKWrite)}] {nameof(RTKWrite)} {result} {Logger.ToLog(ucValue)}");

                return result;
            }
            catch (Exception e)
            {
                // An exception from the delegate is logged and reported as false, so a failing bus
                // call ends the script through the ordinary false path.
                Logger.Print($"[{nameof(TryRTKWrite)}] {nameof(RTKWrite)} Fail : {e}");
                return false;
            }
        }

        /// <summary>
        /// RTK 通信：依照 RTK I2C 协议读取数据
        /// </summary>
        /// <param name="ucValue">待读取数据的地址</param>
        /// <param name="data">输出读取到的数据</param>
        /// <returns>读取成功与否</returns>
        private bool TryRTKRead(byte ucValue, out byte[] data)
        {
            // Preset so that data is a one-byte zero array when no delegate is set; a delegate
            // that is called replaces it through out.
            data = new byte[] { 0x00 };

            try
            {
                var result = rtkRead?.Invoke(ucValue, out data) ?? false;

                // Logs the address as two hex digits along with the returned bytes, also when the
                // result is false.
                Logger.Print($"[{nameof(TryRTKRead)}] {nameof(RTKRead)} {ucValue:X2}. {nameof(data)} = {Logger.ToLog(data)}");

                return result;
            }
            catch (Exception e)
            {
                Logger.Print($"[{nameof(TryRTKRead)}] {nameof(RTKRead)} Fail : {e}");
                return false;
            }
        }
        #endregion

        #region 执行 MTK
        /// <summary>
        /// Same wrapper pattern as TryRTKWrite: a null delegate or an exception becomes false.
        /// ExecCommand never passes a retry count or timeout, so the defaults always reach the
        /// delegate.
        /// </summary>
        private bool TryMTKWrite(byte[] data, ushort length, int reapeatCount = 3, int timeout = 0x00B1)
        {
            try
            {
                // data is the full 32-byte buffer built by ExecCommand, and length carries how
                // many of its leading bytes are filled.
                var result = mtkWrite?.Invoke(data, length, reapeatCount, timeout) ?? false;

                // Logs the whole buffer, trailing zeros included, but not the result.
                Logger.Print($"[{nameof(TryMTKWrite)}] {nameof(MTKWrite)} {Logger.ToLog(data)}");

                return result;
            }
            catch (Exception e)
            {
                Logger.Print($"[{nameof(TryMTKWrite)}] {nameof(MTKWrite)} Fail : {e}");
                return false;
            }
        }

        private bool TryMTKRead(byte[] data, ushort length, int reapeatCount = 3, int timeout = 0x00B1)
        {
            try
            {
                // The delegate has to fill data in place: ExecCommand reads data[0] from this same
                // array after the call returns.
                var result = mtkRead?.Invoke(data, length, reapeatCount, timeout) ?? false;

                // Logged after the call, so the log shows the buffer as the delegate left it.
                Logger.Print($"[{nameof(TryMTKRead)}] {nameof(MTKRead)} {Logger.ToLog(data)}");

                return result;
            }
            catch (Exception e)
            {
                Logger.Print($"[{nameof(TryMTKRead)}] {nameof(MTKRead)} Fail : {e}");
                return false;
            }
        }
        #endregion

        #region 将字符串转换为 byte
        /// <summary>
        /// 将字符串（如 "0xff"）转换为数值 0xff
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        internal byte ParseByte(string s)
        {
            // Only a lowercase 0x prefix is stripped, and only when something follows it. "0xff"
            // and "ff" both give 255, while "0X1F" or a bare "0x" reach byte.Parse unchanged and
            // throw FormatException, and "100" throws OverflowException.
            return s.Length > 2 && s[0..2] == "0x" ? byte.Parse(s[2..], System.Globalization.NumberStyles.HexNumber) : byte.Parse(s, System.Globalization.NumberStyles.HexNumber);
        }

        /// <summary>
        /// 将字符串数组（如 "0xff"）转换为 <see cref="byte"/> 数组
        /// </summary>
        /// <param name="sa"></param>
        /// <returns></returns>
        internal IEnumerable<byte> ParseByte(string[] sa)
        {
            // Lazy: nothing is parsed until the sequence is enumerated, so a bad element throws at
            // the caller's ToArray or ToList, inside ExecCommand's try.
            foreach (string s in sa)
            {
                yield return ParseByte(s);
            }
        }
        #endregion

        #region 读取文件
        /// <summary>
        /// 读取配置文件中的指令节
        /// </summary>
        /// <param name="path">配置文件路径</param>
        /// <param name="variableName">指令节的名称</param>
        /// <returns>指令节中包含的内容</returns>
        internal string ReadI2CJsonConfigFile(string path, string variableName)
        {
            // Any failure, such as an unreadable file, invalid JSON or a root that is not an
            // object (the cast then throws), is logged and turned into null.
            try
            {
                using StreamReader sr = File.OpenText(path);
                using JsonTextReader reader = new JsonTextReader(sr);

                JObject o = (JObject)JToken.ReadFrom(reader);
                JToken value = o[variableName];

                // An absent key gives null. For a string value JValue.ToString returns the text
                // itself, while an object or array value comes back as formatted JSON.
                return value?.ToString();
            }
            catch (Exception e)
            {
                Logger.PrintError($"未能获取配置文件 {path} 指令节 {variableName}。\r\n{e}");
                return null;
            }
        }

        /// <summary>
        /// 读取配置文件中的指令节
        /// </summary>
        /// <param name="path">配置文件路径</param>
        /// <param name="sectionName">指令节的名称</param>
        /// <returns>指令节中包含的内容</returns>
        internal string ReadI2CConfigFile(string path, string sectionName)
        {
            try
            {
                using StreamReader file = new StreamReader(path);
                string source = file.ReadToEnd();
                Logger.PrintInfo("读取配置文件 " + path + "：\r\n" + source + "\r\n");
                // Finds each [name] header at the very start of the text or right after a CRLF,
                // with only spaces or tabs before it, and captures the header plus everything up
                // to the next such header. Without the Multiline option ^ means the start of the
                // whole string, so line breaks must be CRLF for later headers to be found.
                MatchCollection mc = Regex.Matches(source, @"(?<=((\r\n)|^)((?!(\r|\n))\s)*)\[(?<sectionName>\w+)\]((?!(((\r\n)|^)((?!(\r|\n))\s)*\[\w+\]))[\s\S])*", RegexOptions.IgnoreCase);
                Dictionary<string, string> mcs = new Dictionary<string, string>();
                foreach (Match m in mc.Cast<Match>())
                {
                    // The regex ignores case but the dictionary does not: [Init] and [INIT] are
                    // separate keys, and a name that appears twice keeps the later text.
                    if (mcs.ContainsKey(m.Groups["sectionName"].Value))
                    {
                        mcs[m.Groups["sectionName"].Value] = m.Value;
                    }
                    else
                    {
                        mcs.Add(m.Groups["sectionName"].Value, m.Value);
                    }
                }
                // An absent section gives an empty string, which ReadI2CConfigSection rejects, so
                // the run fails instead of silently doing nothing.
                if (mcs.ContainsKey(sectionName))
                {
                    Logger.PrintInfo("获取配置文件 " + path + " 指令节 " + sectionName + "：\r\n" + source + "\r\n");
                    return mcs[sectionName];
                }
                else
                {
                    Logger.PrintError("| ERROR | 未能获取指令节 " + sectionName + "，文件内容不正确。");
                    return string.Empty;
                }
            }
            catch (Exception e)
            {
                // Read errors also come back as an empty string here, not as null like in the JSON
                // reader; both are rejected the same way downstream.
                Logger.PrintError($"未能获取配置文件 {path} 指令节 {sectionName}。\r\n{e}");
                return string.Empty;
            }
        }
        #endregion

        #region 执行测试和指令
        /// <summary>
        /// 通过读写操作测试 OTA 配置文件
        /// </summary>
        /// <param name="path">OTA 配置文件的路径</param>
        /// <returns>执行成功与否</returns>
        internal bool TestOTAConfig(string path, string sectionName = null)
        {
            try
            {
                // Stubs that report success for every call. The RTK read always returns 0x23, so
                // variables read over RTK hold that byte during a test.
                SetFunction_RTK((byte[] bs) =>
                {
                    return true;
                }, (byte v, out byte[] d) =>
                {
                    d = new byte[] { 0x23 };
                    return true;
                });
                // The MTK read stub leaves the buffer untouched, so an MTK read stores its own
                // command byte 0xB3. These stubs are not removed afterwards, so SetFunction_RTK
                // and SetFunction_MTK must be called again before a real ExecOTAConfig.
                SetFunction_MTK((byte[] d, ushort l, int r, int t) =>
                {
                    return true;
                }, (byte[] d, ushort l, int r, int t) =>
                {
                    return true;
                });

                // The test thus exercises parsing, variable lookups and mask expressions of a
                // section without touching hardware.
                return ExecOTAConfig(path, sectionName);
            }
            catch (Exception e)
            {
                Logger.PrintError($"测试失败：{e}");
                return false;
            }
        }

        /// <summary>
        /// 执行 OTA 配置文件
        /// </summary>
        /// <param name="path">OTA 配置文件的路径</param>
        /// <returns>执行成功与否</returns>
        internal bool ExecOTAConfig(string path, string sectionName = null)
        {
            try
            {
                // Without a section name only this key of the JSON file is used; if it is missing
                // the value is null and parsing rejects it. A section name reads the "[section]"
                // form instead.
                var result = ReadI2CConfigSection(sectionName == null
                    ? ReadI2CJsonConfigFile(path, "DisableFlashHardwareWriteProtection")
                    : ReadI2CConfigFile(path, sectionName));
                // The whole section is parsed before anything is sent, so one malformed command
                // line rejects it with no bus traffic. Lines that do not look like S ... -P at all
                // are skipped by the parser, not rejected.
                return result.Item1 ? ExecCommands(result.Item2) : false;
            }
            catch (Exception e)
            {
                Logger.PrintError($"执行 OTA 配置文件 {path} 失败：{e}");
                return false;
            }
        }

        /// <summary>
        /// 执行一系列 I2C 指令
        /// </summary>
        /// <param name="commands">执行的指令</param>
        /// <returns></returns>
        internal bool ExecCommands(List<(string, string[])> commands)
        {
            // null comes from a failed parse. An empty list is allowed and gives true without any
            // bus traffic.
            if (commands == null)
            {
                Logger.PrintError("| ERROR | 指令集为空");
                return false;
            }

            // Variables never carry over between runs, so a script must read a value before a
            // WriteVariable line uses it.
            variables.Clear();
            foreach ((string getType, string[] command) in commands)
            {
                // The first failing command stops the run. Commands already sent are not undone,
                // so the device can be left part-way through the script.
                if (!ExecCommand(getType, command))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 通过 RTK、MTK 通信执行指令
        /// </summary>
        /// <param name="commandType">指令类型</param>
        /// <param name="command">指令</param>
        /// <returns>执行状态</returns>
        internal bool ExecCommand(string commandType, string[] command)
        {
            try
            {
                // The type strings are the ones ReadI2CConfigSection emits; any other value falls
                // to default and fails.
                switch (commandType)
                {
                    case "RTKWrite":
                        {
                            // The parser has already dropped the leading 0x94, so only the payload
                            // bytes are passed to the RTK back end.
                            return TryRTKWrite(ParseByte(command).ToArray());
                        }
                    case "RTKRead":
                        {
                            // command is [address, name]. For example 'S-94-05-S-95-[v]-P' gives
                            // ["0x05", "v"], and a read returning {0x3C} stores v = 0x3C.
                            var result = TryRTKRead(ParseByte(command[0]), out var data);

                            if (!result)
                            {
                                return false;
                            }

                            if (variables.ContainsKey(command[1]))
                            {
                                // Only the first returned byte is kept. An empty array from the
                                // delegate throws here and is reported as false by the catch
                                // below.
                                variables[command[1]] = data[0];
                            }
                            else
                            {
                                variables.Add(command[1], data[0]);
                            }

                            return result;
                        }
                    case "RTKWriteVariable":
                        {
                            // command[^1] is the text from the script's <...>: 'define = variable'
                            // followed by any mix of '& hh' and '| hh' terms, each with an
                            // optional 0x prefix. Anything else fails the match.
                            var m = Regex.Match(command[^1], @"^\s*(?<define>\w+)\s*=\s*(?<variable>\w+)(?<nextCatch>(([\s]+)|(&\s*(0x){0,1}[\da-f]{2})|(\|\s*(0x){0,1}[\da-f]{2}))*)$", RegexOptions.IgnoreCase);
                            if (!m.Success)
                            {
                                Logger.PrintError("| ERROR | RTKWriteVariable 指令匹配失败，格式不正确 " + command[^1]);
                                return false;
                            }
                            else
                            {
                                // The source variable must already have been set earlier in this
                                // run, by a read or by another WriteVariable line.
                                if (!variables.ContainsKey(m.Groups["variable"].Value))
                                {
                                    Logger.PrintError("| ERROR | 无法执行 RTKWriteVariable, 已定义的变量中不包含 " + m.Groups["variable"].Value);
                                    return false;
                                }
                                else
                                {
                                    byte source = variables[m.Groups["variable"].Value];
                                    // Whitespace is removed first, then the 0x prefixes: ' & 0x0F
                                    // | 80' becomes '&0F|80'.
                                    var nextCatch = Regex.Replace(m.Groups["nextCatch"].Value, @"\s*", "");
                                    nextCatch = Regex.Replace(nextCatch, "0x", "", RegexOptions.IgnoreCase);
                                    // After whitespace and "0x" or "0X" are removed, each term
                                    // is exactly three characters, an operator and two hex
                                    // digits, hence the multiple-of-three check.
                                    if (nextCatch.Length % 3 != 0)
                                    {
                                        Logger.PrintError($"| ERROR | 无法执行 RTKWriteVariable, 格式不正确：\"{m.Groups["nextCatch"].Value}\"");
                                        return false;
                                    }
                                    else
                                    {
                                        // Terms apply strictly left to right with no precedence.
                                        // With in = 0x3C, 'out = in & 0F | 80' gives 0x3C & 0x0F =
                                        // 0x0C, then 0x0C | 0x80 = 0x8C. With no terms the byte is
                                        // simply copied.
                                        for (int i = 0; i < nextCatch.Length; i += 3)
                                        {
                                            if (nextCatch[i] == '&')
                                            {
                                                source = (byte)(source & ParseByte(nextCatch[(i + 1)..(i + 3)]));
                                                Logger.Print($"执行：[{m.Groups["variable"].Value}] &= [{nextCatch[(i + 1)..(i + 3)]:X2}] => {source:X2}");
                                            }
                                            else if (nextCatch[i] == '|')
                                            {
                                                source = (byte)(source | ParseByte(nextCatch[(i + 1)..(i + 3)]));
                                                Logger.Print($"执行：[{m.Groups["variable"].Value}] |= [{nextCatch[(i + 1)..(i + 3)]:X2}] => {source:X2}");
                                            }
                                            else
                                            {
                                                Logger.PrintError($"| ERROR | 无法执行 RTKWriteVariable, 格式不正确：\"{m.Groups["nextCatch"].Value}\"");
                                                return false;
                                            }
                                        }

                                        // The result is stored under the define name before the
                                        // write, so later lines can use it. An existing name is
                                        // overwritten, so define may equal variable to update a
                                        // value in place.
                                        if (variables.ContainsKey(m.Groups["define"].Value))
                                        {
                                            variables[m.Groups["define"].Value] = source;
                                        }
                                        else
                                        {
                                            variables.Add(m.Groups["define"].Value, source);
                                        }

                                        // The last two elements are the bracketed name and the
                                        // expression. The bracketed name is not used here; the
                                        // byte written is the define result, so ["0x10", "out",
                                        // "out = in & 0F | 80"] sends {0x10, 0x8C}.
                                        var data = ParseByte(command[0..^2]).ToList();
                                        data.Add(variables[m.Groups["define"].Value]);

                                        return TryRTKWrite(data.ToArray());
                                    }
                                }
                            }
                        }
                    case "MTKWrite":
                        {
                            // The count of byte strings, including the leading 0xB2 that the
                            // parser keeps for MTK writes, may not exceed 32.
                            const ushort MaxLength = 0x20;
                            if (command.Length > MaxLength)
                            {
                                Logger.PrintError($"指令过长，指令最大长度不超过 {MaxLength}");
                                return false;
                            }

                            // The back end always gets a 32-byte zero-filled buffer, and the
                            // length argument says how many leading bytes form the command.
                            byte[] data = new byte[MaxLength];
                            Array.Copy(ParseByte(command).ToArray(), 0, data, 0, command.Length);

                            return TryMTKWrite(data, (ushort)command.Length);
                        }
                    case "MTKRead":
                        {
                            const ushort MaxLength = 0x20;
                            if (command.Length > MaxLength)
                            {
                                Logger.PrintError($"指令过长，指令最大长度不超过 {MaxLength}");
                                return false;
                            }

                            byte[] data = new byte[MaxLength];
                            // Only command[0], the 0xB3 byte from the script, goes into the
                            // buffer, and a length of 1 is passed; command[1] is the variable
                            // name.
                            data[0] = ParseByte(command[0]);

                            var result = TryMTKRead(data, 1);
                            if (!result)
                            {
                                return false;
                            }

                            // The stored byte is data[0] as the delegate left the buffer. If the
                            // delegate does not overwrite it, the variable holds 0xB3.
                            if (variables.ContainsKey(command[1]))
                            {
                                variables[command[1]] = data[0];
                            }
                            else
                            {
                                variables.Add(command[1], data[0]);
                            }

                            return result;
                        }
                    case "MTKWriteVariable":
                        {
                            // Same expression grammar and evaluation as RTKWriteVariable; only the
                            // framing of the written bytes differs.
                            var m = Regex.Match(command[^1], @"^\s*(?<define>\w+)\s*=\s*(?<variable>\w+)(?<nextCatch>(([\s]+)|(&\s*(0x){0,1}[\da-f]{2})|(\|\s*(0x){0,1}[\da-f]{2}))*)$", RegexOptions.IgnoreCase);
                            if (!m.Success)
                            {
                                Logger.PrintError("| ERROR | MTKWriteVariable 指令匹配失败，格式不正确 " + command[^1]);
                                return false;
                            }
                            else
                            {
                                if (!variables.ContainsKey(m.Groups["variable"].Value))
                                {
                                    Logger.PrintError("| ERROR | 无法执行 MTKWriteVariable, 已定义的变量中不包含 " + m.Groups["variable"].Value);
                                    return false;
                                }
                                else
                                {
                                    byte source = variables[m.Groups["variable"].Value];
                                    var nextCatch = Regex.Replace(m.Groups["nextCatch"].Value, @"\s*", "");
                                    nextCatch = Regex.Replace(nextCatch, "0x", "", RegexOptions.IgnoreCase);
                                    if (nextCatch.Length % 3 != 0)
                                    {
                                        Logger.PrintError($"| ERROR | 无法执行 MTKWriteVariable, 格式不正确：\"{m.Groups["nextCatch"].Value}\"");
                                        return false;
                                    }
                                    else
                                    {
                                        for (int i = 0; i < nextCatch.Length; i += 3)
                                        {
                                            if (nextCatch[i] == '&')
                                            {
                                                source = (byte)(source & ParseByte(nextCatch[(i + 1)..(i + 3)]));
                                                Logger.Print($"执行：[{m.Groups["variable"].Value}] &= [{nextCatch[(i + 1)..(i + 3)]:X2}] => {source:X2}");
                                            }
                                            else if (nextCatch[i] == '|')
                                            {
                                                source = (byte)(source | ParseByte(nextCatch[(i + 1)..(i + 3)]));
                                                Logger.Print($"执行：[{m.Groups["variable"].Value}] |= [{nextCatch[(i + 1)..(i + 3)]:X2}] => {source:X2}");
                                            }
                                            else
                                            {
                                                Logger.PrintError($"| ERROR | 无法执行 MTKWriteVariable, 格式不正确：\"{m.Groups["nextCatch"].Value}\"");
                                                return false;
                                            }
                                        }

                                        if (variables.ContainsKey(m.Groups["define"].Value))
                                        {
                                            variables[m.Groups["define"].Value] = source;
                                        }
                                        else
                                        {
                                            variables.Add(m.Groups["define"].Value, source);
                                        }

                                        // Unlike the RTK case the leading 0xB2 is kept, so the
                                        // bytes are [0xB2, payload..., result].
                                        var data = ParseByte(command[0..^2]).ToList();
                                        data.Add(variables[m.Groups["define"].Value]);

                                        const ushort MaxLength = 0x20;
                                        // The limit is checked after the computed byte is
                                        // appended, so a line that already holds 32 bytes fails
                                        // here.
                                        if (data.Count > MaxLength)
                                        {
                                            Logger.PrintError($"指令过长，指令最大长度不超过 {MaxLength}");
                                            return false;
                                        }

                                        byte[] sss = new byte[MaxLength];
                                        Array.Copy(data.ToArray(), 0, sss, 0, data.Count);
                                        return TryMTKWrite(sss, (ushort)data.Count);
                                    }
                                }
                            }
                        }
                    // Unknown types fail without touching the bus.
                    default:
                        Logger.PrintError("指令类型为 " + commandType + " 的指令 " + Logger.ToLog(command) + " 不在支持范围内");
                        return false;
                }
            }
            catch (Exception e)
            {
                // Catches parse errors from ParseByte and index errors from short command arrays,
                // so a malformed command always ends as false.
                Logger.PrintError($"[{nameof(ExecCommand)}] {e}");
                return false;
            }
        }
        #endregion

        /// <summary>
        /// 读取 OTA 文件中的指令节，并解析为可执行的指令列表
        /// </summary>
        /// <param name="value">指令节</param>
        /// <returns></returns>
        internal (bool, List<(string, string[])>) ReadI2CConfigSection(string value)
        {
            // null from the JSON reader and an empty string from the section reader both end here
            // as a failure.
            if (string.IsNullOrEmpty(value))
            {
                Logger.PrintError("| ERROR | 指令节为空");
                return (false, null);
            }

            // Picks each line that starts, after spaces or tabs, with S and a dash and ends in -P,
            // optionally followed on the same line by a <...> expression. Section headers and free
            // text are skipped, and as in ReadI2CConfigFile a line counts as starting only at the
            // beginning of the text or after a CRLF.
            MatchCollection mc = Regex.Matches(value, @"(?<=((\r\n)|^)((?!(\r|\n))\s)*)S\s*-[^\n]+-P(((?!(\r|\n))\s)+<[^\n]+>){0,1}", RegexOptions.IgnoreCase);
            List<(string, string[])> commands = new List<(string, string[])>();

            foreach (Match m in mc.Cast<Match>())
            {
                Logger.PrintInfo($"解析指令：{m}");
                // First shape, a plain write: S, then dash-separated two-digit hex bytes with an
                // optional 0x and an optional a or n suffix, then P. For example 'S-94a-10a-20a-P'
                // yields ["0x94", "0x10", "0x20"].
                Match _ = Regex.Match(m.Value, @"S\s*-\s*((0x){0,1}[\da-f]{2}(a|n){0,1}\s*-{0,1}\s*)+\s*P", RegexOptions.IgnoreCase);
                if (_.Success)
                {
                    Logger.PrintInfo($"    读取指令 Write : [{_}]");

                    List<string> command = new List<string>();
                    foreach (Match __ in Regex.Matches(_.Value, @"(0x){0,1}(?<value>[\da-f]{2})(a|n){0,1}\s*-{0,1}\s*", RegexOptions.IgnoreCase).Cast<Match>())
                    {
                        // Each byte string is rebuilt as 0x plus the digits as written, so the
                        // case of hex letters is kept.
                        command.Add("0x" + __.Groups["value"].Value);
                    }

                    // A lone first byte with no payload is rejected.
                    if (command.Count <= 1)
                    {
                        Logger.PrintError($"| ERROR | 指令长度不正确：{m}。");
                        return (false, null);
                    }

                    // The comparison is exact, so the first byte must be written B2 with an
                    // uppercase B to select an MTK write.
                    switch (command[0])
                    {
                        case "0x94":
                            // For 0x94 the first byte is dropped and only the payload reaches
                            // RTKWrite.
                            commands.Add(("RTKWrite", command.ToArray()[1..]));
                            Logger.PrintInfo($"        \"{m}\" 解析为指令 {nameof(RTKWrite)} {Logger.ToLog(command.ToArray()[1..])}");
                            break;
                        case "0xB2":
                            // For 0xB2 the first byte stays and is sent as part of the command.
                            commands.Add(("MTKWrite", command.ToArray()));
                            Logger.PrintInfo($"        \"{m}\" 解析为指令 {nameof(MTKWrite)} {Logger.ToLog(command.ToArray())}");
                            break;
                        default:
                            Logger.PrintError($"| ERROR | 无法解析的指令，在：\"{m}\", 在：\"{_}\"，在：\"{command[0]}\"。");
                            return (false, null);
                    }
                    continue;
                }

                // Second shape, a read: bytes, a second S with more bytes, then a bracketed name
                // before P. 'S-94-05-S-95-[v]-P' yields ["0x94", "0x05", "0x95"] with define v.
                _ = Regex.Match(m.Value, @"S\s*-\s*((0x){0,1}[\da-f]{2}(a|n){0,1}\s*-{0,1}\s*)+\s*S\s*-\s*((0x){0,1}[\da-f]{2}(a|n){0,1}\s*-{0,1}\s*)*\s*(\[\s*(?<define>\w+)\s*\](a|n){0,1}\s*-{0,1}\s*)P", RegexOptions.IgnoreCase);
                if (_.Success)
                {
                    Logger.PrintInfo($"    读取指令 ReadVariable : [{_}]");
                    List<string> command = new List<string>();
                    foreach (Match __ in Regex.Matches(_.Value, @"(0x){0,1}(?<value>[\da-f]{2})(a|n){0,1}\s*-{0,1}\s*", RegexOptions.IgnoreCase).Cast<Match>())
                    {
                        command.Add("0x" + __.Groups["value"].Value);
                    }

                    // An RTK read needs 0x94 first and 0x95 third, and keeps only the middle byte
                    // as the address. Any further bytes are ignored.
                    if (command.Count >= 3 && command[0] == "0x94" && command[2] == "0x95")
                    {
                        var cmd = new string[] { command[1], _.Groups["define"].Value };
                        commands.Add(("RTKRead", cmd));
                        Logger.PrintInfo($"        \"{m}\" 解析为指令 {nameof(RTKRead)} {Logger.ToLog(cmd)}");
                    }
                    else
                    if (command.Count >= 1 && command[0] == "0xB3")
                    {
                        // An MTK read only needs 0xB3 first. That command byte itself, not a
                        // following address, is passed on, and other bytes on the line are
                        // ignored.
                        var cmd = new string[] { command[0], _.Groups["define"].Value };
                        commands.Add(("MTKRead", cmd));
                        Logger.PrintInfo($"        \"{m}\" 解析为指令 {nameof(MTKRead)} {Logger.ToLog(cmd)}");
                    }
                    else
                    {
                        Logger.PrintError($"| ERROR | 无法解析的指令，在：\"{m}\", 在：\"{_}\"。");
                        return (false, null);
                    }
                    continue;
                }

                // Third shape, a write of a computed byte: bytes, a bracketed name, P, then the
                // <...> expression on the same line, as in 'S-94-10-[out]-P <out = in & 0F | 80>'.
                _ = Regex.Match(m.Value, @"S\s*-\s*((0x){0,1}[\da-f]{2}(a|n){0,1}\s*-{0,1}\s*)+\s*(\[\s*(?<variable>\w+)\s*\](a|n){0,1}\s*-{0,1}\s*)P\s*<(?<variableFrom>[^\n]+)>", RegexOptions.IgnoreCase);
                if (_.Success)
                {
                    Logger.PrintInfo($"    读取指令 WriteVariable : [{_}]");

                    List<string> command = new List<string>();
                    // The lookbehind skips everything after "<" and inside "[...]", so hex-looking
                    // constants in the expression and letters of the name do not become bytes.
                    foreach (Match __ in Regex.Matches(_.Value, @"(?<!(<.*)|(\[[^\]]*))(0x){0,1}(?<value>[\da-f]{2})(a|n){0,1}\s*-{0,1}\s*", RegexOptions.IgnoreCase).Cast<Match>())
                    {
                        command.Add("0x" + __.Groups["value"].Value);
                    }
                    if (command.Count <= 1)
                    {
                        Logger.PrintError($"| ERROR | 指令长度不正确：{m}。");
                        return (false, null);
                    }

                    switch (command[0])
                    {
                        case "0x94":
                            // The name and the expression are appended after the bytes, so with
                            // 0x94 dropped the result is [payload..., name, expr]. ExecCommand
                            // later treats all but these last two elements as bytes.
                            command.Add(_.Groups["variable"].Value);
                            command.Add(_.Groups["variableFrom"].Value);
                            commands.Add(("RTKWriteVariable", command.ToArray()[1..]));
                            Logger.PrintInfo($"        \"{m}\" 解析为指令 RTKWriteVariable {Logger.ToLog(command.ToArray()[1..])}");
                            break;
                        case "0xB2":
                            command.Add(_.Groups["variable"].Value);
                            command.Add(_.Groups["variableFrom"].Value);
                            // For 0xB2 the first byte is kept, as with plain MTK writes.
                            commands.Add(("MTKWriteVariable", command.ToArray()));
                            Logger.PrintInfo($"        \"{m}\" 解析为指令 MTKWriteVariable {Logger.ToLog(command)}");
                            break;
                        default:
                            Logger.PrintError($"| ERROR | 无法解析的指令，在：\"{m}\", 在：\"{_}\"，在：\"{command[0]}\"。");
                            return (false, null);
                    }
                    continue;
                }

                // A line that looked like a command but fits none of the three shapes fails the
                // whole section, so a single typo stops every command from running.
                Logger.PrintError($"| ERROR | 无法解析的指令，在：\"{m}\"。");
                return (false, null);
            }

            // Commands keep the order of their lines in the section.
            return (true, commands);
        }
    }
}
