/*
 * Holds monitor firmware details: one unsigned bank value and three strings for model, panel and
 * version that start empty rather than null.
 */
using System.Runtime.InteropServices;

namespace Zalmenia.Monitor.Lib
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
    public class CMonitorInfo
    {
        public uint iDualImageBank { get; set; }
        public string strFWModelNameInfo { get; set; } = string.Empty;
        public string strFWPanelName { get; set; } = string.Empty;
        public string strFWVersion { get; set; } = string.Empty;
    }
}
