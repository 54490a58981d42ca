/*
 * Declares the user32 display-mode calls and the DEVMODE layout they share, so SystemOper can list
 * modes and apply one. Create sets dmSize first. EnumDisplaySettings fills the struct by
 * reference. SystemOper then edits width, height or orientation and marks those fields in
 * dmFields, and ChangeDisplaySettingsEx applies only the marked fields.
 */
using System;
using System.Runtime.InteropServices;

namespace Zalmenia.Equipment.Option.Lib.Native
{
    /// <summary>
    /// The Windows display-mode calls SystemOper uses on the primary display (device name null).
    /// </summary>
    internal static class User32
    {
        /// <summary>
        /// Passed as the mode index, this asks for the mode now in use instead of a listed one.
        /// </summary>
        internal const int ENUM_CURRENT_SETTINGS = -1;
        internal const int DISP_CHANGE_SUCCESSFUL = 0;
        /// <summary>
        /// Bits for dmFields: ChangeDisplaySettingsEx applies only fields whose bit is set.
        /// </summary>
        internal const uint DM_DISPLAYORIENTATION = 0x00000080;
        internal const uint DM_PELSWIDTH = 0x00080000;
        internal const uint DM_PELSHEIGHT = 0x00100000;
        internal const uint CDS_UPDATEREGISTRY = 0x00000001;

        /// <summary>
        /// DEVMODEW, display variant of the union: 220 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmDeviceName;
            public ushort dmSpecVersion;
            public ushort dmDriverVersion;
            public ushort dmSize;
            public ushort dmDriverExtra;
            public uint dmFields;
            public int dmPositionX;
            public int dmPositionY;
            public uint dmDisplayOrientation;
            public uint dmDisplayFixedOutput;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmFormName;
            public ushort dmLogPixels;
            public uint dmBitsPerPel;
            public uint dmPelsWidth;
            public uint dmPelsHeight;
            public uint dmDisplayFlags;
            public uint dmDisplayFrequency;
            public uint dmICMMethod;
            public uint dmICMIntent;
            public uint dmMediaType;
            public uint dmDitherType;
            public uint dmReserved1;
            public uint dmReserved2;
            public uint dmPanningWidth;
            public uint dmPanningHeight;

            /// <summary>
            /// Both calls read dmSize to know the layout, so it must be set first; dmDriverExtra
            /// stays 0, so no driver data follows.
            /// </summary>
            internal static DEVMODE Create() => new DEVMODE { dmSize = (ushort)Marshal.SizeOf<DEVMODE>() };
        }

        /// <summary>
        /// Returns false once iModeNum passes the last mode, which ends SystemOper's mode loop.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern bool EnumDisplaySettings(string lpszDeviceName, int iModeNum, ref DEVMODE lpDevMode);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern int ChangeDisplaySettingsEx(string lpszDeviceName, ref DEVMODE lpDevMode, IntPtr hwnd, uint dwflags, IntPtr lParam);
    }
}
