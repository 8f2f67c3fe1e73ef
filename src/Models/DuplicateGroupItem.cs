/*
 * Holds a list of files under one size and hash value, with the size shown as text through
 * CleanRule.FormatBytes.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace iCleaner.Models;

public class DuplicateGroupItem
{
    public long SizeBytes { get; set; }
    public string Hash { get; set; } = string.Empty;
    public ObservableCollection<DuplicateFileItem> Files { get; set; } = new();
    public string FormattedSize => CleanRule.FormatBytes(SizeBytes);
}
