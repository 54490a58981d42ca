/*
 * Declares P/Invoke bindings to a native HID library that lists and opens RTK hub devices and
 * performs I2C reads and writes through a device handle. It also adds retry helpers around the I2C
 * calls that turn the native status into a bool, treating 0 as success. The handle from RH_OpenHid
 * is the pDev argument of the close, I2C config, read and write calls.
 */
using System;
using System.Runtime.InteropServices;

namespace Zalmenia.Monitor.Lib.HubRTK
{
    /// <summary>
    /// Byte values for the slave address, memory address length and speed arguments of
    /// RH_HidI2CConfig, with one set named Common and one named ISP.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
    internal class RTK_Constants
    {
        internal const byte MemAddrLenCommon = 1;
        internal const byte SpeedCommon = 0;

        internal const byte SlaveAddrISP = 0x94;
        internal const byte MemAddrLenISP = 1;
        internal const byte SpeedISP = 1;
    }
    
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
    public class RTKRTKApi
    {
        public const int MAX_PATH = 1024;
        public const string DllPath = "RTKUSBSDKDriverLib\\32bitrelease\\RhHidAPI.dll";

        [DllImport(DllPath, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void RH_CloseDev(IntPtr pDev);

        [DllImport(DllPath, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr RH_OpenHid(uint dwDevInst);

        [DllImport(DllPath, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int RH_ListAllHidDev([In, Out] ref IntPtr ppDevListInfo, ref uint dwCount);

        [DllImport(DllPath, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int RH_FreeDevList(IntPtr device_Info);
        
        /// <summary>
        /// The open, list, free and close bindings above use Cdecl, while the log, I2C config, read
        /// and write bindings use StdCall; each declared convention must match the native export.
        /// </summary>
        [DllImport(DllPath, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool RH_ConfigLog(bool bEnableLog, int nLevel);

        [DllImport(DllPath, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int RH_HidI2CConfig(IntPtr pDev, byte slaveaddr, byte memLen, byte speed);

        [DllImport(DllPath, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int RH_HidI2CWrite(IntPtr pDev, uint dwaddr, IntPtr pBuf, ushort wlen);
        
        /// <summary>
        /// Overload taking a managed array that is marshaled in and out, whereas the one above
        /// takes a pointer to a buffer the caller has already placed in unmanaged memory.
        /// </summary>
        [DllImport(DllPath, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int RH_HidI2CWrite(IntPtr pDev, uint dwaddr, [In, Out] byte[] pBuf, ushort wlen);
        
        [DllImport(DllPath, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int RH_HidI2CRead(IntPtr pDev, uint dwaddr, [In, Out] byte[] pBuf, ushort wlen);
        
        /// <summary>
        /// Makes up to three write attempts and returns true on the first call that returns 0.
        /// Because count is incremented inside the loop test, the failures sleep 4, 6 and 8 ms, so
        /// three failures cost about 18 ms before false is returned.
        /// </summary>
        public static bool WriteCycleThree(IntPtr pDev, uint dwaddr, [In, Out] byte[] ucValue, ushort wlen)
        {
            var ret = false;
            var count = 1;
            while (!ret && count++ <= 3)
            {
                if (RH_HidI2CWrite(pDev, dwaddr, ucValue, wlen) == 0)
                {
                    ret = true;
                }
                else
                {
                    System.Threading.Thread.Sleep(2*count);
                }
            }

            return ret;
        }

        /// <summary>
        /// Polls up to byCycleCount times, ignoring the read status, until the first buffer byte
        /// masked with byCheckValue equals byCheckResult. For example, mask 0x01 with result 0x00
        /// succeeds once bit 0 reads clear. A byCycleCount of 0 returns false without reading.
        /// </summary>
        public static bool ReadCycleThreeAndCheck(IntPtr pDev, uint dwaddr, [In, Out] byte[] ucValue, ushort wlen , byte byCheckValue ,byte byCycleCount = 3, byte byCheckResult = 0x00)
        {
            var ret = false;
            // Requires a non-empty buffer, and clearing byte 0 keeps its earlier contents out of
            // the first comparison.
            ucValue[0] = 0;    
            var count = 1;
            while (count++ <= byCycleCount)
            {
                RH_HidI2CRead(pDev, dwaddr, ucValue, wlen);
                if ((ucValue[0]&byCheckValue) != byCheckResult)
                {
                    System.Threading.Thread.Sleep(2 * count);
                }
                else
                {
                    ret = true;
                    break;
                }
            }

            return ret;
        }
        
        /// <summary>
        /// Uses the same three attempts and 4, 6 and 8 ms backoff as WriteCycleThree, but for
        /// reads, and does not inspect the bytes that were read.
        /// </summary>
        public static bool ReadCycleThree(IntPtr pDev, uint dwaddr, [In, Out] byte[] ucValue, ushort wlen)
        {
            var ret = false;
            ucValue[0] = 0;    
            var count = 1;
            while (count++ <= 3)
            {
                if (RH_HidI2CRead(pDev, dwaddr, ucValue, wlen) == 0)
                {
                    ret = true;
                    break;
                }
                else
                {
                    System.Threading.Thread.Sleep(2 * count);
                }
            }

            return ret;
        }
    }
}
