using System;
using System.Collections.Generic;

namespace iCleaner.Models;

/// <summary>
/// O que uma regra limpa: arquivos sob pastas (ou arquivos soltos), a Lixeira, ou um tipo de
/// entrada inválida do Registro.
/// </summary>
public enum CleanTarget
{
    Files,
    RecycleBin,
    BrokenReferences,
    MissingPaths,
    InvalidExtensions
}

/// <summary>
/// Uma regra de limpeza. A análise preenche CalculatedBytes e ItemCount; os avisos de mudança
/// chegam ao view model, que recalcula os totais da sub-aba.
/// </summary>
public class CleanRule : ObservableObject
{
    private bool _isSelected = true;
    private long _calculatedBytes;
    private int _itemCount;

    public string Name { get; set; } = string.Empty;
    public RuleCategory Category { get; set; }
    public CleanTarget Target { get; set; } = CleanTarget.Files;

    /// <summary>
    /// Pastas cujo conteúdo é removido ou arquivos removidos por inteiro; nas regras de Registro,
    /// as chaves verificadas (ex.: "HKEY_CURRENT_USER\Software\...").
    /// </summary>
    public List<string> Paths { get; set; } = new();

    /// <summary>
    /// Filtro dos arquivos dentro das pastas, por exemplo "*.dmp".
    /// </summary>
    public string SearchPattern { get; set; } = "*";

    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

    public long CalculatedBytes
    {
        get => _calculatedBytes;
        set { if (SetProperty(ref _calculatedBytes, value)) OnPropertyChanged(nameof(FormattedSize)); }
    }

    public int ItemCount { get => _itemCount; set => SetProperty(ref _itemCount, value); }

    public string FormattedSize => FormatBytes(CalculatedBytes);

    /// <summary>
    /// Base 1024 com até duas casas, na cultura atual: 0 dá "0 B" e 1536 dá "1,5 KB" em pt-BR.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double value = bytes;
        int unit = 0;
        while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return $"{value:0.##} {units[unit]}";
    }
}
