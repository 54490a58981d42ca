/*
 * Declares an I2C transfer contract over a byte buffer and length, with default retry count 3 and
 * timeout 177.
 */
using System;

namespace Zalmenia.Monitor.Lib.Interface
{
    internal interface II2CInterfaceBase
    {
        internal Boolean I2CWrite(Byte[] data, UInt16 length, Int32 reapeatCount = 3, Int32 timeout = 177);
        internal Boolean I2CRead(Byte[] data, UInt16 length, Int32 reapeatCount = 3, Int32 timeout = 177);
    }

}
