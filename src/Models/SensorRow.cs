/*
 * Wraps one hardware sensor reading for display. Identity fields are fixed at creation through
 * init, while Update swaps in the current, minimum and maximum values together and raises change
 * notices for their formatted text. Order gives a sort key by sensor type, Format turns a raw
 * value into text with a unit chosen by that type, and CategoryName maps a type to a group label.
 */
using System;
using System.ComponentModel;
using LibreHardwareMonitor.Hardware;

namespace iCleaner.Models;

public class SensorRow : INotifyPropertyChanged
{
    public string Id { get; init; } = "";
    public SensorType Type { get; init; }
    public HardwareType HardwareType { get; init; }
    public string Hardware { get; init; } = "";
    public string Category { get; init; } = "";
    public string Name { get; init; } = "";

    private float? _value;
    private float? _min;
    private float? _max;

    /// <summary>
    /// Exposes the current reading without formatting; it is null until a value has been supplied.
    /// </summary>
    public float? RawValue => _value;

    /// <summary>
    /// Types not listed, such as Level or Humidity, all share the last key 11, so they sort
    /// together after the listed ones.
    /// </summary>
    public int Order => Type switch
    {
        SensorType.Clock => 0,
        SensorType.Temperature => 1,
        SensorType.Load => 2,
        SensorType.Fan => 3,
        SensorType.Control => 4,
        SensorType.Power => 5,
        SensorType.Voltage => 6,
        SensorType.Current => 7,
        SensorType.SmallData => 8,
        SensorType.Data => 9,
        SensorType.Throughput => 10,
        _ => 11,
    };

    public string Value => Format(_value);
    public string Min => Format(_min);
    public string Max => Format(_max);

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// All three values are replaced even when unchanged, and notices for Value, Min and Max go out
    /// on every call. RawValue gets no notice of its own.
    /// </summary>
    public void Update(float? value, float? min, float? max)
    {
        _value = value; _min = min; _max = max;
        PropertyChanged?.Invoke(this, new(nameof(Value)));
        PropertyChanged?.Invoke(this, new(nameof(Min)));
        PropertyChanged?.Invoke(this, new(nameof(Max)));
    }

    private string Format(float? v)
    {
        // A missing value shows as a dash. Throughput is divided by 1,048,576, so 5,242,880
        // becomes "5 MB/s", and a temperature of 45.67 shows as "45.7 °C" using the current
        // culture's decimal separator.
        if (v is null) return "—";
        return Type switch
        {
            SensorType.Temperature => $"{v.Value:0.#} °C",
            SensorType.Load or SensorType.Control or SensorType.Level or SensorType.Humidity => $"{v.Value:0.#} %",
            SensorType.Clock => $"{v.Value:0} MHz",
            SensorType.Power => $"{v.Value:0.#} W",
            SensorType.Voltage => $"{v.Value:0.###} V",
            SensorType.Current => $"{v.Value:0.###} A",
            SensorType.Fan => $"{v.Value:0} RPM",
            SensorType.Flow => $"{v.Value:0.#} L/h",
            SensorType.Frequency => $"{v.Value:0.#} Hz",
            SensorType.Data => $"{v.Value:0.##} GB",
            SensorType.SmallData => $"{v.Value:0.#} MB",
            SensorType.Throughput => $"{v.Value / 1_048_576f:0.##} MB/s",
            SensorType.Energy => $"{v.Value:0.#} mWh",
            _ => $"{v.Value:0.##}",
        };
    }

    /// <summary>
    /// Data and SmallData share one label, and any type not listed falls back to the enum's own
    /// name.
    /// </summary>
    public static string CategoryName(SensorType t) => t switch
    {
        SensorType.Temperature => "Temperatura",
        SensorType.Load => "Carga",
        SensorType.Clock => "Clock",
        SensorType.Power => "Consumo",
        SensorType.Voltage => "Tensão",
        SensorType.Current => "Corrente",
        SensorType.Fan => "Ventoinhas",
        SensorType.Control => "Controle",
        SensorType.Level => "Nível",
        SensorType.Data or SensorType.SmallData => "Dados",
        SensorType.Throughput => "Taxa",
        SensorType.Frequency => "Frequência",
        SensorType.Energy => "Energia",
        SensorType.Flow => "Fluxo",
        SensorType.Humidity => "Umidade",
        SensorType.Factor => "Fator",
        _ => t.ToString(),
    };
}
