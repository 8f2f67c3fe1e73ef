using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using iCleaner.Models;

namespace iCleaner.Services
{
    /// <summary>
    /// Diagnóstico avançado de hardware (aba Hardware Pro): árvore de componentes, slots de RAM,
    /// S.M.A.R.T. dos discos, bateria, gargalo CPU/GPU, drivers e links dos fabricantes. As
    /// leituras de processador, memória e discos reaproveitam o HardwareDiagnosticsService.
    /// </summary>
    public class HardwareProService
    {
        private readonly HardwareDiagnosticsService _diagnostics = new();

        public async Task<List<HardwareCategoryNode>> GetSystemComponentTreeAsync()
        {
            var info = await _diagnostics.GetSystemHardwareInfoAsync();
            return await Task.Run(() =>
            {
                var tree = new List<HardwareCategoryNode>
                {
                    Category("Processador", Device(info.CpuName,
                        ("Fabricante", info.CpuManufacturer), ("Núcleos", info.CpuCores.ToString()), ("Threads", info.CpuThreads.ToString()),
                        ("Clock", info.CpuClockSpeed), ("Arquitetura", info.CpuArchitecture), ("Temperatura", info.CpuTemperatureString))),
                    Category("Placa-Mãe & BIOS",
                        Device($"{info.MotherboardManufacturer} {info.MotherboardModel}".Trim(), ("Fabricante", info.MotherboardManufacturer), ("Modelo", info.MotherboardModel)),
                        Device("BIOS", ("Fabricante", info.BiosVendor), ("Versão", info.BiosVersion), ("Data", info.BiosDate))),
                    Category("Memória RAM", Device("Memória do Sistema",
                        ("Total", info.RamTotal), ("Em uso", info.RamUsed), ("Livre", info.RamFree), ("Velocidade", info.RamSpeed), ("Módulos", info.RamSlots))),
                    Category("Placa de Vídeo", Device(info.GpuName,
                        ("Driver", info.GpuDriverVersion), ("Memória", info.GpuMemory), ("Resolução", info.GpuResolution))),
                    Category("Armazenamento", info.PhysicalDisks.Select(d => Device(d.Model,
                        ("Tipo", d.MediaType), ("Capacidade", d.SizeFormatted), ("Saúde", $"{d.HealthStatus} ({d.HealthPercentageDisplay})"),
                        ("Temperatura", d.TemperatureFormatted), ("Unidades", d.AssociatedDrives))).ToArray()),
                    Category("Rede", info.NetworkAdapters.Select(a => Device(a.Description,
                        ("Nome", a.Name), ("Endereço MAC", a.MacAddress), ("IPv4", a.IpAddress), ("Status", a.Status))).ToArray()),
                    Category("Som", ReadSoundDevices())
                };
                return tree;
            });
        }

        public async Task<List<RamSlotItem>> GetRamSlotsAsync()
        {
            return await Task.Run(() =>
            {
                var slots = new List<RamSlotItem>();
                int boardSlots = 0;
                try
                {
                    using var arrays = new ManagementObjectSearcher("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray");
                    foreach (var mo in arrays.Get()) boardSlots += Convert.ToInt32(mo["MemoryDevices"] ?? 0);

                    using var modules = new ManagementObjectSearcher("SELECT DeviceLocator, BankLabel, Capacity, Speed, ConfiguredClockSpeed, Manufacturer, PartNumber FROM Win32_PhysicalMemory");
                    foreach (var mo in modules.Get())
                    {
                        var speed = mo["ConfiguredClockSpeed"] ?? mo["Speed"];
                        slots.Add(new RamSlotItem
                        {
                            SlotName = $"{mo["DeviceLocator"]} {mo["BankLabel"]}".Trim(),
                            CapacityDisplay = CleanRule.FormatBytes(Convert.ToInt64(mo["Capacity"] ?? 0)),
                            SpeedDisplay = speed != null ? $"{speed} MHz" : "—",
                            Manufacturer = mo["Manufacturer"]?.ToString()?.Trim() ?? "—",
                            PartNumber = mo["PartNumber"]?.ToString()?.Trim() ?? "—"
                        });
                    }
                }
                catch { }

                // The board reports how many sockets it has; the ones without a module are empty.
                for (int i = slots.Count; i < boardSlots; i++)
                    slots.Add(new RamSlotItem { SlotName = $"Slot {i + 1}", IsEmpty = true, CapacityDisplay = "Vazio" });
                return slots;
            });
        }

        /// <summary>
        /// Disk list and health from HardwareDiagnosticsService, completed with identity and the
        /// storage reliability counters (power-on hours, wear). The counters carry no written-data
        /// or reallocated-sector figures, so those stay "—".
        /// </summary>
        public async Task<List<DiskSmartItem>> GetDiskSmartDiagnosticsAsync()
        {
            return await Task.Run(() =>
            {
                var info = new SystemHardwareInfo();
                try { _diagnostics.ReadPhysicalDisksHealth(info); } catch { }

                var identity = QueryByDeviceId("SELECT DeviceId, SerialNumber, FirmwareVersion, BusType FROM MSFT_PhysicalDisk");
                var counters = QueryByDeviceId("SELECT DeviceId, PowerOnHours, Wear FROM MSFT_StorageReliabilityCounter");

                var disks = new List<DiskSmartItem>();
                int index = 0;
                foreach (var disk in info.PhysicalDisks)
                {
                    string id = disk.DeviceId.Replace("Disco #", "");
                    identity.TryGetValue(id, out var ident);
                    counters.TryGetValue(id, out var counter);

                    double? wear = counter?["Wear"] is { } w && double.TryParse(w.ToString(), out var wv) && wv <= 100 ? wv : null;
                    var verdict = disk.HealthStatus switch
                    {
                        "Crítico" => DiskHealthVerdict.Critical,
                        "Alerta" => DiskHealthVerdict.Warning,
                        "Saudável" => DiskHealthVerdict.Healthy,
                        _ => DiskHealthVerdict.Unknown
                    };

                    disks.Add(new DiskSmartItem
                    {
                        Index = index++,
                        Verdict = verdict,
                        Model = disk.Model,
                        Serial = ident?["SerialNumber"]?.ToString()?.Trim() ?? "—",
                        Firmware = ident?["FirmwareVersion"]?.ToString()?.Trim() ?? "—",
                        BusType = BusTypeName(Convert.ToInt32(ident?["BusType"] ?? 0)),
                        SizeDisplay = disk.SizeFormatted,
                        PowerOnHoursDisplay = counter?["PowerOnHours"] is { } h ? $"{h} h" : "—",
                        TemperatureDisplay = disk.TemperatureFormatted,
                        TBWDisplay = "—",
                        ReallocatedSectors = "—",
                        WearLevelPercent = wear,
                        PartitionsDisplay = string.IsNullOrEmpty(disk.AssociatedDrives) ? "—" : disk.AssociatedDrives.Replace("Unidade: ", ""),
                        StatusExplanation = verdict switch
                        {
                            DiskHealthVerdict.Healthy => $"O Windows não relata falhas neste disco ({disk.HealthDetail}).",
                            DiskHealthVerdict.Warning => $"O disco apresenta desgaste ou alertas S.M.A.R.T. ({disk.HealthDetail}). Faça backup e acompanhe.",
                            DiskHealthVerdict.Critical => $"Falha iminente relatada ({disk.HealthDetail}). Faça backup imediatamente e substitua o disco.",
                            _ => "O Windows não forneceu dados de saúde para este disco."
                        }
                    });
                }
                return disks;
            });
        }

        public async Task<BatteryInfoItem> GetBatteryAndPowerInfoAsync()
        {
            return await Task.Run(() =>
            {
                var battery = new BatteryInfoItem { StatusText = "Não aplicável (Desktop)", AdviceText = "Nenhuma bateria detectada: este computador funciona ligado à tomada." };
                try
                {
                    using var searcher = new ManagementObjectSearcher("SELECT EstimatedChargeRemaining, BatteryStatus, Chemistry FROM Win32_Battery");
                    foreach (var mo in searcher.Get())
                    {
                        battery.HasBattery = true;
                        battery.ChargePercent = Convert.ToInt32(mo["EstimatedChargeRemaining"] ?? 0);
                        int status = Convert.ToInt32(mo["BatteryStatus"] ?? 0);
                        // BatteryStatus 2 (AC), 3 (full) and 6 to 9 (charging) mean the charger is connected.
                        battery.IsOnAcPower = status is 2 or 3 or (>= 6 and <= 9);
                        battery.StatusText = battery.IsOnAcPower ? "Conectado à Tomada (AC)" : "Descarregando (Na Bateria)";
                        battery.Chemistry = Convert.ToInt32(mo["Chemistry"] ?? 0) switch
                        {
                            3 => "Chumbo-Ácido",
                            4 => "Níquel-Cádmio",
                            5 => "Níquel-Metal Hidreto",
                            6 => "Íons de Lítio (Li-ion)",
                            8 => "Polímero de Lítio (Li-Po)",
                            _ => "Desconhecida"
                        };
                        break;
                    }
                }
                catch { }

                if (battery.HasBattery)
                {
                    battery.DesignedCapacityMWh = ReadWmiLong("BatteryStaticData", "DesignedCapacity");
                    battery.FullChargeCapacityMWh = ReadWmiLong("BatteryFullChargedCapacity", "FullChargedCapacity");
                    long cycles = ReadWmiLong("BatteryCycleCount", "CycleCount");
                    battery.CycleCountDisplay = cycles > 0 ? $"{cycles} ciclos" : "—";

                    if (battery.DesignedCapacityMWh > 0 && battery.FullChargeCapacityMWh > 0)
                        battery.WearLevelPercent = Math.Round(Math.Max(0, 100.0 - battery.FullChargeCapacityMWh * 100.0 / battery.DesignedCapacityMWh), 1);

                    // Text and both badge colours are set together so the badge matches its label.
                    if (battery.WearLevelPercent >= 40)
                    {
                        battery.WearVerdictText = "SUBSTITUIR";
                        battery.WearBadgeBackground = "#7F1D1D";
                        battery.WearBadgeForeground = "#FCA5A5";
                        battery.AdviceText = $"A bateria perdeu {battery.WearLevelPercent:0.#}% da capacidade original. Considere substituí-la.";
                    }
                    else if (battery.WearLevelPercent >= 20)
                    {
                        battery.WearVerdictText = "DESGASTE MODERADO";
                        battery.WearBadgeBackground = "#78350F";
                        battery.WearBadgeForeground = "#FCD34D";
                        battery.AdviceText = "Desgaste moderado: evite descargas completas e calor excessivo para prolongar a vida útil.";
                    }
                    else
                    {
                        battery.AdviceText = "Bateria saudável. Mantenha a carga entre 20% e 80% sempre que possível.";
                    }
                }

                try
                {
                    using var plans = new ManagementObjectSearcher(@"root\cimv2\power", "SELECT ElementName FROM Win32_PowerPlan WHERE IsActive = TRUE");
                    foreach (var mo in plans.Get()) battery.ActivePowerPlan = mo["ElementName"]?.ToString() ?? battery.ActivePowerPlan;
                }
                catch { }
                return battery;
            });
        }

        public Task<List<HardwareDriverItem>> GetInstalledDriversAsync() => new SystemToolsService().GetDriversListAsync();

        /// <summary>
        /// Places the CPU and the GPU on a 1–5 tier from their names and compares the tiers: two
        /// or more apart is a bottleneck, one apart a slight one. A name it cannot place gives an
        /// "unavailable" verdict.
        /// </summary>
        public BottleneckResult AnalyzeBottleneck(string cpuName, string gpuName)
        {
            var result = new BottleneckResult { CpuName = cpuName, GpuName = gpuName };
            int cpu = CpuTier(cpuName);
            int gpu = GpuTier(gpuName);

            if (cpu == 0 || gpu == 0)
            {
                result.BalanceVerdictTitle = "Análise Indisponível";
                result.BalanceVerdictColor = "#94A3B8";
                result.LimiterText = cpu == 0 ? "Processador não reconhecido" : "Placa de vídeo não reconhecida";
                result.AdviceText = "Não foi possível classificar este hardware; a análise de gargalo não se aplica.";
                result.Resolution1080pStatus = result.Resolution1440pStatus = result.Resolution4kStatus = "—";
                return result;
            }

            int diff = gpu - cpu;
            if (diff >= 1)
            {
                result.BalanceVerdictTitle = diff >= 2 ? "Gargalo de Processador" : "Leve Gargalo de Processador";
                result.BalanceVerdictColor = diff >= 2 ? "#EF4444" : "#F59E0B";
                result.LimiterText = "O processador (CPU) limita o desempenho da placa de vídeo";
                result.AdviceText = "Jogue em resoluções mais altas para aproveitar a GPU ou considere um processador mais forte.";
                result.Resolution1080pStatus = "CPU Bound (Gargalo)";
                result.Resolution1440pStatus = diff >= 2 ? "CPU Bound (Moderado)" : "Equilibrado";
                result.Resolution4kStatus = "GPU Bound (Ideal)";
            }
            else if (diff <= -1)
            {
                result.BalanceVerdictTitle = diff <= -2 ? "Gargalo de Placa de Vídeo" : "Leve Gargalo de Placa de Vídeo";
                result.BalanceVerdictColor = diff <= -2 ? "#EF4444" : "#F59E0B";
                result.LimiterText = "A placa de vídeo (GPU) limita o desempenho do processador";
                result.AdviceText = "Reduza a resolução ou a qualidade gráfica, ou considere uma placa de vídeo mais forte.";
                result.Resolution1080pStatus = "GPU Bound";
                result.Resolution1440pStatus = "GPU Bound (Forte)";
                result.Resolution4kStatus = "GPU Bound (Total)";
            }
            else
            {
                result.AdviceText = "Processador e placa de vídeo estão na mesma faixa de desempenho.";
            }
            return result;
        }

        public List<MakerLinkItem> GetManufacturerLinks() => new()
        {
            new MakerLinkItem { Name = "NVIDIA", Description = "Drivers GeForce / RTX", Url = "https://www.nvidia.com/pt-br/drivers/" },
            new MakerLinkItem { Name = "AMD", Description = "Drivers Radeon e chipsets Ryzen", Url = "https://www.amd.com/pt/support/download/drivers.html" },
            new MakerLinkItem { Name = "Intel", Description = "Assistente de Driver e Suporte", Url = "https://www.intel.com.br/content/www/br/pt/support/detect.html" },
            new MakerLinkItem { Name = "Dell", Description = "Drivers e downloads", Url = "https://www.dell.com/support/home/pt-br" },
            new MakerLinkItem { Name = "HP", Description = "Software e drivers", Url = "https://support.hp.com/br-pt/drivers" },
            new MakerLinkItem { Name = "Lenovo", Description = "Suporte e drivers", Url = "https://pcsupport.lenovo.com/br/pt/" },
            new MakerLinkItem { Name = "ASUS", Description = "Central de downloads", Url = "https://www.asus.com/br/support/download-center/" },
            new MakerLinkItem { Name = "MSI", Description = "Drivers e BIOS", Url = "https://br.msi.com/support/download" },
            new MakerLinkItem { Name = "Gigabyte", Description = "Drivers e BIOS", Url = "https://www.gigabyte.com/br/Support" }
        };

        public async Task<(bool, string)> ExportDriversAsync(string folder)
        {
            return await Task.Run<(bool, string)>(() =>
            {
                var log = new StringBuilder();
                try
                {
                    int code = SystemToolsService.RunTool("DISM.exe", $"/online /export-driver /destination:\"{folder}\"", log, null);
                    return code == 0
                        ? (true, $"Drivers exportados com sucesso para:\n{folder}")
                        : (false, $"O DISM não exportou os drivers (código {code}).\n{log.ToString().Trim()}");
                }
                catch (Exception ex)
                {
                    return (false, "Não foi possível executar o DISM: " + ex.Message);
                }
            });
        }

        private static int CpuTier(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return 0;
            if (Regex.IsMatch(name, "Threadripper|Xeon W", RegexOptions.IgnoreCase)) return 5;
            if (Regex.IsMatch(name, "Celeron|Pentium|Athlon|Atom", RegexOptions.IgnoreCase)) return 1;

            // Intel Core iN-GGxxx / Core Ultra N, AMD Ryzen N GGxx: the class (3/5/7/9) sets the
            // tier, the generation moves it one step up or down.
            var intel = Regex.Match(name, @"\bi([3579])-(\d{4,5})", RegexOptions.IgnoreCase);
            if (intel.Success)
            {
                // "12400" and mobile "1165G7" carry a two-digit generation, "8400" a single digit.
                string model = intel.Groups[2].Value;
                int gen = model.Length == 5 || model[0] == '1' ? int.Parse(model.Substring(0, 2)) : model[0] - '0';
                return Tier(ClassScore(intel.Groups[1].Value[0]) + (gen >= 12 ? 1 : gen >= 8 ? 0 : -1));
            }
            var ultra = Regex.Match(name, @"Ultra ([579])\b", RegexOptions.IgnoreCase);
            if (ultra.Success) return Tier(ClassScore(ultra.Groups[1].Value[0]) + 1);
            var ryzen = Regex.Match(name, @"Ryzen (?:AI )?([3579])\s+(?:PRO\s+)?(\d)\d{3}", RegexOptions.IgnoreCase);
            if (ryzen.Success)
            {
                int series = ryzen.Groups[2].Value[0] - '0';
                return Tier(ClassScore(ryzen.Groups[1].Value[0]) + (series >= 5 ? 1 : series >= 3 ? 0 : -1));
            }
            return 0;
        }

        private static int GpuTier(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return 0;
            var nvidia = Regex.Match(name, @"(?:RTX|GTX)\s*(\d{3,4})", RegexOptions.IgnoreCase);
            if (nvidia.Success)
            {
                int number = int.Parse(nvidia.Groups[1].Value);
                int gen = number / 100;
                int cls = number % 100;
                int score = cls >= 80 ? 4 : cls >= 70 ? 3 : cls >= 60 ? 2 : cls >= 50 ? 1 : 0;
                return Tier(score + (gen >= 50 ? 2 : gen >= 30 ? 1 : gen >= 16 ? 0 : -1));
            }
            var radeon = Regex.Match(name, @"RX\s*(\d{3,4})", RegexOptions.IgnoreCase);
            if (radeon.Success)
            {
                int number = int.Parse(radeon.Groups[1].Value);
                int gen = number >= 1000 ? number / 1000 : 0;
                int cls = number >= 1000 ? number / 100 % 10 : number / 10 % 10;
                int score = cls >= 9 ? 4 : cls >= 7 ? 3 : cls >= 6 ? 2 : cls >= 5 ? 1 : 0;
                return Tier(score + (gen >= 6 ? 1 : gen == 5 ? 0 : -1));
            }
            var arc = Regex.Match(name, @"Arc\s*([AB])(\d)", RegexOptions.IgnoreCase);
            if (arc.Success) return arc.Groups[2].Value[0] >= '7' || arc.Groups[1].Value.Equals("B", StringComparison.OrdinalIgnoreCase) ? 3 : 2;
            if (Regex.IsMatch(name, @"UHD|Iris|HD Graphics|Radeon\(TM\) Graphics|Radeon Graphics|Vega", RegexOptions.IgnoreCase)) return 1;
            return 0;
        }

        private static int ClassScore(char cls) => cls switch { '9' => 4, '7' => 3, '5' => 2, _ => 1 };

        private static int Tier(int score) => Math.Clamp(score, 1, 5);

        private static HardwareCategoryNode Category(string name, params HardwareCategoryNode[] devices) =>
            new() { Name = name, Children = devices.ToList() };

        private static HardwareCategoryNode Device(string name, params (string Key, string Value)[] properties) => new()
        {
            Name = string.IsNullOrWhiteSpace(name) ? "Dispositivo" : name,
            Properties = properties.Where(p => !string.IsNullOrWhiteSpace(p.Value))
                .Select(p => new KeyValuePair<string, string>(p.Key, p.Value)).ToList()
        };

        private static HardwareCategoryNode[] ReadSoundDevices()
        {
            var devices = new List<HardwareCategoryNode>();
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Name, Manufacturer, Status FROM Win32_SoundDevice");
                foreach (var mo in searcher.Get())
                    devices.Add(Device(mo["Name"]?.ToString() ?? "", ("Fabricante", mo["Manufacturer"]?.ToString() ?? ""), ("Status", mo["Status"]?.ToString() ?? "")));
            }
            catch { }
            return devices.ToArray();
        }

        private static Dictionary<string, ManagementBaseObject> QueryByDeviceId(string query)
        {
            var map = new Dictionary<string, ManagementBaseObject>();
            try
            {
                using var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", query);
                foreach (var mo in searcher.Get())
                {
                    var id = mo["DeviceId"]?.ToString();
                    if (!string.IsNullOrEmpty(id)) map[id] = mo;
                }
            }
            catch { }
            return map;
        }

        internal static long ReadWmiLong(string wmiClass, string property)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher(@"root\wmi", $"SELECT {property} FROM {wmiClass}");
                foreach (var mo in searcher.Get()) return Convert.ToInt64(mo[property] ?? 0);
            }
            catch { }
            return 0;
        }

        private static string BusTypeName(int busType) => busType switch
        {
            3 => "ATA",
            7 => "USB",
            8 => "RAID",
            10 => "SAS",
            11 => "SATA",
            12 => "SD",
            17 => "NVMe",
            _ => "—"
        };
    }
}
