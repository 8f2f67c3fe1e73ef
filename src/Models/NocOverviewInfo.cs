/*
 * Holds the network status panel's state as bindable properties: the connection badge and colour,
 * the active adapter's addressing, Wi-Fi metrics and the public IP. Every setter goes through
 * SetProperty, so the view updates whenever a value changes. String fields start as "--", or as a
 * detecting/checking text, meaning not yet known. WifiFrequencyAndChannel is computed from
 * WifiBand and WifiChannel and has no setter of its own, so those two setters raise its change
 * notification themselves.
 */
namespace iCleaner.Models
{
    public class NocOverviewInfo : ObservableObject
    {
        /// <summary>
        /// Starts in the online state with the emerald colour, so the panel shows connected until
        /// the first check says otherwise.
        /// </summary>
        private bool _isConnected = true;
        private string _statusBadge = "ONLINE";
        private string _statusMessage = "Conectado à Internet com alto desempenho";
        private string _statusColor = "#10B981"; // Emerald color for active

        public bool IsConnected { get => _isConnected; set => SetProperty(ref _isConnected, value); }
        public string StatusBadge { get => _statusBadge; set => SetProperty(ref _statusBadge, value); }
        public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }
        public string StatusColor { get => _statusColor; set => SetProperty(ref _statusColor, value); }

        private string _activeAdapterName = "Detectando...";
        private string _connectionType = "Wi-Fi";
        private string _localIpv4 = "--";
        private string _gatewayIpv4 = "--";
        private string _subnetMask = "--";
        private string _dnsServers = "--";
        private string _macAddress = "--";
        private string _linkSpeed = "--";

        public string ActiveAdapterName { get => _activeAdapterName; set => SetProperty(ref _activeAdapterName, value); }
        public string ConnectionType { get => _connectionType; set => SetProperty(ref _connectionType, value); }
        public string LocalIpv4 { get => _localIpv4; set => SetProperty(ref _localIpv4, value); }
        public string GatewayIpv4 { get => _gatewayIpv4; set => SetProperty(ref _gatewayIpv4, value); }
        public string SubnetMask { get => _subnetMask; set => SetProperty(ref _subnetMask, value); }
        public string DnsServers { get => _dnsServers; set => SetProperty(ref _dnsServers, value); }
        public string MacAddress { get => _macAddress; set => SetProperty(ref _macAddress, value); }
        public string LinkSpeed { get => _linkSpeed; set => SetProperty(ref _linkSpeed, value); }

        // Wi-Fi Metrics
        private bool _isWifi;
        private string _wifiSsid = "--";
        private int _wifiSignal;
        private string _wifiSignalDisplay = "--";
        private string _wifiBand = "--";
        private string _wifiChannel = "--";
        private string _wifiSecurity = "--";

        public bool IsWifi { get => _isWifi; set => SetProperty(ref _isWifi, value); }
        public string WifiSsid { get => _wifiSsid; set => SetProperty(ref _wifiSsid, value); }
        public int WifiSignal { get => _wifiSignal; set => SetProperty(ref _wifiSignal, value); }
        public string WifiSignalDisplay { get => _wifiSignalDisplay; set => SetProperty(ref _wifiSignalDisplay, value); }
        
        public string WifiBand 
        { 
            get => _wifiBand; 
            set 
            { 
                // WifiFrequencyAndChannel depends on this value, so a change here must also notify
                // that property or the combined label would stay stale. The extra notification
                // fires only when SetProperty reports that the value actually changed.
                if (SetProperty(ref _wifiBand, value))
                    OnPropertyChanged(nameof(WifiFrequencyAndChannel));
            } 
        }
        
        public string WifiChannel 
        { 
            get => _wifiChannel; 
            set 
            { 
                if (SetProperty(ref _wifiChannel, value))
                    OnPropertyChanged(nameof(WifiFrequencyAndChannel));
            } 
        }

        /// <summary>
        /// Combines band and channel, treating null, blank and "--" as missing. Band "5 GHz" with
        /// channel "36" gives "5 GHz (36)". Band alone gives "5 GHz", channel alone gives "36", and
        /// neither gives "--".
        /// </summary>
        public string WifiFrequencyAndChannel
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(WifiBand) && !string.IsNullOrWhiteSpace(WifiChannel) &&
                    WifiBand != "--" && WifiChannel != "--")
                {
                    return $"{WifiBand} ({WifiChannel})";
                }
                if (!string.IsNullOrWhiteSpace(WifiBand) && WifiBand != "--") return WifiBand;
                if (!string.IsNullOrWhiteSpace(WifiChannel) && WifiChannel != "--") return WifiChannel;
                return "--";
            }
        }

        public string WifiSecurity { get => _wifiSecurity; set => SetProperty(ref _wifiSecurity, value); }

        // Public Connectivity
        private string _publicIp = "Verificando...";

        /// <summary>
        /// Starts as a checking message rather than "--", so the view shows that the lookup is
        /// still pending.
        /// </summary>
        public string PublicIp { get => _publicIp; set => SetProperty(ref _publicIp, value); }
    }
}
