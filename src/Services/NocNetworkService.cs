/*
 * Gathers Windows network diagnostics and runs network maintenance and measurement actions,
 * filling model objects for the UI. GetPrimaryInterface picks a single adapter, and both the
 * overview and the DNS change work on that adapter. UpdateLiveTraffic keeps byte counters in
 * instance fields between calls, so one instance has to be polled repeatedly before it can report
 * rates. Native calls into iphlpapi, dnsapi and mpr supply the TCP table, the DNS cache flush, ARP
 * lookups and drive mappings, and netsh, ipconfig and net are started as child processes for the
 * remaining work. Most failures are caught and turned into placeholder or status text instead of
 * being thrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using iCleaner.Models;

namespace iCleaner.Services
{
    /// <summary>
    /// Service handling deep network introspection, live traffic stats,
    /// latency testing, active socket queries, DNS flushing/optimization,
    /// and true Cloudflare high-throughput speed test.
    /// </summary>
    public class NocNetworkService
    {
        // Shared HttpClient with a short timeout for public IP lookups and speed tests
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(3)
        };
        #region P/Invoke & Imports

        /// <summary>
        /// GetActiveConnectionsAsync calls this twice. The first call passes a null buffer so that
        /// pdwSize receives the required size. The second call passes a buffer of that size, and a
        /// return of 0 means the table was written into it.
        /// </summary>
        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(
            IntPtr pTcpTable, ref int pdwSize, bool bOrder, int ulAf, TCP_TABLE_CLASS TableClass, uint reserved = 0);

        /// <summary>
        /// The return code is not read by any caller in this class.
        /// </summary>
        [DllImport("dnsapi.dll")]
        private static extern int DnsFlushResolverCache();

        /// <summary>
        /// destIp and srcIp are IPv4 addresses packed into an int in network byte order. macAddrLen
        /// is in/out: it carries the buffer capacity in and the number of bytes written out. A
        /// return of 0 means the lookup succeeded.
        /// </summary>
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        private static extern int SendARP(int destIp, int srcIp, byte[] macAddr, ref int macAddrLen);

        /// <summary>
        /// Maps a local device name such as "Z:" to the remote name it is connected to. length is
        /// counted in characters, and a return of 0 means remoteName was filled.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

        /// <summary>
        /// The members take the implicit values 0 to 8, so their order must match the native
        /// enumeration. Only TCP_TABLE_OWNER_PID_ALL is used: it asks for listeners and connections
        /// together, each row carrying the owning process id.
        /// </summary>
        private enum TCP_TABLE_CLASS
        {
            TCP_TABLE_BASIC_LISTENER,
            TCP_TABLE_BASIC_CONNECTOR,
            TCP_TABLE_BASIC_ALL,
            TCP_TABLE_OWNER_PID_LISTENER,
            TCP_TABLE_OWNER_PID_CONNECTOR,
            TCP_TABLE_OWNER_PID_ALL,
            TCP_TABLE_OWNER_MODULE_LISTENER,
            TCP_TABLE_OWNER_MODULE_CONNECTOR,
            TCP_TABLE_OWNER_MODULE_ALL
        }

        /// <summary>
        /// The field order and sizes must match the native row exactly (24 bytes). Rows are read
        /// with PtrToStructure and stepped by SizeOf, so any mismatch shifts every row after the
        /// first.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_TCPROW_OWNER_PID
        {
            public uint state;
            public uint localAddr;
            public byte localPort1;
            public byte localPort2;
            public byte localPort3;
            public byte localPort4;
            public uint remoteAddr;
            public byte remotePort1;
            public byte remotePort2;
            public byte remotePort3;
            public byte remotePort4;
            public int owningPid;

            /// <summary>
            /// The port sits in the first two bytes in network byte order, and the last two bytes
            /// are ignored. Example: port 443 (0x01BB) arrives as localPort1 = 0x01 and localPort2
            /// = 0xBB, giving (1 &lt;&lt; 8) + 187 = 443.
            /// </summary>
            public ushort LocalPort => (ushort)((localPort1 << 8) + localPort2);
            public ushort RemotePort => (ushort)((remotePort1 << 8) + remotePort2);
        }

        /// <summary>
        /// Restricts the TCP table to IPv4 rows, which is all the uint address fields of the row
        /// struct can hold.
        /// </summary>
        private const int AF_INET = 2; // IPv4

        #endregion

        #region Variables

        /// <summary>
        /// Sums of BytesReceived and BytesSent over all up, non-loopback adapters at the last
        /// accepted sample. Each new sample is measured against these baselines.
        /// </summary>
        private long _lastBytesReceived;
        private long _lastBytesSent;
        /// <summary>
        /// Time of the last accepted sample, used as the divisor window for the next rate.
        /// </summary>
        private DateTime _lastTrafficTime = DateTime.UtcNow;
        /// <summary>
        /// Running totals of the clamped per-sample deltas since the first sample. No code shown
        /// here resets them.
        /// </summary>
        private long _totalDownloadedSession;
        private long _totalUploadedSession;
        /// <summary>
        /// Stays false until the first UpdateLiveTraffic call has stored a baseline, so that call
        /// reports zero instead of the adapters' lifetime totals.
        /// </summary>
        private bool _trafficInitialized;

        #endregion

        /// <summary>
        /// Lowercases the description and the name, and reports the adapter as virtual if either
        /// contains any of the listed substrings. A null description or name becomes empty and
        /// matches nothing.
        /// </summary>
        private static bool IsVirtualAdapter(NetworkInterface nic)
        {
            string desc = nic.Description?.ToLowerInvariant() ?? string.Empty;
            string name = nic.Name?.ToLowerInvariant() ?? string.Empty;
            
            return desc.Contains("virtual") || desc.Contains("vpn") || desc.Contains("hyper-v") || 
                   desc.Contains("vmware") || desc.Contains("virtualbox") || desc.Contains("tap-") || 
                   desc.Contains("radmin") || desc.Contains("zerotier") || desc.Contains("wsl") || 
                   desc.Contains("docker") || desc.Contains("loopback") || desc.Contains("teredo") || 
                   name.Contains("vethernet") || name.Contains("radmin") || name.Contains("vpn");
        }

        /// <summary>
        /// Picks one adapter by trying rules in order and returning the first hit: a non-virtual
        /// adapter with a usable IPv4 gateway, then a non-virtual Wi-Fi adapter, then the fastest
        /// non-virtual adapter. The gateway and speed rules for virtual adapters only run when
        /// every candidate is virtual. Returns null when no candidate exists or enumeration throws.
        /// GetOverviewAsync and SetDnsServersAsync both call this, so they act on the same adapter.
        /// </summary>
        public NetworkInterface? GetPrimaryInterface()
        {
            try
            {
                // Every later rule picks from this list, so a down, loopback or tunnel adapter is
                // never returned.
                var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => nic.OperationalStatus == OperationalStatus.Up &&
                                  nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                                  nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .ToList();

                // Filter physical connections (Wi-Fi or Ethernet), excluding virtual/VPN adapters like Radmin VPN (26.x.x.x)
                var activeNic = interfaces
                    .Where(nic => !IsVirtualAdapter(nic))
                    .Where(nic => 
                    {
                        try 
                        {
                            // GetIPProperties can throw for a single adapter. The catch treats
                            // that adapter as having no gateway instead of aborting the whole
                            // search.
                            return nic.GetIPProperties().GatewayAddresses.Any(
                                g => g.Address.AddressFamily == AddressFamily.InterNetwork && 
                                     !g.Address.ToString().StartsWith("26."));
                        }
                        catch { return false; }
                    })
                    .FirstOrDefault();

                // Among several qualifying adapters, the first in enumeration order wins, not the
                // fastest.
                if (activeNic != null) return activeNic;

                // Prefer any physical Wi-Fi adapter
                var wifiNic = interfaces
                    .Where(nic => !IsVirtualAdapter(nic) && nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                    .FirstOrDefault();
                // Reached when no physical adapter has a usable IPv4 gateway, for example Wi-Fi
                // that is up but has no lease yet.
                if (wifiNic != null) return wifiNic;

                // Then the fastest physical adapter
                var ethNic = interfaces
                    .Where(nic => !IsVirtualAdapter(nic))
                    .OrderByDescending(nic => nic.Speed)
                    .FirstOrDefault();
                // This rule is not limited to Ethernet: any non-virtual adapter qualifies. So
                // whenever at least one non-virtual candidate exists, the method returns here.
                if (ethNic != null) return ethNic;

                // Last resort: any interface with an IPv4 gateway, else the fastest one
                var gatewayNic = interfaces
                    .FirstOrDefault(nic => 
                    {
                        try 
                        {
                            return nic.GetIPProperties().GatewayAddresses.Any(
                                g => g.Address.AddressFamily == AddressFamily.InterNetwork);
                        }
                        catch { return false; }
                    });
                
                // Only virtual adapters remain at this point. Take the first one with any IPv4
                // gateway, 26.x included, otherwise the fastest; an empty list yields null.
                return gatewayNic ?? interfaces
                    .OrderByDescending(nic => nic.Speed)
                    .FirstOrDefault();
            }
            catch
            {
                // Callers treat null as "no active adapter".
                return null;
            }
        }

        /// <summary>
        /// Obtains overarching network interface details and connects status.
        /// </summary>
        public async Task<NocOverviewInfo> GetOverviewAsync()
        {
            // Runs on the thread pool because adapter enumeration, the netsh process and the pings
            // all block. The lambda is async so it can await the connectivity check.
            return await Task.Run(async () =>
            {
                var overview = new NocOverviewInfo();
                var primaryInterface = GetPrimaryInterface();

                // The early return leaves every other overview field at its NocOverviewInfo
                // default.
                if (primaryInterface == null)
                {
                    overview.IsConnected = false;
                    overview.StatusBadge = "DESCONECTADO";
                    overview.StatusMessage = "Nenhum adaptador de rede ativo encontrado";
                    overview.StatusColor = "#EF4444";
                    return overview;
                }

                overview.ActiveAdapterName = primaryInterface.Description;
                // GetPhysicalAddress().ToString() yields bare hex digits, which FormatMacAddress
                // splits into hyphenated pairs.
                overview.MacAddress = FormatMacAddress(primaryInterface.GetPhysicalAddress().ToString());
                
                // Speed is in bits per second, and a non-positive value leaves LinkSpeed unset.
                // Examples: 2_500_000_000 gives "2.5 Gbps", 1_000_000_000 gives "1 Gbps",
                // 866_700_000 gives "867 Mbps".
                long speedBps = primaryInterface.Speed;
                if (speedBps > 0)
                {
                    if (speedBps >= 1_000_000_000)
                        overview.LinkSpeed = $"{speedBps / 1_000_000_000.0:0.#} Gbps";
                    else
                        overview.LinkSpeed = $"{speedBps / 1_000_000.0:0} Mbps";
                }

                // isWifi is captured from the adapter type before the netsh enrichment, so the
                // check after EnrichWifiDetails can tell when netsh reported Wi-Fi for an adapter
                // not typed as wireless.
                bool isWifi = primaryInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
                overview.IsWifi = isWifi;
                overview.ConnectionType = isWifi ? "Wi-Fi (Sem Fio)" : "Cabo Ethernet (LAN)";

                // IP configuration
                try
                {
                    var props = primaryInterface.GetIPProperties();

                    // IPv4
                    var ipv4 = props.UnicastAddresses
                        .FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork);
                    if (ipv4 != null)
                    {
                        overview.LocalIpv4 = ipv4.Address.ToString();
                        // The fallback mask applies only when an IPv4 address exists but carries
                        // no mask.
                        overview.SubnetMask = ipv4.IPv4Mask?.ToString() ?? "255.255.255.0";
                    }

                    var gateway = props.GatewayAddresses
                        .FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork);
                    if (gateway != null)
                    {
                        overview.GatewayIpv4 = gateway.Address.ToString();
                    }

                    // DNS Servers
                    var dns = props.DnsAddresses
                        .Where(d => d.AddressFamily == AddressFamily.InterNetwork)
                        .Select(d => d.ToString())
                        .ToList();
                    // Only IPv4 DNS servers are listed. When there are none, the automatic text is
                    // shown.
                    overview.DnsServers = dns.Count > 0 ? string.Join(", ", dns) : "Automático (DHCP)";
                }
                catch { }

                // Gather enrichment from netsh wlan (works offline)
                EnrichWifiDetails(overview);
                // EnrichWifiDetails sets IsWifi whenever netsh prints an SSID line, independently
                // of the adapter chosen above. In that case the connection type text is switched
                // to Wi-Fi here.
                if (overview.IsWifi && !isWifi)
                {
                    overview.ConnectionType = "Wi-Fi (Sem Fio)";
                }

                // Internet connectivity (ICMP ping to Cloudflare & Google)
                bool hasInternet = await CheckInternetConnectivityAsync();
                // The status comes only from the ICMP result. Local configuration fields stay
                // filled even when the status is "SEM INTERNET".
                if (hasInternet)
                {
                    overview.IsConnected = true;
                    overview.StatusBadge = "ONLINE";
                    overview.StatusMessage = overview.IsWifi
                        ? $"Conectado via Wi-Fi ({overview.WifiSsid}) com alto desempenho"
                        : "Conectado via Ethernet com alto desempenho";
                    overview.StatusColor = "#10B981";
                }
                else
                {
                    overview.IsConnected = false;
                    overview.StatusBadge = "SEM INTERNET";
                    overview.StatusMessage = "Conectado à rede local, mas sem acesso à Internet";
                    overview.StatusColor = "#F59E0B";
                }

                return overview;
            });
        }

        /// <summary>
        /// Example: "0011AABBCCDD" becomes "00-11-AA-BB-CC-DD-" after the regex appends a hyphen to
        /// each pair, and TrimEnd removes the last hyphen. Text that already has separators is only
        /// uppercased, and blank input gives "--".
        /// </summary>
        private static string FormatMacAddress(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "--";
            if (raw.Contains(':') || raw.Contains('-')) return raw.ToUpper();
            return Regex.Replace(raw, ".{2}", "$0-").TrimEnd('-').ToUpper();
        }

        /// <summary>
        /// Runs "netsh wlan show interfaces" and reads its "key : value" lines, matching keys in
        /// both English and Portuguese. ReadToEnd returns only once netsh closes its output, so the
        /// 1500 ms wait afterwards mostly covers process exit. The overview is updated in place,
        /// and any failure leaves whatever was already set.
        /// </summary>
        private void EnrichWifiDetails(NocOverviewInfo overview)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "netsh",
                    Arguments = "wlan show interfaces",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                using var proc = Process.Start(psi);
                if (proc == null) return;
                string output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit(1500);

                // This Portuguese message appears when the WLAN service is not available.
                // Returning here leaves all Wi-Fi fields untouched.
                if (string.IsNullOrWhiteSpace(output) || output.Contains("O serviço de Configuração Automática de WLAN"))
                    return;

                var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines)
                {
                    // Splitting at the first colon only keeps values that contain colons, such as
                    // hardware addresses, in one piece.
                    var parts = line.Split(':', 2);
                    if (parts.Length < 2) continue;
                    string key = parts[0].Trim().ToLowerInvariant();
                    string val = parts[1].Trim();

                    // An exact match is required so that the "bssid" line, which also ends in
                    // "ssid", does not overwrite the network name.
                    if (key == "ssid")
                    {
                        overview.WifiSsid = val;
                        overview.IsWifi = true;
                    }
                    else if (key.StartsWith("band") || key.StartsWith("banda"))
                    {
                        overview.WifiBand = val;
                    }
                    else if (key.StartsWith("canal") || key.StartsWith("channel"))
                    {
                        overview.WifiChannel = $"Canal {val}";
                    }
                    else if (key.StartsWith("sinal") || key.StartsWith("signal"))
                    {
                        // Takes the first run of digits. Example: "87%" gives 87, shown as "87%
                        // (Excelente)". A value of 55 is 40 or more but under 60, so it is
                        // "Regular".
                        var match = Regex.Match(val, @"\d+");
                        if (match.Success && int.TryParse(match.Value, out int sig))
                        {
                            overview.WifiSignal = sig;
                            string quality = sig >= 80 ? "Excelente" : (sig >= 60 ? "Bom" : (sig >= 40 ? "Regular" : "Fraco"));
                            overview.WifiSignalDisplay = $"{sig}% ({quality})";
                        }
                    }
                    else if (key.StartsWith("autent") || key.StartsWith("authent"))
                    {
                        overview.WifiSecurity = val;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Sends two ICMP pings with a 1200 ms timeout each, trying the second only when the first
        /// fails, so the check takes at most about 2.4 s. Any exception counts as offline.
        /// </summary>
        private async Task<bool> CheckInternetConnectivityAsync()
        {
            try
            {
                using var ping = new Ping();
                var reply = await ping.SendPingAsync("1.1.1.1", 1200);
                if (reply.Status == IPStatus.Success) return true;

                // Fallback to Google DNS
                var reply2 = await ping.SendPingAsync("8.8.8.8", 1200);
                return reply2.Status == IPStatus.Success;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Both lookups share the 3 s client timeout, so a complete failure takes about 6 s. A
        /// timeout or error on the first service falls through to the second, and if both fail the
        /// method returns display text instead of throwing. Trim removes the trailing newline these
        /// plain-text services return.
        /// </summary>
        public async Task<string> FetchPublicIpAsync()
        {
            try
            {
                var ip = await _httpClient.GetStringAsync("https://api.ipify.org");
                return ip.Trim();
            }
            catch
            {
                try
                {
                    var ip2 = await _httpClient.GetStringAsync("https://icanhazip.com");
                    return ip2.Trim();
                }
                catch
                {
                    return "Indisponível (Offline)";
                }
            }
        }

        /// <summary>
        /// Updates live upload & download throughput statistics.
        /// </summary>
        public void UpdateLiveTraffic(NocLiveTraffic traffic)
        {
            // Must be called periodically on the same instance, because rates are the difference
            // from the previous call. The traffic object is updated in place. Unlike
            // GetPrimaryInterface, this sums every up, non-loopback adapter, virtual ones
            // included.
            try
            {
                var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => nic.OperationalStatus == OperationalStatus.Up &&
                                  nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .ToList();

                long totalRecv = 0, totalSent = 0;
                foreach (var nic in interfaces)
                {
                    try
                    {
                        var stats = nic.GetIPStatistics();
                        totalRecv += stats.BytesReceived;
                        totalSent += stats.BytesSent;
                    }
                    catch { }
                }

                var now = DateTime.UtcNow;
                // Computed before the initialization check, but only used once a baseline exists.
                double elapsedSec = (now - _lastTrafficTime).TotalSeconds;

                // The first call only records the baseline and shows zero, since the counters hold
                // lifetime totals rather than recent traffic.
                if (!_trafficInitialized)
                {
                    _lastBytesReceived = totalRecv;
                    _lastBytesSent = totalSent;
                    _lastTrafficTime = now;
                    _trafficInitialized = true;
                    traffic.DownloadSpeedText = "0 KB/s";
                    traffic.UploadSpeedText = "0 KB/s";
                    return;
                }

                // A call within 100 ms of the previous one returns without moving the baseline.
                // Its bytes are then counted in the next accepted sample, and a tiny divisor is
                // avoided.
                if (elapsedSec <= 0.1) return; // Minimum sampling window

                // Clamped at zero because the summed counters can drop, for example when an
                // adapter goes down and leaves the sum.
                long deltaRecv = Math.Max(0, totalRecv - _lastBytesReceived);
                long deltaSent = Math.Max(0, totalSent - _lastBytesSent);

                _lastBytesReceived = totalRecv;
                _lastBytesSent = totalSent;
                _lastTrafficTime = now;

                _totalDownloadedSession += deltaRecv;
                _totalUploadedSession += deltaSent;

                // Example: 1_500_000 bytes over 0.5 s gives 3_000_000 bytes per second. That value
                // is formatted by CleanRule.FormatBytes, with "/s" appended.
                long speedRecv = (long)(deltaRecv / elapsedSec);
                long speedSent = (long)(deltaSent / elapsedSec);

                traffic.DownloadSpeedBytes = speedRecv;
                traffic.UploadSpeedBytes = speedSent;

                traffic.DownloadSpeedText = $"{CleanRule.FormatBytes(speedRecv)}/s";
                traffic.UploadSpeedText = $"{CleanRule.FormatBytes(speedSent)}/s";
                traffic.TotalDownloadedText = CleanRule.FormatBytes(_totalDownloadedSession);
                traffic.TotalUploadedText = CleanRule.FormatBytes(_totalUploadedSession);
            }
            catch { }
        }

        /// <summary>
        /// Runs sequential latency tests against the gateway, public DNS servers and a web server.
        /// </summary>
        public async Task<List<NocPingItem>> RunPingTestsAsync(string gatewayIp)
        {
            // The targets are pinged one after another in this order, each with a 1500 ms timeout,
            // so a fully unreachable set takes about 6 s plus name resolution. A blank gateway
            // argument falls back to the fixed private address.
            var targets = new List<(string host, string label, string icon)>
            {
                (host: string.IsNullOrWhiteSpace(gatewayIp) ? "192.168.0.1" : gatewayIp, label: "Gateway Local (Roteador)", icon: "🏠"),
                (host: "1.1.1.1", label: "DNS Cloudflare Principal", icon: "⚡"),
                (host: "8.8.8.8", label: "DNS Google Principal", icon: "🌐"),
                (host: "solriria.example", label: "Servidor solriRia Web", icon: "🚀")
            };

            var results = new List<NocPingItem>();
            foreach (var target in targets)
            {
                var item = new NocPingItem
                {
                    Host = target.host,
                    Label = target.label,
                    Icon = target.icon
                };

                try
                {
                    using var ping = new Ping();
                    var reply = await ping.SendPingAsync(target.host, 1500);
                    // Thresholds are exclusive upper bounds. Example: 42 ms is below 60, so "Boa";
                    // exactly 120 ms falls to the last branch, "Alta Latência".
                    if (reply.Status == IPStatus.Success)
                    {
                        item.LatencyMs = reply.RoundtripTime;
                        item.LatencyDisplay = $"{reply.RoundtripTime} ms";

                        if (reply.RoundtripTime < 25)
                        {
                            item.StatusColor = "#10B981"; // Green
                            item.Quality = "Excelente";
                        }
                        else if (reply.RoundtripTime < 60)
                        {
                            item.StatusColor = "#38BDF8"; // Cyan
                            item.Quality = "Boa";
                        }
                        else if (reply.RoundtripTime < 120)
                        {
                            item.StatusColor = "#F59E0B"; // Amber
                            item.Quality = "Oscilando";
                        }
                        else
                        {
                            item.StatusColor = "#EF4444"; // Red
                            item.Quality = "Alta Latência";
                        }
                    }
                    else
                    {
                        // -1 marks "no reply", kept separate from a genuine 0 ms round trip on a
                        // fast LAN.
                        item.LatencyMs = -1;
                        item.LatencyDisplay = "Falha / Esgotado";
                        item.StatusColor = "#EF4444";
                        item.Quality = "Sem Resposta";
                    }
                }
                catch
                {
                    // Reached when the ping throws, for example when a host name cannot be
                    // resolved.
                    item.LatencyMs = -1;
                    item.LatencyDisplay = "Falha";
                    item.StatusColor = "#EF4444";
                    item.Quality = "Erro";
                }

                results.Add(item);
            }

            return results;
        }

        /// <summary>
        /// Queries the TCP connections table (netstat -ano).
        /// </summary>
        public async Task<List<NocTcpConnectionItem>> GetActiveConnectionsAsync()
        {
            // Runs on the thread pool because the native table calls and process lookups block.
            return await Task.Run(() =>
            {
                var connections = new List<NocTcpConnectionItem>();
                // Per-call cache, so each PID is resolved through Process.GetProcessById once,
                // however many sockets it owns.
                var processCache = new Dictionary<int, string>();

                int bufferSize = 0;
                // The size query's return code is ignored and only bufferSize is used. A size of 0
                // yields an empty list.
                GetExtendedTcpTable(IntPtr.Zero, ref bufferSize, true, AF_INET, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL);
                if (bufferSize <= 0) return connections;

                IntPtr tableBuffer = Marshal.AllocHGlobal(bufferSize);
                try
                {
                    // A non-zero return, for example when the table grew between the two calls,
                    // skips parsing and returns an empty list.
                    if (GetExtendedTcpTable(tableBuffer, ref bufferSize, true, AF_INET, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL) == 0)
                    {
                        // Buffer layout: a 4-byte row count, followed by the rows packed back to
                        // back.
                        int rows = Marshal.ReadInt32(tableBuffer);
                        IntPtr rowPtr = IntPtr.Add(tableBuffer, 4);
                        int rowSize = Marshal.SizeOf<MIB_TCPROW_OWNER_PID>();

                        for (int i = 0; i < rows; i++)
                        {
                            var row = Marshal.PtrToStructure<MIB_TCPROW_OWNER_PID>(rowPtr);
                            // Advances by the managed struct size, which matches the native row
                            // size only while the layouts agree.
                            rowPtr = IntPtr.Add(rowPtr, rowSize);

                            // Every row is mapped, but only the three states below are kept.
                            string stateString = MapTcpState(row.state);
                            
                            // Only extract active meaningful connections (Established, Listening, Close Wait)
                            if (row.state == 5 || row.state == 2 || row.state == 8)
                            {
                                // The DWORD holds the address bytes in network order. IPAddress
                                // reads a long's low byte as the first octet, so the dotted text
                                // comes out in the right order.
                                string localIp = new IPAddress(row.localAddr).ToString();
                                string remoteIp = new IPAddress(row.remoteAddr).ToString();
                                int pid = row.owningPid;

                                if (!processCache.TryGetValue(pid, out string? procName))
                                {
                                    try
                                    {
                                        // PIDs 0 and 4 get fixed names without a process lookup.
                                        // If a lookup fails, for example because the process
                                        // exited or access was denied, the "PID #n" text is used
                                        // and cached like any other name.
                                        if (pid == 0) procName = "Sistema (Ocioso)";
                                        else if (pid == 4) procName = "System Kernel";
                                        else
                                        {
                                            using var p = Process.GetProcessById(pid);
                                            procName = p.ProcessName;
                                        }
                                    }
                                    catch
                                    {
                                        procName = $"PID #{pid}";
                                    }
                                    processCache[pid] = procName;
                                }

                                // The colour is chosen by state: established, listening, and
                                // otherwise close-wait.
                                string color = row.state == 5 ? "#10B981" : (row.state == 2 ? "#38BDF8" : "#94A3B8");

                                connections.Add(new NocTcpConnectionItem
                                {
                                    ProcessName = procName,
                                    ProcessId = pid,
                                    LocalEndpoint = $"{localIp}:{row.LocalPort}",
                                    RemoteEndpoint = (row.remoteAddr == 0) ? "*:*" : $"{remoteIp}:{row.RemotePort}",
                                    Protocol = "TCP",
                                    State = stateString,
                                    StateColor = color
                                });

                                // Stops after 100 kept rows. Because the table was requested
                                // sorted, which rows survive follows that ordering.
                                if (connections.Count >= 100) break; // Cap for performance
                            }
                        }
                    }
                }
                catch { }
                finally
                {
                    // Freed in finally so the unmanaged buffer is released even when marshaling
                    // throws.
                    Marshal.FreeHGlobal(tableBuffer);
                }

                return connections;
            });
        }

        /// <summary>
        /// Maps the native MIB TCP state numbers 1 to 12 to their names, and anything else to
        /// "UNKNOWN".
        /// </summary>
        private static string MapTcpState(uint state)
        {
            return state switch
            {
                1 => "CLOSED",
                2 => "LISTENING",
                3 => "SYN_SENT",
                4 => "SYN_RCVD",
                5 => "ESTABLISHED",
                6 => "FIN_WAIT1",
                7 => "FIN_WAIT2",
                8 => "CLOSE_WAIT",
                9 => "CLOSING",
                10 => "LAST_ACK",
                11 => "TIME_WAIT",
                12 => "DELETE_TCB",
                _ => "UNKNOWN"
            };
        }

        #region Optimization Actions

        /// <summary>
        /// Flushes through the native API and then through "ipconfig /flushdns", waiting up to 3 s
        /// for the process. Success is reported once both steps ran without throwing. Neither the
        /// native return code nor ipconfig's exit code is read.
        /// </summary>
        public async Task<(bool Success, string Message)> FlushDnsAsync()
        {
            return await Task.Run(() =>
            {
                try
                {
                    DnsFlushResolverCache();
                    var psi = new ProcessStartInfo
                    {
                        FileName = "ipconfig",
                        Arguments = "/flushdns",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true
                    };
                    using var proc = Process.Start(psi);
                    proc?.WaitForExit(3000);
                    return (true, "Cache DNS limpo com sucesso! Resolução de nomes renovada.");
                }
                catch (Exception ex)
                {
                    return (false, $"Erro ao limpar cache DNS: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Release must come before renew: the first waits up to 4 s, the second up to 6 s. If
        /// release is still running after its wait, renew is started anyway. Exit codes are not
        /// read, so the message reflects only that no exception occurred.
        /// </summary>
        public async Task<(bool Success, string Message)> RenewIpAsync()
        {
            return await Task.Run(() =>
            {
                try
                {
                    // Release then Renew
                    var psiRelease = new ProcessStartInfo
                    {
                        FileName = "ipconfig",
                        Arguments = "/release",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    using var procRelease = Process.Start(psiRelease);
                    procRelease?.WaitForExit(4000);

                    var psiRenew = new ProcessStartInfo
                    {
                        FileName = "ipconfig",
                        Arguments = "/renew",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    using var procRenew = Process.Start(psiRenew);
                    procRenew?.WaitForExit(6000);

                    return (true, "Endereço IP renovado via DHCP com sucesso!");
                }
                catch (Exception ex)
                {
                    return (false, $"Erro ao renovar IP: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Runs "winsock reset" and then "int ip reset", each waited on for up to 4 s. The using
        /// blocks dispose the first process handle before the second command starts.
        /// </summary>
        public async Task<(bool Success, string Message)> ResetWinsockAsync()
        {
            return await Task.Run(() =>
            {
                try
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = "netsh",
                        Arguments = "winsock reset",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    using (var proc = Process.Start(psi)) proc?.WaitForExit(4000);

                    var psiIp = new ProcessStartInfo
                    {
                        FileName = "netsh",
                        Arguments = "int ip reset",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    using (var procIp = Process.Start(psiIp)) procIp?.WaitForExit(4000);

                    return (true, "Winsock e pilha TCP/IP resetados! Recomenda-se reiniciar o computador se persistirem erros.");
                }
                catch (Exception ex)
                {
                    return (false, $"Erro ao resetar Winsock: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Acts on the adapter chosen by GetPrimaryInterface, with its name quoted on the netsh
        /// command line. A blank primary switches that adapter back to DHCP. Otherwise both
        /// addresses must parse as IPAddress, and the parsed objects, not the raw strings, are
        /// written into the netsh arguments.
        /// </summary>
        public async Task<(bool Success, string Message)> SetDnsServersAsync(string primaryDns, string secondaryDns)
        {
            return await Task.Run(() =>
            {
                try
                {
                    var adapter = GetPrimaryInterface();
                    if (adapter == null) return (false, "Nenhum adaptador de rede ativo encontrado.");

                    string name = adapter.Name;
                    
                    if (string.IsNullOrWhiteSpace(primaryDns))
                    {
                        // Reset to Automatic (DHCP)
                        var psi = new ProcessStartInfo
                        {
                            FileName = "netsh",
                            Arguments = $"interface ip set dns name=\"{name}\" source=dhcp",
                            UseShellExecute = false,
                            CreateNoWindow = true
                        };
                        using var proc = Process.Start(psi);
                        proc?.WaitForExit(4000);
                        return (true, $"DNS do adaptador '{name}' redefinido para Automático (DHCP).");
                    }
                    else
                    {
                        // Only accept valid IP addresses as DNS servers
                        IPAddress? secondaryAddress = null;
                        // secondaryAddress stays null when secondaryDns is blank, and it is only
                        // used inside the matching blank check further down.
                        if (!IPAddress.TryParse(primaryDns, out var primaryAddress) ||
                            (!string.IsNullOrWhiteSpace(secondaryDns) && !IPAddress.TryParse(secondaryDns, out secondaryAddress)))
                        {
                            return (false, "Endereço de servidor DNS inválido.");
                        }

                        // Set Static Primary
                        var psiPrimary = new ProcessStartInfo
                        {
                            FileName = "netsh",
                            Arguments = $"interface ip set dns name=\"{name}\" static {primaryAddress}",
                            UseShellExecute = false,
                            CreateNoWindow = true
                        };
                        using var procP = Process.Start(psiPrimary);
                        procP?.WaitForExit(4000);

                        // Set Static Secondary if present
                        if (!string.IsNullOrWhiteSpace(secondaryDns))
                        {
                            var psiSec = new ProcessStartInfo
                            {
                                FileName = "netsh",
                                Arguments = $"interface ip add dns name=\"{name}\" {secondaryAddress} index=2",
                                UseShellExecute = false,
                                CreateNoWindow = true
                            };
                            using var procS = Process.Start(psiSec);
                            procS?.WaitForExit(4000);
                        }

                        // Flush cache to immediately make them active
                        DnsFlushResolverCache();

                        // The message uses the raw inputs, so a blank secondary shows as "primary
                        // / ".
                        return (true, $"DNS otimizado para {primaryDns} / {secondaryDns} no adaptador '{name}'!");
                    }
                }
                catch (Exception ex)
                {
                    return (false, $"Erro ao configurar DNS: {ex.Message}");
                }
            });
        }

        #endregion

        #region Internet Speed Test (Cloudflare)

        /// <summary>
        /// Measures latency, download and upload in sequence, mutating the one model and passing
        /// the same instance to reportProgress after each step. ProgressPercent moves from 5 to 20,
        /// up to 60 during download, 65, up to 95 during upload, then 100. On user cancellation the
        /// method returns without a final report, and other failures end in the outer catch as an
        /// interrupted test.
        /// </summary>
        public async Task RunSpeedTestAsync(SpeedTestModel model, Action<SpeedTestModel> reportProgress, CancellationToken ct)
        {
            model.IsRunning = true;
            model.HasCompleted = false;
            model.ProgressPercent = 5;
            model.StatusText = "Conectando ao servidor mais próximo e medindo latência...";
            model.PingDisplay = "Calculando...";
            model.JitterDisplay = "Calculando...";
            model.DownloadDisplay = "-- Mbps";
            model.UploadDisplay = "-- Mbps";
            model.VerdictBadge = "Testando conexão...";
            model.VerdictColor = "#38BDF8";
            reportProgress(model);

            try
            {
                // ── PHASE 1: LATENCY & JITTER ──
                var pingTimes = new List<long>();
                using (var ping = new Ping())
                {
                    for (int i = 0; i < 4; i++)
                    {
                        if (ct.IsCancellationRequested) return;
                        try
                        {
                            var reply = await ping.SendPingAsync("speed.cloudflare.com", 1200);
                            if (reply.Status == IPStatus.Success) pingTimes.Add(reply.RoundtripTime);
                        }
                        catch { }
                        // Task.Delay throws when ct is cancelled. That exception reaches the outer
                        // catch and is reported as an interrupted test.
                        await Task.Delay(100, ct);
                    }
                }

                // avgPing holds the minimum round trip, or 15 ms when no reply arrived. Jitter is
                // the mean absolute difference of consecutive replies, floored at 0.5, and stays
                // 1.0 with fewer than two replies. Example: [20, 35, 22, 30] gives ping 20; diffs
                // 15, 13 and 8 sum to 36, and 36 / 3 = 12 ms jitter.
                double avgPing = pingTimes.Count > 0 ? pingTimes.Min() : 15;
                double jitter = 1.0;
                if (pingTimes.Count >= 2)
                {
                    double diffSum = 0;
                    for (int i = 0; i < pingTimes.Count - 1; i++)
                        diffSum += Math.Abs(pingTimes[i] - pingTimes[i + 1]);
                    jitter = Math.Max(0.5, diffSum / (pingTimes.Count - 1));
                }

                model.PingMs = avgPing;
                model.JitterMs = jitter;
                model.PingDisplay = $"{avgPing:0} ms";
                model.JitterDisplay = $"{jitter:0.#} ms";
                model.ProgressPercent = 20;
                model.StatusText = "Medindo taxa real de Download (Mbps)...";
                reportProgress(model);

                // ── PHASE 2: REAL DOWNLOAD ──
                long totalDownloadBytes = 0;
                var downSw = Stopwatch.StartNew();
                long lastUiUpdate = downSw.ElapsedMilliseconds;

                try
                {
                    // Asks for 50,000,000 bytes. ResponseHeadersRead lets reading start as soon as
                    // headers arrive instead of buffering the whole body. The stopwatch started
                    // before the request, so connection setup is included in the timing.
                    using var response = await _httpClient.GetAsync("https://speed.cloudflare.com/__down?bytes=50000000", HttpCompletionOption.ResponseHeadersRead, ct);
                    response.EnsureSuccessStatusCode();
                    using var stream = await response.Content.ReadAsStreamAsync(ct);

                    byte[] buffer = new byte[65536];
                    int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                    {
                        totalDownloadBytes += read;
                        double elapsedSec = downSw.Elapsed.TotalSeconds;

                        // Throttles UI updates to about one every 120 ms instead of one per 64 KB
                        // read.
                        if (downSw.ElapsedMilliseconds - lastUiUpdate > 120)
                        {
                            lastUiUpdate = downSw.ElapsedMilliseconds;
                            double currentDownMbps = (totalDownloadBytes * 8.0) / (elapsedSec * 1000000.0);
                            model.DownloadMbps = Math.Round(currentDownMbps, 1);
                            model.DownloadDisplay = $"{model.DownloadMbps:0.#} Mbps";
                            // Maps 0 to 6 s onto 20 to 60 percent, capped at 60. Example: at 3 s,
                            // 20 + 3 / 6 * 40 = 40.
                            model.ProgressPercent = Math.Min(60, 20 + (elapsedSec / 6.0 * 40));
                            reportProgress(model);
                        }

                        // Ends the phase after 5.5 s even when the 50 MB have not all arrived. A
                        // fast link that finishes sooner simply ends when the stream does.
                        if (elapsedSec >= 5.5) break;
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception) when (totalDownloadBytes > 0)
                {
                    // A failure after data arrived keeps what was measured; one before any data,
                    // such as a timeout or an error status, ends the test as interrupted.
                }

                downSw.Stop();
                // Example: 31,250,000 bytes in 5 s gives 250,000,000 bits over 5,000,000, which is
                // 50 Mbps. Elapsed time is floored at 0.5 s and the result at 1 Mbps, so even a
                // phase with no data at all shows 1 Mbps.
                double finalDownMbps = Math.Max(1.0, (totalDownloadBytes * 8.0) / (Math.Max(0.5, downSw.Elapsed.TotalSeconds) * 1000000.0));
                model.DownloadMbps = Math.Round(finalDownMbps, 1);
                model.DownloadDisplay = $"{model.DownloadMbps:0.#} Mbps";
                model.ProgressPercent = 65;
                model.StatusText = "Medindo taxa real de Upload (Mbps)...";
                reportProgress(model);

                // ── PHASE 3: REAL HIGH-THROUGHPUT UPLOAD ──
                long totalUploadBytes = 0;
                var upSw = Stopwatch.StartNew();

                // A single 2,500,000-byte buffer, left as zeros, is posted over and over.
                byte[] uploadChunk = new byte[2500000];
                lastUiUpdate = upSw.ElapsedMilliseconds;

                // Pump multiple chunks to saturate bandwidth continuously for 5s
                while (upSw.Elapsed.TotalSeconds < 5.0 && !ct.IsCancellationRequested)
                {
                    try
                    {
                        using var content = new ByteArrayContent(uploadChunk);
                        var resp = await _httpClient.PostAsync("https://speed.cloudflare.com/__up", content, ct);
                        // Only a successful status counts the chunk. A rejected post adds nothing,
                        // and the loop continues to the next one.
                        if (resp.IsSuccessStatusCode)
                        {
                            totalUploadBytes += uploadChunk.Length;
                            double elapSec = upSw.Elapsed.TotalSeconds;

                            // elapSec is always positive here because a post has completed since
                            // the stopwatch started.
                            double currentUpMbps = (totalUploadBytes * 8.0) / (elapSec * 1000000.0);
                            model.UploadMbps = Math.Round(currentUpMbps, 1);
                            model.UploadDisplay = $"{model.UploadMbps:0.#} Mbps";
                            // Maps 0 to 5 s onto 65 to 95 percent, capped at 95.
                            model.ProgressPercent = Math.Min(95, 65 + (elapSec / 5.0 * 30));
                            reportProgress(model);
                        }
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        return;
                    }
                    catch
                    {
                        // A failed post that is not the user's cancel, the shared client's
                        // timeout included, ends the upload phase, and whatever was counted so
                        // far is kept.
                        break;
                    }
                }

                upSw.Stop();
                // An upload that no post completed has no measurement and keeps the "--" display.
                double finalUpMbps = totalUploadBytes > 0 
                    ? Math.Max(1.0, (totalUploadBytes * 8.0) / (Math.Max(0.5, upSw.Elapsed.TotalSeconds) * 1000000.0))
                    : 0;

                model.UploadMbps = Math.Round(finalUpMbps, 1);
                model.UploadDisplay = totalUploadBytes > 0 ? $"{model.UploadMbps:0.#} Mbps" : "-- Mbps";

                // ── PHASE 4: SETTLE & COMPLETE ──
                model.ProgressPercent = 100;
                model.HasCompleted = true;
                model.IsRunning = false;
                model.StatusText = $"Teste concluído com sucesso às {DateTime.Now:HH:mm:ss}!";

                // The verdict uses download speed only. Example: 80 Mbps is at least 70 but below
                // 150, so it gets the second badge; exactly 25 gets the third.
                if (model.DownloadMbps >= 150)
                {
                    model.VerdictBadge = "⚡ Conexão Ultrarrápida (Fibra Óptica de Alto Desempenho)";
                    model.VerdictColor = "#10B981";
                }
                else if (model.DownloadMbps >= 70)
                {
                    model.VerdictBadge = "🚀 Conexão Muito Rápida (Streaming 4K e Jogos Competitivos)";
                    model.VerdictColor = "#38BDF8";
                }
                else if (model.DownloadMbps >= 25)
                {
                    model.VerdictBadge = "✅ Conexão Boa (Navegação Rápida e Vídeos em Full HD)";
                    model.VerdictColor = "#10B981";
                }
                else
                {
                    model.VerdictBadge = "⚠️ Velocidade Moderada / Básica";
                    model.VerdictColor = "#F59E0B";
                }

                reportProgress(model);
            }
            catch (Exception ex)
            {
                // Reached by cancellation during the ping phase and by any download failure before
                // the first byte arrived.
                model.IsRunning = false;
                model.StatusText = $"Erro durante o teste de velocidade: {ex.Message}";
                model.VerdictBadge = "Teste Interrompido";
                model.VerdictColor = "#EF4444";
                reportProgress(model);
            }
        }

        #endregion

        #region Network Throughput Benchmark (Local Folder SMB / File Share / NAS)

        /// <summary>
        /// Discovers physical local network drives (UNC mapped or SMB shares).
        /// </summary>
        public List<NetworkDriveBenchmarkResult> GetMappedNetworkDrives()
        {
            // Collects network drives from four sources in turn. seenDrives holds drive names
            // without the trailing backslash, compared case-insensitively, so a drive found by an
            // earlier source is never added again and the earlier source's details win. Each
            // source's failure is swallowed on its own. The method runs WMI queries and net.exe
            // synchronously, so it blocks its caller.
            var drives = new List<NetworkDriveBenchmarkResult>();
            var seenDrives = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 1) Scan WMI logical disks of network type
            try
            {
                // DriveType 4 is the Win32_LogicalDisk code for network drives.
                using var searcher = new System.Management.ManagementObjectSearcher("SELECT DeviceID, ProviderName, VolumeName, Size, FreeSpace FROM Win32_LogicalDisk WHERE DriveType = 4");
                foreach (System.Management.ManagementObject obj in searcher.Get())
                {
                    string deviceId = obj["DeviceID"]?.ToString() ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(deviceId)) continue;

                    // Normalizes "Z:" or "Z:\" to "Z:\".
                    string drive = deviceId.TrimEnd('\\') + "\\";
                    string remotePath = obj["ProviderName"]?.ToString() ?? string.Empty;
                    string volumeName = obj["VolumeName"]?.ToString() ?? "Compartilhamento de Rede";

                    long total = 0, free = 0;
                    // WMI reports these sizes as text-convertible numbers. A value that fails to
                    // parse stays 0 and is shown as "--".
                    if (obj["Size"] != null) long.TryParse(obj["Size"].ToString(), out total);
                    if (obj["FreeSpace"] != null) long.TryParse(obj["FreeSpace"].ToString(), out free);

                    drives.Add(new NetworkDriveBenchmarkResult
                    {
                        DriveLetter = drive,
                        RemotePath = remotePath,
                        VolumeLabel = string.IsNullOrWhiteSpace(volumeName) ? "Compartilhamento de Rede" : volumeName,
                        TotalFormatted = total > 0 ? CleanRule.FormatBytes(total) : "--",
                        FreeFormatted = free > 0 ? CleanRule.FormatBytes(free) : "--"
                    });
                    seenDrives.Add(drive.TrimEnd('\\'));
                }
            }
            catch { }

            // 2) Scan Win32_MappedLogicalDisk
            try
            {
                using var searcher2 = new System.Management.ManagementObjectSearcher("SELECT DeviceID, ProviderName FROM Win32_MappedLogicalDisk");
                foreach (System.Management.ManagementObject obj in searcher2.Get())
                {
                    string deviceId = obj["DeviceID"]?.ToString() ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(deviceId)) continue;
                    string drive = deviceId.TrimEnd('\\') + "\\";
                    // Adds only letters the first query did not return. These entries have no size
                    // data, so both size fields are "--".
                    if (!seenDrives.Contains(drive.TrimEnd('\\')))
                    {
                        string remotePath = obj["ProviderName"]?.ToString() ?? string.Empty;
                        drives.Add(new NetworkDriveBenchmarkResult
                        {
                            DriveLetter = drive,
                            RemotePath = remotePath,
                            VolumeLabel = "Unidade Mapeada",
                            TotalFormatted = "--",
                            FreeFormatted = "--"
                        });
                        seenDrives.Add(drive.TrimEnd('\\'));
                    }
                }
            }
            catch { }

            // 3) Parse "net use" command output (captures mapped drives even if WMI is delayed)
            try
            {
                var netProcess = new ProcessStartInfo
                {
                    FileName = "net.exe",
                    Arguments = "use",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                };
                using var proc = Process.Start(netProcess);
                if (proc != null)
                {
                    string output = proc.StandardOutput.ReadToEnd();
                    proc.WaitForExit(2000);

                    // Captures a drive letter followed by whitespace and a UNC path up to the next
                    // whitespace. Example: in a line "OK  Z:  \\server\share  ...", the groups are
                    // "Z:" and "\\server\share". A path containing a space is cut at that space.
                    var regex = new System.Text.RegularExpressions.Regex(@"([A-Za-z]:)\s+(\\\\[^\s]+)");
                    var matches = regex.Matches(output);
                    foreach (System.Text.RegularExpressions.Match m in matches)
                    {
                        string drive = m.Groups[1].Value.ToUpper() + "\\";
                        string remote = m.Groups[2].Value;
                        if (!seenDrives.Contains(drive.TrimEnd('\\')))
                        {
                            drives.Add(new NetworkDriveBenchmarkResult
                            {
                                DriveLetter = drive,
                                RemotePath = remote,
                                VolumeLabel = "Compartilhamento SMB",
                                TotalFormatted = "--",
                                FreeFormatted = "--"
                            });
                            seenDrives.Add(drive.TrimEnd('\\'));
                        }
                    }
                }
            }
            catch { }

            // 4) Standard DriveInfo with Network type
            try
            {
                var systemDrives = DriveInfo.GetDrives();
                foreach (var d in systemDrives)
                {
                    try
                    {
                        // d.Name has the form "Z:\", trimmed for the seen-check and for the
                        // WNetGetConnection device name.
                        if (d.DriveType == DriveType.Network && !seenDrives.Contains(d.Name.TrimEnd('\\')))
                        {
                            string providerName = string.Empty;
                            try
                            {
                                // The buffer holds 512 characters. A non-zero return, for example
                                // when the name does not fit, leaves RemotePath empty.
                                var sb = new StringBuilder(512);
                                int size = sb.Capacity;
                                if (WNetGetConnection(d.Name.TrimEnd('\\'), sb, ref size) == 0)
                                {
                                    providerName = sb.ToString();
                                }
                            }
                            catch { }

                            drives.Add(new NetworkDriveBenchmarkResult
                            {
                                DriveLetter = d.Name,
                                RemotePath = providerName,
                                VolumeLabel = string.IsNullOrEmpty(d.VolumeLabel) ? "Compartilhamento de Rede" : d.VolumeLabel,
                                TotalFormatted = CleanRule.FormatBytes(d.TotalSize),
                                FreeFormatted = CleanRule.FormatBytes(d.AvailableFreeSpace)
                            });
                            seenDrives.Add(d.Name.TrimEnd('\\'));
                        }
                    }
                    catch { }
                }
            }
            catch { }

            return drives;
        }

        /// <summary>
        /// Performs write & read benchmarking on a target network location.
        /// Includes file-creation latency and sequential throughput.
        /// </summary>
        public async Task RunNetworkDriveBenchmarkAsync(NetworkDriveBenchmarkResult result, Action<string, double> progressCallback, CancellationToken ct)
        {
            // Tests the drive letter first, falling back to RemotePath when the letter is empty or
            // its directory does not exist. It then measures file-creation latency, sequential
            // write and sequential read, and picks a verdict. The work runs on the thread pool, so
            // progressCallback and result updates happen on that thread. IsTesting is cleared in
            // finally on every path that enters the work.
            result.IsTesting = true;
            result.LinkDiagnosis = "Iniciando teste de velocidade SMB...";
            result.DiagnosisColor = "#38BDF8";
            
            string targetDir = result.DriveLetter;
            // Example: "Z:" becomes "Z:\". Other values are passed on unchanged.
            if (!string.IsNullOrEmpty(targetDir) && !targetDir.EndsWith("\\")) targetDir += "\\";

            if (string.IsNullOrEmpty(targetDir) || !Directory.Exists(targetDir))
            {
                if (!string.IsNullOrEmpty(result.RemotePath))
                {
                    targetDir = result.RemotePath;
                }
            }

            if (string.IsNullOrEmpty(targetDir) || !Directory.Exists(targetDir))
            {
                result.LinkDiagnosis = $"Erro: O caminho de rede '{targetDir}' não pôde ser acessado.";
                result.DiagnosisColor = "#EF4444";
                result.IsTesting = false;
                return;
            }

            // A fresh GUID in the name keeps concurrent runs from touching the same file. finally
            // deletes it, whatever happens.
            string testFile = Path.Combine(targetDir, $".icleaner_netbench_{Guid.NewGuid():N}.dat");
            int chunkSize = 65536; // 64KB sequential
            int totalBytesToWrite = 20 * 1024 * 1024; // 20 MB Sequential test
            
            byte[] buffer = new byte[chunkSize];
            // The same buffer is written repeatedly and later reused as the read target, so its
            // contents are overwritten during reading.
            new Random().NextBytes(buffer);

            await Task.Run(() =>
            {
                try
                {
                    // 1. Latency Test (four sequential create/write/delete probes)
                    progressCallback("Medindo latência de resposta ao servidor SMB...", 15);
                    
                    var latencyList = new List<double>();
                    // Each probe creates a small file, writes one byte and closes it, and
                    // DeleteOnClose removes it on close. A failed probe still records the time it
                    // took, so the average then reflects how long the failure took.
                    for (int i = 0; i < 4; i++)
                    {
                        if (ct.IsCancellationRequested) return;
                        string latFile = Path.Combine(targetDir, $".lat_{Guid.NewGuid():N}.tmp");
                        var swLat = Stopwatch.StartNew();
                        try
                        {
                            using (var fs = new FileStream(latFile, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.DeleteOnClose))
                            {
                                fs.WriteByte(0x01);
                            }
                        }
                        catch { }
                        swLat.Stop();
                        latencyList.Add(swLat.Elapsed.TotalMilliseconds);
                    }
                    
                    double avgLat = latencyList.Count > 0 ? latencyList.Average() : 2.0;
                    result.LatencyMs = Math.Round(avgLat, 1);
                    result.LatencyText = $"{result.LatencyMs:0.#} ms";

                    // 2. Sequential Write Speed Test
                    progressCallback("Medindo taxa de Gravação Sequencial (SMB Write)...", 45);
                    
                    var swWrite = Stopwatch.StartNew();
                    // WriteThrough asks the system to write through its caches, and the stream
                    // buffer matches the 64 KiB chunk size.
                    using (var fsWrite = new FileStream(testFile, FileMode.Create, FileAccess.Write, FileShare.None, chunkSize, FileOptions.WriteThrough))
                    {
                        int bytesWritten = 0;
                        // 20 MiB divided by 64 KiB is 320 writes of the full buffer.
                        while (bytesWritten < totalBytesToWrite && !ct.IsCancellationRequested)
                        {
                            fsWrite.Write(buffer, 0, buffer.Length);
                            bytesWritten += buffer.Length;
                        }
                        fsWrite.Flush();
                    }
                    swWrite.Stop();

                    // Example: 20 MiB in 0.8 s gives 25 MB/s. The 0.05 s floor caps the result at
                    // 20 / 0.05 = 400 MB/s.
                    double writeSpeedMBs = (totalBytesToWrite / (1024.0 * 1024.0)) / Math.Max(0.05, swWrite.Elapsed.TotalSeconds);
                    result.WriteSpeedMBs = Math.Round(writeSpeedMBs, 1);
                    result.WriteSpeedText = $"{result.WriteSpeedMBs:0.#} MB/s";

                    // 3. Sequential Read Speed Test
                    progressCallback("Medindo taxa de Leitura Sequencial (SMB Read)...", 80);
                    
                    var swRead = Stopwatch.StartNew();
                    long totalReadBytes = 0;
                    using (var fsRead = new FileStream(testFile, FileMode.Open, FileAccess.Read, FileShare.Read, chunkSize, FileOptions.SequentialScan))
                    {
                        int read;
                        while ((read = fsRead.Read(buffer, 0, buffer.Length)) > 0 && !ct.IsCancellationRequested)
                        {
                            totalReadBytes += read;
                        }
                    }
                    swRead.Stop();

                    // Uses the bytes actually read, so a read cut short by cancellation is
                    // measured on the data it did read.
                    double readSpeedMBs = (totalReadBytes / (1024.0 * 1024.0)) / Math.Max(0.05, swRead.Elapsed.TotalSeconds);
                    result.ReadSpeedMBs = Math.Round(readSpeedMBs, 1);
                    result.ReadSpeedText = $"{result.ReadSpeedMBs:0.#} MB/s";

                    // 4. Diagnostic Verdict
                    progressCallback("Concluindo diagnóstico do link...", 100);
                    
                    // Uses the better of the two speeds. At 75 or above, or at 25 or above, the
                    // first or second verdict is taken. Of what remains, 12.5 or below is the
                    // bottleneck case and anything above it the normal case. Example: 18 MB/s
                    // gives "Operacional Normal", and 10 MB/s gives the bottleneck warning.
                    double top = Math.Max(result.WriteSpeedMBs, result.ReadSpeedMBs);
                    if (top >= 75)
                    {
                        result.LinkDiagnosis = "🚀 Rede Gigabit (1 Gbps) — Velocidade Excelente / Máxima";
                        result.DiagnosisColor = "#10B981";
                    }
                    else if (top >= 25)
                    {
                        result.LinkDiagnosis = "⚡ Conexão Veloz (Wi-Fi 5GHz / Throughput Elevado)";
                        result.DiagnosisColor = "#38BDF8";
                    }
                    else if (top <= 12.5)
                    {
                        result.LinkDiagnosis = "⚠️ Possível gargalo: Taxa de Fast Ethernet (100 Mbps) ou link saturado";
                        result.DiagnosisColor = "#F59E0B"; // Amber
                    }
                    else
                    {
                        result.LinkDiagnosis = "✅ Conexão Operacional Normal";
                        result.DiagnosisColor = "#10B981";
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    result.LinkDiagnosis = "Sem permissão de gravação nesta pasta de rede.";
                    result.DiagnosisColor = "#EF4444";
                }
                catch (Exception ex)
                {
                    result.LinkDiagnosis = $"Erro no teste: {ex.Message}";
                    result.DiagnosisColor = "#EF4444";
                }
                finally
                {
                    try
                    {
                        // Deletion failures are ignored, so a locked or disconnected share can
                        // leave the test file behind.
                        if (File.Exists(testFile))
                        {
                            File.Delete(testFile);
                        }
                    }
                    catch { }
                    result.IsTesting = false;
                }
            }, ct);
        }

        #endregion

        #region ARP Network Device Scanning (Local LAN IP + MAC + Vendor)

        /// <summary>
        /// Scans the local /24 LAN subnet with ARP requests via P/Invoke SendARP.
        /// Fully executes offline (doesn't rely on external APIs).
        /// </summary>
        public async Task<List<NetworkDeviceItem>> ScanLocalNetworkDevicesAsync(string localIp, string gatewayIp, Action<int, int> progressCallback, CancellationToken ct)
        {
            // Scans a /24 network, from .1 to .254 under the first three bytes of localIp, with at
            // most 24 ARP requests at once. Results are then sorted and given reverse-DNS names
            // one at a time. An unparsable localIp falls back to the fixed prefix. A cancelled
            // token makes Parallel.For throw OperationCanceledException, which leaves this method.
            var devices = new ConcurrentBag<NetworkDeviceItem>();
            string subnetPrefix = "192.168.0";

            // Extract subnet prefix e.g. "192.168.1"
            if (IPAddress.TryParse(localIp, out var ipAddr))
            {
                var bytes = ipAddr.GetAddressBytes();
                subnetPrefix = $"{bytes[0]}.{bytes[1]}.{bytes[2]}";
            }

            // 254 matches the exclusive range 1 to 255 used below, so the final progress call
            // fires at exactly this count.
            int total = 254;
            int scanned = 0;

            await Task.Run(() =>
            {
                // ConcurrentBag and Interlocked carry the shared state, because the body runs on
                // up to 24 threads at once.
                Parallel.For(1, 255, new ParallelOptions { MaxDegreeOfParallelism = 24, CancellationToken = ct }, (i) =>
                {
                    if (ct.IsCancellationRequested) return;
                    string targetIp = $"{subnetPrefix}.{i}";
                    
                    try
                    {
                        // BitConverter.ToInt32 reinterprets the four address bytes in memory
                        // order. On a little-endian machine this keeps the network byte order that
                        // SendARP expects. A srcIp of 0 lets the system choose the source
                        // interface.
                        var ipParts = IPAddress.Parse(targetIp).GetAddressBytes();
                        byte[] macAddr = new byte[6];
                        int macAddrLen = macAddr.Length;
                        
                        // Query hardware physical address (MAC) via ARP
                        int res = SendARP(BitConverter.ToInt32(ipParts, 0), 0, macAddr, ref macAddrLen);
                        
                        // Only a complete 6-byte hardware address counts as a found device.
                        if (res == 0 && macAddrLen == 6)
                        {
                            // Produces uppercase hyphenated pairs, the same form LookupVendorByMac
                            // strips back to bare hex.
                            string macStr = BitConverter.ToString(macAddr, 0, macAddrLen);
                            
                            // Plain string comparisons, so gatewayIp and localIp must be in the
                            // same dotted form as targetIp to be recognized.
                            bool isGw = targetIp.Equals(gatewayIp, StringComparison.OrdinalIgnoreCase);
                            bool isLocal = targetIp.Equals(localIp, StringComparison.OrdinalIgnoreCase);

                            string name = isGw ? "Roteador / Gateway Principal" : (isLocal ? $"Meu Computador ({Environment.MachineName})" : "Dispositivo Conectado");
                            string vendor = LookupVendorByMac(macStr);
                            
                            // Gateway and local PC take priority. After them the icon follows
                            // vendor substrings: phone vendors get a phone, PC vendors a laptop,
                            // anything else an antenna. "Intel" also matches the "Intelbras /
                            // Brasil" text, and "HP" matches "HP Enterprise".
                            string icon = isGw ? "🌐" : (isLocal ? "💻" : (vendor.Contains("Apple") ? "📱" : (vendor.Contains("Samsung") || vendor.Contains("Xiaomi") || vendor.Contains("Motorola") ? "📱" : (vendor.Contains("Intel") || vendor.Contains("Dell") || vendor.Contains("HP") || vendor.Contains("Lenovo") ? "💻" : "📡"))));

                            devices.Add(new NetworkDeviceItem
                            {
                                IpAddress = targetIp,
                                MacAddress = macStr,
                                DeviceName = name,
                                Vendor = vendor,
                                DeviceTypeIcon = icon,
                                IsGateway = isGw,
                                IsLocalPc = isLocal,
                                Status = "Online"
                            });
                        }
                    }
                    catch { }
                    finally
                    {
                        // Each finished address increments the counter once. Progress is reported
                        // on every 15th completion and on the 254th, from worker threads, so calls
                        // can arrive out of order.
                        int current = Interlocked.Increment(ref scanned);
                        if (current % 15 == 0 || current == total)
                        {
                            progressCallback(current, total);
                        }
                    }
                });
            });

            // Sort devices: Gateway first, Local PC second, others by IP ascending
            var resultList = devices.OrderBy(d => d.IsGateway ? 0 : (d.IsLocalPc ? 1 : 2))
                                    .ThenBy(d => 
                                    {
                                        var parts = d.IpAddress.Split('.');
                                        return parts.Length == 4 && int.TryParse(parts[3], out var lastOctet) ? lastOctet : 999;
                                    })
                                    .ToList();

            // Enrich host names using reverse DNS where available
            foreach (var item in resultList)
            {
                // Reverse lookups run one after another and only for other devices. A failed
                // lookup, or one that just echoes the IP, keeps the default name. Example:
                // "printer.lan" becomes "printer".
                if (!item.IsGateway && !item.IsLocalPc)
                {
                    try
                    {
                        var entry = await Dns.GetHostEntryAsync(item.IpAddress);
                        if (!string.IsNullOrWhiteSpace(entry.HostName) && entry.HostName != item.IpAddress)
                        {
                            item.DeviceName = entry.HostName.Split('.')[0];
                        }
                    }
                    catch { }
                }
            }

            return resultList;
        }

        private static string LookupVendorByMac(string mac)
        {
            // Removes hyphens and colons, uppercases, and looks up the first six hex characters in
            // a small fixed table. Blank input returns "Desconhecido", fewer than six characters
            // return "Genérico", and an unknown prefix returns the generic device text. Example:
            // "AA-BB-CC-11-22-33" becomes "AABBCC", which is not in the table and so gets the
            // generic text.
            if (string.IsNullOrWhiteSpace(mac)) return "Desconhecido";
            string cleanMac = mac.Replace("-", "").Replace(":", "").ToUpperInvariant();
            if (cleanMac.Length < 6) return "Genérico";

            string oui = cleanMac.Substring(0, 6);

            // Limited local offline database of major OUI manufacturers
            return oui switch
            {
                "C85D38" or "00E18C" or "E4AAEA" or "001A2B" => "Intel Corporation",
                "F81A67" or "50C7BF" or "E894F6" or "54AF97" or "6032B1" => "TP-Link Technologies",
                "001E10" or "D46E0E" or "247F20" or "CC40D0" => "Huawei Technologies",
                "E45740" or "38539C" or "00155D" => "Microsoft Corp",
                "2811A5" or "ACBC32" or "88665A" or "F01898" => "Apple Inc.",
                "E09D31" or "3423BA" or "94659C" or "D0176A" => "Samsung Electronics",
                "000EC6" or "FC3497" or "48EE0C" or "14D64D" => "Xiaomi / Redmi",
                "40B4CD" or "30F772" or "1C3947" => "Motorola Mobility",
                "B827EB" or "DCA632" => "Raspberry Pi Foundation",
                "00045A" or "000C29" or "005056" => "VMware Virtual",
                "080027" => "Oracle VirtualBox",
                "5065F3" or "3085A9" or "7085C2" => "HP Enterprise",
                "A41F72" or "5CF9DD" or "1866DA" => "Dell Inc.",
                "54EE75" or "8CE748" or "606C66" => "Intelbras / Brasil",
                _ => "Dispositivo de Rede Conectado"
            };
        }

        #endregion
    }
}
