/*
 * Lists the library's status codes and the hub and scaler kinds it tells apart. ErrorCode packs a
 * failure into 32 bits: the top 16 bits name an operation family and the low 16 bits a block and
 * case within it, so only Success is zero. The other three enums carry device kinds as plain
 * integers.
 */
namespace Zalmenia.Monitor.Lib
{
    /// <summary>
    /// Backed by uint because every failure sets the top bit, which a signed int cannot hold; cast
    /// to int, 0xE0000001 becomes -536870911.
    /// </summary>
    public enum ErrorCode : uint
    {

        /// <summary>
        /// Zero is the enum's default, so an ErrorCode that was never assigned reads as Success.
        /// </summary>
        Success = 0X00000000,

        /// <summary>
        /// Family 0xE000 covers finding and opening the device and reading its identity; the third
        /// hex digit of the low half picks the stage: 0 init, 1 open, 2 scaler IC, 3 monitor info.
        /// </summary>
        Fail_DeviceIni_NoDevice = 0XE000_0001,
        Fail_DeviceIni_NoDeviceCanOpen = 0XE000_0002,
        Fail_DeviceIni_NotSupport = 0XE000_0003,

        Fail_OpenDevice_CreateFile = 0XE000_1001,
        Fail_OpenDevice_WinUsb_Initialize = 0XE000_1002,

        Fail_GetScalerIC_InvalidData = 0XE000_2001,
        Fail_GetScalerIC_Exception = 0XE000_2002,
        Fail_GetScalerIC_VIAToolHandlerNull = 0XE000_2004,

        Fail_GetMonitorInfo_VIAToolHandlerNull = 0XE000_3001,
        Fail_GetMonitorInfo_RTKVIAToolHandlerNull = 0XE000_3002,
        Fail_GetMonitorInfo_UnknownScalerIC = 0XE000_3003,
        Fail_GetMonitorInfo_GetModelName = 0XE000_3004,
        Fail_GetMonitorInfo_GetPanelName = 0XE000_3005,
        Fail_GetMonitorInfo_GetDualImage = 0XE000_3006,
        Fail_GetMonitorInfo_GetVersion = 0XE000_3007,
        Fail_GetMonitorInfo_GetBootFlagAddress = 0XE000_3008,
        Fail_GetMonitorInfo_Genesys = 0XE000_3009,
        Fail_GetMonitorInfo_Default = 0XE000_300A,
        Fail_GetMonitorInfo_FirmwareUpdating = 0XE000_300B,
        Fail_GetMonitorInfo_Exception = 0XE000_300C,
        Fail_GetMonitorInfo_UnknownHubScalerType = 0XE000_300D,
        Fail_GetMonitorInfo_I2CWriteRead = 0XE000_300E,
        Fail_GetMonitorInfo_InvalidData = 0XE000_300F,

        /// <summary>
        /// Family 0xE001 gives each property read its own block, and within a block case 1 is
        /// invalid data and case 2 an exception, e.g. GetPanelName gives 0xE001_4001 and
        /// 0xE001_4002.
        /// </summary>
        Fail_GetModelName_InvalidData = 0XE001_1001,
        Fail_GetModelName_Exception = 0XE001_1002,

        Fail_GetModelName_NotTarget = 0XE001_1003,

        Fail_GetScalerType_InvalidData = 0XE001_2001,
        Fail_GetScalerType_Exception = 0XE001_2002,

        Fail_GetBOMString_InvalidData = 0XE001_3001,
        Fail_GetBOMString_Exception = 0XE001_3002,
        Fail_GetBOMString_NotSupport = 0XE001_3003,

        Fail_GetPanelName_InvalidData = 0XE001_4001,
        Fail_GetPanelName_Exception = 0XE001_4002,

        Fail_GetDualImage_InvalidData = 0XE001_5001,
        Fail_GetDualImage_Exception = 0XE001_5002,

        Fail_GetVersion_InvalidData = 0XE001_6001,
        Fail_GetVersion_Exception = 0XE001_6002,

        Fail_GetBootFlagAddress_InvalidData = 0XE001_7001,
        Fail_GetBootFlagAddress_Exception = 0XE001_7002,

        /// <summary>
        /// Family 0xE002 covers the firmware update and its ISP flow; block 0x4 numbers the ISP
        /// steps from 0x4001 to 0x400B.
        /// </summary>
        Fail_FirmwareUpdate_InvalidFileName = 0XE002_1001,
        Fail_FirmwareUpdate_InvalidFileSize = 0XE002_1002,
        Fail_FirmwareUpdate_ReadFile = 0XE002_1003,
        Fail_FirmwareUpdate_ISPFlow = 0XE002_1004,
        Fail_FirmwareUpdate_VIAToolHandlerNull = 0XE002_1005,
        Fail_FirmwareUpdate_RTKVIAToolHandlerNull = 0XE002_1006,
        Fail_FirmwareUpdate_Default = 0XE002_1007,

        Fail_TryActionRepeat_Default = 0XE002_2001,

        Fail_ISPFlow_Enter_IspMode = 0XE002_3001,
        Fail_ISPFlow_MST_ISPRead_ID = 0XE002_3002,
        Fail_ISPFlow_ISP_ProgramErase = 0XE002_3003,
        Fail_ISPFlow_ISP_VerifyCheck = 0XE002_3004,

        Fail_ISPFlow_EnterISP = 0XE002_4001,
        Fail_ISPFlow_SetDefaultValue = 0XE002_4002,
        Fail_ISPFlow_DetectFlashType = 0XE002_4003,

        Fail_ISPFlow_DisableFlashHardwareWriteProtection = 0XE002_4004,

        Fail_ISPFlow_DisableFlashSoftwareWriteProtection = 0XE002_4005,
        Fail_ISPFlow_EraseBootFlagSector = 0XE002_4006,
        Fail_ISPFlow_CheckEraseBootFlagCRC = 0XE002_4007,
        Fail_ISPFlow_WriteData = 0XE002_4008,
        Fail_ISPFlow_WriteBootFlag_ = 0XE002_4009,
        Fail_ISPFlow_EnableFlashSoftwareProtection = 0XE002_400A,
        Fail_ISPFlow_Reset = 0XE002_400B,
        Fail_ISPFlow_Genesys = 0XE002_5001,

        Fail_ISPFlow_RH_HidI2CConfig = 0XE002_5002,
        Fail_ISPFlow_HidIni = 0XE002_5003,

        /// <summary>
        /// Family 0xE003 holds failures inside the flash-protection and data-write steps; members
        /// named with a double underscore and with a single one are separate values, so match the
        /// exact member.
        /// </summary>
        Fail_DisableFlashHardwareWriteProtection__FalseBytes = 0XE003_1001,
        Fail_DisableFlashHardwareWriteProtection__I2CWrite = 0XE003_1002,
        Fail_DisableFlashHardwareWriteProtection__I2CRead = 0XE003_1003,
        Fail_DisableFlashHardwareWriteProtection_I2CWrite = 0XE003_1004,
        Fail_DisableFlashHardwareWriteProtection_I2CRead = 0XE003_1005,

        Fail_WriteData_I2CWrite = 0XE003_2001,
        Fail_WriteData_I2CRead = 0XE003_2002,
        Fail_WriteData_I2CReadAndCheck = 0XE003_2003,
        Fail_WriteData_EraseBlock = 0XE003_2004,
        Fail_WriteData_CheckEraseBlockCRC = 0XE003_2005,
        Fail_WriteData_CheckWriteDataCRC = 0XE003_2006,

        /// <summary>
        /// Block 0xE004_1xxx reports failures of the top-level update call, including an update
        /// already running.
        /// </summary>
        Fail_UpdateFirmversion_ExtractFile = 0XE004_1001,
        Fail_UpdateFirmversion_UnsupportHubScalerType = 0XE004_1002,
        Fail_UpdateFirmversion_Running = 0XE004_1003,
        Fail_UpdateFirmversion_Exception = 0XE004_1004,
        Fail_UpdateFirmversion_ConfigInit = 0XE004_1005,

        /// <summary>
        /// Family 0xE100 covers VCP, standard data and DDC get and set; blocks 0 to 3 share case
        /// numbers, so 4 means FirmwareUpdating in each.
        /// </summary>
        Fail_GetVCP_Exception = 0XE100_0001,
        Fail_GetVCP_ToolHandlerNull = 0XE100_0002,
        Fail_GetVCP_NotSupport = 0XE100_0003,
        Fail_GetVCP_FirmwareUpdating = 0XE100_0004,
        Fail_GetVCP_UnknownScalerIC = 0XE100_0005,
        Fail_GetVCP_GetStandardData = 0XE100_0006,

        Fail_GetStandard_Exception = 0XE100_1001,
        Fail_GetStandard_ToolHandlerNull = 0XE100_1002,
        Fail_GetStandard_NotSupport = 0XE100_1003,
        Fail_GetStandard_FirmwareUpdating = 0XE100_1004,
        Fail_GetStandard_UnknownScalerIC = 0XE100_1005,
        Fail_GetStandard_GetStandardData = 0XE100_1006,
        Fail_GetStandard_InvalidDeviceID= 0XE100_1007,

        Fail_GetDDC_Exception = 0XE100_2001,
        Fail_GetDDC_ToolHandlerNull = 0XE100_2002,
        Fail_GetDDC_NotSupport = 0XE100_2003,
        Fail_GetDDC_FirmwareUpdating = 0XE100_2004,
        Fail_GetDDC_UnknownScalerIC = 0XE100_2005,
        Fail_GetDDC_GetStandardData = 0XE100_2006,
        Fail_GetDDC_CommandTooLong=0XE100_2007,
        Fail_GetDDC_InvalidData=0XE100_2008,

        Fail_SetDDC_Exception = 0XE100_3001,
        Fail_SetDDC_ToolHandlerNull = 0XE100_3002,
        Fail_SetDDC_NotSupport = 0XE100_3003,
        Fail_SetDDC_FirmwareUpdating = 0XE100_3004,
        Fail_SetDDC_UnknownScalerIC = 0XE100_3005,
        Fail_SetDDC_SetStandardData = 0XE100_3006,
        Fail_SetDDC_CommandTooLong = 0XE100_3007,

        Fail_DDC_GetScalerIC = 0XE100_4001,
        Fail_DDC_GetModelName = 0XE100_4002,
        Fail_DDC_GetScalerIC_UnknownScaler = 0XE100_4003,

        /// <summary>
        /// Family 0xE200 holds script-run failures in one flat block numbered 1 to 7.
        /// </summary>
        Fail_Script_I2CWrite=0XE200_0001,
        Fail_Script_I2CRead=0XE200_0002,
        Fail_Script_InterfaceNull=0XE200_0003,
        Fail_Script_IIC=0XE200_0004,
        Fail_Script_ObjectNull=0XE200_0005,
        Fail_Script_ToolHandlerNull=0XE200_0006,
        Fail_Script_Default=0XE200_0007,
    }

    
    /// <summary>
    /// Pairs a hub vendor with a scaler vendor in one value; Unknown is zero, so a default value
    /// means undetected.
    /// </summary>
    public enum HubScalerType
    {
        Unknown = 0,
        VIA_MTK = 1,
        VIA_RTK = 2,
        RTK_RTK = 3,
        Genesys = 4,
    }
    /// <summary>
    /// Values are not consecutive, so convert raw numbers only through these members, never by
    /// index.
    /// </summary>
    public enum ScalerType
    {
        Unknown = 0,
        MTK = 5,
        RTK = 9
    }
    /// <summary>
    /// Numbered apart from HubScalerType: 2 is RTK here but VIA_RTK there.
    /// </summary>
    public enum HubType
    {
        Unknown = 0,
        VIA=1,
        RTK=2,
        Genesys=3,
    }

}
