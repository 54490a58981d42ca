/*
 * Calls OTAService directly with a hub type number and a device id taken from EnumDDCDevices. It
 * checks DDC writes and reads, capability and serial reads, and model lookups, along with the
 * error code each refusal returns. Before each test the constructor attaches every hub, resets the
 * monitors and enables both brands. Tests that need fewer hubs or one brand call Attach or
 * SetSetting again themselves.
 */
using System.Linq;
using Xunit;
using Zalmenia.Monitor.Lib;

namespace ZalmeniaMonitorLib.Tests
{
    /// <summary>
    /// DDC and monitor-info jobs through OTAService on the stand-in hubs and monitors.
    /// </summary>
    public class DeviceTests
    {
        /// <summary>
        /// One singleton for every test; its HubScalerType property carries over from one
        /// GetMonitorInfo call to the next.
        /// </summary>
        private static readonly OTAService Service = OTAService.Instance;

        /// <summary>
        /// xUnit runs this before each test, so writes from one test do not reach the next.
        /// </summary>
        public DeviceTests()
        {
            StandIn.Attach(StandIn.AllScalerHubs);
            StandIn.Stub_Reset();
            Service.SetSetting(SupportType.ZENTEVIK, SupportType.LANRALIN);
        }

        /// <summary>
        /// Item1 is the hub type, Item2 the model name and Item3 the device id. First throws if no
        /// device of that hub type is attached.
        /// </summary>
        private static string Id(int hubScalerType) => Service.EnumDDCDevices().First(d => d.Item1 == hubScalerType).Item3;

        [Fact]
        public void EnumDDCDevices_ListsEachMonitorWithItsHubType()
        {
            // Sorted by hub type, the three hubs give 1 ZM24F1, 2 ZM27Q2 and 3 ZM32U3. Each id is
            // distinct, and the VIA_MTK id carries vid_2109.
            var devices = Service.EnumDDCDevices().OrderBy(d => d.Item1).ToList();
            Assert.Equal(new[] { (1, "ZM24F1"), (2, "ZM27Q2"), (3, "ZM32U3") }, devices.Select(d => (d.Item1, d.Item2)));
            Assert.Contains("vid_2109", devices[0].Item3);
            Assert.Equal(3, devices.Select(d => d.Item3).Distinct().Count());
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        public void DDC_ValuesWrittenAreReadBack(int hubScalerType)
        {
            var id = Id(hubScalerType);
            Assert.Equal(0u, Service.SetStandardDDC(hubScalerType, id, 0x10, 42));
            Assert.Equal(0u, Service.GetStandardDDC(hubScalerType, id, 0x10, out var value, out var max));
            Assert.Equal((42, 100), (value, max));

            // The same three bytes given to SetExternDDC must be given to GetExternDDC to read
            // back 0x0123.
            Assert.Equal(0u, Service.SetExternDDC(hubScalerType, id, 0x02, 0x01, 0x07, 0x0123));
            Assert.Equal(0u, Service.GetExternDDC(hubScalerType, id, 0x02, 0x01, 0x07, out value, out _));
            Assert.Equal(0x0123, value);

            // SetDDC takes the value as a high byte then a low byte, so 0x00, 0x21 is 33.
            Assert.Equal(0u, Service.SetDDC(hubScalerType, id, 0x12, 0x00, 0x21));
            var (code, data) = Service.GetDDC(hubScalerType, id, 0x12);
            Assert.Equal(0u, code);
            // GetDDC returns the raw reply. Bytes 4 to 9 are the VCP code 0x12, type 0x00, maximum
            // 0x0064 = 100 and current value 0x0021 = 33, each value as high then low byte.
            Assert.Equal(new byte[] { 0x12, 0x00, 0x00, 0x64, 0x00, 0x21 }, data[4..10]);
        }

        [Fact]
        public void DDC_RefusesUnknownIdsAndHubTypes()
        {
            // A non-numeric id counts as an invalid id, while a numeric id that matches no device,
            // "999", counts as a device that cannot be opened.
            Assert.Equal((uint)ErrorCode.Fail_GetStandard_InvalidDeviceID, Service.SetStandardDDC(3, "monitor", 0x10, 1));
            Assert.Equal((uint)ErrorCode.Fail_DeviceIni_NoDeviceCanOpen, Service.GetStandardDDC(3, "999", 0x10, out _, out _));
            Assert.Equal((uint)ErrorCode.Fail_GetStandard_InvalidDeviceID, Service.GetVCP(1, @"\\?\usb#vid_2109&pid_0000#gone", out _));
            // An id that is valid for hub type 1 is refused under hub type 2, so the id and hub
            // type must belong together.
            Assert.Equal((uint)ErrorCode.Fail_GetStandard_InvalidDeviceID, Service.GetSN(2, Id(1), out _));
            // Hub types 4 and 0 fall outside the supported set, so each call answers its own
            // NotSupport code.
            Assert.Equal((uint)ErrorCode.Fail_GetDDC_NotSupport, Service.GetDDC(4, Id(1), 0x10).Item1);
            Assert.Equal((uint)ErrorCode.Fail_SetDDC_NotSupport, Service.SetDDC(0, Id(1), 0x10, 0, 1));
            Assert.Equal((uint)ErrorCode.Fail_GetVCP_NotSupport, Service.GetVCP(4, Id(1), out _));
        }

        [Theory]
        [InlineData(1, "ZM24F1", "ZMA24F1000101")]
        [InlineData(3, "ZM32U3", "ZMC32U3000303")]
        public void GetVCPAndSN_ReadCapabilitiesAndSerial(int hubScalerType, string model, string serial)
        {
            // The capability string names the model, and Utils.AnalysisVCP parses it into a map
            // from VCP code to allowed values.
            Assert.Equal(0u, Service.GetVCP(hubScalerType, Id(hubScalerType), out var caps));
            Assert.Contains($"model({model})", caps);
            Assert.True(Utils.AnalysisVCP(caps, out var vcp));
            Assert.Equal(new byte[] { 0x01, 0x03, 0x0F, 0x11, 0x12 }, vcp[0x60]);

            Assert.Equal(0u, Service.GetSN(hubScalerType, Id(hubScalerType), out var sn));
            Assert.Equal(serial, sn);
        }

        [Fact]
        public void GetMonitorInfo_DetectsTheHubOfTheModel()
        {
            StandIn.Attach("VIA_MTK,RTK");
            // GetMonitorInfo finds the monitor by model across the attached hubs and records its
            // hub type in Service.HubScalerType.
            var (code, info) = Service.GetMonitorInfo("ZM24F1");
            Assert.Equal(0u, code);
            Assert.Equal(HubScalerType.VIA_MTK, Service.HubScalerType);
            Assert.Equal(("ZM24F1", "V1.02"), (info.ScalerModelName, info.ScalerFirmwareVersion));
            // Index 4 of the BOM string is 'P', as in "ZM24P-B01".
            Assert.Equal('P', info.ScalerBomInfo[4]);
            // GatherInfo's fourth item holds the hub's USB id: VID_2109 for VIA_MTK and VID_0BDA
            // for RTK. The RTK check upper-cases it first.
            Assert.Contains("VID_2109", Service.GatherInfo().Item4);

            (code, info) = Service.GetMonitorInfo("ZM32U3");
            Assert.Equal((0u, "ZM32U3", HubScalerType.RTK_RTK), (code, info.ScalerModelName, Service.HubScalerType));
            Assert.Contains("VID_0BDA", Service.GatherInfo().Item4.ToUpper());

            Assert.Equal((uint)ErrorCode.Fail_GetModelName_NotTarget, Service.GetMonitorInfo("ZX99").Item1);
            // The model name must match whole: a prefix of it is another model.
            Assert.Equal((uint)ErrorCode.Fail_GetModelName_NotTarget, Service.GetMonitorInfo("ZM24").Item1);
            // A failed lookup leaves HubScalerType at Unknown.
            Assert.Equal(HubScalerType.Unknown, Service.HubScalerType);
        }

        [Fact]
        public void GetMonitorInfo_RefusesTheBOMOfABrandNotSet()
        {
            // Only the VIA_RTK hub with ZM27Q2 is attached. Its BOM is accepted with LANRALIN set
            // and refused with only ZENTEVIK set or with nothing set.
            StandIn.Attach("VIA_RTK");
            Service.SetSetting(SupportType.ZENTEVIK);
            Assert.Equal((uint)ErrorCode.Fail_GetBOMString_NotSupport, Service.GetMonitorInfo("ZM27Q2").Item1);
            Service.SetSetting(SupportType.LANRALIN);
            Assert.Equal(0u, Service.GetMonitorInfo("ZM27Q2").Item1);
            Service.SetSetting();
            Assert.Equal((uint)ErrorCode.Fail_GetBOMString_NotSupport, Service.GetMonitorInfo("ZM27Q2").Item1);
        }

        [Theory]
        [InlineData(HubScalerType.VIA_MTK, "ZM24F1", "V1.02")]
        [InlineData(HubScalerType.VIA_RTK, "ZM27Q2", "V2.05")]
        [InlineData(HubScalerType.RTK_RTK, "ZM32U3", "V3.10")]
        public void GetMonitorInfoDemo_GivesTheFields(HubScalerType hubScalerType, string model, string version)
        {
            // Each field maps to a pair: a status text such as "Success", then the value.
            var (code, fields) = Service.GetMonitorInfoDemo(hubScalerType, model);
            Assert.Equal(0u, code);
            Assert.Equal(new[] { "Success", model }, fields["ModelName"]);
            Assert.Equal(version, fields["FWVersion"][1]);
            Assert.Equal("Success", fields["ScalerType"][0]);
        }

        [Fact]
        public void Demos_ReadTheMonitorOfTheModel()
        {
            // The Demo calls look the monitor up by model name, with no hub type or id, and read
            // its brightness, capabilities or serial.
            Assert.Equal(0u, Service.SetStandardDDC(3, Id(3), 0x10, 77));
            Assert.Equal(0u, Service.GetBrightDemo(out var bright, "ZM32U3"));
            Assert.Equal(77, bright);
            Assert.Equal(0u, Service.GetVCPDemo(out var caps, "ZM27Q2"));
            Assert.Contains("model(ZM27Q2)", caps);
            Assert.Equal(0u, Service.GetSNDemo(out var sn, "ZM24F1"));
            Assert.Equal("ZMA24F1000101", sn);
        }

        [Fact]
        public void WithNoHub_CallsAnswerNoDevice()
        {
            // An empty list attaches no hub, so enumeration comes back empty and each call answers
            // its own no-device code.
            StandIn.Attach("");
            Assert.Empty(Service.EnumDDCDevices());
            Assert.Equal((uint)ErrorCode.Fail_GetMonitorInfo_Default, Service.GetMonitorInfo("ZM24F1").Item1);
            Assert.Equal((uint)ErrorCode.Fail_DeviceIni_NoDevice, Service.GetVCPDemo(out _, "ZM24F1"));
            Assert.Equal((uint)ErrorCode.Fail_DeviceIni_NoDevice, Service.GetBrightDemo(out _, "ZM24F1"));
            Assert.Equal((uint)ErrorCode.Fail_DeviceIni_NoDeviceCanOpen, Service.GetSN(3, "0", out _));
        }
    }
}
