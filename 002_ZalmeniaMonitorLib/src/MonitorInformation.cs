namespace Zalmenia.Monitor.Lib
{
    public class MonitorInformation
    {
        public string ScalerFirmwareVersion { get; set; } = string.Empty;
        public string ScalerModelName { get; set; } = string.Empty;
        public string ScalerBomInfo { get; set; } = string.Empty;
    }
}
