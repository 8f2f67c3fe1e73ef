using System;

namespace iCleaner.Models
{
    /// <summary>
    /// Representa o registro consolidado de um ciclo de limpeza completo e persistente.
    /// </summary>
    public class CleanHistoryRecord
    {
        public int Id { get; set; }
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public long BytesFreed { get; set; }
        public int ItemsCount { get; set; }
        public double DurationSeconds { get; set; }
        public string DetailsSummary { get; set; } = string.Empty;

        /// <summary>
        /// Formatting is shared with CleanRule so sizes read the same across every screen.
        /// </summary>
        public string FormattedBytesFreed => CleanRule.FormatBytes(BytesFreed);
        /// <summary>
        /// The fixed day/month/year pattern ignores the current culture.
        /// </summary>
        public string FormattedDate => Timestamp.ToString("dd/MM/yyyy HH:mm:ss");
    }
}
