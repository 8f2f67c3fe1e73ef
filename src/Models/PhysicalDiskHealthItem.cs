/*
 * Holds one physical drive's identity, health and temperature as bindable properties, with
 * defaults that read as a healthy drive at 35 °C until real values are set. Two setters keep
 * derived values in step: HealthPercentage announces HealthPercentageDisplay, and TemperatureC
 * rewrites TemperatureFormatted.
 */
namespace iCleaner.Models;

/// <summary>
/// Representa um disco físico real (HD/SSD) instalado fisicamente no computador.
/// </summary>
public class PhysicalDiskHealthItem : ObservableObject
{
    private string _model = string.Empty;
    private string _mediaType = "HD / SSD";
    private string _sizeFormatted = string.Empty;
    private string _healthStatus = "Saudável";
    private string _healthDetail = "100% OK";
    private string _healthColor = "#10B981";
    private int _healthPercentage = 100;
    private string _operationalStatus = "OK";
    private string _interfaceType = string.Empty;
    private string _deviceId = string.Empty;
    private string _associatedDrives = string.Empty;

    // Temperatura em Celsius (padrão: 35 °C)
    private string _temperatureFormatted = "35 °C";
    /// <summary>
    /// These two defaults must agree, because the text only follows the number when TemperatureC is
    /// assigned; setting TemperatureFormatted directly can leave them out of step.
    /// </summary>
    private double _temperatureC = 35.0;

    public string Model
    {
        get => _model;
        set => SetProperty(ref _model, value);
    }

    public string MediaType
    {
        get => _mediaType;
        set => SetProperty(ref _mediaType, value);
    }

    public string SizeFormatted
    {
        get => _sizeFormatted;
        set => SetProperty(ref _sizeFormatted, value);
    }

    public string HealthStatus
    {
        get => _healthStatus;
        set => SetProperty(ref _healthStatus, value);
    }

    public string HealthDetail
    {
        get => _healthDetail;
        set => SetProperty(ref _healthDetail, value);
    }

    public string HealthColor
    {
        get => _healthColor;
        set => SetProperty(ref _healthColor, value);
    }

    public int HealthPercentage
    {
        get => _healthPercentage;
        set
        {
            // HealthPercentageDisplay is computed on read, so it is announced only when
            // SetProperty reports that the percentage actually changed.
            if (SetProperty(ref _healthPercentage, value))
            {
                OnPropertyChanged(nameof(HealthPercentageDisplay));
            }
        }
    }

    public string HealthPercentageDisplay => $"{HealthPercentage}%";

    public string OperationalStatus
    {
        get => _operationalStatus;
        set => SetProperty(ref _operationalStatus, value);
    }

    public string InterfaceType
    {
        get => _interfaceType;
        set => SetProperty(ref _interfaceType, value);
    }

    public string DeviceId
    {
        get => _deviceId;
        set => SetProperty(ref _deviceId, value);
    }

    public string AssociatedDrives
    {
        get => _associatedDrives;
        set => SetProperty(ref _associatedDrives, value);
    }

    public string TemperatureFormatted
    {
        get => _temperatureFormatted;
        set => SetProperty(ref _temperatureFormatted, value);
    }

    public double TemperatureC
    {
        get => _temperatureC;
        set
        {
            if (SetProperty(ref _temperatureC, value))
            {
                // The 0 format rounds to whole degrees, so 41.6 becomes "42 °C".
                TemperatureFormatted = $"{value:0} °C";
                // Assigning TemperatureFormatted above already goes through SetProperty, so this
                // raises a second notification for the same property.
                OnPropertyChanged(nameof(TemperatureFormatted));
            }
        }
    }
}
