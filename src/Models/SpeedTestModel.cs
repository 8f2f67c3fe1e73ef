/*
 * Holds the state of an internet speed test as bindable properties: whether it is running or done,
 * a status line and progress, ping, jitter, download and upload, the server label and a verdict
 * badge with its color. Ping, jitter, download and upload are each a number plus a separate
 * display text. Nothing here derives one from the other, so the code that runs the test must set
 * both.
 */
namespace iCleaner.Models
{
    public class SpeedTestModel : ObservableObject
    {
        /// <summary>
        /// IsRunning and HasCompleted are separate flags with no rule tying them, so both can be
        /// true or both false unless the caller keeps them apart.
        /// </summary>
        private bool _isRunning = false;
        public bool IsRunning
        {
            get => _isRunning;
            set => SetProperty(ref _isRunning, value);
        }

        private bool _hasCompleted = false;
        public bool HasCompleted
        {
            get => _hasCompleted;
            set => SetProperty(ref _hasCompleted, value);
        }

        private string _statusText = "Pronto para testar a velocidade da sua Internet";
        public string StatusText
        {
            get => _statusText;
            set => SetProperty(ref _statusText, value);
        }

        /// <summary>
        /// Progress is a plain double with no clamping, so its range is whatever the caller writes.
        /// </summary>
        private double _progressPercent = 0.0;
        public double ProgressPercent
        {
            get => _progressPercent;
            set => SetProperty(ref _progressPercent, value);
        }

        private double _pingMs = 0.0;
        public double PingMs
        {
            get => _pingMs;
            set => SetProperty(ref _pingMs, value);
        }

        private double _jitterMs = 0.0;
        public double JitterMs
        {
            get => _jitterMs;
            set => SetProperty(ref _jitterMs, value);
        }

        private string _pingDisplay = "-- ms";
        public string PingDisplay
        {
            get => _pingDisplay;
            set => SetProperty(ref _pingDisplay, value);
        }

        private string _jitterDisplay = "-- ms";
        public string JitterDisplay
        {
            get => _jitterDisplay;
            set => SetProperty(ref _jitterDisplay, value);
        }

        private double _downloadMbps = 0.0;
        public double DownloadMbps
        {
            get => _downloadMbps;
            set => SetProperty(ref _downloadMbps, value);
        }

        private string _downloadDisplay = "-- Mbps";
        public string DownloadDisplay
        {
            get => _downloadDisplay;
            set => SetProperty(ref _downloadDisplay, value);
        }

        private double _uploadMbps = 0.0;
        public double UploadMbps
        {
            get => _uploadMbps;
            set => SetProperty(ref _uploadMbps, value);
        }

        private string _uploadDisplay = "-- Mbps";
        public string UploadDisplay
        {
            get => _uploadDisplay;
            set => SetProperty(ref _uploadDisplay, value);
        }

        /// <summary>
        /// The server label is fixed text by default and changes only if a caller sets it.
        /// </summary>
        private string _serverName = "Cloudflare Edge CDN (São Paulo, Brasil)";
        public string ServerName
        {
            get => _serverName;
            set => SetProperty(ref _serverName, value);
        }

        /// <summary>
        /// Badge text and color start in a waiting state until a result is written.
        /// </summary>
        private string _verdictBadge = "Aguardando teste...";
        public string VerdictBadge
        {
            get => _verdictBadge;
            set => SetProperty(ref _verdictBadge, value);
        }

        private string _verdictColor = "#94A3B8"; // Gray
        public string VerdictColor
        {
            get => _verdictColor;
            set => SetProperty(ref _verdictColor, value);
        }
    }
}
