/*
 * Describes one physical disk's health report for display. The Verdict enum drives three parallel
 * switches that pick the verdict text and the badge background and foreground hex colours. The
 * remaining fields are preformatted strings that default to "—" or empty.
 */
namespace iCleaner.Models
{
    public class DiskSmartItem
    {
        public int Index { get; set; }
        public DiskHealthVerdict Verdict { get; set; }

        /// <summary>
        /// Any Verdict value other than the three named ones falls to the no-data text and slate
        /// colours in all three switches. These three switches must therefore be kept in step
        /// whenever the enum gains a case.
        /// </summary>
        public string VerdictText => Verdict switch
        {
            DiskHealthVerdict.Healthy => "100% SAUDÁVEL",
            DiskHealthVerdict.Warning => "ATENÇÃO",
            DiskHealthVerdict.Critical => "CRÍTICO",
            _ => "SEM DADOS"
        };

        public string BadgeBackground => Verdict switch
        {
            DiskHealthVerdict.Healthy => "#064E3B",
            DiskHealthVerdict.Warning => "#78350F",
            DiskHealthVerdict.Critical => "#7F1D1D",
            _ => "#1E293B"
        };

        public string BadgeForeground => Verdict switch
        {
            DiskHealthVerdict.Healthy => "#34D399",
            DiskHealthVerdict.Warning => "#FCD34D",
            DiskHealthVerdict.Critical => "#FCA5A5",
            _ => "#94A3B8"
        };

        public string Model { get; set; } = string.Empty;
        public string Serial { get; set; } = string.Empty;
        public string Firmware { get; set; } = string.Empty;
        public string BusType { get; set; } = string.Empty;
        public string SizeDisplay { get; set; } = string.Empty;

        public string PowerOnHoursDisplay { get; set; } = "—";
        public string TemperatureDisplay { get; set; } = "—";
        public string TBWDisplay { get; set; } = "—";
        public string ReallocatedSectors { get; set; } = "0";
        public double? WearLevelPercent { get; set; }
        /// <summary>
        /// Null means no wear figure and shows "—". Otherwise the value is rounded to a whole
        /// number, so 12.6 shows as "13%".
        /// </summary>
        public string WearDisplay => WearLevelPercent.HasValue ? $"{WearLevelPercent:0}%" : "—";
        public string PartitionsDisplay { get; set; } = "—";
        public string StatusExplanation { get; set; } = string.Empty;
    }
}
