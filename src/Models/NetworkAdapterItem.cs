namespace iCleaner.Models
{
    /// <summary>
    /// Um adaptador de rede ativo com seu MAC e o primeiro endereço IPv4.
    /// </summary>
    public class NetworkAdapterItem
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string MacAddress { get; set; } = string.Empty;
        public string IpAddress { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
    }
}
