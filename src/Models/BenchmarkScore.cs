/*
 * Holds one benchmark run's CPU, RAM and disk results as bindable properties, with per-drive disk
 * results kept in their own collection. DisksSummary builds its text on each read, preferring the
 * per-drive list and falling back to the single aggregate disk speed when that list is empty.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using iCleaner.Models;

namespace iCleaner.Models;

public class BenchmarkScore : ObservableObject
{
    private int _cpuScore;
    private double _ramSpeedMBs;
    private double _diskSpeedMBs;
    private string _rating = "Não executado";
    private DateTime _testedAt = DateTime.Now;
    private System.Collections.ObjectModel.ObservableCollection<DiskBenchmarkResult> _diskScores = new();

    public int CpuScore { get => _cpuScore; set => SetProperty(ref _cpuScore, value); }
    public double RamSpeedMBs { get => _ramSpeedMBs; set => SetProperty(ref _ramSpeedMBs, value); }
    public double DiskSpeedMBs { get => _diskSpeedMBs; set => SetProperty(ref _diskSpeedMBs, value); }
    public string Rating { get => _rating; set => SetProperty(ref _rating, value); }
    public DateTime TestedAt { get => _testedAt; set => SetProperty(ref _testedAt, value); }

    // Notas por disco (SSD/HD) testados independentemente
    public System.Collections.ObjectModel.ObservableCollection<DiskBenchmarkResult> DiskScores
    {
        get => _diskScores;
        set => SetProperty(ref _diskScores, value);
    }

    public string DisksSummary
    {
        get
        {
            if (DiskScores.Count > 0)
            {
                // With two drives this yields text like "C: (SSD): 512.3 MB/s • D: (HD): 120
                // MB/s", in collection order.
                return string.Join(" • ", DiskScores.Select(d => $"{d.DriveLetter} ({d.MediaType}): {d.SpeedDisplay}"));
            }
            // A speed of zero or below reads as not tested; the 0.# format keeps at most one
            // decimal, so 98.46 shows as 98.5.
            return DiskSpeedMBs > 0 ? $"{DiskSpeedMBs:0.#} MB/s" : "Nenhum teste";
        }
    }
}
