/*
 * Shows this machine's identifier so the user can copy it or send it in a prefilled chat message,
 * and submits a typed serial to LicenseSecurityService.ActivateWithSerial. On success it sets
 * IsSuccessfullyActivated and closes with DialogResult true, while Cancel closes with DialogResult
 * false.
 */
using System;
using System.Windows;
using iCleaner.Services;
using Microsoft.Win32;
using System.Diagnostics;

namespace iCleaner.Views
{
    public partial class ActivationWindow : System.Windows.Window
    {
        /// <summary>
        /// Callers read this after ShowDialog returns. It becomes true only when ActivateWithSerial
        /// reports success.
        /// </summary>
        public bool IsSuccessfullyActivated { get; private set; } = false;

        public ActivationWindow(bool isExpiredNotice = true)
        {
            InitializeComponent();
            TxtMachineId.Text = LicenseSecurityService.GetCurrentMachineGuid();
            
            // When the window is opened for a plain activation rather than an expiry notice, the
            // notice text is replaced with activation wording.
            if (!isExpiredNotice)
            {
                TxtNotice.Text = "Insira a chave de licença fornecida pela Norvale Sistemas para ativar o iCleaner PRO de forma definitiva nesta máquina.";
            }
        }

        private void BtnCopyMachineId_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(TxtMachineId.Text);
                MessageBox.Show("Identificador da máquina copiado para a área de transferência!", "iCleaner PRO", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch { }
        }

        private void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            TxtError.Text = string.Empty;
            // Trimming lets a pasted serial with surrounding spaces or a trailing newline still be
            // accepted. An all-whitespace entry becomes empty and is rejected just below.
            string serial = TxtSerial.Text.Trim();

            if (string.IsNullOrEmpty(serial))
            {
                TxtError.Text = "Por favor, digite ou cole a chave serial recebida.";
                return;
            }

            var (success, msg) = LicenseSecurityService.ActivateWithSerial(serial);
            if (success)
            {
                IsSuccessfullyActivated = true;
                MessageBox.Show(msg, "Ativação Concluída", MessageBoxButton.OK, MessageBoxImage.Information);
                this.DialogResult = true;
                this.Close();
            }
            else
            {
                TxtError.Text = msg;
            }
        }

        private void BtnWhatsApp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The whole message, machine ID included, is escaped so spaces and symbols survive
                // as the text query parameter.
                string message = Uri.EscapeDataString("Olá, preciso de ajuda para ativar o iCleaner PRO. Meu Machine ID é: " + TxtMachineId.Text);
                // UseShellExecute hands the link to the system's default handler instead of trying
                // to run it as an executable.
                Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = $"https://wa.me/550000000000?text={message}", UseShellExecute = true });
            }
            catch { }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
