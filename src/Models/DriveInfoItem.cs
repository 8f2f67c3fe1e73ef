namespace iCleaner.Models
{
    /// <summary>
    /// Uma unidade lógica (volume) com ocupação, preenchida pelo diagnóstico de hardware.
    /// </summary>
    public class DriveInfoItem
    {
        public string DriveLetter { get; set; } = string.Empty;
        public string VolumeLabel { get; set; } = string.Empty;
        public string DriveType { get; set; } = string.Empty;
        public string FileSystem { get; set; } = string.Empty;
        public long TotalBytes { get; set; }
        public long FreeBytes { get; set; }
        public long UsedBytes { get; set; }
        public double UsagePercentage { get; set; }
    }
}
