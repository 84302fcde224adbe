/*
 * Holds the per-document state shown in a training document list: file details, influence level,
 * processing status, error text and a quality score. Each notifying setter raises PropertyChanged
 * for itself and for the read-only text, icon or weight properties derived from it, so bindings on
 * those refresh. The event is raised even when the value is unchanged.
 */
using System.ComponentModel;
using BelbeTo.Core.Models.AI;

namespace BelbeTo.UI.WPF.ViewModels
{
    /// <summary>
    /// ViewModel for a training document in the UI.
    /// </summary>
    public class TrainingDocumentViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// A new document starts as Pending until processing moves it on.
        /// </summary>
        private DocumentStatus _status = DocumentStatus.Pending;
        private string? _errorMessage;
        private double _qualityScore;

        public event PropertyChangedEventHandler? PropertyChanged;

        public string FilePath { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public long FileSizeBytes { get; set; }

        /// <summary>
        /// Influence level for this document's conventions.
        /// </summary>
        public DocumentInfluenceLevel InfluenceLevel
        {
            get => _influenceLevel;
            set
            {
                _influenceLevel = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(InfluenceLevel)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Weight)));
            }
        }
        /// <summary>
        /// Defaults to Normal, so a new document has a weight of 1.0.
        /// </summary>
        private DocumentInfluenceLevel _influenceLevel = DocumentInfluenceLevel.Normal;
        
        /// <summary>
        /// Weight value for sorting/priority (Higher=2, Normal=1, Lower=0.5)
        /// </summary>
        public double Weight => InfluenceLevel switch
        {
            DocumentInfluenceLevel.Higher => 2.0,
            DocumentInfluenceLevel.Lower => 0.5,
            _ => 1.0
        };

        public TrainingDocument? SessionDocument { get; set; }

        public DocumentStatus Status
        {
            get => _status;
            set
            {
                _status = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusText)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusIcon)));
            }
        }

        public string? ErrorMessage
        {
            get => _errorMessage;
            set
            {
                _errorMessage = value;
                // Only ErrorMessage itself is announced, since nothing here derives from it.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ErrorMessage)));
            }
        }

        public double QualityScore
        {
            get => _qualityScore;
            set
            {
                _qualityScore = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(QualityScore)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(QualityScoreText)));
            }
        }

        /// <summary>
        /// Status values outside the listed cases map to "Unknown" here and to "HelpCircle" in
        /// StatusIcon.
        /// </summary>
        public string StatusText => Status switch
        {
            DocumentStatus.Pending => "Pending",
            DocumentStatus.Extracting => "Extracting...",
            DocumentStatus.Completed => "Completed",
            DocumentStatus.Failed => "Failed",
            DocumentStatus.Skipped => "Skipped",
            _ => "Unknown"
        };

        public string StatusIcon => Status switch
        {
            DocumentStatus.Pending => "Clock",
            DocumentStatus.Extracting => "Loading",
            DocumentStatus.Completed => "Check",
            DocumentStatus.Failed => "AlertCircle",
            DocumentStatus.Skipped => "MinusCircle",
            _ => "HelpCircle"
        };

        public string FileSizeText
        {
            get
            {
                // Uses binary units: under 1024 bytes the raw count is shown, under 1024 squared
                // kilobytes with one decimal, otherwise megabytes. For example, 1536 bytes shows
                // as 1.5 KB and 3145728 as 3.0 MB.
                if (FileSizeBytes < 1024) return $"{FileSizeBytes} B";
                if (FileSizeBytes < 1024 * 1024) return $"{FileSizeBytes / 1024.0:F1} KB";
                return $"{FileSizeBytes / (1024.0 * 1024.0):F1} MB";
            }
        }

        /// <summary>
        /// Zero or negative scores show "-". Other scores are formatted as a whole percent in the
        /// current culture, so 0.853 shows as about 85 percent.
        /// </summary>
        public string QualityScoreText => QualityScore > 0 ? $"{QualityScore:P0}" : "-";
    }
}
