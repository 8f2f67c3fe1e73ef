/*
 * Holds the options of a scheduled cleaning run as plain auto-properties without change notices:
 * on or off, frequency and time as text, which cleaning steps run (all on by default), and last
 * and next run times, which stay null until set.
 */
using System;

namespace iCleaner.Models
{
    public class ScheduledCleaningSettings
    {
        public bool IsEnabled { get; set; } = true;
        public string Frequency { get; set; } = "Diário";
        public string ScheduledTime { get; set; } = "12:00";

        public bool CleanWindowsTemp { get; set; } = true;
        public bool CleanRecycleBin { get; set; } = true;
        public bool CleanBrowsers { get; set; } = true;
        public bool CleanDiskVolumeCaches { get; set; } = true;
        public bool OptimizeRam { get; set; } = true;

        public DateTime? LastRun { get; set; }
        public DateTime? NextRun { get; set; }
    }
}
