using System;
using System.Threading.Tasks;
using BelbeTo.Core.Services.AI;

namespace BelbeTo.UI.WPF.ViewModels
{
    /// <summary>
    /// Drives the AI model download window: fetches the manifest, downloads the models and shows
    /// the downloader's progress messages.
    /// </summary>
    public class AiModelDownloadViewModel : BaseViewModel
    {
        private readonly AiModelDownloaderService _downloader;
        private string _statusMessage = "Fetching the model list…";
        private bool _isComplete;

        public AiModelDownloadViewModel(AiModelDownloaderService downloader)
        {
            _downloader = downloader;
        }

        public string StatusMessage
        {
            get => _statusMessage;
            private set => SetProperty(ref _statusMessage, value);
        }

        public bool IsComplete
        {
            get => _isComplete;
            private set => SetProperty(ref _isComplete, value);
        }

        /// <summary>
        /// Downloads every required model file; a manifest that cannot be fetched is shown as the
        /// status and leaves IsComplete false.
        /// </summary>
        public async Task StartAsync()
        {
            var (manifest, error) = await _downloader.FetchManifestAsync();
            if (manifest is null)
            {
                StatusMessage = error ?? "The model list could not be read.";
                return;
            }

            // Progress<T> posts each report to the UI thread; the downloader's last report says it is done.
            var progress = new Progress<AiDownloadProgressState>(state => StatusMessage = state.StatusMessage);
            await _downloader.DownloadAllAsync(manifest, progress);
            IsComplete = true;
        }
    }
}
