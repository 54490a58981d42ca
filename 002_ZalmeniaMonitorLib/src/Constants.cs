/*
 * Gathers fixed protocol values for talking to the monitor, plus small static lookups built on
 * them. One lookup turns a four-byte flash chip ID into a flag and two bytes used to lift that
 * chip's hardware write protection. The others map between hub, scaler and combined hub-scaler
 * kinds, and from an integer chip code to a scaler kind. No member keeps state.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Zalmenia.Monitor.Lib
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Unicode)]
    internal class Constants
    {
        internal const int i1K = 1024;

        internal const ushort WriteDataLength = 32;
        internal const byte ReadDataBaseLength = 128;
        internal const int StandardReadWaitTime = 150;

        internal const byte MonitorSlaveSourceAddress = 0x6E;
        internal const byte SourceAddress = 0x51;
        internal const byte DestinationAddress = 0x6F;
        internal const ushort GetInfoLength = 0x09;
        internal const int G_timeout = 177;
        internal const string OTAConfigFile = "OTAConfig.json";

        internal enum FlashType : uint
        {
            GD25Q80 = 0xC8401413u,
            MX25L32XX = 0xC2201615u,
            MX25V1606F = 0xC2201514u,
        }
        /// <summary>
        /// Returns a flag and two bytes. For null input or a length other than four, it logs a
        /// warning and returns the MX25V1606F pair with true.
        /// </summary>
        internal static (bool, byte, byte) GetBytesOfDisableFlashHardwareWriteProtection(byte[] detectedFlashType)
        {
            if (detectedFlashType == null || detectedFlashType.Length != 4)
            {
                Logger.LogWarn($"由于 {nameof(detectedFlashType)} 不正确，将返回默认值 (true, 0x29, 0x19)");
                return (true, 0x29, 0x19);
            }
            // The ID is read big-endian, first byte highest: {0xC2, 0x20, 0x16, 0x15} gives
            // 0xC2201615, which is MX25L32XX and yields (true, 0x64, 0x54).
            uint type =
                (((uint)detectedFlashType[0]) << 24) +
                (((uint)detectedFlashType[1]) << 16) +
                (((uint)detectedFlashType[2]) << 8) +
                ((uint)detectedFlashType[3]);
            byte[] ret = new byte[2];
            // Parsing the decimal text of a number succeeds even when it matches no named member.
            // An unlisted ID is therefore not rejected here; it reaches the default arms and gets
            // 0x29, 0x19.
            if (!Enum.TryParse<FlashType>(type.ToString(), out var result))
            {
                Logger.LogWarn($"由于 {nameof(detectedFlashType)} 不正确，将返回默认值 (true, 0x29, 0x19)");
                return (true, 0x29, 0x19);
            }
            ret[0] = result switch
            {
                FlashType.MX25V1606F => 0x29,
                FlashType.MX25L32XX => 0x64,
                FlashType.GD25Q80 => 0x12,
                _ => 0x29
            };
            ret[1] = result switch
            {
                FlashType.MX25V1606F => 0x19,
                FlashType.MX25L32XX => 0x54,
                FlashType.GD25Q80 => 0x02,
                _ => 0x19
            };
            // The flag is true unless either chosen byte is zero.
            return (!ret.Contains((byte)0), ret[0], ret[1]);
        }


        /// <summary>
        /// Only a VIA hub looks at the scaler kind, and a VIA hub with an unlisted scaler gives
        /// Unknown. RTK and Genesys hubs ignore the scaler.
        /// </summary>
        internal static HubScalerType GetHubScalerType(HubType hubType, ScalerType scalerType)
        {
            return hubType switch
            {
                HubType.VIA => scalerType switch
                {
                    ScalerType.RTK => HubScalerType.VIA_RTK,
                    ScalerType.MTK => HubScalerType.VIA_MTK,
                    _ => HubScalerType.Unknown,
                },
                HubType.RTK => HubScalerType.RTK_RTK,
                HubType.Genesys => HubScalerType.Genesys,
                _ => HubScalerType.Unknown
            };
        }
        internal static HubScalerType GetVIAHubScalerType(ScalerType scalerType) => GetHubScalerType(HubType.VIA, scalerType);
        /// <summary>
        /// Inverts GetHubScalerType for the hub part; both VIA combinations map back to VIA.
        /// </summary>
        internal static HubType GetHubType(HubScalerType hubScalerType) => hubScalerType switch
        {
            HubScalerType.VIA_MTK => HubType.VIA,
            HubScalerType.VIA_RTK => HubType.VIA,
            HubScalerType.RTK_RTK => HubType.RTK,
            HubScalerType.Genesys => HubType.Genesys,
            _ => HubType.Unknown,
        };

        /// <summary>
        /// Genesys carries no scaler kind here, so it maps to Unknown like any unlisted value.
        /// </summary>
        internal static ScalerType GetScalerType(HubScalerType hubScalerType) => hubScalerType switch
        {
            HubScalerType.VIA_MTK => ScalerType.MTK,
            HubScalerType.VIA_RTK => ScalerType.RTK,
            HubScalerType.RTK_RTK => ScalerType.RTK,
            _ => ScalerType.Unknown,
        };
        internal static ScalerType GetScalerType(int ic) => ic switch
        {
            0x5 => ScalerType.MTK,
            0x9 => ScalerType.RTK,
            _ => ScalerType.Unknown
        };
    }
}
