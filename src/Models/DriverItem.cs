namespace iCleaner.Models
{
    /// <summary>
    /// Driver de dispositivo assinado (Win32_PnPSignedDriver).
    /// </summary>
    public class DriverItem
    {
        public string DeviceName { get; set; } = string.Empty;
        public string Provider { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string Date { get; set; } = string.Empty;
    }
}
