namespace iCleaner.Models
{
    /// <summary>
    /// A aba Hardware Pro lista os mesmos drivers da aba Drivers, vindos da mesma consulta; por
    /// isso o item tem a mesma forma de DriverItem.
    /// </summary>
    public class HardwareDriverItem : DriverItem
    {
    }
}
