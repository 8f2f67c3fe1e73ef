using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using iCleaner.Models;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;

namespace iCleaner.Services;

/// <summary>
/// Motor de leitura de sensores (temperatura, clock, tensão, ventoinha, uso, memória, rede,
/// bateria, placa gráfica), baseado no LibreHardwareMonitorLib + driver assinado PawnIO.
///
/// Importante:
///  * Sem o driver PawnIO instalado, `Computer.Open()` pode não encontrar sensores.
///  * A abertura roda em Task.Run para NÃO travar a UI.
/// </summary>
public sealed class SensorMonitor : IDisposable
{
    private readonly Computer _computer;
    /// <summary>
    /// Maps each sensor identifier string to its row, so every sensor adds one row only once and
    /// later updates change that row in place.
    /// </summary>
    private readonly Dictionary<string, SensorRow> _index = new();
    private volatile bool _open;

    public ObservableCollection<SensorRow> Rows { get; } = new();
    public bool IsOpen => _open;

    public SensorMonitor()
    {
        _computer = new Computer
        {
            IsCpuEnabled = true,
            IsGpuEnabled = true,
            IsMemoryEnabled = true,
            IsMotherboardEnabled = true,
            IsStorageEnabled = true,
            IsNetworkEnabled = true,
            IsControllerEnabled = true,
        };
    }

    /// <summary>Abre o driver fora da thread de UI.</summary>
    public Task OpenAsync() => Task.Run(() =>
    {
        try
        {
            _computer.Open();
            _open = true;
            // The first Refresh runs on the pool thread, so rows reach Rows only through the
            // dispatcher. Reading Rows right after OpenAsync can still show it empty.
            Refresh();
        }
        catch { /* ambiente sem driver disponível; a UI mostra o aviso */ }
    });

    /// <summary>Atualiza as leituras.</summary>
    public void Refresh()
    {
        // Does nothing until Open has succeeded. This keeps Refresh callable from a UI timer
        // before the driver is ready.
        if (!_open) return;
        try
        {
            // One refresh at a time: a UI timer tick can arrive while the first refresh from
            // OpenAsync still runs on the pool thread, and _index is not thread-safe.
            lock (_index)
                foreach (var hw in _computer.Hardware)
                    Walk(hw);
        }
        catch { }
    }

    private void Walk(IHardware hw)
    {
        try
        {
            hw.Update();
            foreach (var s in hw.Sensors)
            {
                var id = s.Identifier.ToString();
                if (!_index.TryGetValue(id, out var row))
                {
                    row = new SensorRow
                    {
                        Id = id,
                        Hardware = hw.Name,
                        Category = SensorRow.CategoryName(s.SensorType),
                        Name = s.Name,
                        Type = s.SensorType,
                        HardwareType = hw.HardwareType,
                    };
                    _index[id] = row;
                    // New rows are added on the UI thread because Rows is bound to the view.
                    // _index is filled at once, so a sensor seen again before the add runs is not
                    // added twice.
                    System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() => Rows.Add(row));
                }
                row.Update(s.Value, s.Min, s.Max);
            }

            // Sub-hardware is walked recursively. An exception in one device stops only its own
            // remaining sensors and sub-devices.
            foreach (var sub in hw.SubHardware)
                Walk(sub);
        }
        catch { }
    }

    // ---------- factos para a tela principal (visão resumo) ----------

    /// <summary>Temperatura do pacote da CPU ou, na falta dela, a maior entre os sensores de CPU.</summary>
    public float? CpuTemperature
    {
        get
        {
            // Zero and null readings are filtered out, so a sensor that reports 0 never wins over
            // a real value.
            var all = Rows.Where(r => r.HardwareType == HardwareType.Cpu &&
                                      r.Type == SensorType.Temperature &&
                                      r.RawValue > 0).ToList();
            var main = all.FirstOrDefault(r => r.Name.Contains("Package") || r.Name.Contains("Tctl") || r.Name.Contains("Tdie"));
            if (main?.RawValue is { } t)
                return t;
            return all.Count > 0 ? all.Max(r => r.RawValue) : null;
        }
    }

    public float? CpuLoad => Rows.FirstOrDefault(r =>
        r.HardwareType == HardwareType.Cpu &&
        r.Type == SensorType.Load &&
        r.Name == "CPU Total")?.RawValue;

    public float? CpuPower => Rows.FirstOrDefault(r =>
        r.HardwareType == HardwareType.Cpu &&
        r.Type == SensorType.Power &&
        r.Name.Contains("Package"))?.RawValue;

    public float? GpuTemperature
    {
        get
        {
            var all = Rows.Where(r => IsGpu(r.HardwareType) &&
                                      r.Type == SensorType.Temperature &&
                                      r.RawValue > 0).ToList();
            var main = all.FirstOrDefault(r => r.Name.Contains("Core") || r.Name.Contains("GPU"));
            if (main?.RawValue is { } t)
                return t;
            return all.Count > 0 ? all.Max(r => r.RawValue) : null;
        }
    }

    public float? GpuLoad => Rows.FirstOrDefault(r =>
        IsGpu(r.HardwareType) &&
        r.Type == SensorType.Load &&
        (r.Name == "GPU Core" || r.Name == "GPU"))?.RawValue;

    /// <summary>
    /// Takes the first GPU power sensor of any name. On systems with several GPUs, the choice
    /// follows row order.
    /// </summary>
    public float? GpuPower => Rows.FirstOrDefault(r =>
        IsGpu(r.HardwareType) &&
        r.Type == SensorType.Power)?.RawValue;

    private static bool IsGpu(HardwareType t) =>
        t == HardwareType.GpuNvidia || t == HardwareType.GpuAmd || t == HardwareType.GpuIntel;

    /// <summary>
    /// Verifica a entrada de desinstalação do PawnIO no registro. O driver tem que estar presente no Windows;
    /// sem isso a leitura de LHM retorna vazio mesmo como elevado.
    /// </summary>
    public static bool IsPawnIOInstalled
    {
        get
        {
            try
            {
                // The 64-bit view is opened explicitly, so the lookup reaches the same key
                // whatever the process bitness.
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PawnIO");
                return k is not null;
            }
            catch
            {
                return false;
            }
        }
    }

    public static bool IsElevated
    {
        get
        {
            try
            {
                var id = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }
    }

    public void Dispose()
    {
        if (_open)
        {
            try { _computer.Close(); } catch { }
        }
    }
}
