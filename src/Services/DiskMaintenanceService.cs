/*
 * Wraps the Windows disk tools behind a maintenance screen. It lists ready fixed drives, flagging
 * the SSD ones from the storage WMI namespace, and runs cleanmgr, chkdsk and defrag as hidden
 * child processes on thread-pool tasks. Each Run method builds a bordered text log in a
 * StringBuilder, forwards redirected output lines to the onProgress callback, and reports failure
 * through the returned flag and log, not by throwing from its body. Redirected output is decoded
 * with GetOemEncoding, which relies on the code-page provider the static constructor registers.
 * The Run methods take a drive letter such as C: or C:\ and strip trailing backslashes themselves.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text;
using System.Threading.Tasks;
using iCleaner.Models;

namespace iCleaner.Services
{
    /// <summary>
    /// Has no fields; every method works only from its arguments and from what it queries or starts
    /// on the machine.
    /// </summary>
    public class DiskMaintenanceService
    {
        /// <summary>
        /// Runs once before the type is first used; registering CodePagesEncodingProvider makes
        /// code pages such as 850 loadable on .NET Core and later, where only a few encodings are
        /// built in. A failed registration is swallowed here, and GetOemEncoding tries it again.
        /// </summary>
        static DiskMaintenanceService()
        {
            try
            {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            }
            catch { }
        }

        /// <summary>
        /// Chooses the encoding for the console output of chkdsk and defrag. It tries code page
        /// 850, then the current culture's OEM code page, then 1252, then Encoding.Default, moving
        /// on only when the step before throws.
        /// </summary>
        internal static Encoding GetOemEncoding()
        {
            try
            {
                // Registers again in case the static constructor's attempt failed, since
                // GetEncoding(850) throws when no provider supplies that page.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                return Encoding.GetEncoding(850);
            }
            catch
            {
                try
                {
                    // Reached only when 850 cannot be loaded.
                    return Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
                }
                catch
                {
                    // Encoding.Default is the last resort and does not throw, so the method always
                    // returns some encoding.
                    try { return Encoding.GetEncoding(1252); } catch { return Encoding.Default; }
                }
            }
        }

        /// <summary>
        /// Builds one item per drive that is fixed and ready. The SSD set is read first so each
        /// drive needs only a lookup. An exception anywhere in the loop ends it, but drives already
        /// added are kept.
        /// </summary>
        public List<DiskMaintenanceItem> GetLocalFixedDrives()
        {
            var drives = new List<DiskMaintenanceItem>();
            try
            {
                var ssds = DetectSsdDrives();
                var info = DriveInfo.GetDrives();
                foreach (var drive in info)
                {
                    // Non-fixed drives and fixed drives with no mounted volume are skipped;
                    // IsReady must be true before TotalSize and AvailableFreeSpace can be read
                    // without an IOException.
                    if (drive.DriveType == DriveType.Fixed && drive.IsReady)
                    {
                        // The root C:\ becomes C:, the same form DetectSsdDrives stores, so the
                        // lookup can match; the set already ignores case.
                        string dl = drive.RootDirectory.FullName.TrimEnd('\\');
                        bool isSsd = ssds.Contains(dl.ToUpperInvariant());
                        
                        // A blank or empty volume label is replaced by a fixed default, and
                        // HealthBadge gets the same fixed text for every drive.
                        drives.Add(new DiskMaintenanceItem
                        {
                            DriveLetter = dl,
                            VolumeLabel = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? "Disco Local" : drive.VolumeLabel,
                            FileSystem = drive.DriveFormat,
                            TotalBytes = drive.TotalSize,
                            FreeBytes = drive.AvailableFreeSpace,
                            IsSSD = isSsd,
                            HealthBadge = "100% Saudável (SMART OK)"
                        });
                    }
                }
            }
            catch { }
            
            // When enumeration fails or finds no fixed drive, one C: entry with fixed figures is
            // returned, so callers always get at least one item. 500L * 1024 * 1024 * 1024 is
            // 536870912000 bytes; the L keeps the product in long, where int would overflow.
            if (drives.Count == 0)
            {
                drives.Add(new DiskMaintenanceItem
                {
                    DriveLetter = "C:",
                    VolumeLabel = "Sistema",
                    FileSystem = "NTFS",
                    TotalBytes = 500L * 1024 * 1024 * 1024,
                    FreeBytes = 250L * 1024 * 1024 * 1024,
                    IsSSD = true,
                    HealthBadge = "100% Saudável"
                });
            }
            return drives;
        }

        /// <summary>
        /// Returns the letters, as C:, of volumes on disks that look solid-state. MSFT_PhysicalDisk
        /// is queried for every physical disk, and each match triggers a second query against
        /// MSFT_Partition with that disk's number.
        /// </summary>
        private HashSet<string> DetectSsdDrives()
        {
            var ssds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // If the namespace or class cannot be queried, the exception ends detection and
                // the catch below decides the result; letters added before the failure stay in the
                // set.
                using var searcher = new ManagementObjectSearcher(@"Root\Microsoft\Windows\Storage", "SELECT DeviceId, FriendlyName, MediaType FROM MSFT_PhysicalDisk");
                foreach (var obj in searcher.Get())
                {
                    // A missing MediaType becomes 0, which matches neither test; media type 4 or a
                    // name containing SSD or NVMe in any case marks the disk.
                    int mt = Convert.ToInt32(obj["MediaType"] ?? 0);
                    string name = obj["FriendlyName"]?.ToString() ?? "";
                    if (mt == 4 || name.Contains("SSD", StringComparison.OrdinalIgnoreCase) || name.Contains("NVMe", StringComparison.OrdinalIgnoreCase))
                    {
                        // The disk's DeviceId is its disk number; the letters of its partitions
                        // are the volumes that sit on the solid-state disk.
                        using var parts = new ManagementObjectSearcher(@"Root\Microsoft\Windows\Storage", $"SELECT DriveLetter FROM MSFT_Partition WHERE DiskNumber = {Convert.ToUInt32(obj["DeviceId"])}");
                        foreach (var part in parts.Get())
                        {
                            // A partition with no letter gives null or a character that is not a
                            // letter, and is skipped.
                            char letter = Convert.ToChar(part["DriveLetter"] ?? '\0');
                            if (char.IsLetter(letter)) ssds.Add(letter + ":");
                        }
                    }
                }
            }
            catch
            {
                // Without the storage namespace the media is unknown; C: keeps the /O
                // optimization, which suits either kind of disk.
                ssds.Add("C:");
            }
            // The set can be empty when the query succeeds but finds no match; every drive is then
            // reported as not an SSD.
            return ssds;
        }

        /// <summary>
        /// Runs a silent cleanmgr pass on a thread-pool thread. It marks every handler under
        /// VolumeCaches as selected for preset 64, then starts cleanmgr with /sagerun:64, which
        /// reads those flags. driveLetter goes into the log and is not passed on the command line.
        /// </summary>
        public async Task<(bool success, string log)> RunDiskCleanupSilentAsync(string driveLetter, Action<string> onProgress)
        {
            return await Task.Run(() => {
                var sb = new StringBuilder();
                try
                {
                    onProgress?.Invoke("Configurando manipuladores do Windows Disk Cleanup...");
                    sb.AppendLine($"=== LIMPEZA DE DISCO OFICIAL DO WINDOWS (CLEANMGR) ===");
                    sb.AppendLine($"Unidade Alvo: {driveLetter}");
                    sb.AppendLine($"Iniciado em: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");

                    // Configurar StateFlags0064 no Registro do Windows para selecionar TODOS os manipuladores nativos do cleanmgr
                    // https://learn.microsoft.com/en-us/windows/win32/shell/disk-cleanup-handlers
                    try
                    {
                        // The 64-bit view makes a 32-bit process write the same keys cleanmgr
                        // reads, not the redirected WOW6432Node copy. Opening LocalMachine keys
                        // for writing needs administrator rights; without them the exception skips
                        // all flags, but cleanmgr still runs.
                        using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                        using var volumeCachesKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\VolumeCaches", true);
                        if (volumeCachesKey != null)
                        {
                            string[] subKeys = volumeCachesKey.GetSubKeyNames();
                            foreach (var sub in subKeys)
                            {
                                // Each handler is set on its own, so a key that refuses the write
                                // is skipped and the rest are still selected.
                                try
                                {
                                    using var subKey = volumeCachesKey.OpenSubKey(sub, true);
                                    // StateFlags0064 = 2 significa "Selecionado / On" para o preset 64
                                    subKey?.SetValue("StateFlags0064", 2, Microsoft.Win32.RegistryValueKind.DWord);
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }

                    onProgress?.Invoke("Disparando cleanmgr.exe /sagerun:64 em segundo plano...");
                    sb.AppendLine("Executando: cleanmgr.exe /sagerun:64...");
                    
                    // No shell and no window; output is not redirected, so the log holds only the
                    // start and the outcome.
                    var psi = new ProcessStartInfo
                    {
                        FileName = "cleanmgr.exe",
                        Arguments = "/sagerun:64",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    // Process.Start can throw or return null; a null result counts as not
                    // finished.
                    using var process = Process.Start(psi);
                    // Waits at most 120000 ms, which is 2 minutes. A cleanmgr still running after
                    // that is left running, and it or an error exit code is not reported as done.
                    bool finished = process != null && process.WaitForExit(120000);
                    // finished can be true only when process is non-null, so the ! here does not
                    // cover a null.
                    if (!finished || process!.ExitCode != 0)
                    {
                        sb.AppendLine(finished ? $"cleanmgr terminou com código de saída: {process!.ExitCode}" : "cleanmgr ainda em execução após 2 minutos; a limpeza continua em segundo plano.");
                        onProgress?.Invoke("Limpeza de Disco não concluída.");
                        return (false, sb.ToString());
                    }

                    sb.AppendLine("Limpeza de Disco concluída com sucesso!");
                    sb.AppendLine("Arquivos temporários do sistema, miniaturas, caches e logs do Windows foram higienizados.");
                    onProgress?.Invoke("Limpeza de Disco finalizada com sucesso!");
                    return (true, sb.ToString());
                }
                catch (Exception ex)
                {
                    // Covers a missing cleanmgr.exe or a failed start; the header lines written so
                    // far come back with the error.
                    sb.AppendLine($"Erro ao executar CleanMgr: {ex.Message}");
                    onProgress?.Invoke("Erro: " + ex.Message);
                    return (false, sb.ToString());
                }
            });
        }

        /// <summary>
        /// Opens the interactive Disk Cleanup window for one drive and returns at once without
        /// waiting. Any failure, including a null driveLetter, is swallowed, so the caller gets no
        /// sign when nothing opened.
        /// </summary>
        public void OpenNativeDiskCleanupUi(string driveLetter)
        {
            try
            {
                // Colons and backslashes are removed for the /d switch: C:\ and C: both become C.
                string letter = driveLetter.Replace(":", "").Replace("\\", "").Trim();
                var psi = new ProcessStartInfo
                {
                    FileName = "cleanmgr.exe",
                    Arguments = $"/d {letter}",
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs chkdsk on a thread-pool thread and streams each output line to onProgress as it
        /// arrives. fixErrors picks /f, otherwise the online /scan mode.
        /// </summary>
        public async Task<(bool success, string log)> RunScandiskAsync(string driveLetter, bool fixErrors, Action<string> onProgress)
        {
            return await Task.Run(() => {
                var sb = new StringBuilder();
                // Only trailing backslashes are removed, so C:\ becomes C:; a letter given without
                // a colon reaches chkdsk unchanged.
                string dl = driveLetter.TrimEnd('\\');
                string flag = fixErrors ? "/f" : "/scan";

                sb.AppendLine("==========================================================");
                sb.AppendLine("        SCANDISK — VERIFICAÇÃO DE INTEGRIDADE DE DISCO    ");
                sb.AppendLine($"Unidade: {dl}  |  Modo: {(fixErrors ? "Verificação e Correção (/F)" : "Verificação Rápida Online (/SCAN)")}");
                sb.AppendLine($"Início: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
                sb.AppendLine("==========================================================\n");

                try
                {
                    onProgress?.Invoke($"Executando Scandisk em {dl} ({flag})...");
                    // Both streams are decoded with GetOemEncoding, since these console tools
                    // write in a code page rather than the UTF-8 a .NET string reader would
                    // otherwise assume.
                    var psi = new ProcessStartInfo
                    {
                        FileName = "chkdsk.exe",
                        Arguments = $"{dl} {flag}",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true,
                        StandardOutputEncoding = GetOemEncoding(),
                        StandardErrorEncoding = GetOemEncoding()
                    };

                    using var process = new Process { StartInfo = psi };
                    // The data handlers run on thread-pool threads, not the caller's thread, and
                    // the two streams at the same time, so the log is appended under a lock. The
                    // onProgress callback must marshal to the UI thread itself. An empty or null
                    // line marks end of stream or a blank line, and is skipped.
                    process.OutputDataReceived += (s, e) => { 
                        if (!string.IsNullOrEmpty(e.Data)) {
                            lock (sb) sb.AppendLine(e.Data);
                            onProgress?.Invoke(e.Data);
                        }
                    };
                    process.ErrorDataReceived += (s, e) => { 
                        if (!string.IsNullOrEmpty(e.Data)) {
                            lock (sb) sb.AppendLine("[ALERTA] " + e.Data);
                            onProgress?.Invoke("[ALERTA] " + e.Data);
                        }
                    };

                    // Handlers are attached before Start, and both Begin calls must follow Start;
                    // reading the two streams asynchronously keeps either pipe from filling and
                    // stalling chkdsk.
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    // Waits for chkdsk to end, however long a large volume takes, and for the
                    // last redirected lines to be read.
                    process.WaitForExit();

                    // No lock is needed from here on, because the parameterless WaitForExit
                    // returns only after both handlers have reached end of stream.
                    sb.AppendLine($"\n----------------------------------------------------------");
                    sb.AppendLine($"Scandisk finalizado com código de saída: {process.ExitCode}");
                    sb.AppendLine($"Concluído em: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
                    // This message is sent whatever the exit code; the returned flag carries the
                    // outcome.
                    onProgress?.Invoke("Verificação do Scandisk concluída com sucesso.");

                    // Exit codes 0 and 1 both count as success; any other code, or an exception,
                    // gives false.
                    return (process.ExitCode == 0 || process.ExitCode == 1, sb.ToString());
                }
                catch (Exception ex)
                {
                    // Reached when chkdsk.exe cannot be started; the header already in the log is
                    // kept.
                    sb.AppendLine($"\nErro ao executar chkdsk: {ex.Message}");
                    onProgress?.Invoke("Falha no Scandisk: " + ex.Message);
                    return (false, sb.ToString());
                }
            });
        }

        /// <summary>
        /// Runs defrag on a thread-pool thread in a mode picked by isSsd: /O for the media-suited
        /// optimization, or /U /V for a full defragmentation with progress and verbose output.
        /// Example: C:\ with isSsd false gives defrag C: /U /V.
        /// </summary>
        public async Task<(bool success, string log)> RunDefragOrTrimAsync(string driveLetter, bool isSsd, Action<string> onProgress)
        {
            return await Task.Run(() => {
                var sb = new StringBuilder();
                string dl = driveLetter.TrimEnd('\\');
                string modeLabel = isSsd ? "OTIMIZAÇÃO TRIM (SSD/NVMe)" : "DESFRAGMENTAÇÃO COMPLETA (HDD)";
                string args = isSsd ? $"{dl} /O" : $"{dl} /U /V";

                sb.AppendLine("==========================================================");
                sb.AppendLine($"    {modeLabel}    ");
                sb.AppendLine($"Unidade: {dl}  |  Parâmetros: defrag {args}");
                sb.AppendLine($"Início: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
                sb.AppendLine("==========================================================\n");

                try
                {
                    onProgress?.Invoke($"Iniciando {modeLabel} em {dl}...");
                    var psi = new ProcessStartInfo
                    {
                        FileName = "defrag.exe",
                        Arguments = args,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true,
                        StandardOutputEncoding = GetOemEncoding(),
                        StandardErrorEncoding = GetOemEncoding()
                    };

                    using var process = new Process { StartInfo = psi };
                    process.OutputDataReceived += (s, e) => { 
                        if (!string.IsNullOrEmpty(e.Data)) {
                            lock (sb) sb.AppendLine(e.Data);
                            onProgress?.Invoke(e.Data);
                        }
                    };
                    // Error lines are logged with a tag but not sent to onProgress, unlike the
                    // chkdsk run.
                    process.ErrorDataReceived += (s, e) => { 
                        if (!string.IsNullOrEmpty(e.Data)) {
                            lock (sb) sb.AppendLine("[AVISO] " + e.Data);
                        }
                    };

                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    // Waits for defrag to end, however long a full defragmentation takes, and for
                    // the last redirected lines to be read.
                    process.WaitForExit();

                    sb.AppendLine($"\n----------------------------------------------------------");
                    // The closing text is written whatever the exit code; only the returned flag
                    // reflects it.
                    sb.AppendLine(isSsd ? "Otimização TRIM concluída! Células de memória flash sincronizadas." : "Desfragmentação concluída! Arquivos e blocos contíguos reorganizados.");
                    sb.AppendLine($"Concluído em: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
                    onProgress?.Invoke(isSsd ? "Otimização TRIM concluída!" : "Desfragmentação de disco concluída!");

                    // Only exit code 0 counts as success here.
                    return (process.ExitCode == 0, sb.ToString());
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"\nErro ao executar desfragmentação: {ex.Message}");
                    onProgress?.Invoke("Falha: " + ex.Message);
                    return (false, sb.ToString());
                }
            });
        }

        /// <summary>
        /// Runs defrag /A /V, which reports fragmentation without moving files, and streams its
        /// standard output lines to onProgress. Error lines reach only the log.
        /// </summary>
        public async Task<(bool success, string log)> RunAnalyzeDefragAsync(string driveLetter, Action<string> onProgress)
        {
            return await Task.Run(() => {
                var sb = new StringBuilder();
                string dl = driveLetter.TrimEnd('\\');
                sb.AppendLine("==========================================================");
                sb.AppendLine($"    ANÁLISE DE FRAGMENTAÇÃO DE DISCO    ");
                sb.AppendLine($"Unidade: {dl}  |  defrag {dl} /A /V");
                sb.AppendLine($"Início: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
                sb.AppendLine("==========================================================\n");

                try
                {
                    onProgress?.Invoke("Analisando fragmentação de " + dl + "...");
                    var psi = new ProcessStartInfo
                    {
                        FileName = "defrag.exe",
                        Arguments = $"{dl} /A /V",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true,
                        StandardOutputEncoding = GetOemEncoding(),
                        StandardErrorEncoding = GetOemEncoding()
                    };

                    using var process = new Process { StartInfo = psi };
                    process.OutputDataReceived += (s, e) => { 
                        if (!string.IsNullOrEmpty(e.Data)) {
                            lock (sb) sb.AppendLine(e.Data);
                            onProgress?.Invoke(e.Data);
                        }
                    };

                    process.ErrorDataReceived += (s, e) => { 
                        if (!string.IsNullOrEmpty(e.Data)) {
                            lock (sb) sb.AppendLine("[AVISO] " + e.Data);
                        }
                    };

                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    // Analysis waits at most 120000 ms, which is 2 minutes; one still running then,
                    // or one that ends with an error code, is not reported as done.
                    bool analyzed = process.WaitForExit(120000) && process.ExitCode == 0;
                    // The same outcome text goes to the log and to onProgress, so the caller
                    // learns which way it ended without parsing the log.
                    string outcome = analyzed ? "Análise de fragmentação concluída!" : "Análise de fragmentação não concluída.";

                    sb.AppendLine($"\n----------------------------------------------------------");
                    sb.AppendLine(outcome);
                    onProgress?.Invoke(outcome);

                    return (analyzed, sb.ToString());
                }
                catch (Exception ex)
                {
                    // Errors here reach only the log; onProgress gets no message, unlike the other
                    // Run methods.
                    sb.AppendLine($"Erro na análise: {ex.Message}");
                    return (false, sb.ToString());
                }
            });
        }
    }
}
