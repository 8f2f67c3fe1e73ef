/*
 * Collects the figures of one network share speed test as bindable properties: the share's
 * identity, its capacity and free space as preformatted text, write speed, read speed and latency,
 * and a diagnosis message with a color. Write speed, read speed and latency are each held both as
 * a number and as display text, and the two are set separately, so whoever fills them must keep
 * them in step. DisplayTitle has no setter of its own, so the DriveLetter and RemotePath setters
 * raise its change notice for it.
 */
using System;

namespace iCleaner.Models
{
    public class NetworkDriveBenchmarkResult : ObservableObject
    {
        private string _driveLetter = string.Empty;
        public string DriveLetter
        {
            get => _driveLetter;
            // DisplayTitle is re-announced only when SetProperty reports a real change, so
            // bindings to the title refresh in step with the letter.
            set { if (SetProperty(ref _driveLetter, value)) OnPropertyChanged(nameof(DisplayTitle)); }
        }

        private string _remotePath = string.Empty;
        public string RemotePath
        {
            get => _remotePath;
            set { if (SetProperty(ref _remotePath, value)) OnPropertyChanged(nameof(DisplayTitle)); }
        }

        public string DisplayTitle
        {
            get
            {
                // Trailing backslashes are stripped, so "Z:\" becomes "Z:". With letter "Z:\" and
                // path "\\srv\docs" the title is "Z: (\\srv\docs)". With only the letter it is
                // "Z:", with only the path it is the path, and with neither it falls back to the
                // generic share label.
                string letter = string.IsNullOrEmpty(DriveLetter) ? "" : DriveLetter.TrimEnd('\\');
                if (!string.IsNullOrEmpty(letter) && !string.IsNullOrEmpty(RemotePath))
                    return $"{letter} ({RemotePath})";

                if (!string.IsNullOrEmpty(letter))
                    return letter;

                return string.IsNullOrEmpty(RemotePath) ? "Compartilhamento de Rede" : RemotePath;
            }
        }

        private string _volumeLabel = string.Empty;
        public string VolumeLabel
        {
            get => _volumeLabel;
            set => SetProperty(ref _volumeLabel, value);
        }

        private string _totalFormatted = "--";
        public string TotalFormatted
        {
            get => _totalFormatted;
            set => SetProperty(ref _totalFormatted, value);
        }

        private string _freeFormatted = "--";
        public string FreeFormatted
        {
            get => _freeFormatted;
            set => SetProperty(ref _freeFormatted, value);
        }

        private double _writeSpeedMBs = 0;
        public double WriteSpeedMBs
        {
            get => _writeSpeedMBs;
            set => SetProperty(ref _writeSpeedMBs, value);
        }

        private string _writeSpeedText = "-- MB/s";
        public string WriteSpeedText
        {
            get => _writeSpeedText;
            set => SetProperty(ref _writeSpeedText, value);
        }

        private double _readSpeedMBs = 0;
        public double ReadSpeedMBs
        {
            get => _readSpeedMBs;
            set => SetProperty(ref _readSpeedMBs, value);
        }

        private string _readSpeedText = "-- MB/s";
        public string ReadSpeedText
        {
            get => _readSpeedText;
            set => SetProperty(ref _readSpeedText, value);
        }

        private double _latencyMs = 0;
        public double LatencyMs
        {
            get => _latencyMs;
            set => SetProperty(ref _latencyMs, value);
        }

        private string _latencyText = "-- ms";
        public string LatencyText
        {
            get => _latencyText;
            set => SetProperty(ref _latencyText, value);
        }

        private string _linkDiagnosis = "Pronto para teste de velocidade SMB";
        public string LinkDiagnosis
        {
            get => _linkDiagnosis;
            set => SetProperty(ref _linkDiagnosis, value);
        }

        private string _diagnosisColor = "#94A3B8";
        public string DiagnosisColor
        {
            get => _diagnosisColor;
            set => SetProperty(ref _diagnosisColor, value);
        }

        /// <summary>
        /// IsTesting starts false and changes only when a caller sets it.
        /// </summary>
        private bool _isTesting = false;
        public bool IsTesting
        {
            get => _isTesting;
            set => SetProperty(ref _isTesting, value);
        }
    }
}
