/*
 * Gathers a snapshot of the machine's CPU, memory, GPU, board and firmware, operating system,
 * drives, network adapters and battery as bindable properties for display. Most values are
 * preformatted text filled in from outside, while core counts, usage percentages and battery
 * charge are held as numbers. The only derived pair is CPU temperature, whose setter also rewrites
 * its text form. All collections can be replaced through their setters, but only the two
 * ObservableCollection ones announce in-place item changes.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace iCleaner.Models
{
    public class SystemHardwareInfo : ObservableObject
    {
        // CPU Info
        private string _cpuName = "Carregando...";
        /// <summary>
        /// The CPU and GPU name fields start as a loading label so the view shows something before
        /// data arrives; the other text fields start empty.
        /// </summary>
        public string CpuName
        {
            get => _cpuName;
            set => SetProperty(ref _cpuName, value);
        }

        private string _cpuManufacturer = string.Empty;
        public string CpuManufacturer
        {
            get => _cpuManufacturer;
            set => SetProperty(ref _cpuManufacturer, value);
        }

        /// <summary>
        /// Core and thread counts start at zero until filled in.
        /// </summary>
        private int _cpuCores = 0;
        public int CpuCores
        {
            get => _cpuCores;
            set => SetProperty(ref _cpuCores, value);
        }

        private int _cpuThreads = 0;
        public int CpuThreads
        {
            get => _cpuThreads;
            set => SetProperty(ref _cpuThreads, value);
        }

        private string _cpuClockSpeed = string.Empty;
        public string CpuClockSpeed
        {
            get => _cpuClockSpeed;
            set => SetProperty(ref _cpuClockSpeed, value);
        }

        private string _cpuArchitecture = string.Empty;
        public string CpuArchitecture
        {
            get => _cpuArchitecture;
            set => SetProperty(ref _cpuArchitecture, value);
        }

        private double _cpuTemperature = 0.0;
        public double CpuTemperature
        {
            get => _cpuTemperature;
            // When the temperature truly changes, the setter writes the text through the
            // CpuTemperatureString setter and then raises that property's notice explicitly as
            // well, so 45.67 gives "45.7 °C". Setting 0 first changes nothing, because the field
            // already holds 0, so the text stays "N/A".
            set { if (SetProperty(ref _cpuTemperature, value)) { CpuTemperatureString = $"{value:0.#} °C"; OnPropertyChanged(nameof(CpuTemperatureString)); } }
        }

        /// <summary>
        /// This text can also be set directly, and it then no longer matches CpuTemperature until
        /// the next temperature change.
        /// </summary>
        private string _cpuTemperatureString = "N/A";
        public string CpuTemperatureString
        {
            get => _cpuTemperatureString;
            set => SetProperty(ref _cpuTemperatureString, value);
        }

        /// <summary>
        /// The CPU and RAM usage percentages are plain doubles with no clamping to 0–100 here.
        /// </summary>
        private double _cpuUsagePercentage = 0.0;
        public double CpuUsagePercentage
        {
            get => _cpuUsagePercentage;
            set => SetProperty(ref _cpuUsagePercentage, value);
        }

        /// <summary>
        /// Assigning a different collection raises a notice for ThermalZones, and assigning the
        /// same instance again raises nothing. Adding or removing items in the current collection
        /// raises collection notices instead.
        /// </summary>
        private ObservableCollection<ThermalZoneItem> _thermalZones = new();
        public ObservableCollection<ThermalZoneItem> ThermalZones
        {
            get => _thermalZones;
            set => SetProperty(ref _thermalZones, value);
        }

        // RAM Info
        private string _ramTotal = string.Empty;
        /// <summary>
        /// RAM figures are kept as text, so any unit formatting happens before they are assigned;
        /// only the usage percentage is numeric.
        /// </summary>
        public string RamTotal
        {
            get => _ramTotal;
            set => SetProperty(ref _ramTotal, value);
        }

        private string _ramUsed = string.Empty;
        public string RamUsed
        {
            get => _ramUsed;
            set => SetProperty(ref _ramUsed, value);
        }

        private string _ramFree = string.Empty;
        public string RamFree
        {
            get => _ramFree;
            set => SetProperty(ref _ramFree, value);
        }

        private double _ramUsagePercentage = 0.0;
        public double RamUsagePercentage
        {
            get => _ramUsagePercentage;
            set => SetProperty(ref _ramUsagePercentage, value);
        }

        private string _ramSpeed = string.Empty;
        public string RamSpeed
        {
            get => _ramSpeed;
            set => SetProperty(ref _ramSpeed, value);
        }

        private string _ramSlots = string.Empty;
        public string RamSlots
        {
            get => _ramSlots;
            set => SetProperty(ref _ramSlots, value);
        }

        // GPU Info
        private string _gpuName = "Carregando...";
        public string GpuName
        {
            get => _gpuName;
            set => SetProperty(ref _gpuName, value);
        }

        private string _gpuDriverVersion = string.Empty;
        public string GpuDriverVersion
        {
            get => _gpuDriverVersion;
            set => SetProperty(ref _gpuDriverVersion, value);
        }

        private string _gpuMemory = string.Empty;
        public string GpuMemory
        {
            get => _gpuMemory;
            set => SetProperty(ref _gpuMemory, value);
        }

        private string _gpuResolution = string.Empty;
        public string GpuResolution
        {
            get => _gpuResolution;
            set => SetProperty(ref _gpuResolution, value);
        }

        // Motherboard & BIOS Info
        private string _motherboardManufacturer = string.Empty;
        public string MotherboardManufacturer
        {
            get => _motherboardManufacturer;
            set => SetProperty(ref _motherboardManufacturer, value);
        }

        private string _motherboardModel = string.Empty;
        public string MotherboardModel
        {
            get => _motherboardModel;
            set => SetProperty(ref _motherboardModel, value);
        }

        private string _biosVendor = string.Empty;
        public string BiosVendor
        {
            get => _biosVendor;
            set => SetProperty(ref _biosVendor, value);
        }

        private string _biosVersion = string.Empty;
        public string BiosVersion
        {
            get => _biosVersion;
            set => SetProperty(ref _biosVersion, value);
        }

        private string _biosDate = string.Empty;
        public string BiosDate
        {
            get => _biosDate;
            set => SetProperty(ref _biosDate, value);
        }

        // OS Info
        private string _osName = string.Empty;
        public string OsName
        {
            get => _osName;
            set => SetProperty(ref _osName, value);
        }

        private string _osVersion = string.Empty;
        public string OsVersion
        {
            get => _osVersion;
            set => SetProperty(ref _osVersion, value);
        }

        private string _osBuild = string.Empty;
        public string OsBuild
        {
            get => _osBuild;
            set => SetProperty(ref _osBuild, value);
        }

        private string _osArchitecture = string.Empty;
        public string OsArchitecture
        {
            get => _osArchitecture;
            set => SetProperty(ref _osArchitecture, value);
        }

        private string _systemUptime = string.Empty;
        public string SystemUptime
        {
            get => _systemUptime;
            set => SetProperty(ref _systemUptime, value);
        }

        private string _computerName = string.Empty;
        public string ComputerName
        {
            get => _computerName;
            set => SetProperty(ref _computerName, value);
        }

        private string _userName = string.Empty;
        public string UserName
        {
            get => _userName;
            set => SetProperty(ref _userName, value);
        }

        private List<DriveInfoItem> _drives = new();
        /// <summary>
        /// Drives and NetworkAdapters are plain lists, so adding to them in place raises no notice
        /// and a view sees changes only when a new list is assigned. Equality on lists is by
        /// reference, so assigning the same list again also raises nothing.
        /// </summary>
        public List<DriveInfoItem> Drives
        {
            get => _drives;
            set => SetProperty(ref _drives, value);
        }

        private ObservableCollection<PhysicalDiskHealthItem> _physicalDisks = new();
        /// <summary>
        /// PhysicalDisks is an ObservableCollection like ThermalZones, so in-place changes are
        /// announced through the collection itself.
        /// </summary>
        public ObservableCollection<PhysicalDiskHealthItem> PhysicalDisks
        {
            get => _physicalDisks;
            set => SetProperty(ref _physicalDisks, value);
        }

        private List<NetworkAdapterItem> _networkAdapters = new();
        public List<NetworkAdapterItem> NetworkAdapters
        {
            get => _networkAdapters;
            set => SetProperty(ref _networkAdapters, value);
        }

        // Battery & Health
        private bool _hasBattery;
        /// <summary>
        /// HasBattery starts false while the status text describes a desktop and the health text
        /// reads fully healthy. These three are independent, so code that detects a battery must
        /// set each one. BatteryChargePercent is an int that starts at zero.
        /// </summary>
        public bool HasBattery
        {
            get => _hasBattery;
            set => SetProperty(ref _hasBattery, value);
        }

        private int _batteryChargePercent;
        public int BatteryChargePercent
        {
            get => _batteryChargePercent;
            set => SetProperty(ref _batteryChargePercent, value);
        }

        private string _batteryStatusText = "Não aplicável (Desktop)";
        public string BatteryStatusText
        {
            get => _batteryStatusText;
            set => SetProperty(ref _batteryStatusText, value);
        }

        private string _batteryHealthText = "100% OK";
        public string BatteryHealthText
        {
            get => _batteryHealthText;
            set => SetProperty(ref _batteryHealthText, value);
        }
    }
}
