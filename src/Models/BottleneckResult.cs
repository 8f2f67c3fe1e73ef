/*
 * Carries a CPU/GPU balance assessment for display: both component names, a verdict title with its
 * hex colour, the limiting-component text, advice, and one status label per resolution. All of
 * these are preset to the no-bottleneck defaults until they are overwritten.
 */
namespace iCleaner.Models
{
    public class BottleneckResult
    {
        public string CpuName { get; set; } = string.Empty;
        public string GpuName { get; set; } = string.Empty;
        public string BalanceVerdictTitle { get; set; } = "Equilíbrio Excelente";
        public string BalanceVerdictColor { get; set; } = "#10B981";
        public string LimiterText { get; set; } = "Nenhum gargalo severo detectado";
        public string AdviceText { get; set; } = string.Empty;
        public string Resolution1080pStatus { get; set; } = "Equilibrado";
        public string Resolution1440pStatus { get; set; } = "GPU Bound (Ideal)";
        public string Resolution4kStatus { get; set; } = "GPU Bound (Total)";
    }
}
