/*
 * Holds one battery reading for display: charge, designed versus full-charge capacity in mWh, a
 * wear percentage, and a verdict with badge colours given as hex strings. Text fields start as "—"
 * or preset labels, so bindings show a placeholder until values are filled in.
 */
namespace iCleaner.Models
{
    public class BatteryInfoItem
    {
        public bool HasBattery { get; set; }
        public bool IsOnAcPower { get; set; }
        public string StatusText { get; set; } = "—";
        public int ChargePercent { get; set; }
        public long DesignedCapacityMWh { get; set; }
        public long FullChargeCapacityMWh { get; set; }
        public double WearLevelPercent { get; set; }
        public string WearVerdictText { get; set; } = "SAUDÁVEL";
        public string WearBadgeBackground { get; set; } = "#064E3B";
        public string WearBadgeForeground { get; set; } = "#34D399";
        public string Chemistry { get; set; } = "—";
        public string CycleCountDisplay { get; set; } = "—";
        public string ActivePowerPlan { get; set; } = "Equilibrado";
        public string AdviceText { get; set; } = string.Empty;
    }
}
