/*
 * Talks to a remote panel over HTTP with JSON to register this device, verify its license, post
 * cleaning telemetry, and check for and download updates. One HttpClient is built in the
 * constructor and shared by every call. It carries the token header, asks for JSON and times out
 * after 6 seconds. Each of the five request methods catches every exception and turns it into a
 * failure value instead of throwing. That value is a tuple with Success false, a result whose
 * Status is "offline_error", an empty UpdateCheckResult, or false. The payload classes pin their
 * JSON names with attributes, so the snake_case wire names hold under any serializer naming
 * options.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace iCleaner.Services
{
    #region Data Transfer Objects (DTOs)

    /// <summary>
    /// Body of the POST to /register. Every property is non-nullable, so each one is always
    /// serialized: strings default to empty and the sizes to 0.
    /// </summary>
    public class RegisterDevicePayload
    {
        [JsonPropertyName("document_number")]
        public string document_number { get; set; } = string.Empty;

        [JsonPropertyName("hardware_uuid")]
        public string hardware_uuid { get; set; } = string.Empty;

        [JsonPropertyName("computer_name")]
        public string computer_name { get; set; } = string.Empty;

        [JsonPropertyName("username")]
        public string username { get; set; } = string.Empty;

        [JsonPropertyName("os_version")]
        public string os_version { get; set; } = string.Empty;

        [JsonPropertyName("cpu_model")]
        public string cpu_model { get; set; } = string.Empty;

        /// <summary>
        /// Unlike the nullable sizes in TelemetryPayload, an unset value here goes out as 0 rather
        /// than null.
        /// </summary>
        [JsonPropertyName("ram_total_gb")]
        public double ram_total_gb { get; set; }

        [JsonPropertyName("disk_total_gb")]
        public double disk_total_gb { get; set; }

        [JsonPropertyName("disk_type")]
        public string disk_type { get; set; } = string.Empty;

        [JsonPropertyName("app_version")]
        public string app_version { get; set; } = string.Empty;
    }

    /// <summary>
    /// Body of the POST to /verify-license. When no serial is given it is serialized as JSON null
    /// rather than omitted, because the default serializer options write nulls.
    /// </summary>
    public class VerifyLicensePayload
    {
        [JsonPropertyName("hardware_uuid")]
        public string hardware_uuid { get; set; } = string.Empty;

        [JsonPropertyName("serial")]
        public string? serial { get; set; }
    }

    /// <summary>
    /// Body of the POST to /telemetry.
    /// </summary>
    public class TelemetryPayload
    {
        [JsonPropertyName("document_number")]
        public string document_number { get; set; } = string.Empty;

        [JsonPropertyName("hardware_uuid")]
        public string hardware_uuid { get; set; } = string.Empty;

        [JsonPropertyName("computer_name")]
        public string computer_name { get; set; } = string.Empty;

        [JsonPropertyName("username")]
        public string username { get; set; } = string.Empty;

        [JsonPropertyName("os_version")]
        public string os_version { get; set; } = string.Empty;

        [JsonPropertyName("cpu_model")]
        public string cpu_model { get; set; } = string.Empty;

        /// <summary>
        /// These nullable fields are sent as JSON null when the caller leaves them unset, so the
        /// server can tell "unknown" apart from 0.
        /// </summary>
        [JsonPropertyName("ram_total_gb")]
        public double? ram_total_gb { get; set; }

        [JsonPropertyName("disk_type")]
        public string? disk_type { get; set; }

        [JsonPropertyName("disk_total_gb")]
        public double? disk_total_gb { get; set; }

        [JsonPropertyName("bytes_cleaned")]
        public long bytes_cleaned { get; set; }

        [JsonPropertyName("errors_count")]
        public int errors_count { get; set; }

        [JsonPropertyName("warnings_count")]
        public int warnings_count { get; set; }

        [JsonPropertyName("app_version")]
        public string app_version { get; set; } = string.Empty;

        [JsonPropertyName("disk_free_gb")]
        public double disk_free_gb { get; set; }

        [JsonPropertyName("health_score")]
        public int health_score { get; set; }

        [JsonPropertyName("ram_usage_percent")]
        public double? ram_usage_percent { get; set; }

        /// <summary>
        /// Every telemetry post is labelled as a scheduled automatic run unless the caller
        /// overrides this.
        /// </summary>
        [JsonPropertyName("execution_type")]
        public string execution_type { get; set; } = "scheduled_automatic";

        [JsonPropertyName("details")]
        public string details { get; set; } = string.Empty;
    }

    /// <summary>
    /// Filled by VerifyLicenseAsync. Fields the server leaves out keep these defaults, and Status
    /// is always overwritten, either from the response or with "offline_error".
    /// </summary>
    public class LicenseVerifyResult
    {
        public bool IsAuthorized { get; set; }
        public string Status { get; set; } = "unknown";
        public string Serial { get; set; } = string.Empty;
        /// <summary>
        /// Stays null when expires_at is missing, is not a JSON string, or does not parse as a
        /// date.
        /// </summary>
        public DateTime? ExpiresAt { get; set; }
        public int DaysRemaining { get; set; }
        public string Message { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
    }

    /// <summary>
    /// Filled by CheckUpdateAsync. An all-default instance, with HasUpdate false, means either that
    /// no update exists or that the check failed.
    /// </summary>
    public class UpdateCheckResult
    {
        public bool HasUpdate { get; set; }
        public string LatestVersion { get; set; } = string.Empty;
        public string DownloadUrl { get; set; } = string.Empty;
        public string? Sha256Hash { get; set; }
        public bool Mandatory { get; set; }
        public string? ReleaseNotes { get; set; }
    }

    #endregion

    /// <summary>
    /// Serviço de comunicação com o servidor de painel administrativo do iCleaner PRO
    /// com fallback offline silencioso.
    /// </summary>
    public class IcleanerApiService
    {
        // Configurações Estáticas / Fixas do Cliente
        private const string DefaultBaseUrl = "https://panel.example/api/icleaner";
        /// <summary>
        /// Used as the token header value whenever the constructor is not given a token.
        /// </summary>
        private const string DefaultApiToken = "YOUR_API_TOKEN";
        
        /// <summary>
        /// Shared by all request methods; its default headers and 6-second timeout apply to every
        /// request it sends.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;
        private readonly string _apiToken;

        public IcleanerApiService(string? baseUrl = null, string? apiToken = null)
        {
            // The trailing slash is trimmed so the "/register"-style suffixes don't produce a
            // double slash. For example, ".../api/icleaner/" becomes ".../api/icleaner".
            _baseUrl = (baseUrl ?? DefaultBaseUrl).TrimEnd('/');
            _apiToken = apiToken ?? DefaultApiToken;
            
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(6)
            };
            
            // Added to DefaultRequestHeaders, so every request this client sends carries the token
            // without each method setting it.
            _httpClient.DefaultRequestHeaders.Add("X-iCleaner-Token", _apiToken);
            _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
        }

        /// <summary>
        /// Registra (ou atualiza) o equipamento no painel de licenciamento remoto
        /// </summary>
        public async Task<(bool Success, string Message, int? DeviceId)> RegisterDeviceAsync(RegisterDevicePayload payload)
        {
            // Network errors, timeouts and JSON errors on a success body all end in the outer
            // catch, which returns a failure tuple with the exception message.
            try
            {
                var jsonContent = JsonSerializer.Serialize(payload);
                using var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");
                
                var response = await _httpClient.PostAsync($"{_baseUrl}/register", content).ConfigureAwait(false);
                var respBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                // On a non-2xx status the server's "message" field is preferred. If the body is
                // not JSON, or message is not a string, the inner catch reports the status code
                // and the raw body instead.
                if (!response.IsSuccessStatusCode)
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(respBody);
                        var errorMsg = doc.RootElement.TryGetProperty("message", out var msgEl) ? msgEl.GetString() : response.StatusCode.ToString();
                        return (false, errorMsg ?? "", null);
                    }
                    catch
                    {
                        return (false, $"Erro {response.StatusCode}: {respBody}", null);
                    }
                }

                // A 2xx body must be JSON; otherwise parsing throws and the outer catch reports it
                // as a connection failure.
                using var resJson = JsonDocument.Parse(respBody);
                var msg = resJson.RootElement.TryGetProperty("message", out var mEl) ? mEl.GetString() : "Sucesso";
                // GetInt32 throws unless device_id is a JSON number that fits in Int32. In that
                // case the outer catch returns a failure even though the server answered with
                // success.
                int? deviceId = resJson.RootElement.TryGetProperty("device_id", out var dEl) ? dEl.GetInt32() : null;

                return (true, msg ?? "Sucesso", deviceId);
            }
            catch (Exception ex)
            {
                return (false, "Falha de conexão com o servidor: " + ex.Message, null);
            }
        }

        /// <summary>
        /// Consulta o status de liberação da licença deste equipamento no servidor central
        /// </summary>
        public async Task<LicenseVerifyResult> VerifyLicenseAsync(string hardwareUuid, string? serial = null)
        {
            // Created before the try so the catch block can fill in and return the same object.
            var result = new LicenseVerifyResult();
            try
            {
                var payload = new VerifyLicensePayload
                {
                    hardware_uuid = hardwareUuid,
                    serial = serial
                };

                var jsonContent = JsonSerializer.Serialize(payload);
                using var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync($"{_baseUrl}/verify-license", content).ConfigureAwait(false);
                var respBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // The body is parsed whatever the status code, so an error status with a JSON body
                // is still read. A non-JSON body, such as an HTML error page, throws and ends as
                // "offline_error".
                using var doc = JsonDocument.Parse(respBody);
                var root = doc.RootElement;

                // A missing status counts as "blocked". Only "authorized", in any letter case,
                // sets IsAuthorized: "Authorized" gives true, while "trial" gives false.
                var statusStr = root.TryGetProperty("status", out var sEl) ? sEl.GetString() : "blocked";
                result.Status = statusStr ?? "blocked";
                result.IsAuthorized = string.Equals(statusStr, "authorized", StringComparison.OrdinalIgnoreCase);

                if (root.TryGetProperty("serial", out var sernEl)) result.Serial = sernEl.GetString() ?? "";
                if (root.TryGetProperty("reason", out var reasonEl)) result.Reason = reasonEl.GetString() ?? "";
                if (root.TryGetProperty("message", out var msgEl)) result.Message = msgEl.GetString() ?? "";
                // GetInt32 throws if days_remaining is not an integer, which sends the whole call
                // to the offline_error path.
                if (root.TryGetProperty("days_remaining", out var dayEl)) result.DaysRemaining = dayEl.GetInt32();
                
                if (root.TryGetProperty("expires_at", out var expEl) && expEl.ValueKind == JsonValueKind.String)
                {
                    // This uses DateTime.TryParse with the current culture, so an unparseable date
                    // is silently left as null rather than failing the call.
                    if (DateTime.TryParse(expEl.GetString(), out var expDate))
                        result.ExpiresAt = expDate;
                }

                return result;
            }
            catch (Exception ex)
            {
                // Em caso de erro de conexão, marcamos o status como offline
                result.IsAuthorized = false;
                // "offline_error" separates failing to reach or read the server from the server's
                // own "blocked" answer.
                result.Status = "offline_error";
                result.Message = "Não foi possível conectar ao servidor para validar a licença: " + ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Envia um resumo de telemetria de execução de limpeza
        /// </summary>
        public async Task<(bool Success, string Message)> SendTelemetryAsync(TelemetryPayload payload)
        {
            try
            {
                var jsonContent = JsonSerializer.Serialize(payload);
                using var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

                // The response body is used only to build the error message; a successful body is
                // ignored.
                var response = await _httpClient.PostAsync($"{_baseUrl}/telemetry", content).ConfigureAwait(false);
                var respBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    return (false, $"Erro {response.StatusCode}: {respBody}");
                }

                return (true, "Telemetria enviada com sucesso.");
            }
            catch (Exception ex)
            {
                return (false, "Falha ao enviar telemetria: " + ex.Message);
            }
        }

        /// <summary>
        /// Consulta se existe uma atualização disponível para o iCleaner
        /// </summary>
        public async Task<UpdateCheckResult> CheckUpdateAsync(string currentVersion)
        {
            // The all-default result, with HasUpdate false, is what every failure path returns.
            var result = new UpdateCheckResult();
            try
            {
                // The version is escaped for the query string, so "1.2 beta" is sent as
                // "1.2%20beta".
                var response = await _httpClient.GetAsync($"{_baseUrl}/check-update?current_version={Uri.EscapeDataString(currentVersion)}").ConfigureAwait(false);
                var respBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                // A non-success status is treated as "no update" rather than as an error.
                if (!response.IsSuccessStatusCode) return result;

                using var doc = JsonDocument.Parse(respBody);
                var root = doc.RootElement;

                // GetBoolean throws unless the value is JSON true or false.
                if (root.TryGetProperty("has_update", out var hEl)) result.HasUpdate = hEl.GetBoolean();
                if (root.TryGetProperty("latest_version", out var lvEl)) result.LatestVersion = lvEl.GetString() ?? "";
                if (root.TryGetProperty("download_url", out var urlEl)) result.DownloadUrl = urlEl.GetString() ?? "";
                // The hash is only passed through to the caller; this class never checks a
                // downloaded file against it.
                if (root.TryGetProperty("sha256_hash", out var hashEl)) result.Sha256Hash = hashEl.GetString();
                if (root.TryGetProperty("mandatory", out var manEl)) result.Mandatory = manEl.GetBoolean();
                if (root.TryGetProperty("release_notes", out var notesEl)) result.ReleaseNotes = notesEl.GetString();

                return result;
            }
            catch
            {
                // This returns the same object the try block was filling. If a later field throws,
                // such as mandatory being a string, the fields set before it keep their values.
                return result;
            }
        }

        /// <summary>
        /// Baixa o arquivo de atualização para o caminho de destino
        /// </summary>
        public async Task<bool> DownloadUpdateAsync(string downloadUrl, string destinationPath, IProgress<int>? progress = null, CancellationToken ct = default)
        {
            // Returns true only after the whole body has been written. Any exception, including
            // cancellation through ct, gives false, and the part of the file already written stays
            // at destinationPath.
            try
            {
                // A link on the panel's own scheme and host is fetched with the shared client and
                // its token; a link elsewhere must be HTTPS and is fetched without the token.
                var uri = new Uri(downloadUrl);
                bool onPanel = Uri.Compare(uri, new Uri(_baseUrl), UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
                if (!onPanel && uri.Scheme != Uri.UriSchemeHttps) return false;
                // A using declaration on null is allowed, so only a separate client created for a
                // foreign host is disposed. That client has the default HttpClient timeout, not
                // the 6 seconds.
                using var foreignClient = onPanel ? null : new HttpClient();
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed to
                // disk instead of being buffered in memory first.
                using var resp = await (foreignClient ?? _httpClient).GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return false;

                // ContentLength is null when the server sends no length, for example with chunked
                // transfer; progress is then never reported.
                var totalBytes = resp.Content.Headers.ContentLength;

                using var contentStream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                // FileMode.Create truncates any existing file. The final true turns on
                // asynchronous I/O for the WriteAsync calls below.
                using var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

                var buffer = new byte[8192];
                long totalRead = 0;
                int read;

                while ((read = await contentStream.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                {
                    await fileStream.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
                    totalRead += read;

                    if (totalBytes.HasValue && totalBytes.Value > 0)
                    {
                        // The multiplication is done in long, so large files can't overflow. For
                        // example, 4,096,000 bytes read of 8,192,000 reports 50.
                        int progressPct = (int)((totalRead * 100) / totalBytes.Value);
                        progress?.Report(progressPct);
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
