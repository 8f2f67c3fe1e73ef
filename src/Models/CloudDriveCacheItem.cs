namespace iCleaner.Models
{
    /// <summary>
    /// Pasta local de cache ou de logs de um cliente de nuvem. Path nunca aponta para a pasta de
    /// arquivos sincronizados, porque a limpeza apaga tudo que está abaixo dela.
    /// </summary>
    public class CloudDriveCacheItem
    {
        public string Name { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
        public bool IsFound { get; set; }
        public long SizeBytes { get; set; }
        public string FormattedSize => CleanRule.FormatBytes(SizeBytes);
    }
}
