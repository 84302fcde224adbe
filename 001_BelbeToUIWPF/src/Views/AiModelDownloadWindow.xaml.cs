using System;
using System.Windows;
using BelbeTo.Core.Services.AI;
using BelbeTo.UI.WPF.ViewModels;

namespace BelbeTo.UI.WPF.Views;

public partial class AiModelDownloadWindow : Window
{
    private readonly AiModelDownloaderService _downloader;
    private readonly AiModelDownloadViewModel _viewModel;

    public AiModelDownloadWindow()
    {
        InitializeComponent();
        _downloader = new AiModelDownloaderService();
        _viewModel = new AiModelDownloadViewModel(_downloader);
        DataContext = _viewModel;
        Loaded += OnWindowLoaded;
        Closed += OnWindowClosed;
    }

    /// <summary>
    /// async void: every exception must be caught here, or it reaches the dispatcher handler.
    /// </summary>
    private async void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Blocks download even when opened from outside the startup prompt, which has its own
            // offline check.
            if (App.LicenseManager?.IsEnterpriseOfflineMode == true)
            {
                System.Windows.MessageBox.Show(
                    this,
                    "Enterprise offline licensing is active. AI models must be installed with the enterprise model installer; online download is disabled.",
                    "Enterprise Offline Mode",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                Close();
                return;
            }

            await _viewModel.StartAsync();

            // If all downloads succeeded, notify the main window so it can update
            // the engine selector without requiring user to restart.
            if (_viewModel.IsComplete)
            {
                if (Application.Current?.MainWindow?.DataContext is MainViewModel mvm)
                    mvm.RefreshLocalAiDiagramAvailability();
            }
        }
        catch (Exception ex)
        {
            // Surface unexpected binding/command failures so the operator sees a cause
            // instead of a silent second prompt.
            System.Windows.MessageBox.Show(
                this,
                "Installing AI models failed.\n\n" + ex.Message + (ex.InnerException != null ? "\n\n" + ex.InnerException.Message : string.Empty),
                "BelbeToMD — Model Installation",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        // The downloader is disposed on close, so the window cannot be shown again.
        _downloader.Dispose();

        // Refresh the main window's local AI diagram availability in case
        // models were installed while the app is running.
        if (Application.Current?.MainWindow?.DataContext is MainViewModel vm)
            vm.RefreshLocalAiDiagramAvailability();
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
