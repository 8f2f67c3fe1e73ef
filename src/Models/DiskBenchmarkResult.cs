namespace iCleaner.Models;

/// <summary>
/// Resultado do teste de velocidade de um disco.
/// </summary>
public class DiskBenchmarkResult
{
    /// <summary>
    /// The display keeps at most one decimal, so 512.04 shows "512 MB/s".
    /// </summary>
    public double SpeedMBs { get; set; }
    public string SpeedDisplay => $"{SpeedMBs:0.#} MB/s";
    public string DriveLetter { get; set; } = string.Empty;
    public string DriveName { get; set; } = string.Empty;
    public string MediaType { get; set; } = "HD / SSD";
}
