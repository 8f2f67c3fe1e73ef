// Stand-in for the LibreHardwareMonitorLib package (a hardware-sensor device library), which the
// package registry here does not serve. It holds only the members that SensorMonitor, SensorRow and
// ThermalService call. It reads no device: after Open() it exposes one CPU whose "CPU Total" load
// sensor is measured on each Update() as this process's CPU time over wall time and logical cores.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace LibreHardwareMonitor.Hardware;

public enum HardwareType
{
    Cpu,
    GpuNvidia,
    GpuAmd,
    GpuIntel
}

public enum SensorType
{
    Voltage,
    Current,
    Power,
    Clock,
    Temperature,
    Load,
    Frequency,
    Fan,
    Flow,
    Control,
    Level,
    Factor,
    Data,
    SmallData,
    Throughput,
    Energy,
    Humidity
}

public interface ISensor
{
    string Identifier { get; }
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
    float? Min { get; }
    float? Max { get; }
}

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
}

public class Computer
{
    private readonly List<IHardware> _hardware = new();

    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsNetworkEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }

    public IList<IHardware> Hardware => _hardware;

    public void Open()
    {
        _hardware.Clear();
        // Only IsCpuEnabled has any effect here. The GPU, memory, motherboard, storage, network
        // and controller flags add no hardware, whereas the real library opens those devices when
        // their flags are set.
        if (IsCpuEnabled) _hardware.Add(new ProcessCpu());
    }

    public void Close() => _hardware.Clear();

    private sealed class Sensor : ISensor
    {
        public string Identifier { get; init; } = "";
        public string Name { get; init; } = "";
        public SensorType SensorType { get; init; }
        public float? Value { get; private set; }
        public float? Min { get; private set; }
        public float? Max { get; private set; }

        public void Set(float value)
        {
            Value = value;
            Min = Min is { } min ? Math.Min(min, value) : value;
            Max = Max is { } max ? Math.Max(max, value) : value;
        }
    }

    private sealed class ProcessCpu : IHardware
    {
        private readonly Sensor _total = new() { Identifier = "/cpu/0/load/0", Name = "CPU Total", SensorType = SensorType.Load };
        private readonly Stopwatch _wall = Stopwatch.StartNew();
        private TimeSpan _lastCpu = Process.GetCurrentProcess().TotalProcessorTime;
        private TimeSpan _lastWall = TimeSpan.Zero;

        public string Name => "CPU";
        public HardwareType HardwareType => HardwareType.Cpu;
        /// <summary>
        /// Here the CPU lists one sensor. In the real library the CPU hardware also lists per-core
        /// load and clock sensors.
        /// </summary>
        public ISensor[] Sensors => new ISensor[] { _total };
        public IHardware[] SubHardware => Array.Empty<IHardware>();

        public void Update()
        {
            var cpu = Process.GetCurrentProcess().TotalProcessorTime;
            var wall = _wall.Elapsed;
            double wallMs = (wall - _lastWall).TotalMilliseconds * Environment.ProcessorCount;
            if (wallMs <= 0) return;
            _total.Set((float)Math.Clamp((cpu - _lastCpu).TotalMilliseconds / wallMs * 100.0, 0.0, 100.0));
            _lastCpu = cpu;
            _lastWall = wall;
        }
    }
}
