/*
 * Runs cleaning on a schedule kept in a JSON settings file under the machine-wide application data
 * folder. A timer calls CheckAndRunScheduledCleanAsync, which starts ExecuteAutomaticCleaningAsync
 * once NextRun has passed. A run filters the engine's default rules by the settings, cleans each
 * selected rule, can optimise RAM, then moves LastRun and NextRun forward and saves them. It then
 * stores a history record in the database, writes a summary JSON, a JSONL line and a CSV row, and
 * sends telemetry from a background task. The Settings object is shared by all of these steps, and
 * _isExecuting with its lock keeps runs from overlapping.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using iCleaner.Models;

namespace iCleaner.Services
{
    public class ScheduledCleaningService
    {
        private static readonly string CommonDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "iCleaner");
        private static readonly string SettingsFile = Path.Combine(CommonDir, "scheduled_settings.json");
        
        /// <summary>
        /// These log paths are public so other code can read them, and OnLogGenerated passes
        /// SummaryLogFile after each successful run.
        /// </summary>
        public static readonly string LogsDir = Path.Combine(CommonDir, "logs");
        public static readonly string SummaryLogFile = Path.Combine(LogsDir, "cleaning_summary.json");
        public static readonly string HistoryJsonlFile = Path.Combine(LogsDir, "cleaning_history.jsonl");
        public static readonly string HistoryCsvFile = Path.Combine(LogsDir, "cleaning_history.csv");

        /// <summary>
        /// The timer is held in a field so it stays reachable, because an unreferenced
        /// System.Threading.Timer can be collected and stop firing.
        /// </summary>
        private Timer? _timer;
        private readonly CleanEngineService _cleanEngine;
        private readonly DatabaseService _databaseService;
        private readonly SystemToolsService _toolsService;
        private readonly IcleanerApiService _apiService;
        /// <summary>
        /// CheckAndRunScheduledCleanAsync reads this flag without the lock only as a quick exit.
        /// The check that decides whether a run starts is the locked one in
        /// ExecuteAutomaticCleaningAsync.
        /// </summary>
        private bool _isExecuting = false;
        private readonly object _executionLock = new();

        public ScheduledCleaningSettings Settings { get; private set; }

        /// <summary>
        /// Both events fire only on the success path. When the timer starts a run, they may be
        /// raised on a thread-pool thread rather than the UI thread.
        /// </summary>
        public event Action<string>? OnLogGenerated;
        public event Action<string>? OnNotificationRequested;

        public ScheduledCleaningService(CleanEngineService cleanEngine, DatabaseService dbService, SystemToolsService toolsService)
        {
            _cleanEngine = cleanEngine;
            _databaseService = dbService;
            _toolsService = toolsService;
            _apiService = new IcleanerApiService(null, null);

            // Settings must be loaded before StartTimer, because every tick reads it. LoadSettings
            // also creates the directories itself when it saves defaults.
            Settings = LoadSettings();
            EnsureDirectories();
            StartTimer();
        }

        private void EnsureDirectories()
        {
            try
            {
                if (!Directory.Exists(CommonDir)) Directory.CreateDirectory(CommonDir);
                if (!Directory.Exists(LogsDir)) Directory.CreateDirectory(LogsDir);
            }
            catch { }
        }

        /// <summary>
        /// Defaults are saved and returned when the file is missing, unreadable, invalid or
        /// deserialises to null. An adjusted NextRun from an existing file stays in memory until
        /// the next save.
        /// </summary>
        public ScheduledCleaningSettings LoadSettings()
        {
            try
            {
                if (File.Exists(SettingsFile))
                {
                    var json = File.ReadAllText(SettingsFile);
                    var s = JsonSerializer.Deserialize<ScheduledCleaningSettings>(json);
                    if (s != null)
                    {
                        if (s.NextRun == null)
                        {
                            s.NextRun = CalculateNextRun(s);
                        }
                        else if (s.NextRun < DateTime.Now)
                        {
                            // A missed run is moved two minutes ahead rather than skipped. If the
                            // timer starts right after loading, its ticks fall at 30, 90 and 150
                            // seconds, so the run starts on the 150-second tick.
                            s.NextRun = DateTime.Now.AddMinutes(2);
                        }
                        return s;
                    }
                }
            }
            catch { }

            // These defaults describe a weekly run at 12:00, with the first run seven days from
            // today. CleanDiskVolumeCaches keeps its type default.
            var defaultSettings = new ScheduledCleaningSettings
            {
                IsEnabled = true,
                Frequency = "Semanal",
                ScheduledTime = "12:00",
                LastRun = null,
                NextRun = DateTime.Today.AddDays(7).AddHours(12),
                CleanWindowsTemp = true,
                CleanRecycleBin = true,
                CleanBrowsers = true,
                OptimizeRam = true
            };
            
            // SaveSettings also sets Settings and writes the file, so the next load reads these
            // values instead of rebuilding them.
            SaveSettings(defaultSettings);
            return defaultSettings;
        }

        /// <summary>
        /// Settings is replaced before the write, so the in-memory values change even when writing
        /// fails. Any failure is swallowed.
        /// </summary>
        public void SaveSettings(ScheduledCleaningSettings settings)
        {
            try
            {
                Settings = settings;
                EnsureDirectories();
                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(settings, options);
                File.WriteAllText(SettingsFile, json);
            }
            catch { }
        }

        /// <summary>
        /// Returns the configured time today if it has not passed yet and no run happened today.
        /// Otherwise it adds 1, 3 or 7 days. Any frequency other than the two matched strings
        /// counts as weekly. For "14:30" at 15:00 on a daily schedule, the result is tomorrow at
        /// 14:30; a weekly run at 09:00 for "12:00" gives 12:00 seven days later.
        /// </summary>
        private DateTime CalculateNextRun(ScheduledCleaningSettings s)
        {
            int hour = 12;
            int minute = 0;
            if (!string.IsNullOrEmpty(s.ScheduledTime) && s.ScheduledTime.Contains(":"))
            {
                var parts = s.ScheduledTime.Split(':');
                // int.TryParse sets its output to 0 when parsing fails, so "ab:30" gives 00:30. An
                // hour such as 25 rolls into the next day through AddHours.
                int.TryParse(parts[0], out hour);
                if (parts.Length > 1) int.TryParse(parts[1], out minute);
            }

            DateTime nextDate = DateTime.Today.AddHours(hour).AddMinutes(minute);
            // A run already made today blocks a same-day result. For example, a daily 12:00
            // schedule with LastRun today at 09:00, checked at 10:00, gives tomorrow at 12:00 even
            // though 12:00 is still ahead.
            bool laterToday = nextDate > DateTime.Now && s.LastRun?.Date != DateTime.Today;
            if (s.Frequency == "Diário")
            {
                return laterToday ? nextDate : nextDate.AddDays(1);
            }
            else if (s.Frequency == "A cada 3 dias")
            {
                return laterToday ? nextDate : nextDate.AddDays(3);
            }
            else
            {
                return laterToday ? nextDate : nextDate.AddDays(7);
            }
        }

        private void StartTimer()
        {
            // The first tick comes after 30 seconds and then one comes every 60 seconds. A run
            // longer than a minute can overlap the next tick, which the execution lock turns away.
            _timer = new Timer(async _ => await CheckAndRunScheduledCleanAsync(), null,
                TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60));
        }

        public async Task CheckAndRunScheduledCleanAsync()
        {
            // A NextRun of null never triggers a run. A direct call to
            // ExecuteAutomaticCleaningAsync skips the IsEnabled check.
            if (!Settings.IsEnabled || _isExecuting) return;

            if (Settings.NextRun != null && DateTime.Now >= Settings.NextRun.Value)
            {
                await ExecuteAutomaticCleaningAsync("scheduled_automatic");
            }
        }

        /// <summary>
        /// Returns the total bytes freed. It returns 0 when another run is active or when any step
        /// outside the per-rule and RAM handlers throws. The executionType value only reaches the
        /// external logs and telemetry.
        /// </summary>
        public async Task<long> ExecuteAutomaticCleaningAsync(string executionType = "scheduled_automatic")
        {
            // The check and the set of _isExecuting happen under one lock, so of a timer tick and
            // a manual call that arrive at the same moment only one gets past this line.
            lock (_executionLock)
            {
                if (_isExecuting) return 0;
                _isExecuting = true;
            }

            try
            {
                var sw = Stopwatch.StartNew();
                var rules = _cleanEngine.GetDefaultRules();

                // The settings can only clear IsSelected, never set it. A rule the engine leaves
                // unselected stays unselected, and one rule can be cleared by several of these
                // checks.
                foreach (var rule in rules)
                {
                    if (rule.Category == RuleCategory.System && !Settings.CleanWindowsTemp) rule.IsSelected = false;
                    if (rule.Name.Contains("Lixeira", StringComparison.OrdinalIgnoreCase) && !Settings.CleanRecycleBin) rule.IsSelected = false;
                    if (rule.Category == RuleCategory.Browsers && !Settings.CleanBrowsers) rule.IsSelected = false;
                    if (rule.Category == RuleCategory.CleanMgr && !Settings.CleanDiskVolumeCaches) rule.IsSelected = false;
                }

                long filesFreedBytes = 0;
                int totalItemsDeleted = 0;
                
                foreach (var rule in rules)
                {
                    if (rule.IsSelected)
                    {
                        // A failing rule is skipped without stopping the others, and its bytes and
                        // items are not counted.
                        try
                        {
                            var (bytes, items, _) = await _cleanEngine.CleanRuleAsync(rule, null);
                            filesFreedBytes += bytes;
                            totalItemsDeleted += items;
                        }
                        catch { }
                    }
                }

                long bytesFreedRam = 0;
                if (Settings.OptimizeRam)
                {
                    // A failing RAM optimisation frees nothing and, like a failing rule, does not
                    // stop the run from being counted and rescheduled.
                    try
                    {
                        var ramResult = await _toolsService.OptimizeRamAsync();
                        bytesFreedRam = ramResult.Item1;
                    }
                    catch { }
                }

                sw.Stop();
                // The total adds the RAM bytes to the file bytes, but ItemsCount counts only file
                // items.
                long totalFreed = filesFreedBytes + bytesFreedRam;

                // LastRun is set to now before CalculateNextRun, so the same-day branch cannot
                // apply. A daily 12:00 schedule run at 08:00 as a catch-up is next due tomorrow at
                // 12:00, not today.
                Settings.LastRun = DateTime.Now;
                Settings.NextRun = CalculateNextRun(Settings);
                SaveSettings(Settings);

                var historyRecord = new CleanHistoryRecord
                {
                    Timestamp = DateTime.Now,
                    BytesFreed = totalFreed,
                    ItemsCount = totalItemsDeleted,
                    DurationSeconds = sw.Elapsed.TotalSeconds,
                    DetailsSummary = $"Limpeza Automática Agendada ({Settings.Frequency}) — {CleanRule.FormatBytes(totalFreed)} liberados em {totalItemsDeleted} itens."
                };

                // If the insert throws, the catch writes the error log and returns 0. The new
                // NextRun is already saved, so the run is not retried at once.
                await _databaseService.InsertHistoryAsync(historyRecord);
                WriteExternalLogs(historyRecord, executionType);

                OnNotificationRequested?.Invoke("Limpeza automática concluída: " + CleanRule.FormatBytes(totalFreed) + " liberados!");
                OnLogGenerated?.Invoke(SummaryLogFile);

                return totalFreed;
            }
            catch (Exception ex)
            {
                WriteErrorLog(ex);
                return 0;
            }
            finally
            {
                // Clearing the flag in finally means a thrown exception cannot block every later
                // run.
                _isExecuting = false;
            }
        }

        /// <summary>
        /// All four outputs share one try block, so a failed summary write also skips the JSONL
        /// line, the CSV row and the telemetry. All errors are swallowed.
        /// </summary>
        public void WriteExternalLogs(CleanHistoryRecord record, string executionType)
        {
            try
            {
                EnsureDirectories();
                // The client info is read once and captured by the telemetry task below.
                var clientInfo = ClientInfoService.Load();
                var appVersion = AppVersionService.Version;

                // 1. cleaning_summary.json (Overwrite with last execution)
                var summaryObj = new
                {
                    app_version = appVersion,
                    computer_name = clientInfo.ComputerName,
                    user_name = clientInfo.UserName,
                    company_name = clientInfo.CompanyName,
                    document_number = clientInfo.DocumentNumber,
                    timestamp = record.Timestamp.ToString("yyyy-MM-ddTHH:mm:ss"),
                    execution_type = executionType,
                    status = "success",
                    bytes_freed = record.BytesFreed,
                    bytes_freed_formatted = CleanRule.FormatBytes(record.BytesFreed),
                    items_count = record.ItemsCount,
                    duration_seconds = Math.Round(record.DurationSeconds, 2),
                    details = record.DetailsSummary,
                    next_run = Settings.NextRun?.ToString("yyyy-MM-ddTHH:mm:ss") ?? "none"
                };

                // The summary file is overwritten each run and holds only the latest execution.
                var summaryJson = JsonSerializer.Serialize(summaryObj, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(SummaryLogFile, summaryJson, Encoding.UTF8);

                // 2. cleaning_history.jsonl (Append)
                var jsonlObj = JsonSerializer.Serialize(summaryObj);
                // The same object is serialised again without indentation, so each JSONL line
                // holds exactly one record.
                File.AppendAllText(HistoryJsonlFile, jsonlObj + Environment.NewLine, Encoding.UTF8);

                // 3. cleaning_history.csv (Append with header)
                bool fileExists = File.Exists(HistoryCsvFile) && new FileInfo(HistoryCsvFile).Length > 0;
                using (var writer = new StreamWriter(HistoryCsvFile, true, System.Text.Encoding.UTF8))
                {
                    if (!fileExists)
                    {
                        writer.WriteLine("Timestamp;ComputerName;UserName;CompanyName;DocumentNumber;BytesFreed;BytesFreedFormatted;ItemsCount;DurationSeconds;ExecutionType;Details");
                    }
                    // Fields use ';' and text fields are quoted with their quotes doubled, so a
                    // quote inside any of them keeps the row's eleven fields.
                    static string Q(string? value) => "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";
                    // The CSV timestamp has a space where the JSON has a 'T'. The duration uses
                    // "0.##" with the current culture, so 12.3456 becomes "12.35" or "12,35", and
                    // 5 becomes "5".
                    string csvLine = $"{record.Timestamp:yyyy-MM-dd HH:mm:ss};{Q(clientInfo.ComputerName)};{Q(clientInfo.UserName)};{Q(clientInfo.CompanyName)};{Q(clientInfo.DocumentNumber)};{record.BytesFreed};{Q(CleanRule.FormatBytes(record.BytesFreed))};{record.ItemsCount};{record.DurationSeconds:0.##};{Q(executionType)};{Q(record.DetailsSummary)}";
                    writer.WriteLine(csvLine);
                }

                // 4. Sync to portal (fire-and-forget background task)
                Task.Run(async () =>
                {
                    try
                    {
                        double diskFreeGb = 0;
                        try
                        {
                            var drive = new System.IO.DriveInfo("C");
                            // Free space on drive C is shown in GB with two decimals, so
                            // 53,687,091,200 bytes becomes 50. If the drive is not ready or the
                            // call throws, the value stays 0.
                            if (drive.IsReady) diskFreeGb = Math.Round(drive.AvailableFreeSpace / (1024.0 * 1024.0 * 1024.0), 2);
                        }
                        catch { }

                        var payload = new TelemetryPayload
                        {
                            document_number = clientInfo.DocumentNumber,
                            hardware_uuid = !string.IsNullOrWhiteSpace(clientInfo.HardwareUuid) ? clientInfo.HardwareUuid : LicenseSecurityService.GetCurrentMachineGuid(),
                            computer_name = clientInfo.ComputerName,
                            username = clientInfo.UserName,
                            app_version = AppVersionService.Version,
                            bytes_cleaned = record.BytesFreed,
                            errors_count = 0,
                            warnings_count = 0,
                            disk_free_gb = diskFreeGb,
                            health_score = 98,
                            execution_type = executionType,
                            details = record.DetailsSummary
                        };
                        // WriteExternalLogs does not wait for this task and returns before the
                        // send finishes. Send failures are discarded.
                        await _apiService.SendTelemetryAsync(payload);
                    }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// Appends the exception text to scheduled_error.log, then sends error telemetry with fixed
        /// counts and a score of 45. The execution type is always "scheduled_automatic", whatever
        /// type the run had.
        /// </summary>
        private void WriteErrorLog(Exception ex)
        {
            try
            {
                EnsureDirectories();
                var errorLog = Path.Combine(LogsDir, "scheduled_error.log");
                // If this append throws, the outer catch also skips the telemetry task below.
                File.AppendAllText(errorLog, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}\n");

                Task.Run(async () =>
                {
                    try
                    {
                        var clientInfo = ClientInfoService.Load();
                        double diskFreeGb = 0;
                        try
                        {
                            var drive = new System.IO.DriveInfo("C");
                            if (drive.IsReady) diskFreeGb = Math.Round(drive.AvailableFreeSpace / (1024.0 * 1024.0 * 1024.0), 2);
                        }
                        catch { }

                        var payload = new TelemetryPayload
                        {
                            document_number = clientInfo.DocumentNumber,
                            hardware_uuid = !string.IsNullOrWhiteSpace(clientInfo.HardwareUuid) ? clientInfo.HardwareUuid : LicenseSecurityService.GetCurrentMachineGuid(),
                            computer_name = clientInfo.ComputerName,
                            username = clientInfo.UserName,
                            app_version = AppVersionService.Version,
                            bytes_cleaned = 0,
                            errors_count = 1,
                            warnings_count = 1,
                            disk_free_gb = diskFreeGb,
                            health_score = 45,
                            execution_type = "scheduled_automatic",
                            details = "Erro na limpeza agendada: " + ex.Message
                        };
                        await _apiService.SendTelemetryAsync(payload);
                    }
                    catch { }
                });
            }
            catch { }
        }
    }
}
