/*
 * Holds a named temperature reading whose display text and colour both derive from TemperatureC
 * and are announced together whenever it changes.
 */
namespace iCleaner.Models;

public class ThermalZoneItem : ObservableObject
{
    private string _name = string.Empty;
    private double _temperatureC;

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public double TemperatureC
    {
        get => _temperatureC;
        set
        {
            if (SetProperty(ref _temperatureC, value))
            {
                OnPropertyChanged(nameof(TemperatureDisplay));
                OnPropertyChanged(nameof(StatusColor));
            }
        }
    }

    public string TemperatureDisplay => $"{TemperatureC:0.#} °C";

    // Cores dinâmicas baseadas na severidade da temperatura
    public string StatusColor
    {
        get
        {
            // The bands are half-open: 54.9 is green, exactly 55.0 is amber, and 75.0 or above is
            // red.
            if (TemperatureC < 55.0) return "#10B981"; // Verde (Fresco)
            if (TemperatureC < 75.0) return "#F59E0B"; // Amarelo/Laranja (Morno)
            return "#EF4444";                          // Vermelho (Quente/Alerta)
        }
    }
}
