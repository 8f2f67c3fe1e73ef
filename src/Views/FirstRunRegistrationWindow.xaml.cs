/*
 * Runs the first-run registration dialog: it shows this machine's identity, collects a CNPJ or CPF
 * and an optional company name, and registers the device through IcleanerApiService. The
 * constructor loads the saved ClientCompanyInfo, picks the hardware ID and pre-fills fields. Once
 * the window loads, hardware detection runs in the background and overwrites the default spec
 * fields. BtnRegister_Click sends those fields in the payload, so a click before detection ends
 * sends the defaults. Only after the server accepts does it save the updated info through
 * ClientInfoService and close with DialogResult true.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using iCleaner.Services;
using Microsoft.Win32;

namespace iCleaner.Views
{
    public partial class FirstRunRegistrationWindow : Window
    {
        private readonly IcleanerApiService _apiService;
        private Models.ClientCompanyInfo _companyInfo;
        public bool IsRegisteredSuccessfully { get; private set; } = false;

        /// <summary>
        /// Defaults used whenever detection fails or has not finished yet; DetectHardwareSpecsAsync
        /// overwrites them in place and BtnRegister_Click reads them as they stand.
        /// </summary>
        private string _hardwareUuid = string.Empty;
        private string _cpuModel = "Processador Padrão";
        private double _ramTotalGb = 8.0;
        private string _diskType = "SSD";
        private double _diskTotalGb = 256.0;
        private string _osVersion = string.Empty;

        public FirstRunRegistrationWindow()
        {
            InitializeComponent();
            _apiService = new IcleanerApiService();

            _companyInfo = ClientInfoService.Load();
            // A stored ID wins over a freshly computed machine GUID, so a repeated registration
            // reports the same ID that was saved after an earlier one.
            _hardwareUuid = !string.IsNullOrWhiteSpace(_companyInfo.HardwareUuid)
                            ? _companyInfo.HardwareUuid
                            : LicenseSecurityService.GetCurrentMachineGuid();

            // Fill Read-Only Details
            TxtMachineName.Text = Environment.MachineName;
            TxtUserName.Text = Environment.UserName;
            TxtHwUuid.Text = _hardwareUuid;

            // Pre-fills the document box with the saved number in masked form, so a rerun after a
            // failed or partial setup does not need retyping.
            if (!string.IsNullOrWhiteSpace(_companyInfo.DocumentNumber))
            {
                TxtCnpj.Text = FormatCnpjOrCpf(_companyInfo.DocumentNumber);
            }

            // The saved company name is pre-filled unless it is empty or equal to the hard-coded
            // name compared here, in which case the box stays empty.
            if (!string.IsNullOrWhiteSpace(_companyInfo.CompanyName) && _companyInfo.CompanyName != "Contoso Tecnologia")
            {
                TxtCompanyName.Text = _companyInfo.CompanyName;
            }

            _osVersion = GetFriendlyOsVersion();
            // Detection waits for Loaded so the window is already visible while the WMI queries
            // run; the async lambda swallows nothing itself, so the try/catch inside the method
            // keeps errors from escaping.
            this.Loaded += async (s, e) => await DetectHardwareSpecsAsync();
        }

        private async Task DetectHardwareSpecsAsync()
        {
            try
            {
                // The WMI and drive queries run on a thread-pool thread; after the await,
                // execution returns to the UI thread before the text boxes are touched.
                await Task.Run(() =>
                {
                    // Any failure inside keeps whatever steps already succeeded: if the CPU query
                    // works and the RAM query throws, RAM and disk keep their defaults of 8 and
                    // 256.
                    try
                    {
                        // 1. CPU Model
                        using (var searcher = new System.Management.ManagementObjectSearcher("SELECT Name FROM Win32_Processor"))
                        {
                            foreach (var item in searcher.Get())
                            {
                                // Only the first processor row is read; a null name keeps the
                                // previous value.
                                _cpuModel = item["Name"]?.ToString()?.Trim() ?? _cpuModel;
                                break;
                            }
                        }

                        // 2. RAM Total
                        using (var ramSearcher = new System.Management.ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"))
                        {
                            foreach (var os in ramSearcher.Get())
                            {
                                if (ulong.TryParse(os["TotalPhysicalMemory"]?.ToString(), out ulong totalMem))
                                {
                                    // Bytes to GiB rounded to one decimal, e.g. 17179869184 bytes
                                    // gives 16.0.
                                    _ramTotalGb = Math.Round(totalMem / (1024.0 * 1024.0 * 1024.0), 1);
                                }
                            }
                        }

                        // 3. Disk Size
                        var systemDrive = DriveInfo.GetDrives().FirstOrDefault(d => d.IsReady && d.Name.StartsWith("C", StringComparison.OrdinalIgnoreCase));
                        if (systemDrive != null)
                        {
                            _diskTotalGb = Math.Round(systemDrive.TotalSize / (1024.0 * 1024.0 * 1024.0), 1);
                        }
                    }
                    catch { /* Silent fallback */ }
                });

                TxtCpuModel.Text = _cpuModel;
                // N0 shows whole numbers, so a detected 15.9 GB displays as 16 while the payload
                // still carries 15.9.
                TxtRamDisk.Text = $"{_ramTotalGb:N0} GB RAM | {_diskTotalGb:N0} GB ({_diskType})";
            }
            catch { /* Silent fallback */ }
        }

        private static string GetFriendlyOsVersion()
        {
            try
            {
                // ProductName plus DisplayVersion, trimmed so a missing DisplayVersion leaves no
                // trailing space; a missing key yields just "Windows".
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                var productName = key?.GetValue("ProductName")?.ToString() ?? "Windows";
                var displayVersion = key?.GetValue("DisplayVersion")?.ToString() ?? "";
                return $"{productName} {displayVersion}".Trim();
            }
            catch
            {
                // Reached only if the registry read throws.
                return Environment.OSVersion.ToString();
            }
        }

        private void TxtCnpj_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Clears any earlier error or progress text as soon as the document is edited.
            TxtStatus.Text = string.Empty; // Reset status when editing
        }

        private async void BtnRegister_Click(object sender, RoutedEventArgs e)
        {
            // Keeps digits only, so "12.345.678/0001-95" becomes the 14-digit "12345678000195".
            string rawCnpj = Regex.Replace(TxtCnpj.Text ?? string.Empty, @"\D", "");

            // Only the digit count is checked here: 14 is taken as a CNPJ and 11 as a CPF.
            if (rawCnpj.Length != 14 && rawCnpj.Length != 11)
            {
                TxtStatus.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                TxtStatus.Text = "Por favor, digite um CNPJ (14 dígitos) ou CPF (11 dígitos) válido.";
                TxtCnpj.Focus();
                return;
            }

            // The button stays disabled during the request to block duplicate submissions and is
            // re-enabled only on failure.
            BtnRegister.IsEnabled = false;
            TxtStatus.Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248));
            TxtStatus.Text = "Conectando ao iGestão e registrando dispositivo com segurança...";

            var regPayload = new RegisterDevicePayload
            {
                document_number = rawCnpj,
                hardware_uuid = _hardwareUuid,
                computer_name = Environment.MachineName,
                username = Environment.UserName,
                os_version = _osVersion,
                cpu_model = _cpuModel,
                ram_total_gb = _ramTotalGb,
                disk_type = _diskType,
                disk_total_gb = _diskTotalGb,
                app_version = AppVersionService.Version
            };

            var (success, message, deviceId) = await _apiService.RegisterDeviceAsync(regPayload);

            if (!success)
            {
                // Re-enabling lets the user correct the document or retry after a network or
                // server error; nothing is saved locally in this branch.
                BtnRegister.IsEnabled = true;
                TxtStatus.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                TxtStatus.Text = $"Falha ao registrar dispositivo: {message}";
                return;
            }

            // Success! Save local configuration
            _companyInfo.DocumentNumber = rawCnpj;
            // A blank company name is stored as "Empresa Cliente".
            _companyInfo.CompanyName = string.IsNullOrWhiteSpace(TxtCompanyName.Text) ? "Empresa Cliente" : TxtCompanyName.Text.Trim();
            _companyInfo.HardwareUuid = _hardwareUuid;
            _companyInfo.IsRegistered = true;
            _companyInfo.LastUpdatedDate = DateTime.Now;

            // Persisted only after the server accepted the registration, so a failed attempt
            // leaves the saved state untouched.
            ClientInfoService.Save(_companyInfo);

            TxtStatus.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
            TxtStatus.Text = "Dispositivo registrado com sucesso! Inicializando o iCleaner PRO...";
            
            // Short pause so the success message is visible before the dialog closes.
            await Task.Delay(1000);
            IsRegisteredSuccessfully = true;
            // Setting DialogResult closes a window opened with ShowDialog; WPF throws if the
            // window was shown modelessly.
            DialogResult = true;
            Close();
        }

        private static string FormatCnpjOrCpf(string doc)
        {
            // Converting to UInt64 drops leading zeros, but the zero placeholders restore them:
            // "01234567890" becomes "012.345.678-90" and "12345678000195" becomes
            // "12.345.678/0001-95".
            string clean = Regex.Replace(doc, @"\D", "");
            if (clean.Length == 14)
                return Convert.ToUInt64(clean).ToString(@"00\.000\.000\/0000\-00");
            if (clean.Length == 11)
                return Convert.ToUInt64(clean).ToString(@"000\.000\.000\-00");
            // Any other digit count returns the input exactly as given.
            return doc;
        }

        private void BtnWhatsApp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The support message names this machine and is URL-escaped for the query string;
                // any failure to launch the browser is ignored.
                string msg = Uri.EscapeDataString($"Olá, estou instalando o iCleaner PRO na máquina {Environment.MachineName} e preciso de suporte com a ativação.");
                Process.Start(new ProcessStartInfo { FileName = $"https://wa.me/5500000000000?text={msg}", UseShellExecute = true });
            }
            catch { }
        }

        private void BtnExit_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling reports false to the caller without saving anything.
            DialogResult = false;
            Close();
        }
    }
}
