namespace iCleaner.Models
{
    /// <summary>
    /// Um slot de memória da placa-mãe; um slot vazio tem IsEmpty e os demais campos em branco.
    /// </summary>
    public class RamSlotItem
    {
        public string SlotName { get; set; } = string.Empty;
        public bool IsEmpty { get; set; }
        public string CapacityDisplay { get; set; } = "—";
        public string SpeedDisplay { get; set; } = "—";
        public string Manufacturer { get; set; } = "—";
        public string PartNumber { get; set; } = "—";
    }
}
