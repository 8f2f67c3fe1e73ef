namespace iCleaner.Models
{
    /// <summary>
    /// Uma linha do log do teste de stress: hora, mensagem e a cor hexadecimal do texto.
    /// </summary>
    public class StressLogEntry
    {
        public string Time { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string Color { get; set; } = "#94A3B8";
    }
}
