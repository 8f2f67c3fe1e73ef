/*
 * Blocks use of the app when the license is expired or disabled, and offers two ways back in. A
 * recheck asks the server about this hardware ID. Entering a serial asks the server with that
 * serial and falls back to a local offline check when the server refuses. Every successful path
 * writes the license fields to the saved ClientCompanyInfo, shows a message for 1.2 seconds, then
 * sets IsUnlocked and DialogResult true. The optional constructor result and each failed recheck
 * go through ApplyVerifyResult to refresh the expiry and notice text.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using iCleaner.Services;

namespace iCleaner.Views
{
    public partial class LicenseBlockedWindow : Window
    {
        private readonly IcleanerApiService _apiService;
        private readonly Models.ClientCompanyInfo _companyInfo;
        /// <summary>
        /// Chosen the same way as during registration: the stored ID if present, otherwise the
        /// current machine GUID.
        /// </summary>
        private readonly string _hardwareUuid;

        public bool IsUnlocked { get; private set; } = false;

        /// <summary>
        /// Callers may pass the verification result that caused the block so its expiry and message
        /// show immediately, without a server round trip.
        /// </summary>
        public LicenseBlockedWindow(LicenseVerifyResult? initialResult = null)
        {
            InitializeComponent();
            _apiService = new IcleanerApiService();

            _companyInfo = ClientInfoService.Load();
            _hardwareUuid = !string.IsNullOrWhiteSpace(_companyInfo.HardwareUuid)
                            ? _companyInfo.HardwareUuid
                            : LicenseSecurityService.GetCurrentMachineGuid();

            // Fill Read-Only Details
            TxtMachine.Text = _companyInfo.ComputerName;
            TxtCnpj.Text = !string.IsNullOrWhiteSpace(_companyInfo.DocumentNumber) ? _companyInfo.DocumentNumber : "Não informado";
            
            TxtSerial.Text = !string.IsNullOrWhiteSpace(_companyInfo.LicenseSerial) ? _companyInfo.LicenseSerial : "Nenhuma";


            if (initialResult != null)
            {
                ApplyVerifyResult(initialResult);
            }
        }

        private void ApplyVerifyResult(LicenseVerifyResult res)
        {
            // A result with no expiry date is treated as an administrative block rather than an
            // expiry.
            if (res.ExpiresAt.HasValue)
            {
                TxtExpiresAt.Text = $"Expirou em {res.ExpiresAt.Value:dd/MM/yyyy}";
            }
            else
            {
                TxtExpiresAt.Text = "Bloqueado pelo Administrador";
            }

            // An empty server message leaves the previous notice text in place.
            if (!string.IsNullOrWhiteSpace(res.Message))
            {
                TxtNotice.Text = res.Message;
            }
        }

        private async void BtnRecheck_Click(object sender, RoutedEventArgs e)
        {
            // Disabled during the request; on success the window closes, so it is re-enabled only
            // in the failure branch.
            BtnRecheck.IsEnabled = false;
            TxtStatus.Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248));
            TxtStatus.Text = "Consultando status no servidor iGestão...";

            var result = await _apiService.VerifyLicenseAsync(_hardwareUuid);

            // On authorization the serial and expiry come from the server result, replacing
            // whatever was stored.
            if (result.IsAuthorized)
            {
                // Server has been renewed!
                _companyInfo.LicenseSerial = result.Serial;
                _companyInfo.LicenseExpiresAt = result.ExpiresAt;
                _companyInfo.LastLicenseCheck = DateTime.Now;
                _companyInfo.LastLicenseAuthorized = true;
                _companyInfo.LastLicenseMessage = result.Message;
                ClientInfoService.Save(_companyInfo);

                TxtStatus.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                TxtStatus.Text = $"Licença autorizada com sucesso até {result.ExpiresAt:dd/MM/yyyy}! Desbloqueando...";
                
                // Pause so the success message can be read before closing.
                await System.Threading.Tasks.Task.Delay(1200);
                IsUnlocked = true;
                DialogResult = true;
                Close();
            }
            else
            {
                BtnRecheck.IsEnabled = true;
                ApplyVerifyResult(result);
                TxtStatus.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                // Falls back to a generic message when the server sent none.
                TxtStatus.Text = string.IsNullOrWhiteSpace(result.Message) 
                                 ? "A licença permanece expirada ou inativa no servidor." 
                                 : result.Message;
            }
        }

        private async void BtnApplySerial_Click(object sender, RoutedEventArgs e)
        {
            // Trimmed before the empty check, so whitespace alone is rejected.
            string enteredSerial = (TxtNewSerial.Text ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(enteredSerial))
            {
                TxtStatus.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                TxtStatus.Text = "Por favor, digite o serial fornecido pelo suporte.";
                TxtNewSerial.Focus();
                return;
            }

            TxtStatus.Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248));
            TxtStatus.Text = "Validando serial no servidor...";

            // Same server check as the recheck, but with the entered serial attached.
            var result = await _apiService.VerifyLicenseAsync(_hardwareUuid, enteredSerial);

            if (result.IsAuthorized)
            {
                _companyInfo.LicenseSerial = result.Serial;
                _companyInfo.LicenseExpiresAt = result.ExpiresAt;
                _companyInfo.LastLicenseCheck = DateTime.Now;
                _companyInfo.LastLicenseAuthorized = true;
                _companyInfo.LastLicenseMessage = result.Message;
                ClientInfoService.Save(_companyInfo);

                TxtStatus.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                TxtStatus.Text = "Serial ativado e autorizado com sucesso! Desbloqueando...";
                await System.Threading.Tasks.Task.Delay(1200);
                IsUnlocked = true;
                DialogResult = true;
                Close();
            }
            else
            {
                // Try local offline validate as fallback
                var localRes = LicenseSecurityService.ActivateWithSerial(enteredSerial);
                if (localRes.Success)
                {
                    // The local validation result supplies the expiry date; the stored serial is
                    // the entered text, and LastLicenseMessage keeps its earlier value.
                    var val = LicenseSecurityService.ValidateSerial(enteredSerial);
                    _companyInfo.LicenseSerial = enteredSerial;
                    _companyInfo.LicenseExpiresAt = val.ExpirationDate;
                    _companyInfo.LastLicenseCheck = DateTime.Now;
                    _companyInfo.LastLicenseAuthorized = true;
                    ClientInfoService.Save(_companyInfo);

                    TxtStatus.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                    TxtStatus.Text = "Chave offline validada com sucesso! Desbloqueando...";
                    await System.Threading.Tasks.Task.Delay(1200);
                    IsUnlocked = true;
                    DialogResult = true;
                    Close();
                }
                else
                {
                    // Both the server and the local check refused the serial; the window stays
                    // open for another attempt.
                    TxtStatus.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                    TxtStatus.Text = "Chave serial inválida ou não autorizada para esta máquina.";
                }
            }
        }

        private void BtnWhatsApp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The message carries the saved computer name, document number and hardware ID so
                // support can identify the license to renew.
                string msg = Uri.EscapeDataString($"Olá, meu iCleaner PRO expirou no computador {_companyInfo.ComputerName} (CNPJ: {_companyInfo.DocumentNumber}, ID: {_hardwareUuid}). Gostaria de renovar a licença.");
                Process.Start(new ProcessStartInfo { FileName = $"https://wa.me/5500000000000?text={msg}", UseShellExecute = true });
            }
            catch { }
        }

        private void BtnExit_Click(object sender, RoutedEventArgs e)
        {
            // Returns false so the caller knows the license is still blocked.
            DialogResult = false;
            Close();
        }
    }
}
