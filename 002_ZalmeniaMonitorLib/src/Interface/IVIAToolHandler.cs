/*
 * These methods carry I2C traffic over WinUSB vendor control transfers on the handle from
 * GetUsbHandle. Each wrapper fills a setup packet with a direction, a request code and a length.
 * The write forms use RequestType 0x40 (vendor, host to device). The read forms use 0xC0 (vendor,
 * device to host) and also put pData[0] into Index. Every wrapper then calls the shared I2CWrite
 * overload. That overload passes the repeat count and timeout to Utils.TryActionRepeat and copies
 * any received bytes back into the caller's array. So reads return their data in the same array
 * that was passed in.
 */
using System;
using System.Threading;
using Zalmenia.Com.Lib;
using Zalmenia.Monitor.Lib.Data;
using Zalmenia.Monitor.Lib.Native;


namespace Zalmenia.Monitor.Lib.Interface
{
    internal interface IVIAToolHandler : IToolHandler
    {
        /// <summary>
        /// Every transfer goes through this handle, so it must be open before any method here is
        /// called.
        /// </summary>
        internal nint GetUsbHandle();


        internal bool I2CWriteCmd_Start(byte[] pData, ushort Length, int reapeatCount = 3, int timeout = 177)
        {
            WinUSB.WINUSB_SETUP_PACKET pSetupPacket = new()
            {
                RequestType = 0x40,
                Request = 0xB7,
                Length = Length,
            };
            return I2CWrite(pSetupPacket, pData, reapeatCount, timeout);
        }

        /// <summary>
        /// pData[0] is sent in Index, so pData must have at least one element. The bytes that come
        /// back replace pData's contents.
        /// </summary>
        internal bool I2CReadCmd_DataNACK(byte[] pData, ushort Length, int reapeatCount = 3, int timeout = 177)
        {
            WinUSB.WINUSB_SETUP_PACKET pSetupPacket = new()
            {
                RequestType = 0xC0,
                Request = 0xA9,
                Index = pData[0],
                Length = Length,
            };
            return I2CWrite(pSetupPacket, pData, reapeatCount, timeout);
        }

        internal bool I2CWriteCmd_DataP(byte[] pData, ushort Length, int reapeatCount = 3, int timeout = 177)
        {
            WinUSB.WINUSB_SETUP_PACKET pSetupPacket = new()
            {
                RequestType = 0x40,
                Request = 0xB9,
                Length = Length,
            };
            return I2CWrite(pSetupPacket, pData, reapeatCount, timeout);
        }

        internal bool I2CReadCmd_DataACK(byte[] pData, ushort Length, int reapeatCount = 3, int timeout = 177)
        {
            WinUSB.WINUSB_SETUP_PACKET pSetupPacket = new()
            {
                RequestType = 0xC0,
                Request = 0xA8,
                Index = pData[0],
                Length = Length,
            };
            return I2CWrite(pSetupPacket, pData, reapeatCount, timeout);
        }

        internal bool I2CWriteCmd_DataNP(byte[] pData, ushort Length, int reapeatCount = 3, int timeout = 177)
        {
            WinUSB.WINUSB_SETUP_PACKET pSetupPacket = new()
            {
                RequestType = 0x40,
                Request = 0xB8,
                Length = Length,
            };
            return I2CWrite(pSetupPacket, pData, reapeatCount, timeout);
        }


        /// <summary>
        /// This is the plain write form. The start, P and NP variants differ from it only in the
        /// request code.
        /// </summary>
        internal bool I2CWriteCmd(byte[] data, ushort length, int reapeatCount = 3, int timeout = 177)
        {
            WinUSB.WINUSB_SETUP_PACKET pSetupPacket = new()
            {
                RequestType = 0x40,
                Request = 0xB2,
                Length = length,
            };
            return I2CWrite(pSetupPacket, data, reapeatCount, timeout);
        }

        internal bool I2CReadCmd_Start(byte[] pData, ushort Length, int reapeatCount = 3, int timeout = 177)
        {
            WinUSB.WINUSB_SETUP_PACKET pSetupPacket = new()
            {
                RequestType = 0xC0,
                Request = 0xA7,
                Index = pData[0],
                Length = Length,
            };
            return I2CWrite(pSetupPacket, pData, reapeatCount, timeout);
        }

        /// <summary>
        /// Like the other read forms, this one calls I2CWrite, because that overload handles both
        /// directions. The direction comes only from RequestType.
        /// </summary>
        internal bool I2CReadCmd(byte[] data, ushort length, int reapeatCount = 3, int timeout = 177)
        {
            WinUSB.WINUSB_SETUP_PACKET pSetupPacket = new()
            {
                RequestType = 0xC0,
                Request = 0xA3,
                Index = data[0],
                Length = length,
            };
            return this.I2CWrite(pSetupPacket, data, reapeatCount, timeout);
        }


        /// <summary>
        /// Each attempt works on fresh copies of the packet and the buffer. A failed attempt
        /// therefore never leaves partial bytes in the caller's data, and each retry starts from
        /// the original input.
        /// </summary>
        internal bool I2CWrite(WinUSB.WINUSB_SETUP_PACKET SetupPacket, byte[] data, int reapeatCount = 3, int timeout = 177)
        {
            return Utils.TryActionRepeat(() =>
            {
                WinUSB.WINUSB_SETUP_PACKET newSetupPacket = new();
                newSetupPacket = SetupPacket.ToCloning();
                var newData = new byte[data.Length];
                Array.Copy(data, newData, data.Length);
                // newSetupPacket.Length sets how many bytes move. It must not exceed data.Length,
                // because the buffer has exactly that size.
                var success = WinUSB.WinUsb_ControlTransfer(this.GetUsbHandle(), newSetupPacket, newData, newSetupPacket.Length, out var LengthTransferred, IntPtr.Zero);
                // Only a successful transfer writes back. For reads, this is how the received
                // bytes reach the caller. For writes, the copy puts back the same bytes that were
                // sent.
                if (success)
                {
                    SetupPacket = newSetupPacket.ToCloning();
                    Array.Copy(newData, data, data.Length);
                }
                return success;
            }, reapeatCount, timeout);
        }
    }
}
