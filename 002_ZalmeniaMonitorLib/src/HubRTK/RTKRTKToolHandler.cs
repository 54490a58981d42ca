/*
 * Drives a monitor over a native HID-to-I2C bridge (RTKRTKApi) for firmware-update and DDC work,
 * keeping all per-monitor state in one shared OTAData object. HidIni enumerates bridge devices,
 * OpenDevice puts a handle for an instance into GlobalData.RTKDevices, and the I2C methods send
 * bytes through that handle. DeviceIni and ChangeI2CMode must run after a device is open, since
 * they look its handle up there. The id-based DDC, VCP and SN helpers each parse the id, open the
 * device, call the matching IStandardFunction member and then close the handle. Worker threads can
 * also be bound to their own handle by thread name for the II2CInterfaceBase path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Zalmenia.Monitor.Lib;
using Zalmenia.Monitor.Lib.Data;
using Zalmenia.Monitor.Lib.Interface;
using Logger = Zalmenia.Monitor.Lib.Logger;

namespace Zalmenia.Monitor.Lib.HubRTK
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
    internal partial class RTKRTKToolHandler : IToolHandler, IRTKCommands
    {
        #region Member

        /// <summary>
        /// Fetched once per handler under the RTK_RTK key; every method here reads or writes this
        /// same object, including DeviceInstance, cMonitorInfo and progress.
        /// </summary>
        internal readonly OTAData OTAData = OTAData.GetOTAData(HubScalerType.RTK_RTK.ToString());

        #endregion

        #region Singleton

        private static RTKRTKToolHandler instance;

        private RTKRTKToolHandler()
        {
        }

        /// <summary>
        /// Lazily creates the single handler on first access; later calls return the stored
        /// instance.
        /// </summary>
        internal static RTKRTKToolHandler Instance => instance ?? (instance = new RTKRTKToolHandler());

        #endregion

        #region Thread Device Helper

        private readonly object threadDeviceLock = new object();
        /// <summary>
        /// Maps a worker thread's name to the native handle it uses; the II2CInterfaceBase methods
        /// look their handle up here by Thread.CurrentThread.Name.
        /// </summary>
        private readonly Dictionary<string, IntPtr> threadDevice = new Dictionary<string, IntPtr>();

        /// <summary>
        /// Returns the lowest-numbered name not yet a key: with threads 0 and 1 registered it
        /// returns "... Work Thread 2". The name is only taken once SetThreadDevice stores it.
        /// </summary>
        private string GetAThreadName()
        {
            lock (threadDeviceLock)
            {
                var i = 0;
                while (true)
                {
                    var threadName = $"RTKRTKToolHandler Work Thread {i}";
                    if (!threadDevice.ContainsKey(threadName))
                    {
                        return threadName;
                    }
                    else
                    {
                        i++;
                    }
                }
            }
        }

        /// <summary>
        /// Inserts or replaces, so rebinding a thread name to a new handle overwrites the old entry
        /// instead of throwing.
        /// </summary>
        private void SetThreadDevice(string threadName, IntPtr device)
        {
            lock (threadDeviceLock)
            {
                if (threadDevice.ContainsKey(threadName))
                {
                    threadDevice[threadName] = device;
                }
                else
                {
                    threadDevice.Add(threadName, device);
                }
            }
        }

        #endregion

        #region Override


        /// <summary>
        /// Hands out the same OTAData instance as IRTKCommands.GetOTAData, so both interfaces see
        /// the same state.
        /// </summary>
        OTAData IStandardFunction.GetOTAData()
        {
            return OTAData;
        }

        #endregion

        #region Function
        /// <summary>
        /// 设置数据在flash,可能不为起始点
        /// </summary>
        public void SetFWBaseAddrInFlash(uint FWBaseAddrInFlashTmp)
        {
            // The true flag marks the address as set; the caller's value is stored as given.
            OTAData.FWBaseAddrInFlash = (true, FWBaseAddrInFlashTmp);
        }

        /// <summary>
        /// Needs at least one byte: byte 0 goes as the separate second argument and the rest as
        /// payload. For {0x4A, 0x10, 0x20} the payload is {0x10, 0x20} with length 2.
        /// </summary>
        bool IRTKCommands.I2CWrite(params byte[] ucValue)
        {
            if (GlobalData.DEBUG_MODE)
            {
                Logger.LogDebug($"RTK_RTK I2C Write: {Logger.ToLog(ucValue)}");
            }

            var ucLen = ucValue.Length - 1; //减1, 不发送主设备地址
            // Uses the handle for OTAData.DeviceInstance, so the device must already be open and
            // registered in GlobalData.RTKDevices.
            var bRes = RTKRTKApi.WriteCycleThree(GlobalData.RTKDevices[OTAData.DeviceInstance], ucValue[0],
                ucValue[1..], (ushort)ucLen);
            return bRes;
        }

        /// <summary>
        /// Always reads exactly one byte into a fresh buffer; the buffer is returned even when the
        /// call reports failure.
        /// </summary>
        bool IRTKCommands.I2CRead(byte ucValue, out byte[] data)
        {
            int i = 1;
            data = new byte[i];
            var res = RTKRTKApi.ReadCycleThree(GlobalData.RTKDevices[OTAData.DeviceInstance], ucValue, data, (ushort)i);
            if (GlobalData.DEBUG_MODE)
            {
                Logger.LogDebug($"RTK_RTK I2C Read {ucValue:X2}: {Logger.ToLog(data)}");
            }

            return res;
        }

        /// <summary>
        /// Polls until (byte &amp; checkValue) == checkResult or the deadline passes. With
        /// checkValue 0x80 and checkResult 0x00, a read of 0x85 gives 0x80 and polling continues,
        /// while 0x05 ends it with true.
        /// </summary>
        bool IRTKCommands.I2CReadAndCheck(byte ucValue, byte checkValue, byte checkResult, double timeout = 1000)
        {
            var bRes = false;
            var tStart = DateTime.Now;
            var tDeadOut = timeout;
            if (GlobalData.DEBUG_MODE)
            {
                // Debug mode stretches the deadline to three times the given timeout.
                tDeadOut = 3 * timeout;
            }

            while (Utils.GetTimeSpan(tStart, DateTime.Now) < tDeadOut)
            {
                if (!((IRTKCommands)this).I2CRead(ucValue, out var data))
                {
                    Thread.Sleep(2);
                    Logger.Print("[I2CReadAndCheck] | ERROR | RH_I2CRead return false");
                    // A failed bus read ends the loop at once with false rather than retrying
                    // until the deadline.
                    return false;
                }

                if ((data[0] & checkValue) == checkResult)
                {
                    bRes = true;
                    break;
                }

                Thread.Sleep(2);
            }

            return bRes;
        }

        OTAData IRTKCommands.GetOTAData()
        {
            return OTAData;
        }

        bool IRTKCommands.GetIsReadFlashData()
        {
            return OTAData.ReadFlashData;
        }

        void IRTKCommands.SetIsReadFlashData(bool readFlashData)
        {
            OTAData.ReadFlashData = readFlashData;
        }


        internal void SetBootFlagAddress(bool result, int address)
        {
            OTAData.BootFlagAddress = (result, address);
        }

        /// <summary>
        /// Filled by HidIni from each listed device, mapping instance number to hardware id.
        /// </summary>
        internal Dictionary<uint, string> DevicesInfo { get; } = new Dictionary<uint, string>();

        /// <summary>
        /// Lists every bridge device, records each one's instance and hardware id, and returns
        /// through devInst only those of HID type. devInst is empty on every failure path.
        /// </summary>
        internal ErrorCode HidIni(out List<uint> devInst)
        {
            devInst = new List<uint>();
            DevicesInfo.Clear();
            RTKRTKApi.RH_ConfigLog(true, 0);
            IntPtr ppInfo = default(IntPtr);
            uint nDevNum = 0;

            // Here a return of 0 is failure, unlike RH_HidI2CConfig, where 0 is success.
            int res = RTKRTKApi.RH_ListAllHidDev(ref ppInfo, ref nDevNum);
            if (res == 0)
            {
                Logger.LogError($"[HidIni] | INFO | bRes = {res}, will return false!");
                return ErrorCode.Fail_DeviceIni_NoDevice;
            }

            Logger.LogInfo($"[HidIni] | INFO | bRes = {res}");

            var pInfo = new Device_Info[nDevNum];
            int iSub = Marshal.SizeOf(typeof(Device_Info));
            // The native list is contiguous, so nDevNum structs take iSub bytes each; with 3
            // devices, entry 1 starts at byte iSub.
            byte[] bytes = new byte[iSub * nDevNum];
            Marshal.Copy(ppInfo, bytes, 0, bytes.Length);
            for (int iCnt = 0; iCnt < pInfo.Length; iCnt++)
            {
                // Each struct is copied into a temporary unmanaged buffer so PtrToStructure can
                // read it, and the buffer is freed straight after.
                IntPtr intPtr2 = Marshal.AllocHGlobal(iSub);
                Marshal.Copy(bytes, iCnt * iSub, intPtr2, iSub);
                pInfo[iCnt] = Marshal.PtrToStructure<Device_Info>(intPtr2);
                Marshal.FreeHGlobal(intPtr2);
                // Dictionary.Add throws if two entries report the same dwInst.
                DevicesInfo.Add(pInfo[iCnt].dwInst, pInfo[iCnt].hwID);
                Logger.LogInfo($"[HidIni] | INFO | pInfo[{iCnt}] = {{ " +
                               $"dwInst = {pInfo[iCnt].dwInst}, " +
                               $"hwID = {pInfo[iCnt].hwID}, Path = {pInfo[iCnt].Path}, " +
                               $"PID = {pInfo[iCnt].PID:X4}, " +
                               $"VID = {pInfo[iCnt].VID:X4}, " +
                               $"nLevel = {pInfo[iCnt].nLevel}, " +
                               $"nPort = {pInfo[iCnt].nPort}, " +
                               $"DevType = {pInfo[iCnt].DevType}, " +
                               $"USBSpeed = {pInfo[iCnt].UsbSpeed} }}");
            }

            for (int i = 0; i < pInfo.Length; i++)
            {
                if (pInfo[i].DevType == DEV_TYPE.HID)
                {
                    devInst.Add(pInfo[i].dwInst);
                }
            }

            // The native list is released only after all entries have been copied into managed
            // memory.
            RTKRTKApi.RH_FreeDevList(ppInfo);
            return ErrorCode.Success;
        }


        public ErrorCode GetMonitorInfo(string modelName)
        {
            // Passes the shared OTAData.cMonitorInfo by reference, so the overload's results land
            // in handler state.
            return GetMonitorInfo(ref OTAData.cMonitorInfo, modelName);
        }

        #endregion

        #region I2CInterfaceBase

        bool II2CInterfaceBase.I2CWrite(byte[] data, ushort length, int reapeatCount, int timeout)
        {
            // Skips the first two bytes of data and sends length - 2 bytes at 0x51; length 5 sends
            // data[2..] as 3 bytes. Throws if the current thread's name, or the empty string for
            // an unnamed thread, was never registered.
            return RTKRTKApi.WriteCycleThree(threadDevice[Thread.CurrentThread.Name ?? string.Empty], 0x51,
                data[2..],
                (ushort)(length - 2));
        }

        bool II2CInterfaceBase.I2CRead(byte[] data, ushort length, int reapeatCount, int timeout)
        {
            // Reads length bytes into the caller's buffer, using the same per-thread handle lookup
            // as the write.
            return RTKRTKApi.ReadCycleThree(threadDevice[Thread.CurrentThread.Name ?? string.Empty], 0x51, data,
                length);
        }

        #endregion

        #region Action Impl

        /// <summary>
        /// Opens OTAData.DeviceInstance, checks that a non-zero handle was registered, then sets
        /// the bridge to the same configuration ChangeI2CMode uses when isISP is true.
        /// </summary>
        internal ErrorCode DeviceIni()
        {
            ErrorCode cRes;
            if ((cRes = OpenDevice(OTAData.DeviceInstance)) != ErrorCode.Success)
            {
                return cRes;
            }

            if (!GlobalData.RTKDevices.ContainsKey(OTAData.DeviceInstance) ||
                GlobalData.RTKDevices[OTAData.DeviceInstance] == IntPtr.Zero)
            {
                return ErrorCode.Fail_ISPFlow_HidIni;
            }

            if (RTKRTKApi.RH_HidI2CConfig(GlobalData.RTKDevices[OTAData.DeviceInstance], 0x94, 0x01, 0x01) != 0)
            {
                return ErrorCode.Fail_ISPFlow_RH_HidI2CConfig;
            }

            return ErrorCode.Success;
        }

        /// <summary>
        /// Works only on an already open device, chosen by instance number; isISP picks between the
        /// two fixed configurations below, and any non-zero native result becomes the config error
        /// code.
        /// </summary>
        internal ErrorCode ChangeI2CMode(uint devInst, bool isISP)
        {
            if (!GlobalData.RTKDevices.TryGetValue(devInst, out var device))
            {
                return ErrorCode.Fail_GetStandard_InvalidDeviceID;
            }

            if ((isISP ? RTKRTKApi.RH_HidI2CConfig(device, 0x94, 0x01, 0x01) :
                    RTKRTKApi.RH_HidI2CConfig(device, 0x6E, 0x01, 0x00)
                ) != 0)
            {
                return ErrorCode.Fail_ISPFlow_RH_HidI2CConfig;
            }

            return ErrorCode.Success;
        }
        #endregion

        public ErrorCode FirmwareUpdate(string sfilePathName, bool disableCheck = false)
        {
            // Runs the interface update with the shared cMonitorInfo, so the monitor info must be
            // loaded first, for example through GetMonitorInfo.
            return ((IToolHandler)this).FirmwareUpdate(OTAData.cMonitorInfo, sfilePathName, disableCheck);
        }

        public int GetProgramProgress()
        {
            // Converts the stored progress value with an int cast.
            return (int)OTAData.ProgramProgress;
        }

        #region Dev Get Support

        /// <summary>
        /// 枚举所有DDC设备
        /// </summary>
        /// <returns>名称,设备ID</returns>
        internal IEnumerable<(string name, string id)> EnumDDCDevices()
        {
            var res = HidIni(out var devs);
            // A successful scan that finds no HID device returns an empty array. A failed scan
            // leaves devs empty too, so the loop starts no task and an empty list comes back.
            if (res == ErrorCode.Success && devs.Count < 1)
            {
                return Array.Empty<(string name, string id)>();
            }

            var tasks = new List<Task>();
            var devices = new List<(string name, string id)>();
            var enumLock = new object();

            foreach (var dev in devs)
            {
                // Devices are probed in parallel, each opened, queried for its model name and
                // closed again; a device that fails to open or answer is logged and left out.
                tasks.Add(Task.Run(() =>
                {
                    // Each task reads into its own info, so a name always pairs with its own id.
                    var cMonitorInfo = new CMonitorInfo();
                    if (OpenDevice(dev) == ErrorCode.Success)
                    {
                        Logger.LogInfo($"| INFO | EnumDDCDevices Open device {dev} Success.");
                    }
                    else
                    {
                        Logger.LogWarn($"| WARN | EnumDDCDevices Open device {dev} Fail.");
                        return;
                    }

                    var modelResult = ((IStandardFunction)this).GetModelName(ref cMonitorInfo);
                    if (modelResult != ErrorCode.Success)
                    {
                        Logger.LogWarn($"| WARN | EnumDDCDevices device {dev} GetModelName Fail: {modelResult}.");
                        RTKRTKApi.RH_CloseDev(GlobalData.RTKDevices[dev]);
                        return;
                    }

                    RTKRTKApi.RH_CloseDev(GlobalData.RTKDevices[dev]);

                    lock (enumLock)
                    {
                        // Entries are added in the order the tasks finish, not the order of devs,
                        // so the result order can vary between runs.
                        devices.Add((cMonitorInfo.strFWModelNameInfo, dev.ToString()));
                    }
                }));
            }

            // Blocks until every probe has finished, so the returned list is complete.
            Task.WaitAll(tasks.ToArray());

            return devices;
        }

        /// <summary>
        /// 获取DDC消息
        /// </summary>
        /// <param name="id">设备ID</param>
        /// <param name="data">指令</param>
        /// <returns>错误码,消息</returns>
        internal (ErrorCode, byte[]) GetDDC(string id, params byte[] data)
        {
            ErrorCode cRes;

            // A null or non-numeric id fails TryParse and returns the invalid-id code with no
            // data, without touching any device.
            if (!uint.TryParse(id, out var devInst))
            {
                Logger.LogInfo("| INFO | GetDDC parse device id " + id + " Fail.");
                return (ErrorCode.Fail_GetStandard_InvalidDeviceID, null);
            }

            if ((cRes = OpenDevice(devInst)) != ErrorCode.Success)
            {
                Logger.LogInfo("| INFO | GetDDC open device " + id + " Fail.");
                return (cRes, null);
            }

            Logger.LogInfo("| INFO | GetDDC open device " + id + " Success.");
            var (errorCode, ucData) = ((IStandardFunction)this).GetDDC(data);

            // The handle is closed after the DDC call whatever error code it returned, and that
            // code is passed on unchanged.
            RTKRTKApi.RH_CloseDev(GlobalData.RTKDevices[devInst]);
            return (errorCode, ucData);
        }

        /// <summary>
        /// 下发DDC指令
        /// </summary>
        /// <param name="id">设备ID</param>
        /// <param name="data">指令</param>
        /// <returns>错误码</returns>
        internal ErrorCode SetDDC(string id, params byte[] data)
        {
            ErrorCode cRes;

            if (!uint.TryParse(id, out var devInst))
            {
                Logger.LogInfo("| INFO | SetDDC parse device id " + id + " Fail.");
                return ErrorCode.Fail_GetStandard_InvalidDeviceID;
            }

            if ((cRes = OpenDevice(devInst)) != ErrorCode.Success)
            {
                Logger.LogInfo("| INFO | SetDDC open device " + id + " Fail.");
                return cRes;
            }

            Logger.LogInfo("| INFO | SetDDC open device " + id + " Success.");
            // Follows the same parse, open, call and close sequence as GetDDC, returning only the
            // error code.
            var ret = ((IStandardFunction)this).SetDDC(data);

            RTKRTKApi.RH_CloseDev(GlobalData.RTKDevices[devInst]);
            return ret;
        }


        /// <summary>
        /// 获取当前设备的VCP值
        /// </summary>
        /// <param name="id">设备ID</param>
        /// <returns>错误码</returns>
        internal ErrorCode GetVCP(string id, out string VCP)
        {
            // VCP stays empty on parse or open failure, so callers should check the error code
            // before using it.
            VCP = string.Empty;
            ErrorCode cRes;
            if (!uint.TryParse(id, out var devInst))
            {
                Logger.LogInfo("| INFO | GetVCP parse device id " + id + " Fail.");
                return ErrorCode.Fail_GetStandard_InvalidDeviceID;
            }

            if ((cRes = OpenDevice(devInst)) != ErrorCode.Success)
            {
                Logger.LogInfo("| INFO | GetVCP open device " + id + " Fail.");
                return cRes;
            }

            Logger.LogInfo("| INFO | GetVCP open device " + id + " Success.");
            var ret = ((IStandardFunction)this).GetVCP(out VCP);

            RTKRTKApi.RH_CloseDev(GlobalData.RTKDevices[devInst]);
            return ret;
        }

        /// <summary>
        /// 获取当前设备的SN
        /// </summary>
        /// <param name="id">设备ID</param>
        /// <returns>错误码</returns>
        internal ErrorCode GetSN(string id, out string SN)
        {
            // Same pattern as GetVCP; SN stays empty unless the device opens and the standard call
            // fills it.
            SN = string.Empty;
            ErrorCode cRes;
            if (!uint.TryParse(id, out var devInst))
            {
                Logger.LogInfo("| INFO | GetSN parse device id " + id + " Fail.");
                return ErrorCode.Fail_GetStandard_InvalidDeviceID;
            }

            if ((cRes = OpenDevice(devInst)) != ErrorCode.Success)
            {
                Logger.LogInfo("| INFO | GetSN open device " + id + " Fail.");
                return cRes;
            }

            Logger.LogInfo("| INFO | GetSN open device " + id + " Success.");
            var ret = ((IStandardFunction)this).GetSN(out SN);

            // Closing here means each id-based call is a full open-to-close round trip, and no
            // handle is left open between calls.
            RTKRTKApi.RH_CloseDev(GlobalData.RTKDevices[devInst]);
            return ret;
        }

        #endregion
    }
}
