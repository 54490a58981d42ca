/*
 * Keeps one state object per string key, created on first lookup and reused afterwards. Each
 * object holds program bytes, flash and boot details, progress and monitor info, plus static flags
 * set by GlobalData.Setting.
 */
using System.Collections.Generic;

namespace Zalmenia.Monitor.Lib.Data;

internal class OTAData
{
    private static readonly Dictionary<string, OTAData> instances = [];
    internal static bool ZENTEVIK = false;
    internal static bool LANRALIN = false;

    internal uint G_ProgramSize = 0;
    internal uint DeviceInstance;
    internal (bool flag, int address) BootFlagAddress = (false, 0);
    internal (bool isValid, uint data) FWBaseAddrInFlash = (false, 0);
    /// <summary>
    /// Allocates 0x2000000 bytes (32 MiB) per instance at creation.
    /// </summary>
    internal byte[] G_ProgramData = new byte[0x2000000];
    internal double ProgramProgress = 0.00;
    internal bool ReadFlashData = false;
    internal CMonitorInfo cMonitorInfo = new CMonitorInfo();
    internal byte[] DetectedFlashType = new byte[4];
    internal static string CurrentDeviceS = string.Empty;
    internal (bool Valid, string Value) ScalerType = (false, "");
    internal string BinFilePath = string.Empty;
    internal bool IgnoreResetResult = true;
    internal int MaxWriteDataLength = 128;

    private OTAData() { }
    /// <summary>
    /// The private constructor makes this the way to get an instance, and a repeated key returns
    /// the same object.
    /// </summary>
    internal static OTAData GetOTAData(string key)
    {
        if (!instances.ContainsKey(key))
        {
            instances.Add(key,new OTAData());
        }
        return instances[key];
    }
    public CMonitorInfo MonitorInfo => cMonitorInfo;
}
