namespace iCleaner.Models
{
    /// <summary>
    /// Programa instalado, lido das chaves Uninstall do Registro.
    /// </summary>
    public class InstalledAppItem
    {
        public string DisplayName { get; set; } = string.Empty;
        public string Publisher { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string UninstallString { get; set; } = string.Empty;
    }
}
