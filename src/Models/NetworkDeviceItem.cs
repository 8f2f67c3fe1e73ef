/*
 * Holds one row of a network device list as bindable properties. Each setter goes through the
 * shared SetProperty helper, so a change event fires only when the new value differs from the
 * stored one. Until details are filled in, a new row shows a generic vendor label, an antenna icon
 * and an "Online" status.
 */
namespace iCleaner.Models
{
    public class NetworkDeviceItem : ObservableObject
    {
        private string _ipAddress = string.Empty;
        public string IpAddress
        {
            get => _ipAddress;
            set => SetProperty(ref _ipAddress, value);
        }

        private string _macAddress = string.Empty;
        public string MacAddress
        {
            get => _macAddress;
            set => SetProperty(ref _macAddress, value);
        }

        private string _deviceName = string.Empty;
        public string DeviceName
        {
            get => _deviceName;
            set => SetProperty(ref _deviceName, value);
        }

        private string _vendor = "Dispositivo de Rede";
        public string Vendor
        {
            get => _vendor;
            set => SetProperty(ref _vendor, value);
        }

        private string _deviceTypeIcon = "📡";
        public string DeviceTypeIcon
        {
            get => _deviceTypeIcon;
            set => SetProperty(ref _deviceTypeIcon, value);
        }

        private string _status = "Online";
        public string Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        /// <summary>
        /// IsLocalPc and IsGateway are independent flags, and nothing here stops both being true at
        /// once.
        /// </summary>
        private bool _isLocalPc = false;
        public bool IsLocalPc
        {
            get => _isLocalPc;
            set => SetProperty(ref _isLocalPc, value);
        }

        private bool _isGateway = false;
        public bool IsGateway
        {
            get => _isGateway;
            set => SetProperty(ref _isGateway, value);
        }

        /// <summary>
        /// Response time is a whole number of milliseconds that starts at zero, so zero alone
        /// cannot tell an instant reply from an unmeasured one.
        /// </summary>
        private long _responseTimeMs = 0;
        public long ResponseTimeMs
        {
            get => _responseTimeMs;
            set => SetProperty(ref _responseTimeMs, value);
        }
    }
}
