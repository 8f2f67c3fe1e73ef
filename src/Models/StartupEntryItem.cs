namespace iCleaner.Models
{
    /// <summary>
    /// Programa que inicia com o Windows. Location é a chave Run completa (ex.:
    /// "HKEY_CURRENT_USER\...\Run") ou a pasta Inicializar; FilePath só é preenchido para atalhos.
    /// </summary>
    public class StartupEntryItem
    {
        public string Name { get; set; } = string.Empty;
        public string Command { get; set; } = string.Empty;
        public string Location { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
    }
}
