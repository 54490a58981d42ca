/*
 * Routes monitor firmware-update and DDC requests to one of three vendor services (Genesys, VIA,
 * RTK), chosen by a HubScalerType value or, in the manual DDC methods, by an int code from 1 to 3.
 * Most public entry points take the shared Const_Lock.Monitor lock, so device operations run one
 * at a time. Several also refuse to start while the static IsRunning flag shows a firmware update
 * in progress. GetMonitorInfo probes the attached hubs and stores the detected HubScalerType in a
 * field that UpdateFirmversion, CloseDevice and GatherInfo later read, so a probe normally comes
 * before an update unless the caller passes a type. Failures are mostly logged and reported as
 * ErrorCode values cast to uint rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Zalmenia.Com.Lib;
using Zalmenia.Monitor.Lib.Data;
using Zalmenia.Monitor.Lib.Native;
using Zalmenia.Monitor.Lib.Services;

namespace Zalmenia.Monitor.Lib
{
    // 核心类
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
    public class OTAService
    {
        /// <summary>
        /// The private constructor and the Instance getter make this a lazily created singleton;
        /// the getter builds the object on its first read.
        /// </summary>
        private OTAService() { }
        private static OTAService instance;
        public static OTAService Instance
        {
            get
            {
                return instance ?? (instance = new OTAService());
            }
        }

        /// <summary>
        /// Holds the detected hub/scaler combination. GetMonitorInfo_ sets it on success and resets
        /// it to Unknown on failure. The GetMonitorInfoDemo failure path also resets it.
        /// UpdateFirmversion may fill it from its argument. CloseDevice and GatherInfo read it
        /// instead of taking a type argument.
        /// </summary>
        private HubScalerType hubScalerType;
        /// <summary>
        /// Static and read without the lock. The busy checks therefore run before waiting on
        /// Const_Lock.Monitor, so a request made during an update returns a FirmwareUpdating code
        /// at once instead of blocking behind the update.
        /// </summary>
        private static bool isRunning = false;
        private static bool IsRunning
        {
            get => isRunning;
            set
            {
                // The event is sent only on a real change, so clearing an already-false flag
                // publishes nothing. The event carries the new value as its argument.
                if (value != isRunning)
                {
                    EventSystem.SendEvent(Event_Global.IsRunning, value);
                    isRunning = value;
                }
            }
        }

        /// <summary>
        /// Vendor back ends. The VIA service handles both VIA_MTK and VIA_RTK, told apart by a
        /// ScalerType argument; the RTK and Genesys services take no scaler argument.
        /// </summary>
        private readonly GenesysFWUpdateService genesysFW = GenesysFWUpdateService.Instance;
        private readonly VIAFWUpdateService viaFW = VIAFWUpdateService.Instance;
        private readonly RTKFWUpdateService rtkFW = RTKFWUpdateService.Instance;
        private readonly SleepPreventService sleepPrevent = SleepPreventService.Instance;
        private readonly OTAConfigService configService = OTAConfigService.Instance;
        private readonly ScriptService ScriptService = ScriptService.Instance;


        // 大屏类型
        public HubScalerType HubScalerType { get => hubScalerType; }

        // 是否正在升级
        public bool InFirmwareUpdate { get => IsRunning; }

        #region Init

        // 初始化
        public void Init()
        {
            // Only the Genesys service is initialised here. An exception is logged and swallowed,
            // so the caller gets no sign that Init failed.
            lock (Const_Lock.Monitor)
            {
                try
                {
                    genesysFW.Init();
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex);
                }
            }
        }

        // 测试 OTAConfig
        public void TestOTAConfig(string path)
        {
            // The bool test result is only logged, never returned, so callers must read the log to
            // learn the outcome.
            Logger.PrintInfo(configService.TestOTAConfig(path) ? "测试通过，请进一步检查以上指令步骤和内容是否对上" : "测试失败");
        }

        // 测试 OTAConfig V2
        public void TestOTAConfigV2(string path, string sectionName)
        {
            Logger.PrintInfo(configService.TestOTAConfig(path, sectionName) ? "测试通过，请进一步检查以上指令步骤和内容是否对上" : "测试失败");
        }

        // 解析OTAConfig.xml
        public void ExecOTAConfig(HubScalerType hubScalerType, string path)
        {
            lock (Const_Lock.Monitor)
            {
                // Genesys has no OTA config path and falls to the default branch, as does Unknown.
                switch (hubScalerType)
                {
                    case HubScalerType.VIA_MTK:
                        Logger.Print(viaFW.ExecOTAConfig(ScalerType.MTK, path) ? "执行成功" : "执行失败");
                        break;

                    case HubScalerType.VIA_RTK:
                        Logger.Print(viaFW.ExecOTAConfig(ScalerType.RTK, path) ? "执行成功" : "执行失败");
                        break;

                    case HubScalerType.RTK_RTK:
                        Logger.Print(rtkFW.ExecOTAConfig(path) ? "执行成功" : "执行失败");
                        break;

                    default:
                        Logger.PrintInfo($"[ExecOTAConfig] ExecOTAConfig is not support HubScalerType {hubScalerType}");
                        break;
                }
            }
        }

        // 读取FW建模文件(Demo)
        public (uint, Dictionary<string, string[]>) GetMonitorInfoDemo(HubScalerType hubScalerType, string modelName)
        {
            // The busy check runs before the lock, so while an update holds the lock this returns
            // immediately with an empty dictionary.
            if (IsRunning)
            {
                Logger.PrintWarning("[GetMonitorInfoDemo] Firmware Update is Running.");
                return ((uint)ErrorCode.Fail_GetMonitorInfo_FirmwareUpdating, new Dictionary<string, string[]>());
            }

            lock (Const_Lock.Monitor)
            {
                // Every switch branch returns, so this code is what reaches the caller only after
                // an exception was caught.
                var code = ErrorCode.Fail_GetMonitorInfo_Exception;
                try
                {
                    switch (hubScalerType)
                    {
                        case HubScalerType.VIA_MTK: return viaFW.GetMonitorInfoDemo(hubScalerType, modelName);
                        case HubScalerType.VIA_RTK: return viaFW.GetMonitorInfoDemo(hubScalerType, modelName);
                        case HubScalerType.RTK_RTK: return rtkFW.GetMonitorInfoDemo(modelName);
                        case HubScalerType.Genesys: return genesysFW.GetMonitorInfoDemo();
                        default:
                            Logger.PrintError($"[GetMonitorInfoDemo] GetMonitorInfo Fail : {ErrorCode.Fail_GetMonitorInfo_UnknownHubScalerType}");
                            return ((uint)ErrorCode.Fail_GetMonitorInfo_UnknownHubScalerType, new Dictionary<string, string[]>());
                    }
                }
                catch (Exception e)
                {
                    Logger.PrintError($"[GetMonitorInfoDemo] GetMonitorInfo Exception : {e}");
                }

                // After an exception the stored type is cleared. Later calls that read the field
                // then do not act on a stale detection.
                this.hubScalerType = HubScalerType.Unknown;
                Logger.PrintInformation("[GetMonitorInfoDemo] GetMonitorInfo Fail.");
                return ((uint)code, new Dictionary<string, string[]>());
            }
        }

        // 设置写入flash的base地址
        public void SetFWBaseAddrInFlash(uint addr, HubScalerType hubScalerType, string modelName)
        {
            lock (Const_Lock.Monitor)
            {
                // Only VIA_MTK, VIA_RTK and RTK_RTK are supported. The default branch returns
                // early, so the confirmation log below is printed only for a supported type.
                switch (hubScalerType)
                {
                    case HubScalerType.VIA_MTK: viaFW.SetFWBaseAddrInFlash(addr, ScalerType.MTK, modelName); break;
                    case HubScalerType.VIA_RTK: viaFW.SetFWBaseAddrInFlash(addr, ScalerType.RTK, modelName); break;
                    case HubScalerType.RTK_RTK: rtkFW.SetFWBaseAddrInFlash(addr); break;

                    default:
                        Logger.PrintInfo($"[SetFWBaseAddrInFlash] SetFWBaseAddrInFlash is not support HubScalerType {hubScalerType}");
                        return;
                }

                // X8 pads to eight hex digits, so addr 0x1000 logs as 0x00001000.
                Logger.Print($"Setted FWBaseAddrInFlash {hubScalerType} : 0x{addr:X8}");
            }
        }

        // 设置 BootFlag
        public void SetBootFlagAddress(bool result, int address, HubScalerType hubScalerType, string modelName)
        {
            lock (Const_Lock.Monitor)
            {
                // Only VIA_RTK and RTK_RTK accept a boot flag; VIA_MTK and Genesys fall to the
                // default branch and nothing is set.
                switch (hubScalerType)
                {
                    case HubScalerType.VIA_RTK: viaFW.SetBootFlagAddress(result, address, ScalerType.RTK, modelName); break;
                    case HubScalerType.RTK_RTK: rtkFW.SetBootFlagAddress(result, address); break;

                    default:
                        Logger.PrintInfo($"[SetBootFlagAddress] SetBootFlagAddress is not support HubScalerType {hubScalerType}");
                        return;
                }

                Logger.Print($"Setted BootFlagAddress {hubScalerType} : ({result}, 0x{address:X8})");
            }
        }

        // 初始化设备
        public ErrorCode DeviceIni(HubScalerType hubScalerType, string modelName)
        {
            lock (Const_Lock.Monitor)
            {
                // Both VIA variants call the same DeviceIni with only modelName, so the scaler
                // type is not passed on for this step. Unsupported types get
                // Fail_DeviceIni_NotSupport rather than false.
                switch (hubScalerType)
                {
                    case HubScalerType.VIA_MTK: return viaFW.DeviceIni(modelName);
                    case HubScalerType.VIA_RTK: return viaFW.DeviceIni(modelName);
                    case HubScalerType.RTK_RTK: return rtkFW.DeviceIni();

                    default:
                        Logger.PrintInfo($"[DeviceIni] DeviceIni is not support HubScalerType {hubScalerType}");
                        return ErrorCode.Fail_DeviceIni_NotSupport;
                }
            }
        }

        // 进入ISP模式
        public bool EnterISP(HubScalerType hubScalerType)
        {
            // DeviceIni, EnterISP, SetDefaultValue, DetectFlashType and Reset are separate manual
            // flashing steps. This class enforces no order among them; each call only dispatches
            // to the vendor service under the lock.
            lock (Const_Lock.Monitor)
            {
                switch (hubScalerType)
                {
                    case HubScalerType.VIA_MTK: return viaFW.EnterISP(ScalerType.MTK);
                    case HubScalerType.VIA_RTK: return viaFW.EnterISP(ScalerType.RTK);
                    case HubScalerType.RTK_RTK: return rtkFW.EnterISP();

                    default:
                        Logger.PrintInfo($"[EnterISP] EnterISP is not support HubScalerType {hubScalerType}");
                        return false;
                }
            }
        }

        // 配置默认参数
        public bool SetDefaultValue(HubScalerType hubScalerType)
        {
            lock (Const_Lock.Monitor)
            {
                switch (hubScalerType)
                {
                    case HubScalerType.VIA_MTK: return viaFW.SetDefaultValue(ScalerType.MTK);
                    case HubScalerType.VIA_RTK: return viaFW.SetDefaultValue(ScalerType.RTK);
                    case HubScalerType.RTK_RTK: return rtkFW.SetDefaultValue();

                    default:
                        Logger.PrintInfo($"[SetDefaultValue] SetDefaultValue is not support HubScalerType {hubScalerType}");
                        return false;
                }
            }
        }

        // 侦测flash类型
        public bool DetectFlashType(HubScalerType hubScalerType)
        {
            lock (Const_Lock.Monitor)
            {
                switch (hubScalerType)
                {
                    case HubScalerType.VIA_MTK: return viaFW.DetectFlashType(ScalerType.MTK);
                    case HubScalerType.VIA_RTK: return viaFW.DetectFlashType(ScalerType.RTK);
                    case HubScalerType.RTK_RTK: return rtkFW.DetectFlashType();

                    default:
                        Logger.PrintInfo($"[DetectFlashType] DetectFlashType is not support HubScalerType {hubScalerType}");
                        return false;
                }
            }
        }

        // 重启
        public bool Reset(HubScalerType hubScalerType)
        {
            lock (Const_Lock.Monitor)
            {
                switch (hubScalerType)
                {
                    case HubScalerType.VIA_MTK: return viaFW.Reset(ScalerType.MTK);
                    case HubScalerType.VIA_RTK: return viaFW.Reset(ScalerType.RTK);
                    case HubScalerType.RTK_RTK: return rtkFW.Reset();

                    default:
                        Logger.PrintInfo($"[Reset] Reset is not support HubScalerType {hubScalerType}");
                        return false;
                }
            }
        }

        // 读取Flash数据
        public string ReadFlashData(HubScalerType hubScalerType, uint start, uint end)
        {
            lock (Const_Lock.Monitor)
            {
                // The lock is held for the whole read, which is why AbortReadFlashData must not
                // take it. An empty string comes back both for unsupported types and for whatever
                // empty result a vendor returns.
                switch (hubScalerType)
                {
                    case HubScalerType.VIA_RTK: return viaFW.ReadFlashData(ScalerType.RTK, start, end);
                    case HubScalerType.RTK_RTK: return rtkFW.ReadFlashData(start, end);

                    default:
                        Logger.PrintInfo($"[ReadFlashData] ReadFlashData is not support HubScalerType {hubScalerType}");
                        return string.Empty;
                }
            }
        }

        // 中断读取Flash
        public void AbortReadFlashData(HubScalerType hubScalerType)
        {
            // No device lock: the read it stops holds that lock until it ends, and only a flag is
            // set here.
            switch (hubScalerType)
            {
                case HubScalerType.VIA_RTK: viaFW.AbortReadFlashData(ScalerType.RTK); break;
                case HubScalerType.RTK_RTK: rtkFW.AbortReadFlashData(); break;

                default:
                    Logger.PrintInfo($"[AbortReadFlashData] AbortReadFlashData is not support HubScalerType {hubScalerType}");
                    return;

            }
        }

        // 关闭设备
        public void CloseDevice()
        {
            lock (Const_Lock.Monitor)
            {
                // Dispatches on the stored field, not an argument, so it closes whatever device
                // the last GetMonitorInfo or update selected. When the field is Unknown or
                // Genesys, it only logs.
                switch (hubScalerType)
                {
                    case HubScalerType.VIA_MTK: viaFW.CloseDevice(); break;
                    case HubScalerType.VIA_RTK: viaFW.CloseDevice(); break;
                    case HubScalerType.RTK_RTK: rtkFW.CloseDevice(); break;

                    default:
                        Logger.PrintInfo($"[CloseDevice] CloseDevice is not support HubScalerType {hubScalerType}");
                        return;
                }
            }
        }

        // Demo读取软件版本号
        public uint GetVCPDemo(out string VCP, string modelName)
        {
            // The out value is assigned before the busy check so every return path leaves it set.
            // The initial NoDevice code is what returns when neither a VIA nor an RTK hub is
            // listed.
            VCP = string.Empty;
            var result = ErrorCode.Fail_DeviceIni_NoDevice;

            if (IsRunning)
            {
                Logger.PrintWarning("[GetVCPDemo] Firmware Update is Running.");
                return (uint)ErrorCode.Fail_GetVCP_FirmwareUpdating;
            }

            lock (Const_Lock.Monitor)
            {
                try
                {
                    var hublist = Utils.GetHubTypes();

                    // VIA is tried first. RTK is tried when VIA is absent or fails, and when both
                    // fail the RTK code is returned. For example, VIA failing with code A and RTK
                    // with code B yields B.
                    if (hublist.Contains(HubType.VIA))
                    {
                        result = viaFW.GetVCPDemo(out VCP, modelName);

                        if (result == ErrorCode.Success)
                        {
                            Logger.PrintInfo("[GetVCPDemo] viaFW.GetVCP Success : " + VCP);
                            // Success is reported as the literal 0 here rather than a cast
                            // ErrorCode, while failures return the cast code.
                            return 0;
                        }
                        else
                        {
                            Logger.PrintWarn($"viaFW.GetVCP return {result}");
                        }
                    }

                    if (hublist.Contains(HubType.RTK))
                    {
                        result = rtkFW.GetVCPDemo(out VCP);

                        if (result == ErrorCode.Success)
                        {
                            Logger.PrintInfo("[GetVCPDemo] rtkFW.GetVCP Success : " + VCP);
                            return 0;
                        }
                        else
                        {
                            Logger.PrintWarn($"rtkFW.GetVCP return {result}");
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.PrintError(e);
                }

                Logger.PrintWarn($"GetVCP fail: {result}");
                return (uint)result;
            }
        }

        // Demo读取SN
        public uint GetSNDemo(out string SN, string modelName)
        {
            // Same VIA-then-RTK fallback as GetVCPDemo. The last failing vendor's code is
            // returned, or NoDevice when no hub is listed.
            SN = string.Empty;
            var result = ErrorCode.Fail_DeviceIni_NoDevice;

            if (IsRunning)
            {
                Logger.PrintWarning("[GetSNDemo] Firmware Update is Running.");
                return (uint)ErrorCode.Fail_GetStandard_FirmwareUpdating;
            }

            lock (Const_Lock.Monitor)
            {
                try
                {
                    var hublist = Utils.GetHubTypes();

                    if (hublist.Contains(HubType.VIA))
                    {
                        result = viaFW.GetSNDemo(out SN, modelName);

                        if (result == ErrorCode.Success)
                        {
                            Logger.PrintInfo("[GetSNDemo] viaFW.GetSN Success : " + SN);
                            return 0;
                        }
                        else
                        {
                            Logger.PrintWarn($"viaFW.GetSN return {result}");
                        }
                    }

                    if (hublist.Contains(HubType.RTK))
                    {
                        result = rtkFW.GetSNDemo(out SN);

                        if (result == ErrorCode.Success)
                        {
                            Logger.PrintInfo("[GetSNDemo] rtkFW.GetSN Success : " + SN);
                            return 0;
                        }
                        else
                        {
                            Logger.PrintWarn($"rtkFW.GetSN return {result}");
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.PrintError(e);
                }

                Logger.PrintWarn($"GetSN fail: {result}");
                return (uint)result;
            }
        }

        // Demo读取亮度
        public uint GetBrightDemo(out byte bright, string modelName)
        {
            // 0xFF is what callers see when the busy check returns early or when no VIA or RTK hub
            // is listed, since no vendor call then sets the value.
            bright = 0xFF;
            var result = ErrorCode.Fail_DeviceIni_NoDevice;

            if (IsRunning)
            {
                Logger.PrintWarning("[GetBrightDemo] Firmware Update is Running.");
                return (uint)ErrorCode.Fail_GetVCP_FirmwareUpdating;
            }

            lock (Const_Lock.Monitor)
            {
                try
                {
                    var hublist = Utils.GetHubTypes();

                    // Same VIA-then-RTK order as the other Demo readers; a vendor success returns
                    // 0 straight away.
                    if (hublist.Contains(HubType.VIA))
                    {
                        result = viaFW.GetBrightDemo(out bright, modelName);

                        if (result == ErrorCode.Success)
                        {
                            Logger.PrintInfo($"[GetBrightDemo] viaFW.GetBright Success : {bright}");
                            return 0;
                        }
                        else
                        {
                            Logger.PrintWarn($"viaFW.GetBright return {result}");
                        }
                    }

                    if (hublist.Contains(HubType.RTK))
                    {
                        result = rtkFW.GetBrightDemo(out bright);

                        if (result == ErrorCode.Success)
                        {
                            Logger.PrintInfo($"[GetBrightDemo] rtkFW.GetBright Success : {bright}");
                            return 0;
                        }
                        else
                        {
                            Logger.PrintWarn($"rtkFW.GetBright return {result}");
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.PrintError(e);
                }

                Logger.PrintWarn($"GetBright fail: {result}");
                return (uint)result;
            }
        }

        // 收集信息
        public (HubScalerType, string, string, string, string, string, string) GatherInfo(HubScalerType hubScalerType = HubScalerType.Unknown)
        {
            // Unknown as the argument means use the type stored by the last detection or update.
            var type = hubScalerType;

            if (type == HubScalerType.Unknown)
            {
                type = HubScalerType;
            }

            // The same placeholder string fills five of the seven tuple slots; only the type and
            // the fourth slot, the log, vary. This method takes no lock.
            string pid = $"Gather by MonitorHubTest";
            // VIA types report OTAData.CurrentDeviceS and RTK reports its device path. Genesys
            // joins the enumerated devices and hubs and keeps only entries whose text contains
            // vid_05e3, a case-sensitive match. Any other type yields a fixed message.
            string log = type switch
            {
                HubScalerType.VIA_MTK => OTAData.CurrentDeviceS,
                HubScalerType.VIA_RTK => OTAData.CurrentDeviceS,
                HubScalerType.RTK_RTK => rtkFW.CurrentDevicePath,
                HubScalerType.Genesys => Logger.ToLog(NativeHandler.EnumerateDevices().Concat(NativeHandler.EnumerateHubs()).Where(d => d.Contains("vid_05e3")).ToArray()),
                _ => "Invalid HubScalerType"
            };

            return (type,
                pid,
                pid,
                log,
                pid,
                pid,
                pid);
        }

        #endregion

        #region FW Update
        // 读取固件信息，用于将板子切换到FW模式
        internal (uint, MonitorInformation) GetMonitorInfo_(string modelName)
        {
            // Internal worker with no lock and no busy check; the public GetMonitorInfo adds both,
            // so other callers must already hold Const_Lock.Monitor.
            Logger.Print("[GetMonitorInfo_] modelName = " + modelName);

            (uint, MonitorInformation) result = ((uint)ErrorCode.Fail_GetMonitorInfo_Default, new MonitorInformation());

            try
            {
                // Vendors are probed in the order VIA, RTK, Genesys, and the first success returns
                // at once. A hub listed for several vendors is therefore reported as the earliest
                // one that answers.
                var hublist = Utils.GetHubTypes();

                if (hublist.Contains(HubType.VIA))
                {
                    result = viaFW.GetMonitorInfo(out var hst, modelName);

                    if (result.Item1 == (uint)ErrorCode.Success)
                    {
                        // A VIA success with a type other than the two VIA values still returns
                        // success but leaves the stored field unchanged.
                        if (hst == HubScalerType.VIA_MTK || hst == HubScalerType.VIA_RTK)
                        {
                            hubScalerType = hst;
                        }

                        Logger.PrintInformation($"[GetMonitorInfo] viaFW.GetMonitorInfo Success : {hst}.");
                        return result;
                    }
                    else
                        Logger.PrintWarn($"[GetMonitorInfo] viaFW.GetMonitorInfo return 0x{result.Item1:X8}");
                }

                if (hublist.Contains(HubType.RTK))
                {
                    result = rtkFW.GetMonitorInfo(modelName);

                    if (result.Item1 == (uint)ErrorCode.Success)
                    {
                        // An RTK hub always maps to RTK_RTK, since this service reports no scaler
                        // variant.
                        hubScalerType = HubScalerType.RTK_RTK;

                        Logger.PrintInformation($"[GetMonitorInfo] rtkFW.GetMonitorInfo Success : {hubScalerType}.");
                        return result;
                    }
                    else
                        Logger.PrintWarn($"[GetMonitorInfo] rtkFW.GetMonitorInfo return 0x{result.Item1:X8}");
                }

                if (hublist.Contains(HubType.Genesys))
                {
                    result = genesysFW.GetMonitorInfo();

                    if (result.Item1 == (uint)ErrorCode.Success)
                    {
                        // The Genesys success log includes version, model and BOM fields from the
                        // returned MonitorInformation for later diagnosis.
                        hubScalerType = HubScalerType.Genesys;

                        Logger.PrintInformation($"[GetMonitorInfo] genesysFW.GetMonitorInfo Success : {hubScalerType}, " +
                            $"ScalerFirmwareVersion = {result.Item2.ScalerFirmwareVersion}, " +
                            $"ScalerModelName = {result.Item2.ScalerModelName}, " +
                            $"ScalerBomInfo = {result.Item2.ScalerBomInfo}.");
                        return result;
                    }
                    else
                        Logger.PrintWarn($"[GetMonitorInfo] genesysFW.GetMonitorInfo return 0x{result.Item1:X8}");
                }
            }
            catch (Exception e)
            {
                Logger.PrintError($"[GetMonitorInfo] GetMonitorInfo Exception : {e}");
            }

            // Reached when every listed vendor failed or threw. The returned code is from the last
            // vendor tried, or Fail_GetMonitorInfo_Default when no hub was listed.
            hubScalerType = HubScalerType.Unknown;
            Logger.PrintInformation($"[GetMonitorInfo] GetMonitorInfo Fail. (0x{result.Item1:X8})");
            return result;
        }

        // 读取固件信息，用于将板子切换到FW模式
        public (uint, MonitorInformation) GetMonitorInfo(string modelName)
        {
            // Busy check before the lock, as in the Demo readers, so callers are not blocked
            // behind an update.
            if (IsRunning)
            {
                Logger.PrintWarning("[GetMonitorInfo] Firmware Update is Running.");
                return ((uint)ErrorCode.Fail_GetMonitorInfo_FirmwareUpdating, new MonitorInformation());
            }

            lock (Const_Lock.Monitor)
            {
                return GetMonitorInfo_(modelName);
            }
        }

        // 更新固件版本
        public uint UpdateFirmversion(string fwFile, Action<double> progress, string modelName, bool disableCheck = false, HubScalerType hubScalerType = HubScalerType.Unknown)
        {
            // A second update request gets Fail_UpdateFirmversion_Running at once instead of
            // waiting on the lock.
            if (IsRunning)
            {
                Logger.PrintWarning("[UpdateFirmversion] Firmware Update is Running.");
                return (uint)ErrorCode.Fail_UpdateFirmversion_Running;
            }

            Logger.Print($"[UpdateFirmversion] fwFile = {fwFile}, modelName = {modelName}, disableCheck = {disableCheck}, hubScalerType = {hubScalerType}");

            lock (Const_Lock.Monitor)
            {
                try
                {
                    // Short-circuit order matters. When the field is already known it is kept and
                    // the flag is raised. Otherwise the argument is assigned to the field, and the
                    // flag is raised only if that argument is known. Example: field Unknown,
                    // argument RTK_RTK gives field RTK_RTK and IsRunning true; both Unknown leaves
                    // IsRunning false.
                    if (this.hubScalerType != HubScalerType.Unknown || (this.hubScalerType = hubScalerType) != HubScalerType.Unknown)
                    {
                        IsRunning = true;
                    }

                    // Only with disableCheck does a known argument override an already detected
                    // type. Example: field VIA_MTK, argument RTK_RTK, disableCheck true means the
                    // RTK service runs.
                    if (disableCheck && hubScalerType != HubScalerType.Unknown && this.hubScalerType != hubScalerType)
                    {
                        this.hubScalerType = hubScalerType;
                    }

                    // Sleep prevention covers the whole vendor update call; it is ended just
                    // before IsRunning is cleared, on the normal and the exception path.
                    sleepPrevent.StartSleepPreventThread(1000);

                    // Remains the result when the stored type is Unknown or has no update path.
                    // The sleep thread is still stopped and the flag cleared below.
                    var result = (uint)ErrorCode.Fail_UpdateFirmversion_UnsupportHubScalerType;

                    // Dispatches on the field, not the argument, because the steps above may have
                    // merged the two.
                    switch (this.hubScalerType)
                    {
                        case HubScalerType.VIA_MTK: result = (uint)viaFW.UpdateFirmversion(fwFile, progress, ScalerType.MTK, modelName, disableCheck); break;
                        case HubScalerType.VIA_RTK: result = (uint)viaFW.UpdateFirmversion(fwFile, progress, ScalerType.RTK, modelName, disableCheck); break;
                        case HubScalerType.RTK_RTK: result = (uint)rtkFW.UpdateFirmversion(fwFile, progress, disableCheck); break;
                        case HubScalerType.Genesys: result = (uint)genesysFW.UpdateFirmversion(fwFile, progress, disableCheck); break;

                        default:
                            Logger.PrintWarning($"[UpdateFirmversion] HubScalerType {this.hubScalerType} is not support!");
                            break;
                    }

                    sleepPrevent.ExitSleepPreventThread();

                    IsRunning = false;
                    return result;
                }
                catch (Exception e)
                {
                    Logger.PrintError($"[UpdateFirmversion] UpdateFirmware Exception : {e}");
                }

                sleepPrevent.ExitSleepPreventThread();

                IsRunning = false;
                return (uint)ErrorCode.Fail_UpdateFirmversion_Exception;
            }
        }

        #endregion

        #region Setting

        // 设置setting  Debug,LogTxt
        public bool SetSetting(params string[] setting)
        {
            // Replaces the global settings array with no lock and no check of its entries; success
            // only means the assignment did not throw.
            try
            {
                GlobalData.Setting = setting;
                return true;
            }
            catch (Exception e)
            {
                Logger.PrintError($"Set Setting Fail : {e}");
                return false;
            }
        }

        // 检查运行环境
        public List<(string, string)> GetRuntimeVersion()
        {
            try
            {
                return new List<(string, string)>()
                {
                    ("GENESYS_DRIVER", genesysFW.GetGenesysPackageVersion())
                };
            }
            catch (Exception e)
            {
                Logger.PrintError($"Check Runtime Fail : {e}");
                return new List<(string, string)>()
                {
                    ("GENESYS_DRIVER", "0.0.0.0")
                };
            }
        }

        #endregion

        #region Manuall

        // 并行枚举 DDC 设备
        public IEnumerable<(int, string, string)> EnumDDCDevices()
        {
            lock (Const_Lock.Monitor)
            {
                // The VIA and RTK enumerations run in parallel on two thread-pool tasks while this
                // thread holds the monitor lock. Results are appended under a local lock because
                // List is not thread-safe, so their order can vary between calls.
                Stopwatch watch = new();
                watch.Start();

                var enumLock = new object();
                var devices = new List<(int, string, string)>();
                void AddDevice((int, string, string) device)
                {
                    lock (enumLock)
                    {
                        devices.Add(device);
                    }
                }
                Task via = Task.Run(() =>
                {
                    // The first tuple item becomes the int code the manual DDC methods expect; VIA
                    // devices get theirs from Constants.GetVIAHubScalerType.
                    foreach (var item in viaFW.EnumDDCDevices().Select(d => (Convert.ToInt32(Constants.GetVIAHubScalerType(d.Item1)), d.Item2, d.Item3)))
                    {
                        AddDevice(item);
                    }
                });
                Task rtk = Task.Run(() =>
                {
                    // RTK devices are tagged with code 3, matching the rtkFW branch in GetDDC and
                    // SetDDC.
                    foreach (var item in rtkFW.EnumDDCDevices().Select(d => (3, d.Item1, d.Item2)))
                    {
                        AddDevice(item);
                    }
                });

                // WaitAll rethrows task failures as an AggregateException. There is no catch here,
                // so it reaches the caller after the lock statement releases the lock.
                Task.WaitAll(via, rtk);

                watch.Stop();
                Logger.Print($"EnumDDCDevices Span Time: 【{watch.Elapsed.TotalSeconds}】");

                return devices;
            }
        }

        // 获取DDC数据：hid0和VIA可用
        public (uint, byte[]) GetDDC(int hubScalerType, string id, params byte[] commands)
        {
            lock (Const_Lock.Monitor)
            {
                try
                {
                    (ErrorCode, byte[]) data;
                    // Int codes: 1 is VIA with an MTK scaler, 2 is VIA with an RTK scaler, 3 is
                    // the RTK service. Any other value returns NotSupport with null data.
                    switch (hubScalerType)
                    {
                        case 1: data = viaFW.GetDDC(ScalerType.MTK, id, commands); break;
                        case 2: data = viaFW.GetDDC(ScalerType.RTK, id, commands); break;
                        case 3: data = rtkFW.GetDDC(id, commands); break;
                        default: return ((uint)ErrorCode.Fail_GetDDC_NotSupport, null);
                    }

                    return ((uint)data.Item1, data.Item2);
                }
                catch (Exception e)
                {
                    Logger.PrintError(e);
                    return ((uint)ErrorCode.Fail_GetDDC_Exception, null);
                }
            }
        }

        // 设置DDC数据：hid0和VIA可用
        public uint SetDDC(int hubScalerType, string id, params byte[] commands)
        {
            lock (Const_Lock.Monitor)
            {
                try
                {
                    // Same 1/2/3 code mapping as GetDDC; unsupported codes and exceptions become
                    // SetDDC error codes.
                    return hubScalerType switch
                    {
                        1 => (uint)viaFW.SetDDC(ScalerType.MTK, id, commands),
                        2 => (uint)viaFW.SetDDC(ScalerType.RTK, id, commands),
                        3 => (uint)rtkFW.SetDDC(id, commands),
                        _ => (uint)ErrorCode.Fail_SetDDC_NotSupport
                    };
                }
                catch (Exception e)
                {
                    Logger.PrintError(e);
                    return (uint)ErrorCode.Fail_SetDDC_Exception;
                }
            }
        }

        // 获取屏幕VCP数据
        public uint GetVCP(int hubScalerType, string id, out string VCP)
        {
            lock (Const_Lock.Monitor)
            {
                // Cleared before the try so the out value is assigned even when the switch picks
                // the unsupported branch.
                VCP = string.Empty;
                try
                {
                    return hubScalerType switch
                    {
                        1 => (uint)viaFW.GetVCP(ScalerType.MTK, id, out VCP),
                        2 => (uint)viaFW.GetVCP(ScalerType.RTK, id, out VCP),
                        3 => (uint)rtkFW.GetVCP(id, out VCP),
                        _ => (uint)ErrorCode.Fail_GetVCP_NotSupport
                    };
                }
                catch (Exception e)
                {
                    Logger.PrintError(e);
                    return (uint)ErrorCode.Fail_GetVCP_Exception;
                }
            }
        }

        // 获取屏幕Serial Number
        public uint GetSN(int hubScalerType, string id, out string SN)
        {
            lock (Const_Lock.Monitor)
            {
                // Cleared before the try, as in GetVCP. Unsupported codes and exceptions return
                // the GetDDC error codes.
                SN = string.Empty;
                try
                {
                    return hubScalerType switch
                    {
                        1 => (uint)viaFW.GetSN(ScalerType.MTK, id, out SN),
                        2 => (uint)viaFW.GetSN(ScalerType.RTK, id, out SN),
                        3 => (uint)rtkFW.GetSN(id, out SN),
                        _ => (uint)ErrorCode.Fail_GetDDC_NotSupport
                    };
                }
                catch (Exception e)
                {
                    Logger.PrintError(e);
                    return (uint)ErrorCode.Fail_GetDDC_Exception;
                }
            }
        }

        // 获取标准DDC信息
        public uint GetStandardDDC(int hubScalerType, string id, byte code, out ushort value, out ushort max)
        {
            lock (Const_Lock.Monitor)
            {
                value = 0;
                max = 0;
                try
                {
                    // Sends the single VCP code byte. GetDDC takes the same lock again on this
                    // thread, which lock allows because it is re-entrant.
                    var (result, data) = GetDDC(hubScalerType, id, code);

                    if (result != (uint)ErrorCode.Success)
                    {
                        return result;
                    }
                    // Accepts only a 32- or 64-byte reply that starts with 0x6E and whose second
                    // byte is above 128 by at most 30. The low bits of that byte give the offset
                    // used below.
                    if (data == null || data.Length is not 32 and not 64 || data[0] != 0x6E || data[1] <= 128 || data[1] - 128 > 30)
                    {
                        return (uint)ErrorCode.Fail_GetDDC_InvalidData;
                    }

                    // valueOffset falls in 1..30. At 1 the max read indexes -1 and throws, which
                    // the catch returns as Fail_GetDDC_Exception.
                    int valueOffset = data[1] - 128;

                    // Both values are big-endian pairs around the offset. Example: data[1] = 0x88
                    // gives offset 8. Then max = data[6]:data[7] and value = data[8]:data[9], so
                    // bytes 00 64 00 32 yield max 100 and value 50.
                    value = (ushort)((ushort)(data[valueOffset] << 8) + (ushort)data[valueOffset + 1]);
                    max = (ushort)((ushort)(data[valueOffset - 2] << 8) + (ushort)data[valueOffset - 1]);

                    return (uint)ErrorCode.Success;
                }
                catch (Exception e)
                {
                    Logger.PrintError(e);
                    return (uint)ErrorCode.Fail_GetDDC_Exception;
                }
            }
        }

        // 设置标准DDC信息
        public uint SetStandardDDC(int hubScalerType, string id, byte code, ushort value)
        {
            lock (Const_Lock.Monitor)
            {
                try
                {
                    // Splits value big-endian after the code byte, so 0x0132 is sent as 0x01 then
                    // 0x32.
                    return SetDDC(hubScalerType, id, code, (byte)(value >> 8), (byte)value);
                }
                catch (Exception e)
                {
                    Logger.PrintError(e);
                    return (uint)ErrorCode.Fail_GetDDC_Exception;
                }
            }
        }

        // 获取Extern DDC信息
        public uint GetExternDDC(int hubScalerType, string id, byte pre2, byte aCode01, byte ext, out ushort value, out ushort max)
        {
            lock (Const_Lock.Monitor)
            {
                value = 0;
                max = 0;
                try
                {
                    // Sends the three extended command bytes in the order given and reads the
                    // reply through the same lock re-entry as GetStandardDDC.
                    var (result, data) = GetDDC(hubScalerType, id, pre2, aCode01, ext);

                    if (result != (uint)ErrorCode.Success)
                    {
                        return result;
                    }
                    // Same reply checks as GetStandardDDC.
                    if (data == null || data.Length is not 32 and not 64 || data[0] != 0x6E || data[1] <= 128 || data[1] - 128 > 30)
                    {
                        return (uint)ErrorCode.Fail_GetDDC_InvalidData;
                    }

                    // Same offset rule and big-endian reads as GetStandardDDC, including the
                    // exception when the offset is 1.
                    int valueOffset = data[1] - 128;

                    value = (ushort)((ushort)(data[valueOffset] << 8) + (ushort)data[valueOffset + 1]);
                    max = (ushort)((ushort)(data[valueOffset - 2] << 8) + (ushort)data[valueOffset - 1]);

                    return (uint)ErrorCode.Success;
                }
                catch (Exception e)
                {
                    Logger.PrintError(e);
                    return (uint)ErrorCode.Fail_GetDDC_Exception;
                }
            }
        }

        // 设置Extern DDC信息
        public uint SetExternDDC(int hubScalerType, string id, byte pre2, byte aCode01, byte ext, ushort value)
        {
            lock (Const_Lock.Monitor)
            {
                try
                {
                    // The extended command bytes come first, then the value high byte and low
                    // byte.
                    return SetDDC(hubScalerType, id, pre2, aCode01, ext, (byte)(value >> 8), (byte)value);
                }
                catch (Exception e)
                {
                    Logger.PrintError(e);
                    return (uint)ErrorCode.Fail_GetDDC_Exception;
                }
            }
        }
        #endregion

        #region Lua

        // 获取注册的脚本函数
        public IEnumerable<(string, (MethodBase, string))> GetRegisteredFunctions()
        {
            try
            {
                // Registration queries and updates take no device lock; only script execution
                // does.
                return ScriptService.GetRegisteredFunctions();
            }
            catch (Exception e)
            {
                Logger.PrintError(e);
                return Array.Empty<(string, (MethodBase, string))>();
            }
        }

        // 注册脚本可调用函数
        public void RegisterFunctions(params (string, (MethodBase, string))[] functions)
        {
            try
            {
                ScriptService.RegisterFunctions(functions);
            }
            catch (Exception e)
            {
                Logger.PrintError(e);
            }
        }

        // 执行Lua脚本
        public bool ExecuteLua(string luaFile, string luaScript)
        {
            lock (Const_Lock.Monitor)
            {
                try
                {
                    // The whole script runs while holding the device lock, so other device
                    // requests wait until it finishes. A thrown exception is logged and reported
                    // as false.
                    return ScriptService.ExecuteLua(luaFile, luaScript);
                }
                catch (Exception e)
                {
                    Logger.PrintError(e);
                    return false;
                }
            }
        }

        #endregion

        #region Test

        // 测试
        public object Test(params string[] tests)
        {
            lock (Const_Lock.Monitor)
            {
                try
                {
                    // Returns null unless the argument list includes this gating GUID string. The
                    // other GUID strings below each select one action.
                    if (!tests.Contains("{1F00341D-B0F3-4604-AE5D-E8D42A17F7C0}"))
                    {
                        Logger.Print("You have no test permission.");
                        return null;
                    }

                    if (tests.Contains("{AE9C4BE4-5795-4380-AD95-2D061BFB3E91}"))
                    {
                        // Logs the current DDC device instances as JSON and then continues to the
                        // next check.
                        Logger.Print(DDCData.DeviceInstances.JsonSerialize());
                    }

                    if (tests.Contains("{1BC94FE5-CEE6-4FCE-906D-A829B2B7BC24}"))
                    {
                        // Returns a two-element array with a null first slot and the script
                        // service's guid in the second.
                        return new object[] { null, ScriptService.guid };
                    }

                    return null;
                }
                catch (Exception e)
                {
                    Logger.PrintError(e);
                    return null;
                }
            }
        }

        #endregion
    }
}
