/*
 * Gates application startup and runs the main window's tray and license lifecycle. App.OnStartup
 * either does a silent --register pass and exits, or takes a per-session mutex, ensures the client
 * is registered, verifies the license online with short timeouts and falls back to cached and
 * local state. It shuts down unless a blocking dialog unlocks. MainWindow hides to the tray
 * instead of closing, rechecks the license on a timer and on each restore, and saves server
 * results through ClientInfoService so the next offline start can use them. Real exit happens only
 * through paths that set _isExplicitExit.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using System.Management;
using System.Security.Cryptography;
using System.Diagnostics;
using Microsoft.Win32;

namespace iCleaner
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Kept static so OnExit can release the mutex that OnStartup took ownership of. It is held
        /// for the whole process lifetime.
        /// </summary>
        private static System.Threading.Mutex? _instanceMutex;

        /// <summary>
        /// Set from --tray or --minimized in OnStartup and read later in
        /// MainWindow_SourceInitialized to decide whether the window starts hidden.
        /// </summary>
        public static bool StartMinimizedToTray { get; set; } = false;

        public App()
        {
            try
            {
                // Registering the code-pages provider makes legacy Windows code pages available to
                // Encoding.GetEncoding on .NET Core. A failure is ignored so startup continues.
                System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            }
            catch { }
            
            // Both handlers are attached in the constructor, before OnStartup runs, so exceptions
            // thrown during the startup dialogs are logged and shown as well.
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        }
        
        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            base.OnStartup(e);

            // 🚀 SILENT MAGIC REGISTRATION MODE
            if (e.Args.Length > 0 && Array.Exists(e.Args, arg => arg.Equals("--register", StringComparison.OrdinalIgnoreCase)))
            {
                // --register mode writes the machine registration for the install folder and
                // attempts online auto-registration. It then exits without taking the mutex or
                // opening any window.
                Services.LicenseSecurityService.RegisterMachine(AppDomain.CurrentDomain.BaseDirectory);
                try
                {
                    var cInfo = Services.ClientInfoService.Load();
                    var api = new Services.IcleanerApiService();
                    // Wait with a timeout returns false after 8 seconds and its result is
                    // discarded. A slow or unreachable server therefore delays shutdown by at most
                    // that long.
                    _ = System.Threading.Tasks.Task.Run(async () => await Services.ClientInfoService.AutoRegisterOnlineAsync(api, cInfo).ConfigureAwait(false)).Wait(TimeSpan.FromSeconds(8));
                }
                catch { }
                Shutdown();
                return;
            }

            // 🔒 SINGLE INSTANCE GUARD (session-local OS-level Mutex)
            bool createdNew;
            try
            {
                // The Local\ prefix scopes the name to the current user session. With
                // initiallyOwned true, createdNew comes back false when another instance in this
                // session already holds the name.
                _instanceMutex = new System.Threading.Mutex(true, "Local\\iCleaner_PRO_SingleInstance_Mutex_2026", out createdNew);
            }
            catch (System.Threading.AbandonedMutexException)
            {
                // An abandoned mutex or any other creation failure is treated as if this instance
                // created it, so startup continues instead of refusing to run.
                createdNew = true;
            }
            catch
            {
                createdNew = true;
            }

            if (!createdNew)
            {
                MessageBox.Show(
                    "O iCleaner PRO já está em execução no seu computador.\n" +
                    "Verifique na bandeja do sistema ao lado do relógio do Windows.",
                    "iCleaner PRO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                Shutdown();
                return;
            }

            // Check startup arguments to decide whether to start minimized to tray
            if (e.Args.Length > 0)
            {
                // Flags are matched case-insensitively anywhere in the argument list, so --TRAY or
                // --Minimized also start hidden.
                if (Array.Exists(e.Args, arg => arg.Equals("--tray", StringComparison.OrdinalIgnoreCase) || 
                                                arg.Equals("--minimized", StringComparison.OrdinalIgnoreCase)))
                {
                    StartMinimizedToTray = true;
                }
            }

            // Register this application for Windows startup
            try { Services.AutoStartService.SetAutoStart(true); } catch { }

            // clientInfo is reloaded after each successful registration step below, because those
            // steps persist new state through ClientInfoService.
            var clientInfo = Services.ClientInfoService.Load();
            
            // If CPF/CNPJ is filled locally but is_registered is false, try a silent re-registration in background first (max 6 seconds)
            if (!string.IsNullOrWhiteSpace(clientInfo.DocumentNumber) && !clientInfo.IsRegistered)
            {
                try
                {
                    // The result is read only if the task finishes within 6 seconds and returns
                    // true. On timeout or failure the stale clientInfo stays unregistered and the
                    // registration window below is shown.
                    var regTask = System.Threading.Tasks.Task.Run(async () => await Services.ClientInfoService.AutoRegisterOnlineAsync(null, clientInfo).ConfigureAwait(false));
                    if (regTask.Wait(TimeSpan.FromSeconds(6)) && regTask.Result)
                    {
                        clientInfo = Services.ClientInfoService.Load();
                    }
                }
                catch { }
            }

            // Force client registration on the first run if details are missing or unregistered
            if (string.IsNullOrWhiteSpace(clientInfo.DocumentNumber) || !clientInfo.IsRegistered)
            {
                var regWindow = new Views.FirstRunRegistrationWindow();
                // Either a cancelled dialog or one closed without IsRegisteredSuccessfully ends
                // the application before any license check.
                if (regWindow.ShowDialog() != true || !regWindow.IsRegisteredSuccessfully)
                {
                    Shutdown();
                    return;
                }
                
                clientInfo = Services.ClientInfoService.Load();
            }

            // Verify remote license immediately on startup
            var apiService = new Services.IcleanerApiService();
            // The hardware UUID saved with the client record is preferred, and the freshly
            // computed machine GUID is used only when none was stored.
            string hwUuid = !string.IsNullOrWhiteSpace(clientInfo.HardwareUuid) 
                            ? clientInfo.HardwareUuid 
                            : Services.LicenseSecurityService.GetCurrentMachineGuid();
                            
            Services.LicenseVerifyResult? onlineResult = null;
            try
            {
                // Task.Run with ConfigureAwait(false) keeps the verification off the UI thread
                // that Wait is blocking. On timeout or exception onlineResult stays null, which
                // routes to the local fallback below.
                var verifyTask = System.Threading.Tasks.Task.Run(async () => await apiService.VerifyLicenseAsync(hwUuid).ConfigureAwait(false));
                if (verifyTask.Wait(TimeSpan.FromSeconds(5)))
                {
                    onlineResult = verifyTask.Result;
                }
            }
            catch { }

            // If server says this machine is NOT registered, but we HAVE document number locally, re-sync instantly!
            if (onlineResult != null && onlineResult.Status == "blocked" && onlineResult.Reason == "not_registered" && !string.IsNullOrWhiteSpace(clientInfo.DocumentNumber))
            {
                try
                {
                    // This re-sync runs only when the server explicitly answers blocked with
                    // reason not_registered and a document number is stored. The license is
                    // verified again only if registration succeeds within 6 seconds. Otherwise the
                    // original blocked result remains and leads to the blocked window.
                    var regTask2 = System.Threading.Tasks.Task.Run(async () => await Services.ClientInfoService.AutoRegisterOnlineAsync(apiService, clientInfo).ConfigureAwait(false));
                    if (regTask2.Wait(TimeSpan.FromSeconds(6)) && regTask2.Result)
                    {
                        clientInfo = Services.ClientInfoService.Load();
                        // Verify license again after successful registration
                        var verifyTask2 = System.Threading.Tasks.Task.Run(async () => await apiService.VerifyLicenseAsync(hwUuid).ConfigureAwait(false));
                        if (verifyTask2.Wait(TimeSpan.FromSeconds(5)))
                        {
                            onlineResult = verifyTask2.Result;
                        }
                    }
                }
                catch { }
            }

            bool isAuthorized = false;

            if (onlineResult != null && onlineResult.IsAuthorized)
            {
                // An authorized answer overwrites the cached serial, expiry and message and stamps
                // LastLicenseAuthorized, which the offline fallback on a later start depends on.
                isAuthorized = true;
                // Update local state with server info
                clientInfo.LicenseSerial = onlineResult.Serial;
                clientInfo.LicenseExpiresAt = onlineResult.ExpiresAt;
                clientInfo.LastLicenseCheck = DateTime.Now;
                clientInfo.LastLicenseAuthorized = true;
                clientInfo.LastLicenseMessage = onlineResult.Message;
                Services.ClientInfoService.Save(clientInfo);
                // RegisterMachine is called with the install folder, as in --register mode.
                Services.LicenseSecurityService.RegisterMachine(AppDomain.CurrentDomain.BaseDirectory);
            }
            else
            {
                // Status "blocked" with any reason, or Reason "expired" with any status, shows
                // LicenseBlockedWindow with the server's result. Any other unauthorized outcome,
                // including a null result after a timeout, falls to the local check.
                if (onlineResult != null && (onlineResult.Status == "blocked" || onlineResult.Reason == "expired"))
                {
                    var blockedWindow = new Views.LicenseBlockedWindow(onlineResult);
                    var unlocked = blockedWindow.ShowDialog();
                    if (unlocked != true || !blockedWindow.IsUnlocked)
                    {
                        Shutdown();
                        return;
                    }
                }
                else
                {
                    // Fallback to local license status
                    var status = Services.LicenseSecurityService.GetLicenseStatus();
                    // Offline fallback: the app is blocked only when the last cached server answer
                    // was unauthorized and the local license status is also invalid. A machine
                    // last seen as authorized keeps running while the server is unreachable.
                    if (!clientInfo.LastLicenseAuthorized && !status.IsValid)
                    {
                        // When the server gave no answer, a synthetic offline_error result is
                        // built so the blocked window always receives a result to display.
                        var extendMenu = onlineResult ?? new Services.LicenseVerifyResult
                        {
                            Status = "offline_error",
                            Message = "Não foi possível validar a licença online no lanveFen e a avaliação local expirou."
                        };
                        
                        var blockedWindow = new Views.LicenseBlockedWindow(extendMenu);
                        var unlocked = blockedWindow.ShowDialog();
                        if (unlocked != true || !blockedWindow.IsUnlocked)
                        {
                            Shutdown();
                            return;
                        }
                    }
                }
            }

            // Run silent auto-update in background 8 seconds after startup
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    // The delay and the update check both run on a pool thread, so they never hold
                    // up the startup sequence above.
                    await System.Threading.Tasks.Task.Delay(8000).ConfigureAwait(false);
                    var updater = new Services.AutoUpdateService(apiService);
                    await updater.CheckAndApplyUpdateAsync(true).ConfigureAwait(false);
                }
                catch { }
            });
        }

        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            try
            {
                // OnExit runs on the UI thread that acquired the mutex in OnStartup, which
                // ReleaseMutex requires. In an instance that never owned it the call throws, and
                // the catch lets exit continue.
                _instanceMutex?.ReleaseMutex();
                _instanceMutex?.Dispose();
            }
            catch { }
            base.OnExit(e);
        }
        
        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            LogAndShowError("Erro de Interface (UI)", e.Exception);
            e.Handled = true; // Prevent silent crash/window hiding!
        }
        
        private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // AppDomain-level exceptions cannot be marked handled, so this only logs and shows
            // them. Exception objects that are not Exception instances are ignored.
            if (e.ExceptionObject is Exception ex)
            {
                LogAndShowError("Erro Crítico de Inicialização", ex);
            }
        }
        
        private static void LogAndShowError(string context, Exception ex)
        {
            try
            {
                // The log is appended next to the executable. If that write fails, the message box
                // below is still shown.
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icleaner_error.log");
                string logContent = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{context}]\n{ex}\n---------------------------------------\n";
                File.AppendAllText(logPath, logContent);
            }
            catch { }
            
            MessageBox.Show(
                $"Ocorreu um problema ao inicializar o iCleaner:\n\n{ex.Message}\n\nDetalhes:\n{ex.GetType().Name}", 
                "iCleaner PRO — Aviso de Inicialização", 
                MessageBoxButton.OK, 
                MessageBoxImage.Warning);
        }
    }
}

namespace iCleaner
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Created by SetupTrayIcon and still null before that or if setup throws, which is why
        /// every use is null-conditional.
        /// </summary>
        private Services.TrayIconService? _trayIconService;
        /// <summary>
        /// True only when exit comes from the tray Exit item or a failed license unlock. Otherwise
        /// OnClosing hides the window instead of closing it.
        /// </summary>
        private bool _isExplicitExit = false;
        /// <summary>
        /// Fires CheckLicenseInBackgroundAsync first after 15 minutes and then every 2 hours. Every
        /// explicit exit path disposes it.
        /// </summary>
        private System.Threading.Timer? _licenseCheckTimer;

        /// <summary>
        /// Shared by the timer-driven checks and the checks triggered by a tray restore.
        /// </summary>
        private readonly Services.IcleanerApiService _apiService = new();

        public MainWindow()
        {
            InitializeComponent();
            
            // Hook up tray icon events when native window handle is initialized
            this.SourceInitialized += MainWindow_SourceInitialized;
            
            // Hook up context menu system tray
            this.Loaded += (s, e) => 
            {
                // SetupTrayIcon is also called from SourceInitialized. This guard skips a second
                // tray icon when that earlier call already succeeded.
                if (_trayIconService == null)
                {
                    SetupTrayIcon();
                }
            };

            // Hook up scheduled maintenance notifications
            this.DataContextChanged += (s, e) =>
            {
                // Retried on each DataContext change because the hook needs both a MainViewModel
                // and the tray icon, and these can become available in either order.
                HookScheduledNotifications();
            };
        }

        private void MainWindow_SourceInitialized(object? sender, EventArgs e)
        {
            SetupTrayIcon();
            
            // Start minimized if requested by auto-start registry parameter
            if (App.StartMinimizedToTray)
            {
                this.WindowState = System.Windows.WindowState.Minimized;
                // Once hidden, the window is reachable only through the tray icon or its menu.
                this.Hide();
            }

            // Run background license verification while app is running (every 2 hours!)
            _licenseCheckTimer = new System.Threading.Timer(_ => 
            {
                // The callback runs on a pool thread and discards the task.
                // CheckLicenseInBackgroundAsync catches its own exceptions.
                _ = CheckLicenseInBackgroundAsync(true);
            }, null, TimeSpan.FromMinutes(15), TimeSpan.FromHours(2));
        }

        private void SetupTrayIcon()
        {
            try
            {
                var contextMenu = new System.Windows.Controls.ContextMenu();
                
                var openMenuItem = new System.Windows.Controls.MenuItem();
                openMenuItem.Header = "🖥️ Abrir iCleaner PRO";
                openMenuItem.Click += (s, e) => ShowWindowFromTray();
                contextMenu.Items.Add(openMenuItem);

                var ramCleanMenuItem = new System.Windows.Controls.MenuItem();
                ramCleanMenuItem.Header = "🧠 Otimizar Memória RAM";
                ramCleanMenuItem.Click += (s, e) =>
                {
                    // The RAM optimization runs without showing the window, and does nothing if
                    // the DataContext is not a MainViewModel.
                    if (this.DataContext is ViewModels.MainViewModel vm)
                        vm.OptimizeRamCommand.Execute(null);
                };
                contextMenu.Items.Add(ramCleanMenuItem);

                var scanMalwareMenuItem = new System.Windows.Controls.MenuItem();
                scanMalwareMenuItem.Header = "🛡️ Verificar Ameaças & Malware";
                scanMalwareMenuItem.Click += (s, e) =>
                {
                    // The window is shown first, then the tab command runs before the scan
                    // command, so the scan starts on the malware tab.
                    ShowWindowFromTray();
                    if (this.DataContext is ViewModels.MainViewModel vm)
                    {
                        vm.GoToMalwareTabCommand.Execute(null);
                        vm.ScanMalwareCommand.Execute(null);
                    }
                };
                contextMenu.Items.Add(scanMalwareMenuItem);

                contextMenu.Items.Add(new System.Windows.Controls.Separator());

                var exitMenuItem = new System.Windows.Controls.MenuItem();
                exitMenuItem.Header = "❌ Sair do iCleaner PRO";
                exitMenuItem.Click += (s, e) =>
                {
                    // The flag is set before Shutdown so that OnClosing, which runs during
                    // shutdown, lets the window close instead of hiding it.
                    _isExplicitExit = true;
                    _licenseCheckTimer?.Dispose();
                    _trayIconService?.Dispose();
                    System.Windows.Application.Current.Shutdown();
                };
                contextMenu.Items.Add(exitMenuItem);

                // The service receives the finished menu in Initialize, and its OnOpenRequested
                // event restores the window the same way as the Open item.
                _trayIconService = new Services.TrayIconService(this);
                _trayIconService.OnOpenRequested += ShowWindowFromTray;
                _trayIconService.Initialize(contextMenu);

                // Called here too because the DataContext may already be set before the tray icon
                // existed.
                HookScheduledNotifications();
            }
            catch
            {
                // Ignore tray icon load errors
            }
        }

        /// <summary>
        /// Ensures the notification handler is attached only once, so a single scheduled
        /// notification never produces duplicate balloons.
        /// </summary>
        private bool _isNotificationHooked = false;

        private void HookScheduledNotifications()
        {
            if (_isNotificationHooked || _trayIconService == null) return;

            if (this.DataContext is ViewModels.MainViewModel vm)
            {
                _isNotificationHooked = true;
                // The balloon is marshalled through the Dispatcher so the tray icon is touched
                // only on the UI thread, whichever thread raises the event.
                vm.ScheduledService.OnNotificationRequested += (msg) =>
                {
                    Dispatcher.InvokeAsync(() =>
                    {
                        _trayIconService?.ShowBalloonNotification("iCleaner PRO", msg);
                    });
                };
            }
        }

        private void ShowWindowFromTray()
        {
            this.Show();
            this.WindowState = System.Windows.WindowState.Normal;
            this.Activate();
            // Every restore from the tray starts a fresh license check that can show a renewal
            // balloon.
            _ = Task.Run(() => CheckLicenseInBackgroundAsync(true));
        }

        private async Task CheckLicenseInBackgroundAsync(bool notifyIfRenewed = false)
        {
            try
            {
                var clientInfo = Services.ClientInfoService.Load();
                var hardwareUuid = string.IsNullOrWhiteSpace(clientInfo.HardwareUuid) 
                                    ? Services.LicenseSecurityService.GetCurrentMachineGuid() 
                                    : clientInfo.HardwareUuid;

                // After ConfigureAwait(false) the method continues off the UI thread, so all UI
                // work below goes through Dispatcher.InvokeAsync.
                var result = await _apiService.VerifyLicenseAsync(hardwareUuid).ConfigureAwait(false);
                if (result != null && result.IsAuthorized)
                {
                    // Any change in expiry counts as a renewal: a later server date than the
                    // cached one does, and so does a cached null followed by a server date.
                    var wasRenewed = clientInfo.LicenseExpiresAt != result.ExpiresAt;
                    clientInfo.LicenseSerial = result.Serial;
                    clientInfo.LicenseExpiresAt = result.ExpiresAt;
                    clientInfo.LastLicenseCheck = DateTime.Now;
                    clientInfo.LastLicenseAuthorized = true;
                    clientInfo.LastLicenseMessage = result.Message;
                    Services.ClientInfoService.Save(clientInfo);

                    // Notify viewmodel thread
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (this.DataContext is ViewModels.MainViewModel vm)
                        {
                            vm.RefreshLicenseStatus();
                        }

                        // The balloon appears only when the caller asked for it, the expiry
                        // changed and the new expiry has a value. The timer and the tray restore
                        // both pass true.
                        if (notifyIfRenewed && wasRenewed)
                        {
                            if (result.ExpiresAt.HasValue)
                            {
                                _trayIconService?.ShowBalloonNotification("iCleaner PRO — Licença Atualizada", $"Sua licença foi renovada com sucesso até {result.ExpiresAt.Value:dd/MM/yyyy}!");
                            }
                        }
                    });
                }
                else if (result != null)
                {
                    // Only an explicit blocked or expired answer revokes the cached authorization.
                    // Other unauthorized statuses leave the cache as it was.
                    if (result.Status == "blocked" || result.Reason == "expired")
                    {
                        clientInfo.LastLicenseAuthorized = false;
                        clientInfo.LastLicenseMessage = result.Message;
                        Services.ClientInfoService.Save(clientInfo);

                        // Update VM & Show locked window
                        await Dispatcher.InvokeAsync(() =>
                        {
                            if (this.DataContext is ViewModels.MainViewModel vm)
                            {
                                vm.RefreshLicenseStatus();
                            }

                            // The blocked window is modal on the UI thread. Without an unlock, the
                            // app shuts down the same way as the tray Exit item.
                            var blockedWindow = new Views.LicenseBlockedWindow(result);
                            var unlocked = blockedWindow.ShowDialog();
                            if (unlocked != true || !blockedWindow.IsUnlocked)
                            {
                                _isExplicitExit = true;
                                _licenseCheckTimer?.Dispose();
                                _trayIconService?.Dispose();
                                System.Windows.Application.Current.Shutdown();
                            }
                        });
                    }
                }
            }
            catch
            {
                // On network connection loss, stay authorized (grace period).
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!_isExplicitExit)
            {
                // Closing from the title bar only hides the window to the tray, and the timer
                // keeps running.
                e.Cancel = true;
                this.Hide();
            }
            else
            {
                _licenseCheckTimer?.Dispose();
                _trayIconService?.Dispose();
                base.OnClosing(e);
            }
        }

        private void NavTab_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The tab index is taken from the button's Tag. A Tag that is missing or not an
            // integer is ignored.
            if (sender is FrameworkElement btn && btn.Tag is { } tag && int.TryParse(tag.ToString(), out int tabIndex))
            {
                if (this.DataContext is ViewModels.MainViewModel vm)
                {
                    vm.SelectedTabIndex = tabIndex;
                }
            }
        }

        private void OpenWhatsApp_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var url = "https://wa.me/550000000000";
                Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch { }
        }

        private void OpenWebsite_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var url = "https://www.norvale.example";
                Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch { }
        }

        private void BrowseFolder_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var dialog = new Microsoft.Win32.OpenFolderDialog
                {
                    Title = "Selecione uma pasta para buscar arquivos duplicados"
                };
                // Cancelling the dialog leaves DuplicateScanFolder unchanged.
                if (dialog.ShowDialog() == true)
                {
                    if (this.DataContext is ViewModels.MainViewModel vm)
                    {
                        vm.DuplicateScanFolder = dialog.FolderName;
                    }
                }
            }
            catch { }
        }
    }
}
