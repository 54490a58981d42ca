/*
 * Device_Info mirrors a native device record in field order, holding USB hub and device details
 * plus enums for device type and speed.
 */
using System;
using System.Runtime.InteropServices;

namespace Zalmenia.Monitor.Lib.HubRTK
{
    /// <summary>
    /// Sequential layout with Unicode strings keeps the field order and character width the native
    /// side expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Minor Bug", "S3459:Unassigned members should be removed", Justification = "<pending>")]
    [Serializable()]
    public struct Device_Info
    {
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 dwInst;
        /// <summary>
        /// Marshalled as inline buffers of 1024 UTF-16 chars; the last slot holds the terminator,
        /// so longer strings are cut to 1023.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
        public string hwID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
        public string Path;
        /// <summary>
        /// Five chars leave room for four characters plus the terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5)]
        public string PID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5)]
        public string VID;
        [MarshalAs(UnmanagedType.I4)]
        public Int32 nLevel;
        [MarshalAs(UnmanagedType.I4)]
        public Int32 nPort;
        [MarshalAs(UnmanagedType.U4)]
        public DEV_TYPE DevType;
        [MarshalAs(UnmanagedType.U4)]
        public DEV_SPEED UsbSpeed;
    }
    /// <summary>
    /// Values count up from 0 rather than being separate bits; HasFlag(USBLowSpeed) is true for any
    /// value, so compare with equality.
    /// </summary>
    [FlagsAttribute]
    public enum DEV_SPEED : uint
    {
        USBLowSpeed = 0,
        USBFullSpeed = 1,
        USBHighSpeed = 2,
        USBSuperSpeed = 3,
        UnknowSpeed = 4,
    }
    [FlagsAttribute]
    public enum DEV_TYPE : uint
    {
        UnknownType = 0,
        BillBoard = 1,
        USB2Hub = 2,
        USB3Hub = 3,
        HID = 4,
    }

}
