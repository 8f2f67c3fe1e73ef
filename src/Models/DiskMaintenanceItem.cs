/*
 * Describes one storage volume for display. It stores raw byte counts and derives a usage
 * percentage, formatted sizes, media-type text and an icon, all recomputed from the stored
 * properties on every read. The defaults describe a C: NTFS SSD with a healthy badge.
 */
namespace iCleaner.Models
{
    /// <summary>
    /// Representa a saúde completa e análise de trim de uma unidade de armazenamento do Windows.
    /// </summary>
    public class DiskMaintenanceItem
    {
        public string DriveLetter { get; set; } = "C:";
        public string VolumeLabel { get; set; } = "";
        public string FileSystem { get; set; } = "NTFS";
        public long TotalBytes { get; set; }
        public long FreeBytes { get; set; }
        public bool IsSSD { get; set; } = true;
        public string HealthBadge { get; set; } = "100% Saudável"; // "100% Saudável", "Atenção", "Crítico"

        /// <summary>
        /// Share of the volume in use, from 0 to 100. For example, TotalBytes 500 and FreeBytes 125
        /// give 75.0. A zero or negative total yields 0 instead of dividing by zero.
        /// </summary>
        public double UsedPercentage => TotalBytes > 0 ? (double)(TotalBytes - FreeBytes) / TotalBytes * 100.0 : 0;
        public string TotalFormatted => CleanRule.FormatBytes(TotalBytes);
        public string FreeFormatted => CleanRule.FormatBytes(FreeBytes);
        public string UsedFormatted => CleanRule.FormatBytes(TotalBytes - FreeBytes);

        public string MediaTypeDisplay =>
            IsSSD ? "Unidade SSD / NVMe (Estado Sólido)" : "Disco Rígido Mecânico (HDD)";

        public string MediaIcon => IsSSD ? "⚡" : "💾";

        /// <summary>
        /// A blank or whitespace-only label is left out, so an unlabelled volume reads "C: (...)"
        /// instead of "C: [] (...)".
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(VolumeLabel))
                {
                    return $"{DriveLetter} [{VolumeLabel}] ({MediaTypeDisplay})";
                }
                return $"{DriveLetter} ({MediaTypeDisplay})";
            }
        }
    }
}
