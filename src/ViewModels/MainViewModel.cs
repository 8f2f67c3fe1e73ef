/*
 * Backs the main WPF window as one view model. The constructor builds the services, and the view
 * binds to properties that notify through SetProperty and OnPropertyChanged. Each user action is a
 * RelayCommand that calls one of the private methods below. SelectedTabIndex is the main switch:
 * every real change goes to OnTabChanged, which starts or stops three one-second DispatcherTimers
 * (hardware sensors, network center, hardware pro) and loads a tab's data. Many long operations
 * set IsBusy on entry and clear it in finally, and several return at once when it is already set.
 * The rule-based cleans store a CleanHistoryRecord through DatabaseService and then reload the
 * lifetime totals.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Data;
using iCleaner.Models;
using iCleaner.Services;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace iCleaner.ViewModels
{
    /// <summary>
    /// Holds the state of every tab. The notifying setters share one pattern: SetProperty stores
    /// the value, and only when it returns true are the computed properties that depend on it
    /// announced. Setting an equal value therefore raises nothing further and, for
    /// SelectedTabIndex, triggers no loading.
    /// </summary>
    public class MainViewModel : ObservableObject
    {
        /// <summary>
        /// These services are created once in the constructor and never replaced. _cleanEngine,
        /// _databaseService and _systemTools are also handed to the ScheduledCleaningService, so
        /// manual cleans and scheduled cleans run on the same instances.
        /// </summary>
        private readonly CleanEngineService _cleanEngine;
        private readonly HardwareDiagnosticsService _hardwareDiagnostics;
        private readonly DatabaseService _databaseService;
        private readonly SystemToolsService _systemTools;
        private readonly MalwareScannerService _malwareScanner;

        /// <summary>
        /// Written only through SelectedTabIndex, so every change passes through OnTabChanged and
        /// its timers and loads.
        /// </summary>
        private int _selectedTabIndex;
        private bool _isBusy;
        private double _progressValue;
        private long _totalBytesToClean;
        private int _totalItemsToClean;
        private int _lifetimeSessions;
        /// <summary>
        /// Custom clean sub-tab: 0 is system junk, 1 is browsers and 2 is registry. Every switch on
        /// this value sends unknown numbers to the system junk arm.
        /// </summary>
        private int _customCleanSubTabIndex;
        private bool _isAnalyzing;
        private bool _isCleaning;
        private bool _isHealthScanned;
        private long _healthJunkBytes;
        private int _healthPrivacyItems;
        private int _healthStartupCount;
        private InstalledAppItem? _selectedApp;
        /// <summary>
        /// Replaced by a new source at the start of each duplicate scan, and its token is passed to
        /// FindDuplicatesAsync.
        /// </summary>
        private System.Threading.CancellationTokenSource? _duplicateCts;
        private bool _isStressRunning;
        private double _stressElapsedSeconds;
        private double _stressCurrentTemp;
        /// <summary>
        /// Source of the basic stress test now running. Each Start*StressAsync stores a new one
        /// here and also keeps it in a local. Its finally block compares the two to learn whether a
        /// newer test has taken over in the meantime.
        /// </summary>
        private System.Threading.CancellationTokenSource? _stressCts;
        private bool _isScanningMalware;
        private double _malwareScanProgress;
        private bool _isTrialActive;
        private int _hardwareProSubTabIndex;
        /// <summary>
        /// Recreated for every speed test after the previous one is disposed. CancelSpeedTest
        /// cancels whichever source is current.
        /// </summary>
        private System.Threading.CancellationTokenSource? _speedTestCts;
        /// <summary>
        /// Created on the first visit to the NOC tab and afterwards only stopped and restarted, so
        /// its Tick handler is attached once.
        /// </summary>
        private DispatcherTimer? _nocMonitorTimer;
        /// <summary>
        /// Counts qualifying NOC ticks and is reset on every third one, when the pings run.
        /// </summary>
        private int _nocPingCounter;
        private bool _isNocBusy;
        private int _selectedDnsProviderIndex;
        private NetworkDriveBenchmarkResult? _selectedNetworkDrive;
        private bool _isScanningNetworkDevices;
        private bool _isGameModeActive;
        private bool _isRepairingWindows;
        private readonly ScheduledCleaningService _scheduledService;
        private ClientCompanyInfo _clientInfo;
        private bool _isAutoStartWithWindows;
        private readonly DiskMaintenanceService _diskService;
        private DiskMaintenanceItem? _selectedMaintenanceDrive;
        private bool _isDiskBusy;
        private bool _isHardwareProBusy;
        private HardwareCategoryNode? _selectedComponentNode;
        private DispatcherTimer? _hardwareProTimer;
        /// <summary>
        /// Set when a pro stress test starts. Each timer tick subtracts it from DateTime.Now, both
        /// for the elapsed display and for the duration limit.
        /// </summary>
        private DateTime _stressStartTime;
        /// <summary>
        /// Peak temperatures of the running pro stress test. StartStressTest resets them to zero,
        /// and each tick raises them when it reads a higher value.
        /// </summary>
        private float _stressMaxCpuTemp;
        private float _stressMaxGpuTemp;
        private bool _isStressProRunning;
        private bool _stressRam;
        /// <summary>
        /// Sensor timer of the Hardware tab. StartHardwareLiveMonitor creates it, and it is stopped
        /// whenever another tab is selected.
        /// </summary>
        private DispatcherTimer? _hardwareMonitorTimer;

        private string _statusMessage = "Pronto para otimizar";
        private string _lifetimeFreedString = "0 MB";
        private SystemHardwareInfo _hardwareInfo = new SystemHardwareInfo();
        private string _currentActionTitle = "Pronto para verificar";
        private string _currentActionDetail = string.Empty;
        private string _healthStatusText = "O PC precisa de uma verificação de saúde rápida";
        private string _appSearchFilter = string.Empty;
        /// <summary>
        /// Starts at the Downloads folder under the user profile, which is the same path
        /// SetFolderDownloadsCommand restores.
        /// </summary>
        private string _duplicateScanFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        private string _duplicateSummaryText = "Nenhuma varredura realizada. Escolha uma pasta acima e clique em 'Buscar Duplicados'.";
        private string _perfOptimizedMessage = "Pronto para otimizar memória e rede";
        private BenchmarkScore _benchmark = new BenchmarkScore();
        private string _stressType = string.Empty;
        private string _stressStatusText = "Nenhum teste de stress em execução";
        private string _malwareProtectionStatusText = "Proteção em Tempo Real Ativa";
        private string _malwareLastUpdateText = "Definições e assinaturas atualizadas";
        private string _malwareScanStatusText = "Pronto para verificar seu computador contra ameaças e malware.";
        private string _licenseStatusText = "Verificando licença...";

        public ObservableCollection<CleanRule> Rules { get; } = new ObservableCollection<CleanRule>();
        public ObservableCollection<CleanRule> FilteredCustomRules { get; } = new ObservableCollection<CleanRule>();
        public ObservableCollection<CleanHistoryRecord> HistoryRecords { get; } = new ObservableCollection<CleanHistoryRecord>();
        public ObservableCollection<InstalledAppItem> InstalledApps { get; } = new ObservableCollection<InstalledAppItem>();
        public ObservableCollection<InstalledAppItem> FilteredApps { get; } = new ObservableCollection<InstalledAppItem>();
        public ObservableCollection<StartupEntryItem> StartupItems { get; } = new ObservableCollection<StartupEntryItem>();
        public ObservableCollection<DuplicateGroupItem> DuplicateGroups { get; } = new ObservableCollection<DuplicateGroupItem>();
        public ObservableCollection<CloudDriveCacheItem> CloudDriveItems { get; } = new ObservableCollection<CloudDriveCacheItem>();
        public ObservableCollection<DriverItem> DriversList { get; } = new ObservableCollection<DriverItem>();
        public ObservableCollection<ThreatItem> DetectedThreats { get; } = new ObservableCollection<ThreatItem>();
        /// <summary>
        /// Filled with display strings by PopulateAvailableStressDrives. StartDiskStressAsync later
        /// parses the drive letters back out of the selected string.
        /// </summary>
        private ObservableCollection<string> _availableStressDrives = new ObservableCollection<string>();
        /// <summary>
        /// This initial text carries no drive list in parentheses, so it never equals an entry
        /// PopulateAvailableStressDrives builds, and the first populate replaces it.
        /// </summary>
        private string _selectedStressDrive = "Todos os Discos";

        // NOC & Telemetry
        private readonly NocNetworkService _nocService = new NocNetworkService();
        /// <summary>
        /// NOC operations report here rather than through StatusMessage, so the network tab shows
        /// its own last result.
        /// </summary>
        private string _nocActionMessage = "NOC pronto. Monitore e otimize sua rede.";
        private NocOverviewInfo _nocOverview = new NocOverviewInfo();
        private NocLiveTraffic _nocTraffic = new NocLiveTraffic();
        /// <summary>
        /// One shared result object that the speed test service fills in. RunSpeedTestAsync
        /// announces the SpeedTest property itself, so bindings to its members re-read.
        /// </summary>
        public SpeedTestModel SpeedTest { get; } = new SpeedTestModel();
        public ObservableCollection<NocPingItem> NocPingList { get; } = new ObservableCollection<NocPingItem>();
        public ObservableCollection<NocTcpConnectionItem> NocActiveConnections { get; } = new ObservableCollection<NocTcpConnectionItem>();
        public ObservableCollection<NetworkDriveBenchmarkResult> NetworkDrives { get; } = new ObservableCollection<NetworkDriveBenchmarkResult>();
        public ObservableCollection<NetworkDeviceItem> ConnectedNetworkDevices { get; } = new ObservableCollection<NetworkDeviceItem>();
        private string _networkScanStatusText = "Pronto para buscar dispositivos na rede local";
        private string _gameModeStatusText = "Modo Gamer desativado (Plano de energia padrão)";
        private string _windowsRepairLogText = "Pronto para verificar integridade do sistema.";
        public ObservableCollection<DiskMaintenanceItem> MaintenanceDrives { get; } = new ObservableCollection<DiskMaintenanceItem>();
        private string _diskOperationLog = "Selecione uma unidade acima e execute uma das ferramentas (Limpeza de Disco, Scandisk ou Otimização/Defrag) para acompanhar a execução.";
        private string _diskStatusMessage = "Pronto para análise de disco";

        // Hardware Diagnostics Pro
        private readonly HardwareProService _hardwareProService = new HardwareProService();
        private string _hardwareProStatus = "Pronto para análise avançada de hardware";
        private BatteryInfoItem _hardwareBatteryInfo = new BatteryInfoItem();
        private BottleneckResult _hardwareBottleneck = new BottleneckResult();
        public ObservableCollection<HardwareCategoryNode> HardwareComponentTree { get; } = new ObservableCollection<HardwareCategoryNode>();
        public ObservableCollection<RamSlotItem> HardwareRamSlots { get; } = new ObservableCollection<RamSlotItem>();
        public ObservableCollection<DiskSmartItem> HardwareDisksSmart { get; } = new ObservableCollection<DiskSmartItem>();
        public ObservableCollection<HardwareDriverItem> HardwareDrivers { get; } = new ObservableCollection<HardwareDriverItem>();
        public ObservableCollection<MakerLinkItem> HardwareMakerLinks { get; } = new ObservableCollection<MakerLinkItem>();

        // Advanced Hardware & Stress Tester
        private readonly SensorMonitor _sensorMonitor = new SensorMonitor();
        /// <summary>
        /// Applies the pro CPU and RAM load. The timer tick reads its MemoryPasses and MemoryErrors
        /// counters for display.
        /// </summary>
        private readonly StressTester _stressTester = new StressTester();
        private string _sensorSearchText = string.Empty;
        private string _selectedSensorCategory = "TODOS";
        private string _liveCpuTemp = "—";
        private string _liveCpuLoad = "—";
        private string _liveCpuPower = "—";
        private string _liveGpuTemp = "—";
        private string _liveGpuLoad = "—";
        private string _liveGpuPower = "—";
        private string _liveSensorCount = "Iniciando sensores...";

        /// <summary>
        /// Pro stress defaults: CPU load on, RAM load off (_stressRam starts false), a RAM fraction
        /// of 0.60 that is logged as a percentage, cutoffs of 90 °C CPU and 85 °C GPU tested with
        /// &gt;=, and a 10-minute run where 0 means no time limit.
        /// </summary>
        private bool _stressCpu = true;
        private double _stressRamFraction = 0.60;
        private double _stressTempLimitCpu = 90.0;
        private double _stressTempLimitGpu = 85.0;
        private double _stressDurationMinutes = 10.0;
        /// <summary>
        /// The status word and its colour. StartStressTest and each branch of StopStressTest set
        /// the two together.
        /// </summary>
        private string _stressProStatusText = "Parado";
        private string _stressProStatusColor = "#94A3B8";
        private string _stressProElapsedText = "00:00:00";
        private string _stressProCpuTempText = "—";
        private string _stressProCpuTempMaxText = "máx. —";
        private string _stressProCpuPowerText = "—";
        private string _stressProCpuLoadText = "carga —";
        private string _stressProGpuTempText = "—";
        private string _stressProGpuTempMaxText = "máx. —";
        private string _stressProGpuPowerText = "—";
        private string _stressProRamPassesAndErrors = "0 passes / 0 erros";

        /// <summary>
        /// Kept newest first and capped at 100 entries by AddStressLog. The constructor adds the
        /// first entry.
        /// </summary>
        public ObservableCollection<StressLogEntry> StressProLogs { get; } = new ObservableCollection<StressLogEntry>();

        // Navigation
        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set
            {
                // On a real change this raises all sixteen tab flags and then calls OnTabChanged.
                // Re-selecting the current tab neither reloads data nor touches the timers.
                if (SetProperty(ref _selectedTabIndex, value))
                {
                    OnPropertyChanged(nameof(IsHealthCheckTab));
                    OnPropertyChanged(nameof(IsCleanTab));
                    OnPropertyChanged(nameof(IsUninstallerTab));
                    OnPropertyChanged(nameof(IsDuplicatesTab));
                    OnPropertyChanged(nameof(IsCloudCleanTab));
                    OnPropertyChanged(nameof(IsPerformanceTab));
                    OnPropertyChanged(nameof(IsStartupTab));
                    OnPropertyChanged(nameof(IsSoftwareDriversTab));
                    OnPropertyChanged(nameof(IsHardwareTab));
                    OnPropertyChanged(nameof(IsMalwareTab));
                    OnPropertyChanged(nameof(IsNocTab));
                    OnPropertyChanged(nameof(IsDiskMaintenanceTab));
                    OnPropertyChanged(nameof(IsHistoryTab));
                    OnPropertyChanged(nameof(IsSettingsTab));
                    OnPropertyChanged(nameof(IsAboutTab));
                    OnPropertyChanged(nameof(IsHardwareProTab));
                    OnTabChanged(value);
                }
            }
        }

        /// <summary>
        /// Tab numbers are fixed here and reused as literals in OnTabChanged and in
        /// GoToMalwareTabCommand (9), so renumbering a tab means changing those too.
        /// </summary>
        public bool IsHealthCheckTab => SelectedTabIndex == 0;
        public bool IsCleanTab => SelectedTabIndex == 1;
        public bool IsUninstallerTab => SelectedTabIndex == 2;
        public bool IsDuplicatesTab => SelectedTabIndex == 3;
        public bool IsCloudCleanTab => SelectedTabIndex == 4;
        public bool IsPerformanceTab => SelectedTabIndex == 5;
        public bool IsStartupTab => SelectedTabIndex == 6;
        public bool IsSoftwareDriversTab => SelectedTabIndex == 7;
        public bool IsHardwareTab => SelectedTabIndex == 8;
        public bool IsMalwareTab => SelectedTabIndex == 9;
        public bool IsNocTab => SelectedTabIndex == 10;
        public bool IsDiskMaintenanceTab => SelectedTabIndex == 11;
        public bool IsHistoryTab => SelectedTabIndex == 12;
        public bool IsSettingsTab => SelectedTabIndex == 13;
        public bool IsAboutTab => SelectedTabIndex == 14;
        public bool IsHardwareProTab => SelectedTabIndex == 15;

        /// <summary>
        /// Announces only the eight sub-tab flags. Unlike the main tab index, changing it starts no
        /// loading and no timers.
        /// </summary>
        public int HardwareProSubTabIndex
        {
            get => _hardwareProSubTabIndex;
            set
            {
                if (SetProperty(ref _hardwareProSubTabIndex, value))
                {
                    OnPropertyChanged(nameof(IsSubTabSensors));
                    OnPropertyChanged(nameof(IsSubTabStress));
                    OnPropertyChanged(nameof(IsSubTabComponents));
                    OnPropertyChanged(nameof(IsSubTabRamSlots));
                    OnPropertyChanged(nameof(IsSubTabDisksSmart));
                    OnPropertyChanged(nameof(IsSubTabBattery));
                    OnPropertyChanged(nameof(IsSubTabBottleneck));
                    OnPropertyChanged(nameof(IsSubTabDrivers));
                }
            }
        }

        public bool IsSubTabSensors => HardwareProSubTabIndex == 0;
        public bool IsSubTabStress => HardwareProSubTabIndex == 1;
        public bool IsSubTabComponents => HardwareProSubTabIndex == 2;
        public bool IsSubTabRamSlots => HardwareProSubTabIndex == 3;
        public bool IsSubTabDisksSmart => HardwareProSubTabIndex == 4;
        public bool IsSubTabBattery => HardwareProSubTabIndex == 5;
        public bool IsSubTabBottleneck => HardwareProSubTabIndex == 6;
        public bool IsSubTabDrivers => HardwareProSubTabIndex == 7;

        // Custom clean sub tabs
        public int CustomCleanSubTabIndex
        {
            get => _customCleanSubTabIndex;
            set
            {
                // Besides the flags and the panel texts, a change rebuilds FilteredCustomRules for
                // the new sub-tab. It then re-announces the select-all state and the selected
                // total, since both read that list.
                if (SetProperty(ref _customCleanSubTabIndex, value))
                {
                    OnPropertyChanged(nameof(IsSubTabTrash));
                    OnPropertyChanged(nameof(IsSubTabBrowser));
                    OnPropertyChanged(nameof(IsSubTabRegistry));
                    OnPropertyChanged(nameof(CustomCleanPanelTitle));
                    OnPropertyChanged(nameof(CustomCleanPanelSubtitle));
                    OnPropertyChanged(nameof(CustomCleanPanelDescription));
                    OnPropertyChanged(nameof(CustomCleanAnalyzeButtonText));
                    OnPropertyChanged(nameof(CustomCleanRunButtonText));
                    UpdateFilteredCustomRules();
                    OnPropertyChanged(nameof(IsCurrentSubTabAllSelected));
                    OnPropertyChanged(nameof(SubTabTotalSizeFormatted));
                }
            }
        }

        public bool IsSubTabTrash => CustomCleanSubTabIndex == 0;
        public bool IsSubTabBrowser => CustomCleanSubTabIndex == 1;
        public bool IsSubTabRegistry => CustomCleanSubTabIndex == 2;

        /// <summary>
        /// Indexes other than 1 and 2, including 0, fall to the default arm, as in every switch on
        /// this index.
        /// </summary>
        public string CustomCleanPanelTitle => CustomCleanSubTabIndex switch
        {
            1 => "Limpeza de Navegadores de Internet",
            2 => "Corrigir problemas no registro do Windows",
            _ => "Limpeza de Lixo do Sistema & Cache"
        };

        public string CustomCleanPanelSubtitle => CustomCleanSubTabIndex switch
        {
            1 => "Acelere a navegação e proteja seus rastros na internet",
            2 => "Mantenha o registro do Windows limpo, veloz e sem referências órfãs",
            _ => "Libere espaço removendo arquivos temporários e resíduos do Windows"
        };

        public string CustomCleanPanelDescription => CustomCleanSubTabIndex switch
        {
            1 => "Limpe caches pesados, arquivos temporários da web e históricos de navegação do Google Chrome, Microsoft Edge, Mozilla Firefox e Opera de forma rápida e segura.",
            2 => "Com o passar do tempo, instalações e atualizações deixam referências quebradas, caminhos inexistentes e extensões inválidas no registro do Windows. O iCleaner identifica e remove essas entradas de forma 100% segura.",
            _ => "O iCleaner analisa arquivos temporários (%TEMP%), logs de erro, arquivos de despejo de memória e caches do Windows Update para recuperar espaço em disco sem afetar nenhum dos seus programas ou configurações."
        };

        /// <summary>
        /// A change re-announces IsOperationRunning and both button captions. It then posts
        /// InvalidateRequerySuggested to the dispatcher so WPF asks each command's CanExecute
        /// again. The null-conditional calls skip this when no Application or dispatcher exists.
        /// </summary>
        public bool IsAnalyzing
        {
            get => _isAnalyzing;
            set
            {
                if (SetProperty(ref _isAnalyzing, value))
                {
                    OnPropertyChanged(nameof(IsOperationRunning));
                    OnPropertyChanged(nameof(CustomCleanAnalyzeButtonText));
                    OnPropertyChanged(nameof(CustomCleanRunButtonText));
                    System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() => CommandManager.InvalidateRequerySuggested());
                }
            }
        }

        public bool IsCleaning
        {
            get => _isCleaning;
            set
            {
                if (SetProperty(ref _isCleaning, value))
                {
                    OnPropertyChanged(nameof(IsOperationRunning));
                    OnPropertyChanged(nameof(CustomCleanAnalyzeButtonText));
                    OnPropertyChanged(nameof(CustomCleanRunButtonText));
                    System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() => CommandManager.InvalidateRequerySuggested());
                }
            }
        }

        /// <summary>
        /// True during either phase of the sub-tab analyze and clean flow. It has no setter of its
        /// own, so IsAnalyzing and IsCleaning announce it.
        /// </summary>
        public bool IsOperationRunning => IsAnalyzing || IsCleaning;

        public string CurrentActionTitle
        {
            get => _currentActionTitle;
            set => SetProperty(ref _currentActionTitle, value);
        }

        public string CurrentActionDetail
        {
            get => _currentActionDetail;
            set => SetProperty(ref _currentActionDetail, value);
        }

        /// <summary>
        /// IsAnalyzing is checked before IsCleaning. Only when neither runs does the sub-tab choose
        /// the idle caption, and the registry sub-tab gets its own wording.
        /// </summary>
        public string CustomCleanAnalyzeButtonText
        {
            get
            {
                if (IsAnalyzing) return "⏳ Analisando...";
                if (IsCleaning) return "⏳ Aguarde...";
                return IsSubTabRegistry ? "🔍 Procurar Erros" : "🔍 Analisar";
            }
        }

        /// <summary>
        /// Mirrors the analyze caption with the checks reversed, so the button of the running phase
        /// shows its progress word and the other one shows a wait text.
        /// </summary>
        public string CustomCleanRunButtonText
        {
            get
            {
                if (IsCleaning) return "🧹 Limpando...";
                if (IsAnalyzing) return "⏳ Aguarde...";
                return IsSubTabRegistry ? "⚡ Corrigir Erros Selecionados" : "⚡ Limpar Agora";
            }
        }

        /// <summary>
        /// Returns false for an empty list, so a sub-tab with no rules never shows as all selected.
        /// The setter writes every filtered rule. The handlers the constructor attaches to each
        /// rule also announce these two properties when a rule reports a change.
        /// </summary>
        public bool IsCurrentSubTabAllSelected
        {
            get => FilteredCustomRules.Count > 0 && FilteredCustomRules.All(r => r.IsSelected);
            set
            {
                foreach (var r in FilteredCustomRules) r.IsSelected = value;
                OnPropertyChanged(nameof(IsCurrentSubTabAllSelected));
                OnPropertyChanged(nameof(SubTabTotalSizeFormatted));
            }
        }

        /// <summary>
        /// Sums only the selected rules of the current sub-tab. Example: selected rules with
        /// CalculatedBytes of 3,000,000 and 0 and ItemCount of 12 and 4 give FormatBytes(3,000,000)
        /// followed by "(16 itens)". When both sums are zero, a ready placeholder is shown instead,
        /// so a ticked but unanalysed sub-tab reads as not yet analysed.
        /// </summary>
        public string SubTabTotalSizeFormatted
        {
            get
            {
                long bytes = FilteredCustomRules.Where(r => r.IsSelected).Sum(r => r.CalculatedBytes);
                int items = FilteredCustomRules.Where(r => r.IsSelected).Sum(r => r.ItemCount);
                if (bytes == 0 && items == 0) return "Pronto para análise";
                return $"{CleanRule.FormatBytes(bytes)} ({items} itens)";
            }
        }

        /// <summary>
        /// Reads the backing field rather than the property. The list holds the same CleanRule
        /// objects as Rules, so ticking a rule here also changes what AnalyzeAsync and CleanAsync,
        /// which read Rules, will process. Index 0 and any unknown index list the System and
        /// CleanMgr rules together.
        /// </summary>
        public void UpdateFilteredCustomRules()
        {
            FilteredCustomRules.Clear();
            IEnumerable<CleanRule> list = _customCleanSubTabIndex switch
            {
                1 => Rules.Where(r => r.Category == RuleCategory.Browsers),
                2 => Rules.Where(r => r.Category == RuleCategory.Registry),
                _ => Rules.Where(r => r.Category == RuleCategory.System || r.Category == RuleCategory.CleanMgr)
            };
            foreach (var r in list) FilteredCustomRules.Add(r);
            OnPropertyChanged(nameof(IsCurrentSubTabAllSelected));
            OnPropertyChanged(nameof(SubTabTotalSizeFormatted));
        }

        // General state
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                // Every change re-announces CanExecuteActions and posts a command requery, just as
                // IsAnalyzing does.
                if (SetProperty(ref _isBusy, value))
                {
                    OnPropertyChanged(nameof(CanExecuteActions));
                    System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() => CommandManager.InvalidateRequerySuggested());
                }
            }
        }

        /// <summary>
        /// Inverse of IsBusy for bindings that enable buttons. Of the commands built in the
        /// constructor, only UninstallSelectedAppCommand has a CanExecute of its own.
        /// </summary>
        public bool CanExecuteActions => !IsBusy;

        /// <summary>
        /// The shared status line. Most operations and many service progress callbacks write to it,
        /// so the last writer wins.
        /// </summary>
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        /// <summary>
        /// A percentage from 0 to 100, set in steps by the clean, analyze and health methods.
        /// </summary>
        public double ProgressValue
        {
            get => _progressValue;
            set => SetProperty(ref _progressValue, value);
        }

        public long TotalBytesToClean
        {
            get => _totalBytesToClean;
            set
            {
                if (SetProperty(ref _totalBytesToClean, value))
                    OnPropertyChanged(nameof(FormattedTotalToClean));
            }
        }

        public int TotalItemsToClean
        {
            get => _totalItemsToClean;
            set => SetProperty(ref _totalItemsToClean, value);
        }

        public string FormattedTotalToClean => CleanRule.FormatBytes(TotalBytesToClean);

        public string LifetimeFreedString
        {
            get => _lifetimeFreedString;
            set => SetProperty(ref _lifetimeFreedString, value);
        }

        public int LifetimeSessions
        {
            get => _lifetimeSessions;
            set => SetProperty(ref _lifetimeSessions, value);
        }

        /// <summary>
        /// The stress callbacks and UpdateSensorsInPlaceAsync change members of this object in
        /// place. LoadHardwareInfoAsync replaces the whole object.
        /// </summary>
        public SystemHardwareInfo HardwareInfo
        {
            get => _hardwareInfo;
            set => SetProperty(ref _hardwareInfo, value);
        }

        // Health Check
        public string HealthStatusText
        {
            get => _healthStatusText;
            set => SetProperty(ref _healthStatusText, value);
        }

        public bool IsHealthScanned
        {
            get => _isHealthScanned;
            set => SetProperty(ref _isHealthScanned, value);
        }

        public long HealthJunkBytes
        {
            get => _healthJunkBytes;
            set
            {
                if (SetProperty(ref _healthJunkBytes, value))
                    OnPropertyChanged(nameof(FormattedHealthJunk));
            }
        }

        public string FormattedHealthJunk => CleanRule.FormatBytes(HealthJunkBytes);

        public int HealthPrivacyItems
        {
            get => _healthPrivacyItems;
            set => SetProperty(ref _healthPrivacyItems, value);
        }

        public int HealthStartupCount
        {
            get => _healthStartupCount;
            set => SetProperty(ref _healthStartupCount, value);
        }

        // Apps & duplicates
        public string AppSearchFilter
        {
            get => _appSearchFilter;
            set
            {
                // Every change of the search text rebuilds FilteredApps from InstalledApps.
                if (SetProperty(ref _appSearchFilter, value))
                    ApplyAppFilter();
            }
        }

        public InstalledAppItem? SelectedApp
        {
            get => _selectedApp;
            set => SetProperty(ref _selectedApp, value);
        }

        public string DuplicateScanFolder
        {
            get => _duplicateScanFolder;
            set => SetProperty(ref _duplicateScanFolder, value);
        }

        public string DuplicateSummaryText
        {
            get => _duplicateSummaryText;
            set => SetProperty(ref _duplicateSummaryText, value);
        }

        public string PerfOptimizedMessage
        {
            get => _perfOptimizedMessage;
            set => SetProperty(ref _perfOptimizedMessage, value);
        }

        // Benchmark & stress
        public BenchmarkScore Benchmark
        {
            get => _benchmark;
            set => SetProperty(ref _benchmark, value);
        }

        public bool IsStressRunning
        {
            get => _isStressRunning;
            set => SetProperty(ref _isStressRunning, value);
        }

        public double StressElapsedSeconds
        {
            get => _stressElapsedSeconds;
            set => SetProperty(ref _stressElapsedSeconds, value);
        }

        public double StressCurrentTemp
        {
            get => _stressCurrentTemp;
            set => SetProperty(ref _stressCurrentTemp, value);
        }

        public string StressStatusText
        {
            get => _stressStatusText;
            set => SetProperty(ref _stressStatusText, value);
        }

        /// <summary>
        /// Replacing the whole collection notifies. PopulateAvailableStressDrives instead clears
        /// and refills the current collection in place.
        /// </summary>
        public ObservableCollection<string> AvailableStressDrives
        {
            get => _availableStressDrives;
            set => SetProperty(ref _availableStressDrives, value);
        }

        public string SelectedStressDrive
        {
            get => _selectedStressDrive;
            set => SetProperty(ref _selectedStressDrive, value);
        }

        // Malware
        public bool IsScanningMalware
        {
            get => _isScanningMalware;
            set
            {
                // IsSystemSecure depends on this flag as well as on DetectedThreats, so a change
                // of the flag re-announces it.
                if (SetProperty(ref _isScanningMalware, value))
                    OnPropertyChanged(nameof(IsSystemSecure));
            }
        }

        public string MalwareProtectionStatusText
        {
            get => _malwareProtectionStatusText;
            set => SetProperty(ref _malwareProtectionStatusText, value);
        }

        public string MalwareLastUpdateText
        {
            get => _malwareLastUpdateText;
            set => SetProperty(ref _malwareLastUpdateText, value);
        }

        public string MalwareScanStatusText
        {
            get => _malwareScanStatusText;
            set => SetProperty(ref _malwareScanStatusText, value);
        }

        public double MalwareScanProgress
        {
            get => _malwareScanProgress;
            set => SetProperty(ref _malwareScanProgress, value);
        }

        /// <summary>
        /// These three are computed from DetectedThreats and have no notifications of their own.
        /// The methods that change the collection raise their names by hand.
        /// </summary>
        public int ThreatsCount => DetectedThreats.Count;
        public bool HasThreatsDetected => DetectedThreats.Count > 0;
        public bool IsSystemSecure => !IsScanningMalware && DetectedThreats.Count == 0;

        // Licensing
        public string LicenseStatusText
        {
            get => _licenseStatusText;
            set => SetProperty(ref _licenseStatusText, value);
        }

        public bool IsTrialActive
        {
            get => _isTrialActive;
            set => SetProperty(ref _isTrialActive, value);
        }

        /// <summary>
        /// Each command property is assigned once in the constructor and has no setter, so a
        /// binding sees one fixed command object for the life of the view model.
        /// </summary>
        public ICommand OpenActivationWindowCommand { get; }
        public ICommand CreateRestorePointCommand { get; }
        public ICommand ScanMalwareCommand { get; }
        public ICommand ScanFullMalwareCommand { get; }
        public ICommand RemoveThreatsCommand { get; }
        public ICommand GoToMalwareTabCommand { get; }
        public ICommand AnalyzeCommand { get; }
        public ICommand CleanNowCommand { get; }
        public ICommand SelectAllCommand { get; }
        public ICommand DeselectAllCommand { get; }
        public ICommand RefreshHardwareCommand { get; }
        public ICommand RefreshHistoryCommand { get; }
        public ICommand SetSubTabCommand { get; }
        public ICommand AnalyzeSubTabCommand { get; }
        public ICommand CleanSubTabCommand { get; }
        public ICommand ToggleSelectAllSubTabCommand { get; }
        public ICommand RunHealthScanCommand { get; }
        public ICommand FixHealthCommand { get; }
        public ICommand RefreshAppsCommand { get; }
        public ICommand UninstallSelectedAppCommand { get; }
        public ICommand StartDuplicateScanCommand { get; }
        public ICommand DeleteSelectedDuplicatesCommand { get; }
        public ICommand SetFolderDownloadsCommand { get; }
        public ICommand SetFolderDocumentsCommand { get; }
        public ICommand SetFolderPicturesCommand { get; }
        public ICommand RefreshStartupCommand { get; }
        public ICommand RemoveStartupItemCommand { get; }
        public ICommand OptimizeRamCommand { get; }
        public ICommand FlushDnsCommand { get; }
        public ICommand CleanCloudDrivesCommand { get; }
        public ICommand RefreshDriversCommand { get; }
        public ICommand RunBenchmarkCommand { get; }
        public ICommand StartCpuStressCommand { get; }
        public ICommand StartRamStressCommand { get; }
        public ICommand StartDiskStressCommand { get; }
        public ICommand StopStressCommand { get; }
        public ICommand RefreshNocCommand { get; }
        public ICommand NocFlushDnsCommand { get; }
        public ICommand NocRenewIpCommand { get; }
        public ICommand NocResetWinsockCommand { get; }
        public ICommand NocApplyDnsCommand { get; }
        public ICommand NocRefreshConnectionsCommand { get; }
        public ICommand StartSpeedTestCommand { get; }
        public ICommand CancelSpeedTestCommand { get; }

        // Network Operations Center
        public NocOverviewInfo NocOverview
        {
            get => _nocOverview;
            set => SetProperty(ref _nocOverview, value);
        }

        public NocLiveTraffic NocTraffic
        {
            get => _nocTraffic;
            set => SetProperty(ref _nocTraffic, value);
        }

        /// <summary>
        /// Guards LoadNocDataAsync and pauses the NOC timer's work. The NOC actions set it on entry
        /// and clear it in finally.
        /// </summary>
        public bool IsNocBusy
        {
            get => _isNocBusy;
            set => SetProperty(ref _isNocBusy, value);
        }

        public string NocActionMessage
        {
            get => _nocActionMessage;
            set => SetProperty(ref _nocActionMessage, value);
        }

        /// <summary>
        /// Read by NocApplyDnsAsync. Indexes 0 to 2 choose a fixed pair of public resolver
        /// addresses, and 3 or any other value passes null for both.
        /// </summary>
        public int SelectedDnsProviderIndex
        {
            get => _selectedDnsProviderIndex;
            set => SetProperty(ref _selectedDnsProviderIndex, value);
        }

        /// <summary>
        /// LoadNetworkDrives sets it to the first mapped drive, or to null when there is none. The
        /// benchmark runs against this item and writes its results into it.
        /// </summary>
        public NetworkDriveBenchmarkResult? SelectedNetworkDrive
        {
            get => _selectedNetworkDrive;
            set => SetProperty(ref _selectedNetworkDrive, value);
        }

        public ICommand RefreshNetworkDrivesCommand { get; }
        public ICommand RunNetworkDriveBenchmarkCommand { get; }

        public bool IsScanningNetworkDevices
        {
            get => _isScanningNetworkDevices;
            set => SetProperty(ref _isScanningNetworkDevices, value);
        }

        public string NetworkScanStatusText
        {
            get => _networkScanStatusText;
            set => SetProperty(ref _networkScanStatusText, value);
        }

        public ICommand ScanNetworkDevicesCommand { get; }
        public ICommand GenerateTechnicalReportCommand { get; }

        // Game mode
        public bool IsGameModeActive
        {
            get => _isGameModeActive;
            set
            {
                // A change re-announces the caption, colours and badge that derive from the flag.
                // ToggleGameModeAsync changes the flag only when the toggle reports success.
                if (SetProperty(ref _isGameModeActive, value))
                {
                    OnPropertyChanged(nameof(GameModeButtonText));
                    OnPropertyChanged(nameof(GameModeButtonBg));
                    OnPropertyChanged(nameof(GameModeBadgeBg));
                    OnPropertyChanged(nameof(GameModeBadgeFg));
                    OnPropertyChanged(nameof(GameModeBadgeText));
                }
            }
        }

        /// <summary>
        /// Colours are hex strings bound straight to the view, switched by the same flag as the
        /// texts.
        /// </summary>
        public string GameModeButtonText => IsGameModeActive ? "Desativar Modo Gamer" : "Ativar Modo Gamer";
        public string GameModeButtonBg => IsGameModeActive ? "#DC2626" : "#059669";
        public string GameModeBadgeBg => IsGameModeActive ? "#450A0A" : "#1E293B";
        public string GameModeBadgeFg => IsGameModeActive ? "#F87171" : "#10B981";
        public string GameModeBadgeText => IsGameModeActive ? "🎮 ATIVADO" : "PADRÃO";

        public string GameModeStatusText
        {
            get => _gameModeStatusText;
            set => SetProperty(ref _gameModeStatusText, value);
        }

        public ICommand ToggleGameModeCommand { get; }

        // Windows repair
        public bool IsRepairingWindows
        {
            get => _isRepairingWindows;
            set
            {
                // CanRunWindowsRepair is the inverse of this flag and is announced with it.
                if (SetProperty(ref _isRepairingWindows, value))
                    OnPropertyChanged(nameof(CanRunWindowsRepair));
            }
        }

        public bool CanRunWindowsRepair => !IsRepairingWindows;

        public string WindowsRepairLogText
        {
            get => _windowsRepairLogText;
            set => SetProperty(ref _windowsRepairLogText, value);
        }

        public ICommand RunWindowsRepairCommand { get; }

        // Client identification & scheduling
        public ScheduledCleaningService ScheduledService => _scheduledService;

        /// <summary>
        /// Loaded by ClientInfoService in the constructor. The four Client* properties below read
        /// and write fields of this same object.
        /// </summary>
        public ClientCompanyInfo ClientInfo
        {
            get => _clientInfo;
            set => SetProperty(ref _clientInfo, value);
        }

        /// <summary>
        /// Writes straight into _clientInfo, which is persisted only when SaveClientInfoCommand
        /// runs. Like its three siblings, it compares before writing, so an equal value raises
        /// nothing.
        /// </summary>
        public string ClientComputerName
        {
            get => _clientInfo.ComputerName;
            set
            {
                if (_clientInfo.ComputerName != value)
                {
                    _clientInfo.ComputerName = value;
                    OnPropertyChanged(nameof(ClientComputerName));
                }
            }
        }

        public string ClientUserName
        {
            get => _clientInfo.UserName;
            set
            {
                if (_clientInfo.UserName != value)
                {
                    _clientInfo.UserName = value;
                    OnPropertyChanged(nameof(ClientUserName));
                }
            }
        }

        public string ClientCompanyName
        {
            get => _clientInfo.CompanyName;
            set
            {
                if (_clientInfo.CompanyName != value)
                {
                    _clientInfo.CompanyName = value;
                    OnPropertyChanged(nameof(ClientCompanyName));
                }
            }
        }

        public string ClientDocumentNumber
        {
            get => _clientInfo.DocumentNumber;
            set
            {
                if (_clientInfo.DocumentNumber != value)
                {
                    _clientInfo.DocumentNumber = value;
                    OnPropertyChanged(nameof(ClientDocumentNumber));
                }
            }
        }

        /// <summary>
        /// On a real change the new value is written through AutoStartService at once. The
        /// constructor assigns the backing field directly, so reading the current state at startup
        /// does not write it back.
        /// </summary>
        public bool IsAutoStartWithWindows
        {
            get => _isAutoStartWithWindows;
            set
            {
                if (SetProperty(ref _isAutoStartWithWindows, value))
                {
                    AutoStartService.SetAutoStart(value);
                    OnPropertyChanged(nameof(AutoStartStatusText));
                }
            }
        }

        public string AutoStartStatusText => IsAutoStartWithWindows ? "Ativo (Inicia na Bandeja)" : "Desativado";

        /// <summary>
        /// Every set writes the value into the scheduler's settings and saves them, even when the
        /// value is unchanged. It then announces the status and next-run texts that read it.
        /// </summary>
        public bool IsScheduledCleaningEnabled
        {
            get => _scheduledService.Settings.IsEnabled;
            set
            {
                _scheduledService.Settings.IsEnabled = value;
                _scheduledService.SaveSettings(_scheduledService.Settings);
                OnPropertyChanged(nameof(IsScheduledCleaningEnabled));
                OnPropertyChanged(nameof(ScheduledCleaningStatusText));
                OnPropertyChanged(nameof(NextScheduledRunDisplay));
            }
        }

        /// <summary>
        /// Stored as text in the schedule settings and saved on every set. The status text shows it
        /// in parentheses, so a frequency F reads "Ativa (F)" while scheduling is on.
        /// </summary>
        public string SelectedScheduleFrequency
        {
            get => _scheduledService.Settings.Frequency;
            set
            {
                _scheduledService.Settings.Frequency = value;
                _scheduledService.SaveSettings(_scheduledService.Settings);
                OnPropertyChanged(nameof(SelectedScheduleFrequency));
                OnPropertyChanged(nameof(ScheduledCleaningStatusText));
                OnPropertyChanged(nameof(NextScheduledRunDisplay));
            }
        }

        /// <summary>
        /// Saved on every set. Only the next-run text is re-announced, because the status text does
        /// not read the time.
        /// </summary>
        public string ScheduledTime
        {
            get => _scheduledService.Settings.ScheduledTime;
            set
            {
                _scheduledService.Settings.ScheduledTime = value;
                _scheduledService.SaveSettings(_scheduledService.Settings);
                OnPropertyChanged(nameof(ScheduledTime));
                OnPropertyChanged(nameof(NextScheduledRunDisplay));
            }
        }

        public string ScheduledCleaningStatusText => IsScheduledCleaningEnabled ? "Ativa (" + SelectedScheduleFrequency + ")" : "Desativada";

        /// <summary>
        /// Shows the next run as day/month/year and 24-hour time with a literal "às" between them.
        /// When no next run is stored, a generic text is shown instead.
        /// </summary>
        public string NextScheduledRunDisplay => _scheduledService.Settings.NextRun.HasValue
            ? _scheduledService.Settings.NextRun.Value.ToString("dd/MM/yyyy 'às' HH:mm")
            : "Programada conforme frequência";

        public string LastScheduledRunDisplay => _scheduledService.Settings.LastRun.HasValue
            ? _scheduledService.Settings.LastRun.Value.ToString("dd/MM/yyyy HH:mm")
            : "Nenhuma execução ainda";

        /// <summary>
        /// Saved to the schedule settings on every set, like the other schedule switches.
        /// </summary>
        public bool IsScheduledDiskCleanupEnabled
        {
            get => _scheduledService.Settings.CleanDiskVolumeCaches;
            set
            {
                _scheduledService.Settings.CleanDiskVolumeCaches = value;
                _scheduledService.SaveSettings(_scheduledService.Settings);
                OnPropertyChanged(nameof(IsScheduledDiskCleanupEnabled));
            }
        }

        /// <summary>
        /// Read-only pass-throughs of static paths and version strings from their services, so they
        /// never change while the view model lives.
        /// </summary>
        public string ExternalLogFilePath => ScheduledCleaningService.SummaryLogFile;
        public string AppVersionDisplay => AppVersionService.VersionBadge;
        public string AppFullVersionDisplay => AppVersionService.FullVersionDisplay;
        public string WindowTitle => AppVersionService.WindowTitle;

        // Disk maintenance
        public DiskMaintenanceItem? SelectedMaintenanceDrive
        {
            get => _selectedMaintenanceDrive;
            set => SetProperty(ref _selectedMaintenanceDrive, value);
        }

        public string DiskOperationLog
        {
            get => _diskOperationLog;
            set => SetProperty(ref _diskOperationLog, value);
        }

        public bool IsDiskBusy
        {
            get => _isDiskBusy;
            set => SetProperty(ref _isDiskBusy, value);
        }

        public string DiskStatusMessage
        {
            get => _diskStatusMessage;
            set => SetProperty(ref _diskStatusMessage, value);
        }

        public ICommand RefreshMaintenanceDrivesCommand { get; }
        public ICommand RunDiskCleanupSilentCommand { get; }
        public ICommand OpenDiskCleanupUiCommand { get; }
        public ICommand RunQuickScandiskCommand { get; }
        public ICommand RunDeepScandiskCommand { get; }
        public ICommand RunDefragOrTrimCommand { get; }
        public ICommand RunAnalyzeDefragCommand { get; }
        public ICommand ClearDiskLogCommand { get; }
        public ICommand SaveClientInfoCommand { get; }
        public ICommand RunScheduledCleanNowCommand { get; }
        public ICommand OpenLogsFolderCommand { get; }
        public ICommand OpenLatestSummaryLogCommand { get; }
        public ICommand OpenCsvLogCommand { get; }

        // Hardware Pro
        public bool IsHardwareProBusy
        {
            get => _isHardwareProBusy;
            set => SetProperty(ref _isHardwareProBusy, value);
        }

        public string HardwareProStatus
        {
            get => _hardwareProStatus;
            set => SetProperty(ref _hardwareProStatus, value);
        }

        public BatteryInfoItem HardwareBatteryInfo
        {
            get => _hardwareBatteryInfo;
            set => SetProperty(ref _hardwareBatteryInfo, value);
        }

        public BottleneckResult HardwareBottleneck
        {
            get => _hardwareBottleneck;
            set => SetProperty(ref _hardwareBottleneck, value);
        }

        public HardwareCategoryNode? SelectedComponentNode
        {
            get => _selectedComponentNode;
            set => SetProperty(ref _selectedComponentNode, value);
        }

        /// <summary>
        /// The default collection view of the sensor monitor's Rows. The constructor sets its
        /// grouping and filter, and the search and category setters refresh it.
        /// </summary>
        public ICollectionView SensorsView { get; private set; }

        /// <summary>
        /// Each change re-runs the view filter, which reads the backing field directly.
        /// </summary>
        public string SensorSearchText
        {
            get => _sensorSearchText;
            set
            {
                if (SetProperty(ref _sensorSearchText, value))
                    SensorsView?.Refresh();
            }
        }

        /// <summary>
        /// Refreshes the view and announces the seven category flags used to highlight the chosen
        /// chip.
        /// </summary>
        public string SelectedSensorCategory
        {
            get => _selectedSensorCategory;
            set
            {
                if (SetProperty(ref _selectedSensorCategory, value))
                {
                    SensorsView?.Refresh();
                    OnPropertyChanged(nameof(IsCatAll));
                    OnPropertyChanged(nameof(IsCatTemp));
                    OnPropertyChanged(nameof(IsCatLoad));
                    OnPropertyChanged(nameof(IsCatClock));
                    OnPropertyChanged(nameof(IsCatFan));
                    OnPropertyChanged(nameof(IsCatPower));
                    OnPropertyChanged(nameof(IsCatVolt));
                }
            }
        }

        /// <summary>
        /// Each flag compares with the exact text SetSensorCategoryCommand receives from the view.
        /// The view filter ignores case, but these flags do not.
        /// </summary>
        public bool IsCatAll => SelectedSensorCategory == "TODOS";
        public bool IsCatTemp => SelectedSensorCategory == "Temperatura";
        public bool IsCatLoad => SelectedSensorCategory == "Carga";
        public bool IsCatClock => SelectedSensorCategory == "Clock";
        public bool IsCatFan => SelectedSensorCategory == "Ventoinhas";
        public bool IsCatPower => SelectedSensorCategory == "Consumo";
        public bool IsCatVolt => SelectedSensorCategory == "Tensão";

        public string LiveCpuTemp
        {
            get => _liveCpuTemp;
            set => SetProperty(ref _liveCpuTemp, value);
        }

        public string LiveCpuLoad
        {
            get => _liveCpuLoad;
            set => SetProperty(ref _liveCpuLoad, value);
        }

        public string LiveCpuPower
        {
            get => _liveCpuPower;
            set => SetProperty(ref _liveCpuPower, value);
        }

        public string LiveGpuTemp
        {
            get => _liveGpuTemp;
            set => SetProperty(ref _liveGpuTemp, value);
        }

        public string LiveGpuLoad
        {
            get => _liveGpuLoad;
            set => SetProperty(ref _liveGpuLoad, value);
        }

        public string LiveGpuPower
        {
            get => _liveGpuPower;
            set => SetProperty(ref _liveGpuPower, value);
        }

        public string LiveSensorCount
        {
            get => _liveSensorCount;
            set => SetProperty(ref _liveSensorCount, value);
        }

        /// <summary>
        /// Drives the toggle button's caption and colour. Only StartStressTest and StopStressTest
        /// set it.
        /// </summary>
        public bool IsStressProRunning
        {
            get => _isStressProRunning;
            set
            {
                if (SetProperty(ref _isStressProRunning, value))
                {
                    OnPropertyChanged(nameof(StressProButtonText));
                    OnPropertyChanged(nameof(StressProButtonBackground));
                }
            }
        }

        public string StressProButtonText => IsStressProRunning ? "⏹\uFE0F  PARAR TESTE DE STRESS" : "⚡  INICIAR TESTE DE STRESS";
        public string StressProButtonBackground => IsStressProRunning ? "#DC2626" : "#0284C7";

        public bool StressCpu
        {
            get => _stressCpu;
            set => SetProperty(ref _stressCpu, value);
        }

        public bool StressRam
        {
            get => _stressRam;
            set => SetProperty(ref _stressRam, value);
        }

        /// <summary>
        /// Set from the view through SetRamFractionCommand, which parses with the invariant
        /// culture, so "0.8" becomes 0.8 whatever the system's decimal separator.
        /// </summary>
        public double StressRamFraction
        {
            get => _stressRamFraction;
            set => SetProperty(ref _stressRamFraction, value);
        }

        /// <summary>
        /// Compared with &gt;= against the CPU reading on every tick of a running pro test. The GPU
        /// limit below works the same way against the GPU reading.
        /// </summary>
        public double StressTempLimitCpu
        {
            get => _stressTempLimitCpu;
            set => SetProperty(ref _stressTempLimitCpu, value);
        }

        public double StressTempLimitGpu
        {
            get => _stressTempLimitGpu;
            set => SetProperty(ref _stressTempLimitGpu, value);
        }

        /// <summary>
        /// Minutes a pro test runs before it ends by itself. A value of 0 or less turns the limit
        /// off.
        /// </summary>
        public double StressDurationMinutes
        {
            get => _stressDurationMinutes;
            set => SetProperty(ref _stressDurationMinutes, value);
        }

        public string StressProStatusText
        {
            get => _stressProStatusText;
            set => SetProperty(ref _stressProStatusText, value);
        }

        public string StressProStatusColor
        {
            get => _stressProStatusColor;
            set => SetProperty(ref _stressProStatusColor, value);
        }

        public string StressProElapsedText
        {
            get => _stressProElapsedText;
            set => SetProperty(ref _stressProElapsedText, value);
        }

        public string StressProCpuTempText
        {
            get => _stressProCpuTempText;
            set => SetProperty(ref _stressProCpuTempText, value);
        }

        public string StressProCpuTempMaxText
        {
            get => _stressProCpuTempMaxText;
            set => SetProperty(ref _stressProCpuTempMaxText, value);
        }

        public string StressProCpuPowerText
        {
            get => _stressProCpuPowerText;
            set => SetProperty(ref _stressProCpuPowerText, value);
        }

        public string StressProCpuLoadText
        {
            get => _stressProCpuLoadText;
            set => SetProperty(ref _stressProCpuLoadText, value);
        }

        public string StressProGpuTempText
        {
            get => _stressProGpuTempText;
            set => SetProperty(ref _stressProGpuTempText, value);
        }

        public string StressProGpuTempMaxText
        {
            get => _stressProGpuTempMaxText;
            set => SetProperty(ref _stressProGpuTempMaxText, value);
        }

        public string StressProGpuPowerText
        {
            get => _stressProGpuPowerText;
            set => SetProperty(ref _stressProGpuPowerText, value);
        }

        public string StressProRamPassesAndErrors
        {
            get => _stressProRamPassesAndErrors;
            set => SetProperty(ref _stressProRamPassesAndErrors, value);
        }

        public ICommand ToggleStressProCommand { get; }
        public ICommand ClearStressProLogsCommand { get; }
        public ICommand SetSensorCategoryCommand { get; }
        public ICommand SetRamFractionCommand { get; }
        public ICommand RefreshHardwareProCommand { get; }
        public ICommand SetHardwareProSubTabCommand { get; }
        public ICommand ExportDriversCommand { get; }
        public ICommand OpenMakerLinkCommand { get; }

        /// <summary>
        /// Order matters here. Services come first because the scheduler takes three of them. Rules
        /// and FilteredCustomRules are filled before the commands and the sensor view are built.
        /// The startup loads run last. Auto start and client data are read into fields directly, so
        /// no setter writes them back during construction.
        /// </summary>
        public MainViewModel()
        {
            _cleanEngine = new CleanEngineService();
            _hardwareDiagnostics = new HardwareDiagnosticsService();
            _databaseService = new DatabaseService();
            _systemTools = new SystemToolsService();
            _malwareScanner = new MalwareScannerService();
            _diskService = new DiskMaintenanceService();
            _clientInfo = ClientInfoService.Load();
            _isAutoStartWithWindows = AutoStartService.IsAutoStartEnabled();
            _scheduledService = new ScheduledCleaningService(_cleanEngine, _databaseService, _systemTools);

            // The scheduler may notify from any thread, so the status update is posted to the UI
            // dispatcher.
            _scheduledService.OnNotificationRequested += (msg) => 
            {
                System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() => StatusMessage = msg);
            };

            // Every default rule gets a handler, so ticking a rule, or a new size or count on it,
            // updates the sub-tab's select-all state and total.
            var defaultRules = _cleanEngine.GetDefaultRules();
            foreach (var r in defaultRules)
            {
                r.PropertyChanged += (s, e) => 
                {
                    // Only selection, size and count changes matter. Other rule property changes
                    // are ignored.
                    if (e.PropertyName == nameof(CleanRule.IsSelected) || e.PropertyName == nameof(CleanRule.CalculatedBytes) || e.PropertyName == nameof(CleanRule.ItemCount))
                    {
                        OnPropertyChanged(nameof(IsCurrentSubTabAllSelected));
                        OnPropertyChanged(nameof(SubTabTotalSizeFormatted));
                    }
                };
                Rules.Add(r);
            }
            // Fills the sub-tab list once the rules exist. The index is still 0 here, so the
            // system junk rules are shown first.
            UpdateFilteredCustomRules();

            // Each RelayCommand wraps one method. The view's parameter is ignored unless the
            // lambda reads it.
            AnalyzeCommand = new RelayCommand(async _ => await AnalyzeAsync());
            CleanNowCommand = new RelayCommand(async _ => await CleanAsync());
            SelectAllCommand = new RelayCommand(_ => SetAllRulesSelection(true));
            DeselectAllCommand = new RelayCommand(_ => SetAllRulesSelection(false));
            RefreshHardwareCommand = new RelayCommand(async _ => await LoadHardwareInfoAsync());
            RefreshHistoryCommand = new RelayCommand(async _ => await LoadHistoryAsync());

            // Accepts an int or a string from XAML such as "2". Anything that does not parse
            // leaves the sub-tab unchanged.
            SetSubTabCommand = new RelayCommand(idx => 
            {
                if (idx != null && int.TryParse(idx.ToString(), out int parsedIdx))
                    CustomCleanSubTabIndex = parsedIdx;
            });
            AnalyzeSubTabCommand = new RelayCommand(async _ => await AnalyzeSubTabAsync());
            CleanSubTabCommand = new RelayCommand(async _ => await CleanSubTabAsync());
            ToggleSelectAllSubTabCommand = new RelayCommand(param =>
            {
                // Picks the target state: a bool parameter wins, then a string that parses as
                // bool, and otherwise the current state is flipped. Example: a null parameter
                // while every rule is selected gives false, which clears them all.
                bool target = param is bool bVal ? bVal :
                              param is string sVal && bool.TryParse(sVal, out bool parsed) ? parsed : !IsCurrentSubTabAllSelected;
                IsCurrentSubTabAllSelected = target;
            });

            RunHealthScanCommand = new RelayCommand(async _ => await RunHealthScanAsync());
            FixHealthCommand = new RelayCommand(async _ => await FixHealthAsync());

            RefreshAppsCommand = new RelayCommand(async _ => await LoadInstalledAppsAsync());
            // The only command with a CanExecute. It is disabled while no app is selected and is
            // re-evaluated whenever WPF requeries.
            UninstallSelectedAppCommand = new RelayCommand(_ => UninstallApp(), _ => SelectedApp != null);
            StartDuplicateScanCommand = new RelayCommand(async _ => await RunDuplicateScanAsync());
            DeleteSelectedDuplicatesCommand = new RelayCommand(_ => DeleteSelectedDuplicates());

            // The three folder shortcuts only set DuplicateScanFolder. The scan itself starts from
            // StartDuplicateScanCommand.
            SetFolderDownloadsCommand = new RelayCommand(_ => DuplicateScanFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
            SetFolderDocumentsCommand = new RelayCommand(_ => DuplicateScanFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            SetFolderPicturesCommand = new RelayCommand(_ => DuplicateScanFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));

            RefreshStartupCommand = new RelayCommand(async _ => await LoadStartupItemsAsync());
            // The parameter is the row's item. Anything that is not a StartupEntryItem becomes
            // null, and RemoveStartupItem ignores it.
            RemoveStartupItemCommand = new RelayCommand(item => RemoveStartupItem(item as StartupEntryItem));

            OptimizeRamCommand = new RelayCommand(async _ => await OptimizeRamAsync());
            FlushDnsCommand = new RelayCommand(_ => FlushDns());
            CleanCloudDrivesCommand = new RelayCommand(async _ => await CleanCloudDrivesAsync());

            RefreshDriversCommand = new RelayCommand(async _ => await LoadDriversAsync());
            RunBenchmarkCommand = new RelayCommand(async _ => await RunBenchmarkAsync());
            StartCpuStressCommand = new RelayCommand(async _ => await StartCpuStressAsync());
            StartRamStressCommand = new RelayCommand(async _ => await StartRamStressAsync());
            StartDiskStressCommand = new RelayCommand(async _ => await StartDiskStressAsync());
            StopStressCommand = new RelayCommand(_ => StopStress());
            ScanMalwareCommand = new RelayCommand(async _ => await RunMalwareScanAsync(false));
            ScanFullMalwareCommand = new RelayCommand(async _ => await RunMalwareScanAsync(true));
            RemoveThreatsCommand = new RelayCommand(async _ => await RemoveThreatsAsync());
            // Switches to tab 9 through the property, so OnTabChanged also loads the malware
            // protection status.
            GoToMalwareTabCommand = new RelayCommand(_ => SelectedTabIndex = 9);

            // Network Operations Center
            RefreshNocCommand = new RelayCommand(async _ => await LoadNocDataAsync());
            NocFlushDnsCommand = new RelayCommand(async _ => await NocFlushDnsAsync());
            NocRenewIpCommand = new RelayCommand(async _ => await NocRenewIpAsync());
            NocResetWinsockCommand = new RelayCommand(async _ => await NocResetWinsockAsync());
            NocApplyDnsCommand = new RelayCommand(async _ => await NocApplyDnsAsync());
            NocRefreshConnectionsCommand = new RelayCommand(async _ => await RefreshNocConnectionsAsync());
            StartSpeedTestCommand = new RelayCommand(async _ => await RunSpeedTestAsync());
            CancelSpeedTestCommand = new RelayCommand(_ => CancelSpeedTest());
            RefreshNetworkDrivesCommand = new RelayCommand(_ => LoadNetworkDrives());
            RunNetworkDriveBenchmarkCommand = new RelayCommand(async _ => await RunNetworkDriveBenchmarkAsync());
            ScanNetworkDevicesCommand = new RelayCommand(async _ => await ScanNetworkDevicesAsync());
            GenerateTechnicalReportCommand = new RelayCommand(_ => GenerateTechnicalReport());
            ToggleGameModeCommand = new RelayCommand(async _ => await ToggleGameModeAsync());
            RunWindowsRepairCommand = new RelayCommand(async _ => await RunWindowsRepairAsync());
            SaveClientInfoCommand = new RelayCommand(_ => SaveClientInfo());
            RunScheduledCleanNowCommand = new RelayCommand(async _ => await RunScheduledCleanNowAsync());
            OpenLogsFolderCommand = new RelayCommand(_ => OpenLogsFolder());
            OpenLatestSummaryLogCommand = new RelayCommand(_ => OpenLatestSummaryLog());
            OpenCsvLogCommand = new RelayCommand(_ => OpenCsvLog());

            RefreshMaintenanceDrivesCommand = new RelayCommand(_ => LoadDisksMaintenance());
            RunDiskCleanupSilentCommand = new RelayCommand(async _ => await RunDiskCleanupSilentAsync());
            OpenDiskCleanupUiCommand = new RelayCommand(_ => OpenDiskCleanupUi());
            RunQuickScandiskCommand = new RelayCommand(async _ => await RunQuickScandiskAsync());
            RunDeepScandiskCommand = new RelayCommand(async _ => await RunDeepScandiskAsync());
            RunDefragOrTrimCommand = new RelayCommand(async _ => await RunDefragOrTrimAsync());
            RunAnalyzeDefragCommand = new RelayCommand(async _ => await RunAnalyzeDefragAsync());
            // Clears only the text log. The drive list, the selection and the status message stay
            // as they are.
            ClearDiskLogCommand = new RelayCommand(_ => DiskOperationLog = "");

            // Licensing & Restore Point commands
            OpenActivationWindowCommand = new RelayCommand(_ => OpenActivationWindow());
            CreateRestorePointCommand = new RelayCommand(async _ => await CreateRestorePointAsync());

            // Wraps the sensor monitor's Rows in its default view. Grouping by the Hardware
            // property lists sensors under their device, and the filter below decides which rows
            // are visible.
            SensorsView = CollectionViewSource.GetDefaultView(_sensorMonitor.Rows);
            SensorsView.GroupDescriptions.Add(new PropertyGroupDescription("Hardware"));
            // The filter reads the backing fields _selectedSensorCategory and _sensorSearchText.
            // SensorsView.Refresh in their setters re-runs it over every row.
            SensorsView.Filter = obj =>
            {
                // Objects that are not a SensorRow are always hidden.
                if (obj is not SensorRow row) return false;

                // Filtro por categoria
                if (!string.IsNullOrWhiteSpace(_selectedSensorCategory) && _selectedSensorCategory != "TODOS")
                {
                    if (!row.Category.Equals(_selectedSensorCategory, StringComparison.OrdinalIgnoreCase))
                        return false;
                }

                // Filtro por texto de busca
                if (!string.IsNullOrWhiteSpace(_sensorSearchText))
                {
                    // The search matches either the sensor name or its hardware name, ignoring
                    // case. Example: "gpu" keeps every row under any hardware whose name contains
                    // GPU, and also any sensor named with it.
                    bool matchesName = row.Name.IndexOf(_sensorSearchText, StringComparison.OrdinalIgnoreCase) >= 0;
                    bool matchesHardware = row.Hardware.IndexOf(_sensorSearchText, StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!matchesName && !matchesHardware) return false;
                }

                return true;
            };

            ToggleStressProCommand = new RelayCommand(_ => ToggleStressTest());
            ClearStressProLogsCommand = new RelayCommand(_ => StressProLogs.Clear());
            SetSensorCategoryCommand = new RelayCommand(p =>
            {
                if (p is string category)
                    SelectedSensorCategory = category;
            });
            SetRamFractionCommand = new RelayCommand(p =>
            {
                // Parsed with the invariant culture so the view's decimal point works in any
                // locale. An unparsable value keeps the current fraction.
                if (p != null && double.TryParse(p.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double fraction))
                {
                    StressRamFraction = fraction;
                }
            });

            // Seeds the log so the pro stress tab is not empty before the first run.
            StressProLogs.Add(new StressLogEntry { Time = DateTime.Now.ToString("HH:mm:ss"), Message = "Módulo de teste de stress carregado. Proteção térmica ativa com corte automático.", Color = "#94A3B8" });

            SetHardwareProSubTabCommand = new RelayCommand(p =>
            {
                if (p != null && int.TryParse(p.ToString(), out int idx))
                    HardwareProSubTabIndex = idx;
            });
            RefreshHardwareProCommand = new RelayCommand(async _ => await LoadHardwareProDataAsync());
            ExportDriversCommand = new RelayCommand(async _ => await ExportHardwareDriversAsync());
            // Opens a link through the shell, which starts the default handler for it. Empty
            // parameters are ignored, and a failed start is swallowed.
            OpenMakerLinkCommand = new RelayCommand(p =>
            {
                if (p is string url && !string.IsNullOrWhiteSpace(url))
                {
                    try
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = url,
                            UseShellExecute = true
                        });
                    }
                    catch { }
                }
            });

            // Synchronous startup loads: license text, stress drive list, mapped network drives
            // and local maintenance drives.
            RefreshLicenseStatus();
            PopulateAvailableStressDrives();
            LoadNetworkDrives();
            LoadDisksMaintenance();
            // Not awaited. The statistics load and the health scan run on after the constructor
            // returns, and both report only through properties.
            InitializeDatabaseAndStatsAsync();
            // Because this scan starts here, IsBusy is true in the first moments after the window
            // opens. Actions that return when IsBusy is set do nothing until the scan ends.
            RunHealthScanAsync(); // Executa Health Check ao abrir o app
        }

        /// <summary>
        /// Runs after every real tab change. It is async void because a property setter calls it,
        /// and each await below resumes on the UI thread, so the bound collections are filled
        /// there.
        /// </summary>
        private async void OnTabChanged(int index)
        {
            // The basic sensor monitor runs only on the Hardware tab and stops on any other tab.
            if (index == 8) // Hardware
            {
                StartHardwareLiveMonitor();
            }
            else
            {
                StopHardwareLiveMonitor();
            }

            // The NOC timer runs only on tab 10. Entering that tab also fetches mapped drives if
            // none were found before.
            if (index == 10) // Network Operations Center (NOC)
            {
                StartNocLiveMonitor();
                if (NetworkDrives.Count == 0) LoadNetworkDrives();
            }
            else
            {
                StopNocLiveMonitor();
            }

            // The pro monitor keeps running off its tab while a pro stress test runs, because its
            // tick applies the thermal cutoffs and the duration limit.
            if (index == 15) // Hardware Diagnostics Pro
            {
                StartHardwareProLiveMonitor();
            }
            else if (!_isStressProRunning)
            {
                StopHardwareProLiveMonitor();
            }

            // Tabs guarded by Count == 0 load once and keep their data. Tabs 4, 8, 9, 10, 11 and
            // 12 reload on every visit.
            switch (index)
            {
                case 2: // Apps
                    if (InstalledApps.Count == 0) await LoadInstalledAppsAsync();
                    break;
                case 4: // Cloud Privacy
                    LoadCloudDrives();
                    break;
                case 6: // Startup
                    if (StartupItems.Count == 0) await LoadStartupItemsAsync();
                    break;
                case 7: // Software / Drivers
                    if (DriversList.Count == 0) await LoadDriversAsync();
                    break;
                case 8: // Hardware
                    await LoadHardwareInfoAsync();
                    break;
                case 9: // Malware
                    await LoadMalwareStatusAsync();
                    break;
                case 10: // NOC
                    await LoadNocDataAsync();
                    break;
                case 11: // Disk Maintenance
                    LoadDisksMaintenance();
                    break;
                case 12: // History
                    await LoadHistoryAsync();
                    break;
                case 15: // Hardware Pro
                    if (HardwareComponentTree.Count == 0) await LoadHardwareProDataAsync();
                    break;
            }
        }

        /// <summary>
        /// Errors are swallowed, so a missing or unreadable database leaves the lifetime totals at
        /// their initial values.
        /// </summary>
        private async Task InitializeDatabaseAndStatsAsync()
        {
            try
            {
                await LoadLifetimeStatsAsync();
            }
            catch { }
        }

        /// <summary>
        /// Sets the session count and the formatted freed bytes from the database totals. It is
        /// called after every recorded clean so the dashboard includes the new row.
        /// </summary>
        private async Task LoadLifetimeStatsAsync()
        {
            var stats = await _databaseService.GetLifetimeStatsAsync();
            LifetimeSessions = stats.Sessions;
            LifetimeFreedString = CleanRule.FormatBytes(stats.TotalFreedBytes);
        }

        /// <summary>
        /// The rules the 1-click fix cleans and the health scan measures: the selected System and
        /// CleanMgr rules.
        /// </summary>
        private IEnumerable<CleanRule> OneClickFixRules => Rules.Where(r => (r.Category == RuleCategory.System || r.Category == RuleCategory.CleanMgr) && r.IsSelected);

        /// <summary>
        /// Measures without deleting: junk bytes from OneClickFixRules, privacy items from the
        /// browser rules, and the startup entry count. The progress bar steps through 10, 50, 80
        /// and 100.
        /// </summary>
        private async Task RunHealthScanAsync()
        {
            IsBusy = true;
            StatusMessage = "Executando Health Check (Verificação de Saúde do Sistema)...";
            ProgressValue = 10;

            try
            {
                // 1. Junk measured by the rules the 1-click fix cleans; privacy items are what the
                // browser rules find.
                long junk = 0;
                // Example: two selected system rules reporting 300 MB and 200 MB give
                // HealthJunkBytes of 500 MB. The null callback means these scans send no status
                // text.
                foreach (var rule in OneClickFixRules)
                    junk += (await _cleanEngine.ScanRuleAsync(rule, null)).Bytes;
                ProgressValue = 50;

                int privacy = 0;
                foreach (var rule in Rules.Where(r => r.Category == RuleCategory.Browsers))
                    privacy += (await _cleanEngine.ScanRuleAsync(rule, null)).Count;
                ProgressValue = 80;

                HealthJunkBytes = junk;
                HealthPrivacyItems = privacy;
                // The startup count is read after junk and privacy are already set, so if this
                // call throws, those two values still show and only the status reports the error.
                HealthStartupCount = (await _systemTools.GetStartupEntriesAsync()).Count;

                ProgressValue = 100;
                IsHealthScanned = true;
                HealthStatusText = "Varredura concluída! Otimize seu PC com 1 clique abaixo.";
                StatusMessage = "Health Check concluído com sucesso.";
            }
            catch (Exception ex)
            {
                StatusMessage = "Erro no Health Check: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The history row records what was really freed and cleaned and the measured duration.
        /// IsBusy is cleared in finally, as in the other operations.
        /// </summary>
        private async Task FixHealthAsync()
        {
            // Frees RAM first, then cleans the same rule set the scan measured, stores one history
            // row and reloads the lifetime stats. The RAM result is not added to the freed bytes.
            IsBusy = true;
            StatusMessage = "Otimizando PC em 1 clique (limpeza rápida de lixo e RAM)...";
            ProgressValue = 20;
            var sw = Stopwatch.StartNew();

            try
            {
                // 1. Clean junk with default rules
                await _systemTools.OptimizeRamAsync();
                ProgressValue = 50;

                long freedBytes = 0;
                int itemsCleaned = 0;
                var rules = OneClickFixRules.ToList();
                // Each rule's CleanRuleAsync result adds to the totals, and its status messages go
                // to StatusMessage.
                foreach (var rule in rules)
                {
                    var result = await _cleanEngine.CleanRuleAsync(rule, msg => StatusMessage = msg);
                    freedBytes += result.Bytes;
                    itemsCleaned += result.Count;
                }

                // Record in History
                await _databaseService.InsertHistoryAsync(new CleanHistoryRecord
                {
                    Timestamp = DateTime.Now,
                    BytesFreed = freedBytes,
                    ItemsCount = itemsCleaned,
                    DurationSeconds = sw.Elapsed.TotalSeconds,
                    DetailsSummary = "Health Check 1-Clique"
                });
                // Reloaded after the insert so the lifetime totals include this run.
                await LoadLifetimeStatsAsync();

                ProgressValue = 100;
                // Zeroes the scan figures so the health panel stops showing junk that was just
                // removed. HealthStartupCount is left unchanged.
                HealthJunkBytes = 0;
                HealthPrivacyItems = 0;
                HealthStatusText = "Seu computador está totalmente otimizado e limpo!";
                StatusMessage = "Otimização concluída com sucesso!";
            }
            catch (Exception ex)
            {
                StatusMessage = "Erro na otimização: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Scans every selected rule in Rules, across all categories, and stores the sums in
        /// TotalBytesToClean and TotalItemsToClean without deleting anything. It returns at once if
        /// IsBusy is set.
        /// </summary>
        private async Task AnalyzeAsync()
        {
            if (IsBusy) return;
            IsBusy = true;
            StatusMessage = "Iniciando análise detalhada...";
            ProgressValue = 0;

            try
            {
                long totalBytes = 0;
                int totalItems = 0;

                var selected = Rules.Where(r => r.IsSelected).ToList();
                int idx = 0;

                foreach (var rule in selected)
                {
                    idx++;
                    // Progress is set before the rule is scanned, so with four rules the first
                    // shows 25 % and the last already shows 100 % while it runs. An empty
                    // selection skips the loop, so no division by zero happens.
                    ProgressValue = ((double)idx / selected.Count) * 100;
                    StatusMessage = "Analisando: " + rule.Name + "...";

                    var result = await _cleanEngine.ScanRuleAsync(rule, msg => StatusMessage = msg);
                    totalBytes += result.Bytes;
                    totalItems += result.Count;
                }

                TotalBytesToClean = totalBytes;
                TotalItemsToClean = totalItems;
                StatusMessage = "Análise concluída. " + CleanRule.FormatBytes(totalBytes) + " identificados para exclusão.";
                ProgressValue = 100;
            }
            catch (Exception ex)
            {
                StatusMessage = "Erro na análise: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Uses the same rule set as AnalyzeAsync but deletes. The totals come from what
        /// CleanRuleAsync reports, not from the earlier analysis.
        /// </summary>
        private async Task CleanAsync()
        {
            if (IsBusy) return;
            IsBusy = true;
            StatusMessage = "Iniciando processo de limpeza com segurança...";
            ProgressValue = 0;

            var sw = Stopwatch.StartNew();
            try
            {
                long totalFreed = 0;
                int totalItems = 0;

                var selected = Rules.Where(r => r.IsSelected).ToList();
                int idx = 0;

                foreach (var rule in selected)
                {
                    idx++;
                    ProgressValue = ((double)idx / selected.Count) * 100;
                    StatusMessage = "Limpando: " + rule.Name + "...";

                    var result = await _cleanEngine.CleanRuleAsync(rule, msg => StatusMessage = msg);
                    totalFreed += result.Bytes;
                    totalItems += result.Count;
                }

                sw.Stop();
                // The stored duration is at least one second, so a 0.3 s clean is recorded as 1.0.
                var durationSeconds = Math.Max(sw.Elapsed.TotalSeconds, 1.0);
                var histRecord = new CleanHistoryRecord
                {
                    Timestamp = DateTime.Now,
                    BytesFreed = totalFreed,
                    ItemsCount = totalItems,
                    DurationSeconds = durationSeconds,
                    DetailsSummary = "Limpeza do Sistema Realizada pelo Usuário"
                };
                // Writes the database row first, then the external logs tagged "manual_user", then
                // reloads the lifetime totals, which read the new row.
                await _databaseService.InsertHistoryAsync(histRecord);
                _scheduledService.WriteExternalLogs(histRecord, "manual_user");
                await LoadLifetimeStatsAsync();
                
                // Clears the analysis totals because the analysed files are gone.
                TotalBytesToClean = 0;
                TotalItemsToClean = 0;
                ProgressValue = 100;
                StatusMessage = $"Limpeza finalizada com êxito! {CleanRule.FormatBytes(totalFreed)} liberados em {totalItems} itens.";
            }
            catch (Exception ex)
            {
                StatusMessage = "Erro durante a limpeza: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Sub-tab version of AnalyzeAsync. It covers only the selected rules of
        /// FilteredCustomRules and sets both IsBusy and IsAnalyzing so the captions change. Nothing
        /// is deleted and no history row is written.
        /// </summary>
        private async Task AnalyzeSubTabAsync()
        {
            if (IsBusy) return;
            IsBusy = true;
            IsAnalyzing = true;
            CurrentActionTitle = CustomCleanSubTabIndex switch
            {
                1 => "Analisando Navegadores de Internet...",
                2 => "Verificando e procurando erros no Registro do Windows...",
                _ => "Analisando Arquivos Temporários e Lixo do Sistema..."
            };
            CurrentActionDetail = "Iniciando varredura rápida...";
            StatusMessage = CurrentActionTitle;
            ProgressValue = 0;

            try
            {
                long totalBytes = 0;
                int totalItems = 0;
                var selected = FilteredCustomRules.Where(r => r.IsSelected).ToList();
                int idx = 0;

                foreach (var rule in selected)
                {
                    idx++;
                    // Math.Max(1, ...) keeps the divisor at least 1. With three rules, progress
                    // goes 33, 67 and then 100.
                    ProgressValue = ((double)idx / Math.Max(1, selected.Count)) * 100;
                    CurrentActionDetail = $"Verificando: {rule.Name}";
                    StatusMessage = CurrentActionDetail;

                    var result = await _cleanEngine.ScanRuleAsync(rule, msg =>
                    {
                        CurrentActionDetail = msg;
                        StatusMessage = msg;
                    });
                    totalBytes += result.Bytes;
                    totalItems += result.Count;
                }

                TotalBytesToClean = totalBytes;
                TotalItemsToClean = totalItems;
                // Announced again so the sub-tab total re-reads the rules' values after the scan.
                OnPropertyChanged(nameof(SubTabTotalSizeFormatted));

                CurrentActionTitle = "Análise Concluída (Nenhum item apagado)";
                // IsAnalyzing is cleared before the button text is read, so the message names the
                // clean button's idle label and not "⏳ Aguarde...".
                IsAnalyzing = false;
                // The caption is read with both IsAnalyzing and IsCleaning false. For the registry
                // sub-tab it names the fix button, and for the other two the clean button.
                StatusMessage = $"Análise concluída com êxito! {CleanRule.FormatBytes(totalBytes)} ({totalItems} itens) identificados. Nenhum item foi excluído ainda. Clique em '{CustomCleanRunButtonText}' para efetuar a limpeza.";
                CurrentActionDetail = $"Pronto! Identificados {CleanRule.FormatBytes(totalBytes)} ({totalItems} itens). Para excluir e liberar espaço, clique no botão ao lado: '{CustomCleanRunButtonText}'.";
                ProgressValue = 100;
            }
            catch (Exception ex)
            {
                StatusMessage = "Erro na análise: " + ex.Message;
                CurrentActionDetail = StatusMessage;
            }
            finally
            {
                // Cleared again in finally, so an exception before the early clear still resets
                // the caption flags.
                IsAnalyzing = false;
                IsBusy = false;
            }
        }

        /// <summary>
        /// Deletes for the selected rules of the current sub-tab, stores one history row named
        /// after the sub-tab and reloads the lifetime stats. It returns at once when IsBusy is set.
        /// </summary>
        private async Task CleanSubTabAsync()
        {
            if (IsBusy) return;
            IsBusy = true;
            IsCleaning = true;
            CurrentActionTitle = CustomCleanSubTabIndex switch
            {
                1 => "Limpando Caches e Rastros de Navegadores...",
                2 => "Corrigindo entradas inválidas no Registro do Windows...",
                _ => "Excluindo arquivos temporários e liberando espaço..."
            };
            CurrentActionDetail = "Iniciando exclusão segura...";
            StatusMessage = CurrentActionTitle;
            ProgressValue = 0;

            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                long totalFreed = 0;
                int totalItems = 0;
                var selected = FilteredCustomRules.Where(r => r.IsSelected).ToList();
                int idx = 0;

                foreach (var rule in selected)
                {
                    idx++;
                    // Uses the same guarded progress formula as the analyze loop: step i of n
                    // shows i/n of 100.
                    ProgressValue = ((double)idx / Math.Max(1, selected.Count)) * 100;
                    CurrentActionDetail = $"Limpando: {rule.Name}";
                    StatusMessage = CurrentActionDetail;

                    var result = await _cleanEngine.CleanRuleAsync(rule, msg =>
                    {
                        CurrentActionDetail = msg;
                        StatusMessage = msg;
                    });
                    totalFreed += result.Bytes;
                    totalItems += result.Count;
                }

                sw.Stop();
                // At least one second, as in CleanAsync, so a very short clean is never stored
                // with a near-zero duration.
                var durationSeconds = Math.Max(sw.Elapsed.TotalSeconds, 1.0);
                // The history label is chosen by sub-tab, falling back to system junk for index 0
                // or any unknown value.
                var histType = CustomCleanSubTabIndex switch
                {
                    1 => "Limpeza de Navegadores",
                    2 => "Limpeza de Registro",
                    _ => "Limpeza de Lixo do Sistema"
                };

                await _databaseService.InsertHistoryAsync(new CleanHistoryRecord
                {
                    Timestamp = DateTime.Now,
                    BytesFreed = totalFreed,
                    ItemsCount = totalItems,
                    DurationSeconds = durationSeconds,
                    DetailsSummary = histType
                });

                await LoadLifetimeStatsAsync();
                OnPropertyChanged(nameof(SubTabTotalSizeFormatted));

                ProgressValue = 100;
                StatusMessage = $"Limpeza finalizada com êxito! {CleanRule.FormatBytes(totalFreed)} liberados em {totalItems} itens.";
                CurrentActionDetail = StatusMessage;
            }
            catch (Exception ex)
            {
                StatusMessage = "Erro durante a limpeza: " + ex.Message;
                CurrentActionDetail = StatusMessage;
            }
            finally
            {
                IsCleaning = false;
                IsBusy = false;
            }
        }

        /// <summary>
        /// Covers every rule in Rules across all sub-tabs, not just the visible list.
        /// </summary>
        private void SetAllRulesSelection(bool isSelected)
        {
            foreach (var r in Rules) r.IsSelected = isSelected;
        }

        /// <summary>
        /// There is no catch here: a failure from GetInstalledAppsAsync escapes to the command,
        /// while finally still clears IsBusy. The list is replaced only after the call returns, so
        /// a failure leaves the old list in place.
        /// </summary>
        private async Task LoadInstalledAppsAsync()
        {
            IsBusy = true;
            StatusMessage = "Carregando programas instalados...";
            try
            {
                var apps = await _systemTools.GetInstalledAppsAsync();
                InstalledApps.Clear();
                foreach (var a in apps) InstalledApps.Add(a);
                ApplyAppFilter();
                StatusMessage = $"{InstalledApps.Count} aplicativos instalados encontrados.";
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void ApplyAppFilter()
        {
            FilteredApps.Clear();
            // The search is a lower-case substring test on name or publisher, and an empty or
            // whitespace-only term shows every app. Example: "  ZIP " becomes "zip" and matches
            // any name or publisher containing zip in any case.
            string term = AppSearchFilter?.Trim().ToLowerInvariant() ?? string.Empty;
            var list = string.IsNullOrEmpty(term) ? InstalledApps : InstalledApps.Where(a =>
                a.DisplayName.ToLowerInvariant().Contains(term) ||
                a.Publisher.ToLowerInvariant().Contains(term));

            foreach (var a in list) FilteredApps.Add(a);
        }

        /// <summary>
        /// Starts the selected app's uninstall string through SystemToolsService. The app list is
        /// not refreshed afterwards.
        /// </summary>
        private void UninstallApp()
        {
            if (SelectedApp == null) return;
            try
            {
                _systemTools.ExecuteUninstall(SelectedApp.UninstallString);
                StatusMessage = "Desinstalador iniciado para: " + SelectedApp.DisplayName;
            }
            catch (Exception ex)
            {
                StatusMessage = "Não foi possível iniciar o desinstalador: " + ex.Message;
            }
        }

        /// <summary>
        /// Clears the old results, then scans DuplicateScanFolder with a fresh cancellation source.
        /// </summary>
        private async Task RunDuplicateScanAsync()
        {
            IsBusy = true;
            DuplicateGroups.Clear();
            _duplicateCts = new System.Threading.CancellationTokenSource();
            // Progress<T> captures the UI synchronization context where it is created, so reports
            // from the scan arrive on the UI thread and can set bound properties.
            var progress = new Progress<string>(msg =>
            {
                StatusMessage = msg;
                DuplicateSummaryText = msg;
            });

            try
            {
                var groups = await _systemTools.FindDuplicatesAsync(DuplicateScanFolder, progress, _duplicateCts.Token);
                foreach (var g in groups) DuplicateGroups.Add(g);

                // Recoverable space keeps one copy per group. Example: a group of three 10 MB
                // files counts 20 MB. Math.Max stops an empty group from counting as negative.
                long recoverable = groups.Sum(g => g.SizeBytes * Math.Max(0, g.Files.Count - 1));
                if (groups.Count == 0)
                {
                    DuplicateSummaryText = "Nenhum arquivo duplicado encontrado nesta pasta.";
                    StatusMessage = DuplicateSummaryText;
                }
                else
                {
                    DuplicateSummaryText = $"{groups.Count} grupos de arquivos duplicados detectados ({CleanRule.FormatBytes(recoverable)} recuperáveis).";
                    StatusMessage = DuplicateSummaryText;
                }
            }
            catch (Exception ex)
            {
                DuplicateSummaryText = "Erro ao buscar duplicados: " + ex.Message;
                StatusMessage = DuplicateSummaryText;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Deletes the ticked files on the UI thread. Only files that existed and were deleted are
        /// counted; a delete that throws is skipped silently and the file stays listed.
        /// </summary>
        private void DeleteSelectedDuplicates()
        {
            int deleted = 0;
            long freed = 0;
            // Works on snapshots taken with ToList, so removing items from g.Files and
            // DuplicateGroups inside the loops does not disturb the enumeration.
            var groups = DuplicateGroups.ToList();

            foreach (var g in groups)
            {
                var toDelete = g.Files.Where(f => f.IsSelected).ToList();
                foreach (var f in toDelete)
                {
                    try
                    {
                        // A file that is already gone is neither counted nor removed from its
                        // group.
                        if (System.IO.File.Exists(f.FilePath))
                        {
                            System.IO.File.Delete(f.FilePath);
                            freed += f.SizeBytes;
                            deleted++;
                            g.Files.Remove(f);
                        }
                    }
                    catch { }
                }

                // A group left with one file or none is no longer a duplicate set, so it leaves
                // the list.
                if (g.Files.Count <= 1)
                    DuplicateGroups.Remove(g);
            }

            DuplicateSummaryText = $"{deleted} arquivos duplicados excluídos ({CleanRule.FormatBytes(freed)} liberados).";
            StatusMessage = DuplicateSummaryText;
        }

        /// <summary>
        /// Like LoadInstalledAppsAsync, it has no catch, and the old list stays if the call fails.
        /// </summary>
        private async Task LoadStartupItemsAsync()
        {
            IsBusy = true;
            try
            {
                var items = await _systemTools.GetStartupEntriesAsync();
                StartupItems.Clear();
                foreach (var item in items) StartupItems.Add(item);
                StatusMessage = $"{StartupItems.Count} programas de inicialização identificados.";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Removes the entry through SystemToolsService. StartupItems is left as it is, so the row
        /// stays visible until the list is reloaded.
        /// </summary>
        private void RemoveStartupItem(StartupEntryItem? item)
        {
            if (item == null) return;
            _systemTools.RemoveStartupEntry(item);
            StatusMessage = "Programa de inicialização desativado: " + item.Name;
        }

        /// <summary>
        /// Reports the number of processes OptimizeRamAsync adjusted, in both the performance
        /// message and the status line.
        /// </summary>
        private async Task OptimizeRamAsync()
        {
            IsBusy = true;
            StatusMessage = "Otimizando memória RAM em todos os processos ativos...";
            try
            {
                var (freedBytes, processesCleaned) = await _systemTools.OptimizeRamAsync();
                PerfOptimizedMessage = $"Memória RAM Otimizada com sucesso! {processesCleaned} processos ajustados.";
                StatusMessage = PerfOptimizedMessage;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Synchronous, so it runs on the UI thread.
        /// </summary>
        private void FlushDns()
        {
            _systemTools.FlushDns();
            PerfOptimizedMessage = "Cache de resolução DNS limpo com sucesso.";
            StatusMessage = PerfOptimizedMessage;
        }

        /// <summary>
        /// Rebuilds the cloud cache list. It runs on each visit to tab 4 and after a clean.
        /// </summary>
        private void LoadCloudDrives()
        {
            CloudDriveItems.Clear();
            var drives = _systemTools.GetCloudDriveCaches();
            foreach (var d in drives) CloudDriveItems.Add(d);
        }

        /// <summary>
        /// Deletes every file under each cache folder marked IsFound, on a pool thread; the folders
        /// themselves remain. Files that cannot be deleted and folders that cannot be read are
        /// skipped silently.
        /// </summary>
        private async Task CleanCloudDrivesAsync()
        {
            IsBusy = true;
            StatusMessage = "Limpando caches locais de sincronização em nuvem...";

            await Task.Run(() =>
            {
                // ToList takes a snapshot of the found items at the start of the pool work.
                var cloud = CloudDriveItems.Where(i => i.IsFound).ToList();
                foreach (var item in cloud)
                {
                    try
                    {
                        if (System.IO.Directory.Exists(item.Path))
                        {
                            foreach (var file in System.IO.Directory.EnumerateFiles(item.Path, "*", System.IO.SearchOption.AllDirectories))
                            {
                                try { System.IO.File.Delete(file); } catch { }
                            }
                        }
                    }
                    catch { }
                }
            });

            // Reloaded on the UI thread after the await, so the list shows what is left.
            LoadCloudDrives();
            StatusMessage = "Caches de nuvem limpos com sucesso.";
            IsBusy = false;
        }

        private async Task LoadDriversAsync()
        {
            IsBusy = true;
            StatusMessage = "Inspecionando drivers e dispositivos do sistema...";
            try
            {
                var list = await _systemTools.GetDriversListAsync();
                DriversList.Clear();
                foreach (var d in list) DriversList.Add(d);
                StatusMessage = $"{DriversList.Count} dispositivos com drivers verificados.";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Public so other code can refresh it. The CPU and disk stress tests call it without
        /// awaiting to replace their simulated values with fresh readings.
        /// </summary>
        public async Task LoadHardwareInfoAsync()
        {
            IsBusy = true;
            StatusMessage = "Lendo informações e sensores de hardware...";
            try
            {
                var info = await _hardwareDiagnostics.GetSystemHardwareInfoAsync();
                HardwareInfo = info;
                StatusMessage = "Diagnóstico de hardware atualizado.";
            }
            catch (Exception ex)
            {
                StatusMessage = "Erro no diagnóstico: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task RunBenchmarkAsync()
        {
            IsBusy = true;
            // Benchmark progress text goes to the status line through a Progress object created on
            // the UI thread.
            var progress = new Progress<string>(msg =>
            {
                StatusMessage = msg;
            });

            try
            {
                var score = await _hardwareDiagnostics.RunFullBenchmarkAsync(progress);
                Benchmark = score;
                StatusMessage = $"Benchmark concluído: {score.CpuScore} pts ({score.Rating}).";
            }
            catch (Exception ex)
            {
                StatusMessage = "Erro no benchmark: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }


        public void PopulateAvailableStressDrives()
        {
            AvailableStressDrives.Clear();

            var allFixedDrives = System.IO.DriveInfo.GetDrives()
                .Where(d => d.IsReady && d.DriveType == System.IO.DriveType.Fixed)
                .ToList();

            // Add "All Disks" option at the top if there's more than 1 disk
            if (allFixedDrives.Count > 1)
            {
                // A drive Name ends in a backslash, which TrimEnd removes, so the root of C
                // becomes "C:".
                string allLetters = string.Join(", ", allFixedDrives.Select(d => d.Name.TrimEnd('\\')));
                AvailableStressDrives.Add($"Todos os Discos ({allLetters})");
            }

            // Add individual drives with volume labels if available
            foreach (var d in allFixedDrives)
            {
                string letter = d.Name.TrimEnd('\\');
                string label = string.IsNullOrEmpty(d.VolumeLabel) ? "Disco Local" : d.VolumeLabel;
                AvailableStressDrives.Add($"Unidade {letter} ({label})");
            }

            // Maintain currently selected drive if it still exists, or pick the first option
            if (string.IsNullOrEmpty(SelectedStressDrive) || !AvailableStressDrives.Contains(SelectedStressDrive))
            {
                // The previous choice survives only if the same text is rebuilt. With no fixed
                // drives at all, the text falls back to a plain label.
                SelectedStressDrive = AvailableStressDrives.FirstOrDefault() ?? "Disco Local";
            }
        }

        /// <summary>
        /// Refreshes the stress drive list on every Hardware visit, then starts the one-second
        /// sensor timer.
        /// </summary>
        private void StartHardwareLiveMonitor()
        {
            PopulateAvailableStressDrives();

            if (_hardwareMonitorTimer == null)
            {
                _hardwareMonitorTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.0) };
                _hardwareMonitorTimer.Tick += async (s, e) =>
                {
                    // The tick does nothing while another operation holds IsBusy, while a basic
                    // stress test runs, or when the Hardware tab is not shown.
                    if (IsHardwareTab && !IsBusy && !IsStressRunning)
                    {
                        // Silently update live temperatures without triggering full loading states
                        await UpdateSensorsInPlaceAsync();
                    }
                };
            }
            _hardwareMonitorTimer.Start();
        }

        private void StopHardwareLiveMonitor()
        {
            _hardwareMonitorTimer?.Stop();
        }

        /// <summary>
        /// Reads thermal values on a pool thread, then posts the UI update to the dispatcher
        /// without waiting for it. The returned task can therefore complete before the posted
        /// update has run.
        /// </summary>
        private async Task UpdateSensorsInPlaceAsync()
        {
            await Task.Run(() =>
            {
                var readings = _hardwareDiagnostics.GetLiveThermalReadings();

                System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() =>
                {
                    // Update CPU and Thermal Zones
                    foreach (var reading in readings)
                    {
                        // Zones are matched by name, ignoring case. A reading with a new name adds
                        // a zone, so the list grows to cover every name ever reported.
                        var tz = HardwareInfo.ThermalZones.FirstOrDefault(z => 
                            z.Name.Equals(reading.Key, StringComparison.OrdinalIgnoreCase));
                        
                        if (tz != null)
                        {
                            tz.TemperatureC = reading.Value;
                        }
                        else
                        {
                            HardwareInfo.ThermalZones.Add(new ThermalZoneItem
                            {
                                Name = reading.Key,
                                TemperatureC = reading.Value
                            });
                        }

                        // Update main CPU temp value
                        if (reading.Key.Contains("CPU") || reading.Key.Contains("Processador"))
                        {
                            // The CPU match is case-sensitive on either word. If several readings
                            // match, the last one in the sequence wins.
                            HardwareInfo.CpuTemperature = reading.Value;
                        }
                    }

                    // Update physical disk temperatures dynamically
                    foreach (var disk in HardwareInfo.PhysicalDisks)
                    {
                        // A disk takes the first reading whose key contains its model or its
                        // device id, ignoring case.
                        var matched = readings.FirstOrDefault(x => 
                            x.Key.Contains(disk.Model, StringComparison.OrdinalIgnoreCase) || 
                            x.Key.Contains(disk.DeviceId, StringComparison.OrdinalIgnoreCase));
                        
                        // With no match, FirstOrDefault yields a default pair whose Key is null.
                        // That case, and readings of zero or below, leave the disk's temperature
                        // unchanged.
                        if (!string.IsNullOrEmpty(matched.Key) && matched.Value > 0)
                        {
                            disk.TemperatureC = matched.Value;
                        }
                    }
                });
            });
        }

        /// <summary>
        /// Stops any basic test first, then stores a fresh source both in the field and in the
        /// local cts that finally compares.
        /// </summary>
        private async Task StartCpuStressAsync()
        {
            StopStress();
            var cts = _stressCts = new System.Threading.CancellationTokenSource();
            IsStressRunning = true;
            _stressType = "CPU";
            StressStatusText = "Teste de Stress de CPU ativo (100% em todos os núcleos)...";

            try
            {
                // The callback updates the stress properties directly and posts the CPU
                // temperature into HardwareInfo. The first zone whose name contains CPU or
                // Processador gets the same value.
                await _hardwareDiagnostics.RunCpuStressAsync(_stressCts.Token, (temp, sec) =>
                {
                    StressCurrentTemp = temp;
                    StressElapsedSeconds = Math.Round(sec, 1);
                    StressStatusText = $"Stress CPU: {StressElapsedSeconds:0}s decorridos — Temp: {temp:0.#}°C";

                    // Quietly push temperature to the live thermal dashboard data model
                    System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() =>
                    {
                        HardwareInfo.CpuTemperature = temp;
                        HardwareInfo.CpuTemperatureString = $"{temp:0.#} °C";

                        // Update the CPU entry in Thermal Zones collection
                        var cpuZone = HardwareInfo.ThermalZones.FirstOrDefault(z => z.Name.Contains("CPU") || z.Name.Contains("Processador"));
                        if (cpuZone != null)
                        {
                            cpuZone.TemperatureC = temp;
                        }
                    });
                });
            }
            catch { }
            finally
            {
                // A test cancelled because another one started leaves the new test's state alone.
                if (cts == _stressCts)
                {
                    IsStressRunning = false;
                    StressStatusText = "Teste de Stress finalizado.";
                }
                // This fire-and-forget reload runs even when a newer test has started.
                _ = LoadHardwareInfoAsync(); // Restore baseline
            }
        }

        /// <summary>
        /// Reports the bytes held by the stress buffer and the elapsed seconds. No temperature is
        /// shown, and HardwareInfo is not reloaded afterwards.
        /// </summary>
        private async Task StartRamStressAsync()
        {
            StopStress();
            var cts = _stressCts = new System.Threading.CancellationTokenSource();
            IsStressRunning = true;
            _stressType = "RAM";
            StressStatusText = "Teste de Stress de Memória RAM ativo...";

            try
            {
                await _hardwareDiagnostics.RunRamStressAsync(_stressCts.Token, (bytes, sec) =>
                {
                    StressElapsedSeconds = Math.Round(sec, 1);
                    StressStatusText = $"Stress RAM: {StressElapsedSeconds:0}s — Buffer Alocado: {CleanRule.FormatBytes(bytes)}";
                });
            }
            catch { }
            finally
            {
                if (cts == _stressCts)
                {
                    IsStressRunning = false;
                    StressStatusText = "Teste de Stress finalizado.";
                }
            }
        }

        /// <summary>
        /// Disk targets are read from SelectedStressDrive before the test starts, so changing the
        /// selection later does not affect a running test.
        /// </summary>
        private async Task StartDiskStressAsync()
        {
            StopStress();
            var cts = _stressCts = new System.Threading.CancellationTokenSource();
            IsStressRunning = true;
            _stressType = "DISCO";

            // Determine target drives based on dashboard selection
            var availableDrives = System.IO.DriveInfo.GetDrives()
                .Where(d => d.IsReady && d.DriveType == System.IO.DriveType.Fixed)
                .Select(d => d.Name.TrimEnd('\\', ':'))
                .ToList();

            var targets = new List<string>();
            // An all-disks choice targets every ready fixed drive present at this moment, not only
            // those listed in the chosen text.
            if (SelectedStressDrive.StartsWith("Todos", StringComparison.OrdinalIgnoreCase))
            {
                targets.AddRange(availableDrives);
            }
            else
            {
                // Parse drive letter from string like "Unidade E: (Label)"
                string matchedLetter = availableDrives.FirstOrDefault(d => 
                    SelectedStressDrive.Contains($"{d}:", StringComparison.OrdinalIgnoreCase) ||
                    SelectedStressDrive.Contains($" {d} ", StringComparison.OrdinalIgnoreCase));
                
                // Example: the selection "Unidade E: (Data)" with drives C and E contains "E:" and
                // targets E. A letter standing alone between spaces also matches. If nothing
                // matches, the first fixed drive is used, or C when there is none.
                if (matchedLetter != null)
                    targets.Add(matchedLetter);
                else
                    targets.Add(availableDrives.FirstOrDefault() ?? "C");
            }

            // The list is joined with " e " for display, so C and E give "C: e E:".
            string targetList = string.Join(" e ", targets.Select(t => t + ":"));
            StressStatusText = $"Stress de Disco ativo em {targetList} (I/O contínuo)...";

            try
            {
                await _hardwareDiagnostics.RunDiskStressAsync(targets, _stressCts.Token, (bytes, sec, drivesStr) =>
                {
                    StressElapsedSeconds = Math.Round(sec, 1);
                    StressStatusText = $"Stress Disco: {StressElapsedSeconds:0}s — Gravando em {drivesStr} ({CleanRule.FormatBytes(bytes)} processados)";

                    // Update physical disk thermal simulation quickly
                    System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() =>
                    {
                        foreach (var disk in HardwareInfo.PhysicalDisks)
                        {
                            if (disk.TemperatureC > 0 && targets.Any(t => disk.AssociatedDrives.Contains(t, StringComparison.OrdinalIgnoreCase)))
                            {
                                // Displayed disk temperature rises 0.08 °C per progress callback
                                // and is capped at 54 °C; a disk with no reading keeps none. It is
                                // only a display value; LoadHardwareInfoAsync replaces it after the
                                // test.
                                disk.TemperatureC = Math.Min(54.0, disk.TemperatureC + 0.08);
                            }
                        }
                    });
                });
            }
            catch { }
            finally
            {
                if (cts == _stressCts)
                {
                    IsStressRunning = false;
                    StressStatusText = "Teste de Stress finalizado.";
                }
                _ = LoadHardwareInfoAsync();
            }
        }

        /// <summary>
        /// Cancels the current basic test and marks it stopped at once. When no new test follows,
        /// the cancelled test's finally still sees its own source and replaces this text with the
        /// finished message.
        /// </summary>
        private void StopStress()
        {
            _stressCts?.Cancel();
            IsStressRunning = false;
            StressStatusText = "Teste de stress interrompido.";
        }

        /// <summary>
        /// Runs on each visit to tab 9. Any failure keeps the previous texts.
        /// </summary>
        private async Task LoadMalwareStatusAsync()
        {
            try
            {
                var (isRunning, definitionsVersion) = await _malwareScanner.GetProtectionStatusAsync();
                MalwareProtectionStatusText = isRunning ? "Proteção em Tempo Real Ativa" : "Proteção em Tempo Real Requer Atenção";
                MalwareLastUpdateText = "Definições e assinaturas atualizadas (" + definitionsVersion + ")";
            }
            catch { }
        }

        /// <summary>
        /// Guarded by IsScanningMalware. It sets both that flag and IsBusy, and finally clears
        /// both.
        /// </summary>
        private async Task RunMalwareScanAsync(bool isFull)
        {
            if (IsScanningMalware) return;

            IsScanningMalware = true;
            IsBusy = true;
            // Starts the bar at 5 so it shows activity before the first callback arrives.
            MalwareScanProgress = 5;
            MalwareScanStatusText = isFull ? "Executando Varredura Completa no Sistema..." : "Executando Varredura Rápida contra Ameaças & Malware...";
            StatusMessage = MalwareScanStatusText;

            try
            {
                // Old threats are cleared and the computed threat properties announced before the
                // scan, so the view does not show stale results while it runs.
                DetectedThreats.Clear();
                OnPropertyChanged(nameof(ThreatsCount));
                OnPropertyChanged(nameof(HasThreatsDetected));
                OnPropertyChanged(nameof(IsSystemSecure));

                // The callback feeds the scan text, the status line and the progress bar from each
                // message and percentage.
                var threats = await _malwareScanner.ScanThreatsAsync(isFull, (msg, prog) =>
                {
                    MalwareScanStatusText = msg;
                    StatusMessage = msg;
                    MalwareScanProgress = prog;
                });

                foreach (var t in threats)
                {
                    DetectedThreats.Add(t);
                }

                // The three computed properties have no notifications of their own, so they are
                // raised after the collection changes.
                OnPropertyChanged(nameof(ThreatsCount));
                OnPropertyChanged(nameof(HasThreatsDetected));
                OnPropertyChanged(nameof(IsSystemSecure));

                if (DetectedThreats.Count == 0)
                {
                    MalwareScanStatusText = "Varredura concluída! Nenhuma ameaça ou malware detectado. Seu computador está protegido.";
                    StatusMessage = "Sistema verificado: 100% Seguro.";
                }
                else
                {
                    MalwareScanStatusText = $"Atenção: {DetectedThreats.Count} ameaça(s) identificada(s)! Clique em 'Eliminar Ameaças Selecionadas' para proteger seu computador.";
                    StatusMessage = $"Alerta: {DetectedThreats.Count} ameaça(s) detectada(s).";
                }
                MalwareScanProgress = 100;
            }
            catch (Exception ex)
            {
                MalwareScanStatusText = "Erro durante a varredura: " + ex.Message;
                StatusMessage = MalwareScanStatusText;
            }
            finally
            {
                IsScanningMalware = false;
                IsBusy = false;
            }
        }

        private async Task RemoveThreatsAsync()
        {
            // Works only when threats exist and nothing else holds IsBusy. Only the ticked threats
            // are passed to the service.
            if (DetectedThreats.Count == 0 || IsBusy) return;

            IsBusy = true;
            StatusMessage = "Eliminando e isolando ameaças detectadas com segurança...";

            try
            {
                var selected = DetectedThreats.Where(t => t.IsSelected).ToList();
                var removedCount = await _malwareScanner.RemoveThreatsAsync(selected, msg =>
                {
                    StatusMessage = msg;
                });

                // Afterwards only threats whose Status is still "Detectado" stay. Removed ones
                // drop out, and unticked ones remain as long as the service left their status
                // alone.
                var remainingThreats = DetectedThreats.Where(t => t.Status == "Detectado").ToList();
                DetectedThreats.Clear();
                foreach (var t in remainingThreats)
                {
                    DetectedThreats.Add(t);
                }

                OnPropertyChanged(nameof(ThreatsCount));
                OnPropertyChanged(nameof(HasThreatsDetected));
                OnPropertyChanged(nameof(IsSystemSecure));

                StatusMessage = $"Concluído! {removedCount} ameaça(s) eliminada(s) com sucesso.";
                MalwareScanStatusText = StatusMessage;
            }
            catch (Exception ex)
            {
                StatusMessage = "Erro ao remover ameaças: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Replaces HistoryRecords with what the database returns for an argument of 50.
        /// </summary>
        private async Task LoadHistoryAsync()
        {
            IsBusy = true;
            StatusMessage = "Carregando histórico permanente...";
            try
            {
                var recs = await _databaseService.GetHistoryAsync(50);
                HistoryRecords.Clear();
                foreach (var r in recs) HistoryRecords.Add(r);
                StatusMessage = $"{HistoryRecords.Count} registros de histórico carregados.";
            }
            catch (Exception ex)
            {
                StatusMessage = "Erro ao carregar histórico: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Checks the stored online expiry first; a date of today or later wins. Otherwise the
        /// local license status decides both the text and the trial flag.
        /// </summary>
        public void RefreshLicenseStatus()
        {
            // Check client company info for cloud license expiration date
            var clientInfo = ClientInfoService.Load();
            if (clientInfo.LicenseExpiresAt.HasValue)
            {
                // Counts whole days between the expiry date and today, ignoring the time. Example:
                // an expiry ten days ahead gives 10, an expiry today gives 0 and still counts as
                // valid, and yesterday gives -1 and falls through.
                var daysLeft = (clientInfo.LicenseExpiresAt.Value.Date - DateTime.Today).TotalDays;
                if (daysLeft >= 0)
                {
                    LicenseStatusText = $"Licença Online lanveFen Válida até {clientInfo.LicenseExpiresAt.Value:dd/MM/yyyy} ({(int)daysLeft} dias)";
                    IsTrialActive = false;
                    return;
                }
            }

            // Fallback to legacy license security service
            var status = LicenseSecurityService.GetLicenseStatus();
            LicenseStatusText = status.StatusText;
            IsTrialActive = status.IsTrial;
        }

        private void OpenActivationWindow()
        {
            var actWindow = new Views.ActivationWindow(false);
            // Refreshes only when the modal dialog returns true and also reports a successful
            // activation.
            if (actWindow.ShowDialog() == true && actWindow.IsSuccessfullyActivated)
            {
                RefreshLicenseStatus();
            }
        }

        /// <summary>
        /// Returns at once if IsBusy is set. The outcome is shown both in the status line and in a
        /// message box, with an information icon on success and a warning icon otherwise.
        /// </summary>
        private async Task CreateRestorePointAsync()
        {
            if (IsBusy) return;
            IsBusy = true;
            StatusMessage = "Criando Ponto de Restauração no Windows... Aguarde alguns instantes.";

            try
            {
                var (success, message) = await _systemTools.CreateRestorePointAsync("iCleaner PRO - Ponto de Restauração Seguro");
                StatusMessage = message;
                System.Windows.MessageBox.Show(message, "Ponto de Restauração", System.Windows.MessageBoxButton.OK, success ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                StatusMessage = "Erro ao criar ponto de restauração: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void StartNocLiveMonitor()
        {
            if (_nocMonitorTimer == null)
            {
                _nocMonitorTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.0) };
                // Each one-second tick updates live traffic while the NOC tab is shown and
                // IsNocBusy is clear. Every third such tick also runs the pings, so they refresh
                // about every three seconds.
                _nocMonitorTimer.Tick += async (s, e) =>
                {
                    if (IsNocTab && !IsNocBusy)
                    {
                        _nocService.UpdateLiveTraffic(NocTraffic);
                        _nocPingCounter++;
                        if (_nocPingCounter >= 3)
                        {
                            _nocPingCounter = 0;
                            await UpdateNocPingsAsync();
                        }
                    }
                };
            }
            _nocMonitorTimer.Start();
        }

        private void StopNocLiveMonitor()
        {
            _nocMonitorTimer?.Stop();
        }

        /// <summary>
        /// Returns at once when busy. It loads the overview, starts a separate public IP fetch,
        /// then runs the pings, which use the new overview's gateway, and the connection list.
        /// </summary>
        public async Task LoadNocDataAsync()
        {
            if (IsNocBusy) return;
            IsNocBusy = true;
            NocActionMessage = "Carregando telemetria e diagnóstico da rede...";
            try
            {
                NocOverview = await _nocService.GetOverviewAsync();

                // Fetch public IP in background non-blocking
                _ = Task.Run(async () =>
                {
                    // The IP arrives later and is written to whichever NocOverview is current when
                    // the dispatcher runs the update.
                    string ip = await _nocService.FetchPublicIpAsync();
                    System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() =>
                    {
                        if (NocOverview != null) NocOverview.PublicIp = ip;
                    });
                });

                // Pings run after the overview is set because they read its gateway address.
                await UpdateNocPingsAsync();
                await RefreshNocConnectionsAsync();
                NocActionMessage = "Diagnóstico NOC concluído com sucesso!";
            }
            catch (Exception ex)
            {
                NocActionMessage = $"Erro ao carregar telemetria NOC: {ex.Message}";
            }
            finally { IsNocBusy = false; }
        }

        /// <summary>
        /// Failures are swallowed and keep the previous ping list. The list is replaced on the
        /// dispatcher once the results arrive.
        /// </summary>
        private async Task UpdateNocPingsAsync()
        {
            try
            {
                var pings = await _nocService.RunPingTestsAsync(NocOverview?.GatewayIpv4);
                System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() =>
                {
                    NocPingList.Clear();
                    foreach (var p in pings) NocPingList.Add(p);
                });
            }
            catch { }
        }

        /// <summary>
        /// Public, with the same pattern as the pings: a failure keeps the old list, and the new
        /// one is applied on the dispatcher.
        /// </summary>
        public async Task RefreshNocConnectionsAsync()
        {
            try
            {
                var conns = await _nocService.GetActiveConnectionsAsync();
                System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() =>
                {
                    NocActiveConnections.Clear();
                    foreach (var c in conns) NocActiveConnections.Add(c);
                });
            }
            catch { }
        }

        private async Task NocFlushDnsAsync()
        {
            IsNocBusy = true;
            NocActionMessage = "Limpando cache de resolução DNS local...";
            try
            {
                var res = await _nocService.FlushDnsAsync();
                NocActionMessage = res.Message;
            }
            finally { IsNocBusy = false; }
        }

        private async Task NocRenewIpAsync()
        {
            IsNocBusy = true;
            NocActionMessage = "Renovando endereço IP com o servidor DHCP...";
            try
            {
                var res = await _nocService.RenewIpAsync();
                NocActionMessage = res.Message;
                await Task.Delay(1000);
                // IsNocBusy is cleared before LoadNocDataAsync because that method returns at once
                // while the flag is set. Without this, the reload after the renewal would do
                // nothing.
                IsNocBusy = false;
                await LoadNocDataAsync();
            }
            finally { IsNocBusy = false; }
        }

        private async Task NocResetWinsockAsync()
        {
            IsNocBusy = true;
            NocActionMessage = "Resetando catálogo Winsock e pilha TCP/IP do Windows...";
            try
            {
                var res = await _nocService.ResetWinsockAsync();
                NocActionMessage = res.Message;
            }
            finally { IsNocBusy = false; }
        }

        private async Task NocApplyDnsAsync()
        {
            IsNocBusy = true;
            string? primary = null;
            string? secondary = null;
            // Indexes 0 to 2 pick a primary and a secondary address. Index 3 and any other index
            // pass null for both.
            switch (SelectedDnsProviderIndex)
            {
                case 0: primary = "1.1.1.1"; secondary = "1.0.0.1"; break; // Cloudflare
                case 1: primary = "8.8.8.8"; secondary = "8.8.4.4"; break; // Google
                case 2: primary = "9.9.9.9"; secondary = "149.112.112.112"; break; // Quad9
                case 3: primary = null; secondary = null; break; // Auto ISP
            }
            NocActionMessage = "Aplicando novas configurações de servidor DNS...";
            try
            {
                var res = await _nocService.SetDnsServersAsync(primary, secondary);
                NocActionMessage = res.Message;
                // After an 800 ms pause, the overview and pings are reloaded to show the new
                // servers.
                await Task.Delay(800);
                NocOverview = await _nocService.GetOverviewAsync();
                await UpdateNocPingsAsync();
            }
            finally { IsNocBusy = false; }
        }

        private async Task RunSpeedTestAsync()
        {
            // Only one speed test runs at a time, checked through SpeedTest.IsRunning. The old
            // source is disposed before a new one replaces it.
            if (SpeedTest.IsRunning) return;
            _speedTestCts?.Dispose();
            _speedTestCts = new System.Threading.CancellationTokenSource();

            try
            {
                await _nocService.RunSpeedTestAsync(SpeedTest, (updated) =>
                {
                    System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() =>
                    {
                        // Raises PropertyChanged for SpeedTest itself so bindings on its members
                        // re-read. It is posted to the dispatcher so the notification runs on the
                        // UI thread whatever thread calls back.
                        OnPropertyChanged(nameof(SpeedTest));
                    });
                }, _speedTestCts.Token);
            }
            catch (OperationCanceledException) { SpeedTest.IsRunning = false; SpeedTest.StatusText = "Teste cancelado pelo usuário."; }
            catch (Exception ex)
            {
                SpeedTest.IsRunning = false;
                SpeedTest.StatusText = $"Erro no teste: {ex.Message}";
            }
        }

        private void CancelSpeedTest()
        {
            _speedTestCts?.Cancel();
        }

        /// <summary>
        /// Replaces NetworkDrives and selects the first drive. An error from the service leaves the
        /// list as it was and shows a warning in the NOC message.
        /// </summary>
        public void LoadNetworkDrives()
        {
            try
            {
                var drives = _nocService.GetMappedNetworkDrives();
                NetworkDrives.Clear();
                foreach (var d in drives) NetworkDrives.Add(d);
                
                if (NetworkDrives.Count > 0)
                {
                    SelectedNetworkDrive = NetworkDrives[0];
                    NocActionMessage = $"{NetworkDrives.Count} unidade(s) de rede mapeada(s) encontrada(s).";
                }
                else
                {
                    SelectedNetworkDrive = null;
                }
            }
            catch (Exception ex)
            {
                NocActionMessage = $"Aviso ao carregar unidades de rede: {ex.Message}";
            }
        }

        private async Task RunNetworkDriveBenchmarkAsync()
        {
            // Tries a reload when nothing is selected. If there is still no drive, it explains how
            // to map one and stops.
            if (SelectedNetworkDrive == null)
            {
                LoadNetworkDrives();
            }

            if (SelectedNetworkDrive == null)
            {
                System.Windows.MessageBox.Show(
                    "Nenhuma unidade de rede mapeada foi encontrada no sistema.\n\nMapeie uma unidade (ex: Y:, Z:) pelo Windows Explorer apontando para uma pasta compartilhada (ex: \\\\servidor\\dados) para testar a velocidade.",
                    "iCleaner PRO — Unidades de Rede",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            var target = SelectedNetworkDrive;
            // A drive already under test is not started a second time.
            if (target.IsTesting) return;

            NocActionMessage = $"Testando velocidade da unidade {target.DisplayTitle}...";
            try
            {
                // Runs with CancellationToken.None, so the test cannot be cancelled from here. The
                // service writes its results into target, and the completion message reads them
                // from there.
                await _nocService.RunNetworkDriveBenchmarkAsync(target, (phase, pct) =>
                {
                    System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() =>
                    {
                        NocActionMessage = $"{phase} ({pct:0}%)";
                    });
                }, System.Threading.CancellationToken.None);
                
                NocActionMessage = $"Teste concluído em {target.DisplayTitle}: Gravação {target.WriteSpeedText} | Leitura {target.ReadSpeedText} | Latência {target.LatencyText}";
            }
            catch (Exception ex)
            {
                NocActionMessage = $"Erro no teste de rede: {ex.Message}";
            }
        }

        private async Task ScanNetworkDevicesAsync()
        {
            if (IsScanningNetworkDevices) return;
            IsScanningNetworkDevices = true;
            NetworkScanStatusText = "Escaneando dispositivos ativos na rede local via ARP...";

            try
            {
                // When the overview has no address yet, both values fall back to the same fixed
                // private address.
                var localIp = NocOverview?.LocalIpv4 ?? "192.168.0.1";
                var gatewayIp = NocOverview?.GatewayIpv4 ?? "192.168.0.1";

                var devices = await _nocService.ScanLocalNetworkDevicesAsync(localIp, gatewayIp, (curr, tot) =>
                {
                    System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() =>
                    {
                        NetworkScanStatusText = $"Verificando endereços IP na rede ({curr}/{tot})...";
                    });
                }, System.Threading.CancellationToken.None);

                ConnectedNetworkDevices.Clear();
                foreach (var d in devices) ConnectedNetworkDevices.Add(d);

                NetworkScanStatusText = $"{ConnectedNetworkDevices.Count} dispositivo(s) conectado(s) na rede local.";
            }
            catch (Exception ex)
            {
                NetworkScanStatusText = $"Erro ao escanear rede: {ex.Message}";
            }
            finally { IsScanningNetworkDevices = false; }
        }

        private void GenerateTechnicalReport()
        {
            try
            {
                StatusMessage = "Gerando Laudo Técnico Completo com telemetria e diagnósticos...";
                // The report service reads this view model directly. Only the file name of the
                // returned path is shown in the message.
                var path = SystemReportService.GenerateFullReport(this);
                StatusMessage = "Laudo Técnico gerado com sucesso na Área de Trabalho!";
                System.Windows.MessageBox.Show($"Laudo Técnico Oficial gerado com sucesso!\n\nArquivo salvo na sua Área de Trabalho:\n{System.IO.Path.GetFileName(path)}\n\nO documento foi aberto no seu navegador pronto para impressão ou salvar em PDF.", "Laudo Técnico — iCleaner PRO", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                StatusMessage = "Erro ao gerar laudo técnico: " + ex.Message;
                System.Windows.MessageBox.Show("Erro ao gerar laudo técnico: " + ex.Message, "Laudo Técnico", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private async Task ToggleGameModeAsync()
        {
            // Asks for the opposite of the current mode.
            bool newMode = !IsGameModeActive;
            var (success, message) = await _systemTools.ToggleGameModeAsync(newMode);
            // The toggle reports success, not the new mode: on success the new mode is taken, on
            // failure the old one stays.
            if (success) IsGameModeActive = newMode;
            GameModeStatusText = message;
            PerfOptimizedMessage = message;
        }

        /// <summary>
        /// Guarded by IsRepairingWindows. Progress lines replace the log text through the
        /// dispatcher, and the final log replaces it once more.
        /// </summary>
        private async Task RunWindowsRepairAsync()
        {
            if (IsRepairingWindows) return;
            IsRepairingWindows = true;
            WindowsRepairLogText = "Iniciando verificação de integridade do Windows (DISM & SFC)... Aguarde.";

            try
            {
                var (success, log) = await _systemTools.RunSfcDismRepairAsync(msg =>
                {
                    System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() =>
                    {
                        WindowsRepairLogText = msg;
                    });
                });

                WindowsRepairLogText = log;
                System.Windows.MessageBox.Show(log, "Reparação de Arquivos do Windows", System.Windows.MessageBoxButton.OK, success ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                WindowsRepairLogText = "Erro na reparação: " + ex.Message;
            }
            finally
            {
                IsRepairingWindows = false;
            }
        }

        private void SaveClientInfo()
        {
            try
            {
                // Persists the object that the Client* properties edited. Errors show only in the
                // status line.
                ClientInfoService.Save(_clientInfo);
                StatusMessage = "Dados da empresa e do equipamento atualizados com sucesso!";
                System.Windows.MessageBox.Show("Dados cadastrais do equipamento salvos com sucesso!\nEstes dados serão utilizados nos Laudos Técnicos e nos logs de monitoramento.", "Identificação do Equipamento", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                StatusMessage = "Erro ao salvar dados: " + ex.Message;
            }
        }

        private async Task RunScheduledCleanNowAsync()
        {
            StatusMessage = "Executando ciclo de limpeza agendada e gerando logs estruturados...";
            try
            {
                // Runs the scheduler's clean now with the trigger tag "manual_dashboard", then
                // reloads history and re-announces the last-run and next-run texts, which read the
                // scheduler's settings.
                var freed = await _scheduledService.ExecuteAutomaticCleaningAsync("manual_dashboard");
                await LoadHistoryAsync();
                OnPropertyChanged(nameof(LastScheduledRunDisplay));
                OnPropertyChanged(nameof(NextScheduledRunDisplay));
                StatusMessage = $"Limpeza automática concluída com sucesso! {CleanRule.FormatBytes(freed)} liberados.";
                System.Windows.MessageBox.Show($"Ciclo de manutenção e limpeza concluído com sucesso!\n\nEspaço Liberado: {CleanRule.FormatBytes(freed)}\nLog estruturado gerado em:\n{ScheduledCleaningService.SummaryLogFile}\n\nCompatível para leitura por outros sistemas, RMM ou monitoramento.", "Limpeza Automática Agendada", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                StatusMessage = "Erro na limpeza automática: " + ex.Message;
            }
        }

        private void OpenLogsFolder()
        {
            try
            {
                var dir = ScheduledCleaningService.LogsDir;
                // Creates the logs folder if it is missing, so the shell has a folder to open.
                if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = dir, UseShellExecute = true });
            }
            catch (Exception ex) { StatusMessage = "Erro ao abrir pasta de logs: " + ex.Message; }
        }

        private void OpenLatestSummaryLog()
        {
            try
            {
                var file = ScheduledCleaningService.SummaryLogFile;
                // If no summary log exists yet, a zero-valued record tagged "system_init" is
                // written first so there is a file to open. If it still does not exist, the folder
                // opens instead.
                if (!System.IO.File.Exists(file))
                {
                    _scheduledService.WriteExternalLogs(new CleanHistoryRecord { Timestamp = DateTime.Now, BytesFreed = 0, ItemsCount = 0, DurationSeconds = 0, DetailsSummary = "Log inicial de verificação do sistema iCleaner PRO." }, "system_init");
                }
                if (System.IO.File.Exists(file)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = file, UseShellExecute = true });
                else OpenLogsFolder();
            }
            catch (Exception ex) { StatusMessage = "Erro ao abrir log: " + ex.Message; }
        }

        /// <summary>
        /// Same pattern as OpenLatestSummaryLog, for the CSV history file.
        /// </summary>
        private void OpenCsvLog()
        {
            try
            {
                var file = ScheduledCleaningService.HistoryCsvFile;
                if (!System.IO.File.Exists(file))
                {
                    _scheduledService.WriteExternalLogs(new CleanHistoryRecord { Timestamp = DateTime.Now, BytesFreed = 0, ItemsCount = 0, DurationSeconds = 0, DetailsSummary = "Log inicial de verificação do sistema iCleaner PRO." }, "system_init");
                }
                if (System.IO.File.Exists(file)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = file, UseShellExecute = true });
                else OpenLogsFolder();
            }
            catch (Exception ex) { StatusMessage = "Erro ao abrir log CSV: " + ex.Message; }
        }

        /// <summary>
        /// Public, and also called after a silent disk cleanup to refresh free space. Errors are
        /// swallowed and keep the previous list.
        /// </summary>
        public void LoadDisksMaintenance()
        {
            try
            {
                // Remembered before the list is cleared so it can be matched against the new
                // items.
                string? selectedLetter = SelectedMaintenanceDrive?.DriveLetter;
                var drives = _diskService.GetLocalFixedDrives();
                MaintenanceDrives.Clear();
                foreach (var d in drives) MaintenanceDrives.Add(d);
                // The selection is kept across reloads by drive letter, on the reloaded item, and
                // falls back to the first drive.
                SelectedMaintenanceDrive = MaintenanceDrives.FirstOrDefault(d => d.DriveLetter == selectedLetter) ?? MaintenanceDrives.FirstOrDefault();
            }
            catch { }
        }

        private async Task RunDiskCleanupSilentAsync()
        {
            // Pattern shared by the disk tools: return when a disk job runs or no drive is
            // selected, reset the log, append each progress line, then replace the log with the
            // service's final text.
            if (IsDiskBusy || SelectedMaintenanceDrive == null) return;
            IsDiskBusy = true;
            DiskStatusMessage = "Executando Limpeza Oficial de Disco do Windows (cleanmgr)...";
            DiskOperationLog = $"Iniciando limpeza profunda de caches e arquivos obsoletos em {SelectedMaintenanceDrive.DriveLetter}...\n";

            try
            {
                var (success, log) = await _diskService.RunDiskCleanupSilentAsync(SelectedMaintenanceDrive.DriveLetter, msg =>
                {
                    DiskStatusMessage = msg;
                    DiskOperationLog += msg + "\n";
                });
                DiskOperationLog = log;
                DiskStatusMessage = success ? "Limpeza de Disco concluída com êxito!" : "Limpeza de Disco finalizada com observações.";
                // Reloaded afterwards so the free space figures reflect the cleanup, with the
                // selection kept by drive letter.
                LoadDisksMaintenance();
            }
            catch (Exception ex)
            {
                DiskOperationLog += $"\nErro: {ex.Message}";
                DiskStatusMessage = "Erro ao executar limpeza de disco.";
            }
            finally { IsDiskBusy = false; }
        }

        /// <summary>
        /// Opens the interactive tool and returns without waiting. IsDiskBusy is not set for it.
        /// </summary>
        private void OpenDiskCleanupUi()
        {
            if (SelectedMaintenanceDrive == null) return;
            _diskService.OpenNativeDiskCleanupUi(SelectedMaintenanceDrive.DriveLetter);
            DiskStatusMessage = $"Utilitário de Limpeza do Windows aberto para {SelectedMaintenanceDrive.DriveLetter}.";
        }

        private async Task RunQuickScandiskAsync()
        {
            if (IsDiskBusy || SelectedMaintenanceDrive == null) return;
            IsDiskBusy = true;
            DiskStatusMessage = $"Executando Scandisk Rápido Online em {SelectedMaintenanceDrive.DriveLetter}...";
            DiskOperationLog = $"Iniciando análise de integridade MFT e arquivos em {SelectedMaintenanceDrive.DriveLetter} (chkdsk /scan)...\n";

            try
            {
                // Passing false selects the quick scan; the deep variant passes true.
                var (success, log) = await _diskService.RunScandiskAsync(SelectedMaintenanceDrive.DriveLetter, false, msg =>
                {
                    DiskStatusMessage = msg;
                    DiskOperationLog += msg + "\n";
                });
                DiskOperationLog = log;
                DiskStatusMessage = success ? "Scandisk concluído: Sistema de arquivos íntegro!" : "Scandisk concluído com alertas de integridade.";
            }
            catch (Exception ex)
            {
                DiskOperationLog += $"\nErro no Scandisk: {ex.Message}";
                DiskStatusMessage = "Erro ao executar Scandisk.";
            }
            finally { IsDiskBusy = false; }
        }

        private async Task RunDeepScandiskAsync()
        {
            if (IsDiskBusy || SelectedMaintenanceDrive == null) return;
            
            var confirm = System.Windows.MessageBox.Show($"Deseja executar a verificação completa com reparo de setores (/F /R) na unidade {SelectedMaintenanceDrive.DriveLetter}?\n\nCaso seja a unidade C: do sistema, o Windows agendará a verificação detalhada para a próxima reinicialização.", "Scandisk Avançado - Reparo de Disco", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
            // Any answer other than Yes cancels before IsDiskBusy is set.
            if (confirm != System.Windows.MessageBoxResult.Yes) return;

            IsDiskBusy = true;
            DiskStatusMessage = $"Executando verificação e reparo em {SelectedMaintenanceDrive.DriveLetter}...";
            DiskOperationLog = $"Iniciando verificação profunda com reparo em {SelectedMaintenanceDrive.DriveLetter}...\n";

            try
            {
                var (success, log) = await _diskService.RunScandiskAsync(SelectedMaintenanceDrive.DriveLetter, true, msg =>
                {
                    DiskStatusMessage = msg;
                    DiskOperationLog += msg + "\n";
                });
                DiskOperationLog = log;
                DiskStatusMessage = "Scandisk de reparo finalizado.";
            }
            catch (Exception ex)
            {
                DiskOperationLog += $"\nErro no Scandisk de reparo: {ex.Message}";
                DiskStatusMessage = "Erro ao executar reparo.";
            }
            finally { IsDiskBusy = false; }
        }

        private async Task RunDefragOrTrimAsync()
        {
            if (IsDiskBusy || SelectedMaintenanceDrive == null) return;
            IsDiskBusy = true;
            // SSD drives get TRIM and other drives get defragmentation. The same IsSSD flag is
            // passed to the service.
            string opName = SelectedMaintenanceDrive.IsSSD ? "Otimização TRIM" : "Desfragmentação";
            DiskStatusMessage = $"Executando {opName} na unidade {SelectedMaintenanceDrive.DriveLetter}...";
            DiskOperationLog = $"Iniciando {opName} em {SelectedMaintenanceDrive.DriveLetter}...\n";

            try
            {
                var (success, log) = await _diskService.RunDefragOrTrimAsync(SelectedMaintenanceDrive.DriveLetter, SelectedMaintenanceDrive.IsSSD, msg =>
                {
                    DiskStatusMessage = msg;
                    DiskOperationLog += msg + "\n";
                });
                DiskOperationLog = log;
                DiskStatusMessage = success ? $"{opName} concluída com sucesso!" : $"{opName} finalizada com observações.";
            }
            catch (Exception ex)
            {
                DiskOperationLog += $"\nErro: {ex.Message}";
                DiskStatusMessage = $"Erro durante a {opName}.";
            }
            finally { IsDiskBusy = false; }
        }

        private async Task RunAnalyzeDefragAsync()
        {
            if (IsDiskBusy || SelectedMaintenanceDrive == null) return;
            IsDiskBusy = true;
            DiskStatusMessage = $"Analisando fragmentação de {SelectedMaintenanceDrive.DriveLetter}...";
            DiskOperationLog = $"Analisando nível de fragmentação em {SelectedMaintenanceDrive.DriveLetter}...\n";

            try
            {
                var (success, log) = await _diskService.RunAnalyzeDefragAsync(SelectedMaintenanceDrive.DriveLetter, msg =>
                {
                    DiskStatusMessage = msg;
                    DiskOperationLog += msg + "\n";
                });
                DiskOperationLog = log;
                DiskStatusMessage = success ? "Análise de fragmentação concluída!" : "Análise de fragmentação finalizada com observações.";
            }
            catch (Exception ex)
            {
                DiskOperationLog += $"\nErro: {ex.Message}";
                DiskStatusMessage = "Erro ao analisar fragmentação.";
            }
            finally { IsDiskBusy = false; }
        }

        public async Task LoadHardwareProDataAsync()
        {
            // Returns at once when already loading. It starts five independent reads together,
            // waits for all of them, then fills each collection in turn.
            if (IsHardwareProBusy) return;
            IsHardwareProBusy = true;
            HardwareProStatus = "Lendo informações aprofundadas de hardware, slots de RAM e S.M.A.R.T...";

            try
            {
                var treeTask = _hardwareProService.GetSystemComponentTreeAsync();
                var ramTask = _hardwareProService.GetRamSlotsAsync();
                var diskTask = _hardwareProService.GetDiskSmartDiagnosticsAsync();
                var batteryTask = _hardwareProService.GetBatteryAndPowerInfoAsync();
                var driversTask = _hardwareProService.GetInstalledDriversAsync();

                // If any of the five tasks fails, WhenAll throws, the catch shows the error, and
                // this call updates no collection.
                await Task.WhenAll(treeTask, ramTask, diskTask, batteryTask, driversTask);

                // Update Tree
                var tree = await treeTask;
                HardwareComponentTree.Clear();
                foreach (var node in tree) HardwareComponentTree.Add(node);
                // An existing selection is kept. The first node is chosen only when nothing was
                // selected before.
                if (SelectedComponentNode == null && HardwareComponentTree.Count > 0)
                    SelectedComponentNode = HardwareComponentTree[0];

                // Update RAM Slots
                var ram = await ramTask;
                HardwareRamSlots.Clear();
                foreach (var r in ram) HardwareRamSlots.Add(r);

                // Update Disks SMART
                var disks = await diskTask;
                HardwareDisksSmart.Clear();
                foreach (var d in disks) HardwareDisksSmart.Add(d);

                // Update Battery
                HardwareBatteryInfo = await batteryTask;

                // Analyze Bottleneck with names read from the machine: until the Hardware tab has
                // loaded HardwareInfo it holds the "Carregando..." placeholders.
                if (HardwareInfo.CpuName == "Carregando...") await LoadHardwareInfoAsync();
                // After the possible load, missing names default to empty strings.
                string cpuName = HardwareInfo?.CpuName ?? "";
                string gpuName = HardwareInfo?.GpuName ?? "";
                HardwareBottleneck = _hardwareProService.AnalyzeBottleneck(cpuName, gpuName);

                // Update Drivers
                var drivers = await driversTask;
                HardwareDrivers.Clear();
                foreach (var drv in drivers) HardwareDrivers.Add(drv);

                // Update Maker Links
                if (HardwareMakerLinks.Count == 0)
                {
                    // Manufacturer links are loaded only the first time and kept afterwards.
                    foreach (var link in _hardwareProService.GetManufacturerLinks())
                        HardwareMakerLinks.Add(link);
                }

                HardwareProStatus = "Diagnóstico avançado carregado com sucesso.";
            }
            catch (Exception ex)
            {
                HardwareProStatus = "Erro ao carregar: " + ex.Message;
            }
            finally
            {
                IsHardwareProBusy = false;
            }
        }

        private async Task ExportHardwareDriversAsync()
        {
            try
            {
                // Asks for a folder, then exports through the service. Cancelling the dialog does
                // nothing.
                var dialog = new Microsoft.Win32.OpenFolderDialog
                {
                    Title = "Selecione a pasta onde deseja salvar o backup de todos os drivers de hardware:"
                };

                if (dialog.ShowDialog() == true)
                {
                    string folder = dialog.FolderName;
                    // The busy flag is set only after a folder is chosen, so an open dialog does
                    // not block the other Hardware Pro actions.
                    IsHardwareProBusy = true;
                    HardwareProStatus = "Exportando drivers para " + folder + " via DISM...";
                    var (success, message) = await _hardwareProService.ExportDriversAsync(folder);
                    IsHardwareProBusy = false;
                    HardwareProStatus = success ? "Backup de drivers concluído." : "Falha ao exportar drivers.";
                    System.Windows.MessageBox.Show(message, "Backup de Drivers do Windows", System.Windows.MessageBoxButton.OK, success ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Não foi possível abrir o seletor de pastas: " + ex.Message, "Erro", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                // A failed export resets the flag too, as the other loaders do.
                IsHardwareProBusy = false;
            }
        }

        public void StartHardwareProLiveMonitor()
        {
            // Starts the sensor monitor when it is not open. OpenAsync is started without
            // awaiting.
            if (!_sensorMonitor.IsOpen)
                _sensorMonitor.OpenAsync();

            if (_hardwareProTimer == null)
            {
                _hardwareProTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.0) };
                _hardwareProTimer.Tick += HardwareProTimer_Tick;
            }
            // Starts the timer only when it is stopped, so repeated tab visits do not restart its
            // interval.
            if (!_hardwareProTimer.IsEnabled)
                _hardwareProTimer.Start();
        }

        public void StopHardwareProLiveMonitor()
        {
            if (_hardwareProTimer != null && _hardwareProTimer.IsEnabled)
                _hardwareProTimer.Stop();
        }

        /// <summary>
        /// Each tick refreshes the sensors and the live banner. During a pro stress test it also
        /// updates the elapsed time, peaks and RAM counters, then applies the cutoffs. All errors
        /// are swallowed so a bad reading does not stop the timer's work.
        /// </summary>
        private void HardwareProTimer_Tick(object? sender, EventArgs e)
        {
            try
            {
                _sensorMonitor.Refresh();

                // Update live top banner values
                var cpuTemp = _sensorMonitor.CpuTemperature;
                var cpuLoad = _sensorMonitor.CpuLoad;
                var cpuPower = _sensorMonitor.CpuPower;
                var gpuTemp = _sensorMonitor.GpuTemperature;
                var gpuLoad = _sensorMonitor.GpuLoad;
                var gpuPower = _sensorMonitor.GpuPower;

                // Missing readings show a dash. Values print with at most one decimal, so 71.24
                // shows 71.2 and 70.0 shows 70.
                LiveCpuTemp = cpuTemp.HasValue ? $"{cpuTemp.Value:0.#} °C" : "—";
                LiveCpuLoad = cpuLoad.HasValue ? $"{cpuLoad.Value:0.#} %" : "—";
                LiveCpuPower = cpuPower.HasValue ? $"{cpuPower.Value:0.#} W" : "—";
                LiveGpuTemp = gpuTemp.HasValue ? $"{gpuTemp.Value:0.#} °C" : "—";
                LiveGpuLoad = gpuLoad.HasValue ? $"{gpuLoad.Value:0.#} %" : "—";
                LiveGpuPower = gpuPower.HasValue ? $"{gpuPower.Value:0.#} W" : "—";
                LiveSensorCount = $"{_sensorMonitor.Rows.Count} Sensores";

                // Handle thermal safety & stress test duration
                if (IsStressProRunning)
                {
                    var elapsedSpan = DateTime.Now - _stressStartTime;
                    // Formatted as hours, minutes and seconds of the span.
                    StressProElapsedText = elapsedSpan.ToString(@"hh\:mm\:ss");

                    if (cpuTemp.HasValue)
                    {
                        // Peaks start at zero, so the first reading becomes the first maximum.
                        if (cpuTemp.Value > _stressMaxCpuTemp) _stressMaxCpuTemp = cpuTemp.Value;
                        StressProCpuTempText = $"{cpuTemp.Value:0.#} °C";
                        StressProCpuTempMaxText = $"máx. {_stressMaxCpuTemp:0.#} °C";
                    }
                    // Power and load are written together when either exists, and the missing one
                    // shows a dash.
                    if (cpuPower.HasValue || cpuLoad.HasValue)
                    {
                        StressProCpuPowerText = cpuPower.HasValue ? $"{cpuPower.Value:0.#} W" : "—";
                        StressProCpuLoadText = cpuLoad.HasValue ? $"carga {cpuLoad.Value:0.#} %" : "—";
                    }
                    if (gpuTemp.HasValue)
                    {
                        if (gpuTemp.Value > _stressMaxGpuTemp) _stressMaxGpuTemp = gpuTemp.Value;
                        StressProGpuTempText = $"{gpuTemp.Value:0.#} °C";
                        StressProGpuTempMaxText = $"máx. {_stressMaxGpuTemp:0.#} °C";
                    }
                    if (gpuPower.HasValue)
                    {
                        StressProGpuPowerText = $"{gpuPower.Value:0.#} W";
                    }

                    StressProRamPassesAndErrors = $"{_stressTester.MemoryPasses} passes / {_stressTester.MemoryErrors} erros";

                    // Thermal safety cutoffs
                    if (cpuTemp.HasValue && cpuTemp.Value >= StressTempLimitCpu)
                    {
                        // Cutoffs are checked in the order CPU, GPU, duration, and only the first
                        // that applies stops the test. Example: with the 90 °C limit, a reading of
                        // exactly 90.0 aborts, because the test is >=.
                        StopStressTest($"ABORTADO: Limite térmico da CPU atingido ({cpuTemp.Value:0.#} °C >= {StressTempLimitCpu:0} °C)! Corte de emergência acionado.", true);
                    }
                    else if (gpuTemp.HasValue && gpuTemp.Value >= StressTempLimitGpu)
                    {
                        StopStressTest($"ABORTADO: Limite térmico da GPU atingido ({gpuTemp.Value:0.#} °C >= {StressTempLimitGpu:0} °C)! Corte de emergência acionado.", true);
                    }
                    else if (StressDurationMinutes > 0 && elapsedSpan.TotalMinutes >= StressDurationMinutes)
                    {
                        // A 10-minute duration ends the test on the first tick at or after 10:00
                        // elapsed. The reason starts with CONCLUÍDO, which StopStressTest uses to
                        // pick the finished state.
                        StopStressTest($"CONCLUÍDO: Duração de {StressDurationMinutes} min finalizada com estabilidade total.", false);
                    }
                }
            }
            catch { }
        }

        private void ToggleStressTest()
        {
            if (IsStressProRunning)
                StopStressTest("Interrompido manualmente pelo usuário.", false);
            else
                StartStressTest();
        }

        private void StartStressTest()
        {
            // At least one of CPU or RAM load is required. Otherwise a warning is logged and
            // nothing starts.
            if (!StressCpu && !StressRam)
            {
                AddStressLog("Selecione ao menos CPU ou RAM para executar o teste.", "#F59E0B");
                return;
            }

            // Start time and peaks are reset before the tester starts, so the tick's display
            // begins fresh.
            _stressStartTime = DateTime.Now;
            _stressMaxCpuTemp = 0;
            _stressMaxGpuTemp = 0;
            // The RAM fraction is passed through as set. The GPU limit is applied by the tick, not
            // by the tester.
            _stressTester.Start(StressCpu, StressRam, StressRamFraction);
            IsStressProRunning = true;
            StressProStatusText = "RODANDO";
            StressProStatusColor = "#38BDF8";
            // P0 prints the fraction as a whole percentage, so 0.6 shows as 60 % in the current
            // culture's format.
            AddStressLog($"Iniciado: CPU: {(StressCpu ? "Ativa" : "Desativada")} | RAM: {(StressRam ? $"Ativa ({StressRamFraction:P0})" : "Desativada")} | Limite Térmico: {StressTempLimitCpu:0} °C | Duração: {(StressDurationMinutes > 0 ? $"{StressDurationMinutes} min" : "Sem limite")}", "#38BDF8");
        }

        private void StopStressTest(string reason, bool isAlert)
        {
            // Returns when no pro test runs, so a manual stop and a cutoff at the same moment stop
            // the tester only once.
            if (!IsStressProRunning) return;
            _stressTester.Stop();
            IsStressProRunning = false;

            // Alerts take precedence over the reason text. Among non-alerts, only reasons starting
            // with CONCLUÍDO show as finished, and anything else shows as stopped.
            if (isAlert)
            {
                StressProStatusText = "ABORTADO";
                StressProStatusColor = "#EF4444";
                AddStressLog(reason, "#EF4444");
            }
            else if (reason.StartsWith("CONCLUÍDO"))
            {
                StressProStatusText = "CONCLUÍDO";
                StressProStatusColor = "#10B981";
                AddStressLog(reason, "#10B981");
            }
            else
            {
                StressProStatusText = "PARADO";
                StressProStatusColor = "#94A3B8";
                AddStressLog(reason, "#94A3B8");
            }
        }

        private void AddStressLog(string msg, string color)
        {
            // Posted to the dispatcher so it can be called from any thread. New entries are
            // inserted at the top.
            System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() =>
            {
                StressProLogs.Insert(0, new StressLogEntry
                {
                    Time = DateTime.Now.ToString("HH:mm:ss"),
                    Message = msg,
                    Color = color
                });
                // Keeps at most 100 entries by dropping the oldest one, which sits at the end.
                if (StressProLogs.Count > 100) StressProLogs.RemoveAt(StressProLogs.Count - 1);
            });
        }
    }
}
