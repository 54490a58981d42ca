using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Zalmenia.Monitor.Lib.Data;

namespace Zalmenia.Monitor.Lib.HubVIA
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
    internal class VIA_Constants
    {
        // Flash memory write commands
        internal const byte I2C_Slave_AdrFlash_RTK_Write = 0x94;
        /// <summary>
        /// The read address is the write address with the lowest bit set.
        /// </summary>
        internal const byte I2C_Slave_AdrFlash_RTK_Read = 0x95; // I2C slave address for read transfer

        internal const byte I2C_Slave_AdrFlash_Write = 0x92;
        internal const byte I2C_Slave_AdrFlash_Read = 0x93; // I2C slave address for read transfer

        //Address readout commands
        internal const byte I2C_Slave_Adr_Write = 0x62; // I2C slave address: 0xC4, 0110 001 0b;
        internal const byte I2C_Slave_Adr_Read = 0x63; // I2C slave address for read transfer

        // Debug I2C mode commands
        internal const byte SDebugW_SlvAddr = 0xB2;
        internal const byte SDebugR_SlvAddr = 0xB3; // I2C slave address for read transfer

        // data commands
        internal const byte cCmdDataWrite = 0x10;
        internal const byte cCmdDataRead = 0x11;
        internal const byte cCmdDataEnd = 0x12;

        // register commands
        internal const byte RegAddrCtrlBit = 0x01;


        // commands
        internal const byte cChipErase = 0x60;
        internal const byte cSectorErase = 0x20;
        internal const byte cPageProgram = 0x02;
        internal const byte cRead = 0x03;

        internal const uint VerifyCheckSize = 1024;

        /// <summary>
        /// Default retry count and status-read timeout used for these transfers.
        /// </summary>
        internal const int G_reapeatCount = 10;
        internal const int G_timeoutReadState = 177;
    }
}
