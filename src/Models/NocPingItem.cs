/*
 * One ping-target row for the view, with a bindable host, label, icon and latest result. A new
 * item starts with latency -1, a waiting text, a gray colour and a testing quality, which marks a
 * target that has not been measured yet.
 */
namespace iCleaner.Models
{
    public class NocPingItem : ObservableObject
    {
        private string _host = string.Empty;
        private string _label = string.Empty;
        private string _icon = "🌐";
        /// <summary>
        /// -1 marks that no measurement has been made yet, matching the waiting display text below.
        /// </summary>
        private long _latencyMs = -1;
        private string _latencyDisplay = "Aguardando...";
        private string _statusColor = "#94A3B8"; // Slate gray default
        private string _quality = "Testando";

        public string Host { get => _host; set => SetProperty(ref _host, value); }
        public string Label { get => _label; set => SetProperty(ref _label, value); }
        public string Icon { get => _icon; set => SetProperty(ref _icon, value); }
        public long LatencyMs { get => _latencyMs; set => SetProperty(ref _latencyMs, value); }
        public string LatencyDisplay { get => _latencyDisplay; set => SetProperty(ref _latencyDisplay, value); }
        public string StatusColor { get => _statusColor; set => SetProperty(ref _statusColor, value); }
        public string Quality { get => _quality; set => SetProperty(ref _quality, value); }
    }
}
