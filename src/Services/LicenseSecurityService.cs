/*
 * Decides whether the app may run on this machine, first from a stored serial and otherwise from a
 * seven-day trial. A serial is Base64 text that decrypts with TripleDES-CBC to an expiry date in
 * "dd/MM/yyyy" form. Serial and trial start are looked up in the 64-bit HKLM key, then the HKCU
 * key, then a pipe-separated text file beside the application, and the first usable value wins.
 * Writes go to these places independently, with each failure ignored. GetLicenseStatus is the
 * entry point; ActivateWithSerial and RegisterMachine write state, and the machine's Windows
 * MachineGuid is hashed with a salt into a hex token stored with it.
 */
using System;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace iCleaner.Services
{
    /// <summary>
    /// Status da Licença do iCleaner no Cliente
    /// </summary>
    public class LicenseStatus
    {
        /// <summary>
        /// The license counts as valid when the machine is either activated or still inside the
        /// trial.
        /// </summary>
        public bool IsValid => IsActivated || IsTrial;
        public bool IsActivated { get; set; }
        public bool IsTrial { get; set; }
        /// <summary>
        /// Set only in the active-trial branch of GetLicenseStatus; every other outcome leaves it
        /// at 0.
        /// </summary>
        public int DaysRemaining { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public string StatusText { get; set; } = string.Empty;
        public string Serial { get; set; } = string.Empty;
        public string MachineId { get; set; } = string.Empty;
    }

    /// <summary>
    /// Serviço de Segurança e Licenciamento do iCleaner PRO
    /// Baseado em Hardware GUID (MachineGuid) e chave 3DES
    /// </summary>
    public static class LicenseSecurityService
    {
        // Salt secreto da assinatura do equipamento
        private const string SaltKey = "YOUR_SALT_KEY";

        // Chave e IV 3DES usados para decifrar os seriais
        private static readonly byte[] DesKey = Encoding.ASCII.GetBytes("REPLACE_WITH_24_BYTE_KEY");
        /// <summary>
        /// TripleDES needs a 24-byte key and an 8-byte IV. Values of another length make the Key or
        /// IV setter throw inside ValidateSerial, and its catch then reports every serial as
        /// invalid.
        /// </summary>
        private static readonly byte[] DesIv = Encoding.ASCII.GetBytes("IV_PLACE");

        /// <summary>
        /// The expired-trial message in GetLicenseStatus spells out the number of days separately
        /// from this constant.
        /// </summary>
        private const int TrialDaysTotal = 7;

        /// <summary>
        /// Obtém o MachineGuid físico do sistema Windows
        /// </summary>
        public static string GetCurrentMachineGuid()
        {
            // Any registry error, or a missing or empty value, falls through to the name-based
            // identity below.
            try
            {
                // Registry64 makes a 32-bit process read the real 64-bit key instead of the
                // redirected WOW6432Node copy.
                using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                           .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (key != null)
                {
                    var val = key.GetValue("MachineGuid")?.ToString();
                    if (!string.IsNullOrEmpty(val)) return val;
                }
            }
            catch { }

            // The fallback joins machine name and user name, so it differs between users of the
            // same machine and changes when either is renamed.
            return (Environment.MachineName + "-" + Environment.UserName);
        }

        /// <summary>
        /// Gera a chave assinada em hexadecimal para este computador
        /// </summary>
        public static string GenerateMachineToken(string machineGuid)
        {
            using var sha256 = SHA256.Create();
            var tokenBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(machineGuid + SaltKey));
            // SHA-256 gives 32 bytes, so the token is always 64 uppercase hex characters.
            return Convert.ToHexString(tokenBytes);
        }

        /// <summary>
        /// Valida uma chave serial enviada pelo cliente
        /// </summary>
        public static (bool IsValid, DateTime? ExpirationDate, string Message) ValidateSerial(string serial)
        {
            // Null, empty and whitespace-only input is rejected before any decoding is attempted.
            if (string.IsNullOrWhiteSpace(serial)) return (false, null, "Por favor, informe a chave serial.");

            try
            {
                serial = serial.Trim();
                // Text that is not valid Base64 throws a FormatException here, which the catch
                // reports as an invalid or corrupted key.
                var encryptedBytes = Convert.FromBase64String(serial);

                using var tdes = TripleDES.Create();
                tdes.Key = DesKey;
                tdes.IV = DesIv;
                tdes.Mode = CipherMode.CBC;
                tdes.Padding = PaddingMode.PKCS7;

                using var decryptor = tdes.CreateDecryptor();
                // With PKCS7 padding, data encrypted under another key usually fails the padding
                // check and throws, so it goes to the catch.
                var decryptedBytes = decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
                
                // NULs, spaces and line breaks around the decrypted text are stripped so that
                // padded plaintext still matches the exact format.
                string decryptedDate = Encoding.UTF8.GetString(decryptedBytes).Trim('\0', ' ', '\r', '\n');

                // The format is exact and culture-invariant: "31/12/2030" is accepted, but
                // "2030-12-31" or "1/1/2030" returns the invalid-format message.
                if (DateTime.TryParseExact(decryptedDate, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime validity))
                {
                    // The expiry day itself still counts as valid. The date is also returned for
                    // an expired serial so callers can show when it lapsed.
                    if (validity.Date < DateTime.Today)
                    {
                        return (false, validity, $"O serial informado expirou em {validity:dd/MM/yyyy}.");
                    }
                    return (true, validity, $"Serial válido! Expiração: {validity:dd/MM/yyyy}");
                }

                return (false, null, "Formato do serial inválido.");
            }
            catch
            {
                return (false, null, "Chave serial inválida ou corrompida.");
            }
        }

        /// <summary>
        /// Consulta o status da licença atual
        /// </summary>
        public static LicenseStatus GetLicenseStatus()
        {
            var status = new LicenseStatus { MachineId = GetCurrentMachineGuid() };
            var machineToken = GenerateMachineToken(status.MachineId);

            // 1. Verifica se já tem uma licença serial salva
            var savedSerial = GetStoredSerial();
            // A stored serial that is expired or unreadable does not block the app; control falls
            // through to the trial check.
            if (!string.IsNullOrEmpty(savedSerial))
            {
                var (isValid, expirationDate, _) = ValidateSerial(savedSerial);
                if (isValid && expirationDate.HasValue)
                {
                    status.IsActivated = true;
                    status.IsTrial = false;
                    status.ExpirationDate = expirationDate.Value;
                    status.Serial = savedSerial;
                    status.StatusText = $"Licença Comercial Ativada — Válida até {expirationDate.Value:dd/MM/yyyy}";
                    return status;
                }
            }

            // 2. Verifica o período de trial de 7 dias
            var startDate = GetOrInitTrialStartDate(machineToken);
            // Only whole dates are compared. A start on Monday with today being Wednesday gives 2
            // days elapsed.
            var daysElapsed = (int)(DateTime.Today - startDate.Date).TotalDays;

            // A start date in the future, for example after the clock is set back, yields neither
            // trial nor activation.
            if (daysElapsed < 0)
            {
                status.IsActivated = false;
                status.IsTrial = false;
                status.DaysRemaining = 0;
                status.StatusText = "Erro de integridade de data no sistema.";
                return status;
            }

            // Tracing the count: 0 days elapsed leaves 7, 6 elapsed leaves 1 (singular wording),
            // and 7 or more leaves 0, so the trial has expired.
            var daysLeft = TrialDaysTotal - daysElapsed;
            if (daysLeft > 0)
            {
                status.IsActivated = false;
                status.IsTrial = true;
                status.DaysRemaining = daysLeft;
                status.StatusText = $"Período de Avaliação ({daysLeft} dia{(daysLeft > 1 ? "s" : "")} restante{(daysLeft > 1 ? "s" : "")})";
            }
            else
            {
                status.IsActivated = false;
                status.IsTrial = false;
                status.DaysRemaining = 0;
                status.StatusText = "Período de Avaliação de 7 Dias Expirado";
            }

            return status;
        }

        /// <summary>
        /// Ativa um serial e o registra de forma permanente no equipamento
        /// </summary>
        public static (bool Success, string Message) ActivateWithSerial(string serial)
        {
            // The serial is checked only locally; no server is contacted here.
            var (isValid, date, msg) = ValidateSerial(serial);
            if (!isValid || !date.HasValue)
            {
                return (false, msg);
            }

            var machineGuid = GetCurrentMachineGuid();
            var machineToken = GenerateMachineToken(machineGuid);

            // The trimmed serial is saved, which is the same form ValidateSerial decodes when it
            // is read back later.
            SaveActivation(serial.Trim(), date.Value, machineToken);
            return (true, $"iCleaner PRO ativado com sucesso! Válido até {date.Value:dd/MM/yyyy}.");
        }

        /// <summary>
        /// Returns the first non-empty serial from HKLM, then HKCU, then the second field of the
        /// license file, or null if none is found.
        /// </summary>
        private static string? GetStoredSerial()
        {
            try
            {
                using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                           .OpenSubKey(@"SOFTWARE\BrideRo\iCleaner");
                if (key != null)
                {
                    var serial = key.GetValue("ActivationSerial")?.ToString();
                    if (!string.IsNullOrEmpty(serial)) return serial;
                }
            }
            catch { }

            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"Software\BrideRo\iCleaner");
                if (key != null)
                {
                    var serial = key.GetValue("ActivationSerial")?.ToString();
                    if (!string.IsNullOrEmpty(serial)) return serial;
                }
            }
            catch { }

            try
            {
                // Despite its extension, this file holds plain text in the form
                // "token|serial|date".
                var filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "iCleanerLic.dll");
                if (File.Exists(filePath))
                {
                    var content = File.ReadAllText(filePath).Trim();
                    if (content.Contains('|'))
                    {
                        var parts = content.Split('|');
                        // RegisterMachine writes "token||date", so before activation the second
                        // field is empty and no serial is returned.
                        if (parts.Length >= 2 && !string.IsNullOrEmpty(parts[1])) return parts[1];
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Returns the first date that parses from HKLM, then HKCU, then the file's third field.
        /// Only when none is found does it store today and return it.
        /// </summary>
        private static DateTime GetOrInitTrialStartDate(string machineToken)
        {
            try
            {
                using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                           .OpenSubKey(@"SOFTWARE\BrideRo\iCleaner");
                if (key != null)
                {
                    var dateStr = key.GetValue("TrialStartDate")?.ToString();
                    // TryParse with the invariant culture reads the "yyyy-MM-dd" strings this
                    // class writes.
                    if (!string.IsNullOrEmpty(dateStr) && DateTime.TryParse(dateStr, CultureInfo.InvariantCulture, DateTimeStyles.None, out var savedDate))
                        return savedDate;
                }
            }
            catch { }

            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"Software\BrideRo\iCleaner");
                if (key != null)
                {
                    var dateStr = key.GetValue("TrialStartDate")?.ToString();
                    if (!string.IsNullOrEmpty(dateStr) && DateTime.TryParse(dateStr, CultureInfo.InvariantCulture, DateTimeStyles.None, out var savedDate))
                        return savedDate;
                }
            }
            catch { }

            try
            {
                var filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "iCleanerLic.dll");
                if (File.Exists(filePath))
                {
                    var content = File.ReadAllText(filePath).Trim();
                    if (content.Contains('|'))
                    {
                        var parts = content.Split('|');
                        // After an activation the file's third field holds the activation day
                        // written by SaveActivation. If neither registry key has a start date,
                        // that day is used as the trial start.
                        if (parts.Length >= 3 && DateTime.TryParse(parts[2], CultureInfo.InvariantCulture, DateTimeStyles.None, out var fileDate))
                            return fileDate;
                    }
                }
            }
            catch { }

            // Inicializa agora
            var now = DateTime.Today;
            try
            {
                // HKCU is written before HKLM, since writing under HKLM usually needs
                // administrator rights and may fail silently. The license file is not written on
                // this path.
                using var key = Registry.CurrentUser.CreateSubKey(@"Software\BrideRo\iCleaner");
                key.SetValue("TrialStartDate", now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                key.SetValue("MachineSignature", machineToken);
            }
            catch { }

            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = baseKey.CreateSubKey(@"SOFTWARE\BrideRo\iCleaner");
                key.SetValue("TrialStartDate", now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                key.SetValue("MachineSignature", machineToken);
            }
            catch { }

            return now;
        }

        /// <summary>
        /// Writes the serial, its expiry date and the machine token to HKLM, then HKCU, then the
        /// license file. Each target is tried on its own, so a failure in one does not stop the
        /// others.
        /// </summary>
        private static void SaveActivation(string serial, DateTime expirationDate, string machineToken)
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = baseKey.CreateSubKey(@"SOFTWARE\BrideRo\iCleaner");
                key.SetValue("ActivationSerial", serial);
                key.SetValue("ExpirationDate", expirationDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                key.SetValue("MachineSignature", machineToken);
            }
            catch { }

            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(@"Software\BrideRo\iCleaner");
                key.SetValue("ActivationSerial", serial);
                key.SetValue("ExpirationDate", expirationDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                key.SetValue("MachineSignature", machineToken);
            }
            catch { }

            try
            {
                var filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "iCleanerLic.dll");
                var dateStr = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // This replaces the whole file, and its third field becomes today's activation
                // date, not the expiry date.
                File.WriteAllText(filePath, $"{machineToken}|{serial}|{dateStr}");
            }
            catch { }
        }

        // Métodos legados compatíveis com o installer do projeto
        public static bool IsInstallationRegistered()
        {
            // This runs the full status check, so on a machine with no stored state it also
            // creates the trial start date.
            var status = GetLicenseStatus();
            return status.IsValid;
        }

        /// <summary>
        /// Seeds the machine token, install time and trial start in HKCU and HKLM, and creates the
        /// license file in destinationFolder. An existing TrialStartDate is kept, so reinstalling
        /// does not restart the trial.
        /// </summary>
        public static void RegisterMachine(string destinationFolder)
        {
            var machineGuid = GetCurrentMachineGuid();
            var machineToken = GenerateMachineToken(machineGuid);
            string dataHoje = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(@"Software\BrideRo\iCleaner");
                key.SetValue("MachineSignature", machineToken);
                // The round-trip "o" format stores the full date and time, unlike the date-only
                // "yyyy-MM-dd" values kept elsewhere.
                key.SetValue("InstallDate", DateTime.Now.ToString("o"));
                if (key.GetValue("TrialStartDate") == null)
                {
                    key.SetValue("TrialStartDate", dataHoje);
                }
            }
            catch { }

            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = baseKey.CreateSubKey(@"SOFTWARE\BrideRo\iCleaner");
                key.SetValue("MachineSignature", machineToken);
                key.SetValue("InstallDate", DateTime.Now.ToString("o"));
                if (key.GetValue("TrialStartDate") == null)
                {
                    key.SetValue("TrialStartDate", dataHoje);
                }
            }
            catch { }

            try
            {
                // Readers look for this file in the application's base directory, so it is only
                // found there if destinationFolder is that same directory.
                var filePath = Path.Combine(destinationFolder, "iCleanerLic.dll");
                if (!File.Exists(filePath))
                {
                    // The empty middle field means no serial yet. The file is written only when
                    // absent, so an existing activation file is not overwritten.
                    File.WriteAllText(filePath, $"{machineToken}||{dataHoje}");
                }
            }
            catch { }
        }
    }
}
