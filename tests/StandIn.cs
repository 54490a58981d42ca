using System.Runtime.InteropServices;

namespace ZalmeniaMonitorLib.Tests
{
    /// <summary>
    /// The test side of the stand-ins in stubs/: which hubs are attached, and what the stand-in
    /// monitors and kernel32 hold.
    /// </summary>
    internal static class StandIn
    {
        internal const string AllScalerHubs = "VIA_MTK,VIA_RTK,RTK";

        [DllImport("libc", EntryPoint = "setenv")]
        private static extern int SetEnv(string name, string value, int overwrite);

        /// <summary>
        /// The stand-in reads the variable with getenv, which Environment.SetEnvironmentVariable
        /// does not reach on Linux.
        /// </summary>
        internal static void Attach(string hubs) => SetEnv("ZALMENIA_STUB_HUBS", hubs, 1);

        [DllImport("winusb.dll")]
        internal static extern int Stub_ReadFlash(string hub, uint addr, byte[] buf, uint len);

        [DllImport("winusb.dll")]
        internal static extern int Stub_ReadRegister(string hub, byte slave, byte reg);

        [DllImport("winusb.dll")]
        internal static extern void Stub_Reset();

        [DllImport("kernel32.dll")]
        internal static extern uint SetThreadExecutionState(uint flags);

        internal static byte[] ReadFlash(string hub, uint addr, int length)
        {
            var buffer = new byte[length];
            Stub_ReadFlash(hub, addr, buffer, (uint)length);
            return buffer;
        }
    }
}
