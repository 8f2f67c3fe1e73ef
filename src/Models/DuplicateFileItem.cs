namespace iCleaner.Models;

/// <summary>
/// Uma cópia dentro de um grupo de duplicados. As cópias marcadas são as que "Excluir
/// Selecionados" apaga; a busca deixa uma cópia de cada grupo desmarcada.
/// </summary>
public class DuplicateFileItem
{
    public string FilePath { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public bool IsSelected { get; set; }
}
