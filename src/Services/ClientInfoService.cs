namespace iCleaner.Services;

using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;
using iCleaner.Models;

/// <summary>
/// Gerenciador completo de informações do cliente, licenciamento e registro automático de dispositivos
/// </summary>
public static class ClientInfoService
{
    /// <summary>
    /// Shared store under ProgramData, read first by Load and always written by Save, so every user
    /// on the machine sees the same profile.
    /// </summary>
    private static readonly string CommonDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "iCleaner");
    private static readonly string CommonConfigPath = Path.Combine(CommonDataDir, "client_info.json");
    /// <summary>
    /// Copy beside the executable, read only when the shared file is missing, unreadable or has no
    /// ComputerName.
    /// </summary>
    private static readonly string LocalConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "client_info.json");
    private const string RegKeyPath = @"SOFTWARE\BrideRo\iCleaner";

    /// <summary>
    /// Lê as configurações do cliente da pasta compartilhada, config local ou Registro do Windows.
    /// </summary>
    public static ClientCompanyInfo Load()
    {
        // Each source below is tried only while info is still null, so the first usable one wins:
        // shared file, local file, registry, built-in defaults.
        ClientCompanyInfo? info = null;

        // 1. Tenta ler do config global compartilhado no ProgramData (Instalação via Setup)
        try
        {
            if (File.Exists(CommonConfigPath))
            {
                var json = File.ReadAllText(CommonConfigPath);
                var cfg = System.Text.Json.JsonSerializer.Deserialize<ClientCompanyInfo>(json);
                // A file that parses but has a blank ComputerName counts as unusable, and the next
                // source is tried.
                if (cfg != null && !string.IsNullOrWhiteSpace(cfg.ComputerName))
                {
                    info = cfg;
                }
            }
        }
        catch { }

        // 2. Tenta ler do config local ao diretório de execução
        if (info == null)
        {
            try
            {
                if (File.Exists(LocalConfigPath))
                {
                    var json = File.ReadAllText(LocalConfigPath);
                    var cfg = System.Text.Json.JsonSerializer.Deserialize<ClientCompanyInfo>(json);
                    if (cfg != null && !string.IsNullOrWhiteSpace(cfg.ComputerName))
                    {
                        info = cfg;
                    }
                }
            }
            catch { }
        }

        // 3. Fallback: Tenta ler do Registro do Windows
        if (info == null)
        {
            try
            {
                // HKLM is tried before HKCU. Save writes only to HKCU, so values saved at runtime
                // are read back here only when no HKLM key exists.
                using var localKey = Registry.LocalMachine.OpenSubKey(RegKeyPath)
                                     ?? Registry.CurrentUser.OpenSubKey(RegKeyPath);
                if (localKey != null)
                {
                    // Any value missing from the key falls back to the current machine, user or
                    // app defaults, so a partly filled key still gives a complete profile.
                    info = new ClientCompanyInfo
                    {
                        ComputerName = localKey.GetValue("ComputerName", Environment.MachineName)?.ToString() ?? Environment.MachineName,
                        UserName = localKey.GetValue("UserName", Environment.UserName)?.ToString() ?? Environment.UserName,
                        CompanyName = localKey.GetValue("CompanyName", "BrideRo")?.ToString() ?? "BrideRo",
                        DocumentNumber = localKey.GetValue("DocumentNumber", "")?.ToString() ?? "",
                        InstalledVersion = localKey.GetValue("DisplayVersion", AppVersionService.Version)?.ToString() ?? AppVersionService.Version,
                        RegisteredAt = DateTime.Now
                    };
                }
            }
            catch { }
        }

        // Se ainda estiver nulo, inicializa o perfil padrão local
        if (info == null)
        {
            info = new ClientCompanyInfo
            {
                ComputerName = Environment.MachineName,
                UserName = Environment.UserName,
                CompanyName = "BrideRo",
                DocumentNumber = "",
                InstalledVersion = AppVersionService.Version,
                RegisteredAt = DateTime.Now
            };
        }

        // Garante que o UUID está gerado
        if (string.IsNullOrWhiteSpace(info.HardwareUuid))
        {
            // The UUID is generated once and saved right away, so later loads and online
            // registration reuse the same value.
            info.HardwareUuid = LicenseSecurityService.GetCurrentMachineGuid();
            // Save rewrites all stores, so this first load also creates the shared file if it was
            // missing.
            Save(info);
        }

        // Atualiza a data de sincronização automática de versão de atualização
        if (info.InstalledVersion != AppVersionService.Version)
        {
            // A version change, such as after an update, is stamped with a date and persisted so
            // the change is recorded only once.
            info.InstalledVersion = AppVersionService.Version;
            info.LastUpdatedDate = DateTime.Now;
            Save(info);
        }

        return info;
    }

    /// <summary>
    /// Salva as configurações do cliente na pasta ProgramData compartilhada, local e no Registro.
    /// </summary>
    public static void Save(ClientCompanyInfo info)
    {
        // Each store is written on its own: a shared folder or file this user cannot write is
        // skipped, and the local file and registry are still written. Callers never see a save
        // error.
        try
        {
            try
            {
                if (!Directory.Exists(CommonDataDir))
                {
                    Directory.CreateDirectory(CommonDataDir);
                }
            }
            catch { }

            // Garante atualização forçada do registro de versão
            info.InstalledVersion = AppVersionService.Version;

            // Atualiza o arquivo JSON compartilhado no ProgramData
            var jsonOptions = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
            var json = System.Text.Json.JsonSerializer.Serialize(info, jsonOptions);
            try { File.WriteAllText(CommonConfigPath, json); } catch { }

            // Também escreve localmente caso a instalação tenha falhado
            try { File.WriteAllText(LocalConfigPath, json); } catch { }

            // Atualiza o Registro do Windows
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RegKeyPath);
                if (key != null)
                {
                    key.SetValue("ComputerName", info.ComputerName ?? Environment.MachineName);
                    key.SetValue("UserName", info.UserName ?? Environment.UserName);
                    key.SetValue("CompanyName", info.CompanyName ?? "BrideRo");
                    key.SetValue("DocumentNumber", info.DocumentNumber ?? "");
                    key.SetValue("DisplayVersion", info.InstalledVersion ?? AppVersionService.Version);
                    // This is the save time, not info.LastUpdatedDate.
                    key.SetValue("LastUpdateDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                }
            }
            catch { }
        }
        catch { }
    }

    /// <summary>
    /// Busca rápida das configurações de hardware para empacotar no payload (usado no Auto-Register)
    /// </summary>
    public static (string CpuModel, double RamTotalGb, string DiskType, double DiskTotalGb, string OsVersion) GetQuickHardwareSummary()
    {
        // Defaults are sent when a probe fails, so the payload always has every field filled.
        string cpu = "Processador Padrão";
        double ram = 8.0;
        // diskType is not probed and is always sent as "SSD".
        string diskType = "SSD";
        double diskGb = 256.0;
        string osVer = Environment.OSVersion.ToString();

        // Tenta formatar OS corretamente
        try
        {
            using var keyOs = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // ProductName and DisplayVersion give a readable name; a missing DisplayVersion leaves
            // only the product name after Trim.
            var productName = keyOs?.GetValue("ProductName")?.ToString() ?? "Windows";
            var displayVer = keyOs?.GetValue("DisplayVersion")?.ToString() ?? "";
            osVer = $"{productName} {displayVer}".Trim();
        }
        catch { }

        // Obtém CPU via WMI rápida
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor");
            foreach (var obj in searcher.Get())
            {
                cpu = obj["Name"]?.ToString()?.Trim() ?? cpu;
                // Only the first processor is reported on multi-socket machines.
                break;
            }
        }
        catch { }

        // Obtém RAM via WMI rápida
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
            foreach (var obj in searcher.Get())
            {
                if (ulong.TryParse(obj["TotalPhysicalMemory"]?.ToString(), out var mem))
                {
                    // Bytes to GiB, rounded to one decimal: 17,179,869,184 bytes gives 16.0.
                    ram = Math.Round(mem / (1024.0 * 1024.0 * 1024.0), 1);
                }
            }
        }
        catch { }

        // Obtém tamanho do Disco C
        try
        {
            // The first ready drive whose root begins with "C", for example "C:\". If there is
            // none, the 256.0 default stays.
            var drive = DriveInfo.GetDrives().FirstOrDefault(d => d.IsReady && d.Name.StartsWith("C", StringComparison.OrdinalIgnoreCase));
            if (drive != null)
            {
                // For example, 511,101,108,224 bytes gives 476.0.
                diskGb = Math.Round(drive.TotalSize / (1024.0 * 1024.0 * 1024.0), 1);
            }
        }
        catch { }

        return (cpu, ram, diskType, diskGb, osVer);
    }

    /// <summary>
    /// Executa o registro automático silencioso do dispositivo no background assim que o documento for preenchido.
    /// </summary>
    public static async Task<bool> AutoRegisterOnlineAsync(IcleanerApiService? apiService = null, ClientCompanyInfo? info = null)
    {
        try
        {
            if (info == null)
            {
                info = Load();
            }

            // Registration runs only once a document number is on file, and false is returned
            // without any network call otherwise.
            if (string.IsNullOrWhiteSpace(info.DocumentNumber))
            {
                return false;
            }

            // Punctuation such as dots, slashes and dashes is removed, and the server receives
            // digits only.
            var cleanDoc = Regex.Replace(info.DocumentNumber, @"\D", "");
            // At least 11 digits are required after cleaning. Shorter input is treated as
            // incomplete and not sent.
            if (cleanDoc.Length < 11)
            {
                return false;
            }

            if (apiService == null)
            {
                apiService = new IcleanerApiService();
            }

            // A UUID stored in the profile takes priority, so the device keeps the same identity
            // across runs.
            var hwUuid = string.IsNullOrWhiteSpace(info.HardwareUuid) ? LicenseSecurityService.GetCurrentMachineGuid() : info.HardwareUuid;
            var (cpuModel, ramGb, diskType, diskGb, osVer) = GetQuickHardwareSummary();

            var payload = new RegisterDevicePayload
            {
                document_number = cleanDoc,
                hardware_uuid = hwUuid,
                computer_name = info.ComputerName,
                username = info.UserName,
                os_version = osVer,
                cpu_model = cpuModel,
                ram_total_gb = ramGb,
                disk_type = diskType,
                disk_total_gb = diskGb,
                app_version = AppVersionService.Version
            };

            // ConfigureAwait(false) means the code after this line does not return to the UI
            // thread, so it must not touch WPF objects.
            var result = await apiService.RegisterDeviceAsync(payload).ConfigureAwait(false);
            if (result.Success)
            {
                // The profile is marked registered and saved only on success. Any failure or
                // exception leaves it unchanged and returns false.
                info.IsRegistered = true;
                info.HardwareUuid = hwUuid;
                info.LastUpdatedDate = DateTime.Now;
                Save(info);
                return true;
            }
        }
        catch { }

        return false;
    }
}
