namespace iCleaner.Models
{
    /// <summary>
    /// Página oficial de drivers ou suporte de um fabricante; Url é aberta pelo navegador padrão.
    /// </summary>
    public class MakerLinkItem
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
    }
}
