/*
 * Plain record of one detected threat with Portuguese default labels; it raises no change
 * notifications.
 */
namespace iCleaner.Models;

/// <summary>
/// Ameaça detectada no sistema.
/// </summary>
public class ThreatItem
{
    public long ThreatId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Severity { get; set; } = "Média";
    public string Category { get; set; } = "Malware / PUA";
    public string FilePath { get; set; } = string.Empty;
    public string Status { get; set; } = "Detectado";
    public string DetectionDate { get; set; } = string.Empty;
    /// <summary>
    /// New items start selected.
    /// </summary>
    public bool IsSelected { get; set; } = true;
}
