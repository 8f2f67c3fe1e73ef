/*
 * Represents one row of a connection table: the owning process, local and remote endpoints,
 * protocol, state and a color for the state, each raising a change notice through SetProperty.
 */
namespace iCleaner.Models
{
    public class NocTcpConnectionItem : ObservableObject
    {
        /// <summary>
        /// The defaults describe an established TCP connection owned by process id 0 under a system
        /// label. State and StateColor are separate fields, so changing State does not update the
        /// color.
        /// </summary>
        private string _processName = "Sistema";
        private int _processId = 0;
        private string _localEndpoint = string.Empty;
        private string _remoteEndpoint = string.Empty;
        private string _protocol = "TCP";
        private string _state = "ESTABLISHED";
        private string _stateColor = "#10B981";

        public string ProcessName
        {
            get => _processName;
            set => SetProperty(ref _processName, value);
        }

        public int ProcessId
        {
            get => _processId;
            set => SetProperty(ref _processId, value);
        }

        public string LocalEndpoint
        {
            get => _localEndpoint;
            set => SetProperty(ref _localEndpoint, value);
        }

        public string RemoteEndpoint
        {
            get => _remoteEndpoint;
            set => SetProperty(ref _remoteEndpoint, value);
        }

        public string Protocol
        {
            get => _protocol;
            set => SetProperty(ref _protocol, value);
        }

        public string State
        {
            get => _state;
            set => SetProperty(ref _state, value);
        }

        public string StateColor
        {
            get => _stateColor;
            set => SetProperty(ref _stateColor, value);
        }
    }
}
