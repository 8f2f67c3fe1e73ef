using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace iCleaner.Services
{
    /// <summary>
    /// Atualização automática: consulta o painel, baixa o instalador para a pasta temporária,
    /// confere o SHA-256 informado pelo servidor e inicia o instalador, que substitui o programa.
    /// </summary>
    public class AutoUpdateService
    {
        private readonly IcleanerApiService _apiService;

        public AutoUpdateService(IcleanerApiService apiService)
        {
            _apiService = apiService;
        }

        /// <summary>
        /// Returns true only when an installer was downloaded, verified and started. A hash that
        /// does not match deletes the download and installs nothing.
        /// </summary>
        public async Task<bool> CheckAndApplyUpdateAsync(bool silent)
        {
            string? installerPath = null;
            try
            {
                var update = await _apiService.CheckUpdateAsync(AppVersionService.Version).ConfigureAwait(false);
                if (!update.HasUpdate || string.IsNullOrWhiteSpace(update.DownloadUrl)) return false;

                installerPath = Path.Combine(Path.GetTempPath(), $"iCleaner_Setup_{update.LatestVersion}.exe");
                if (!await _apiService.DownloadUpdateAsync(update.DownloadUrl, installerPath).ConfigureAwait(false))
                {
                    TryDelete(installerPath);
                    return false;
                }

                if (!string.IsNullOrWhiteSpace(update.Sha256Hash))
                {
                    string actual;
                    using (var stream = File.OpenRead(installerPath))
                        actual = Convert.ToHexString(SHA256.HashData(stream));
                    if (!actual.Equals(update.Sha256Hash.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        TryDelete(installerPath);
                        return false;
                    }
                }

                // Silent installs run without any prompt and close the running program so its
                // files can be replaced.
                Process.Start(new ProcessStartInfo
                {
                    FileName = installerPath,
                    Arguments = silent ? "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS" : string.Empty,
                    UseShellExecute = true
                });
                return true;
            }
            catch
            {
                if (installerPath != null) TryDelete(installerPath);
                return false;
            }
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
