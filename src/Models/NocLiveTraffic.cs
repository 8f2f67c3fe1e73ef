/*
 * Holds live network throughput for binding, and every setter goes through SetProperty so the view
 * refreshes on change. Speeds are kept both as display text and as raw byte values, while totals
 * are kept only as text. Whoever updates this object must set the text and number forms together
 * to keep them consistent.
 */
namespace iCleaner.Models
{
    public class NocLiveTraffic : ObservableObject
    {
        private string _downloadSpeedText = "0 KB/s";
        private string _uploadSpeedText = "0 KB/s";
        private long _downloadSpeedBytes;
        private long _uploadSpeedBytes;
        private string _totalDownloadedText = "0 MB";
        private string _totalUploadedText = "0 MB";

        public string DownloadSpeedText { get => _downloadSpeedText; set => SetProperty(ref _downloadSpeedText, value); }
        public string UploadSpeedText { get => _uploadSpeedText; set => SetProperty(ref _uploadSpeedText, value); }
        public long DownloadSpeedBytes { get => _downloadSpeedBytes; set => SetProperty(ref _downloadSpeedBytes, value); }
        public long UploadSpeedBytes { get => _uploadSpeedBytes; set => SetProperty(ref _uploadSpeedBytes, value); }
        public string TotalDownloadedText { get => _totalDownloadedText; set => SetProperty(ref _totalDownloadedText, value); }
        public string TotalUploadedText { get => _totalUploadedText; set => SetProperty(ref _totalUploadedText, value); }
    }
}
