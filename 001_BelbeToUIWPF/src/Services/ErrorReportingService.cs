/*
 * Shows an error report dialog, either after an exception or on demand. Both entry points claim a
 * static flag so that only one report runs at a time across all instances, and a call made while
 * one is open returns without doing anything. Each asks the diagnostics service for an analysis,
 * then shows ErrorReportDialog with the summary and attachments, falling back to a message box if
 * that fails. Continuations may leave the UI thread, so every dialog goes through InvokeOnUiAsync.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using BelbeTo.Core.Services;
using BelbeTo.UI.WPF.Resources;
using BelbeTo.UI.WPF.Views;

namespace BelbeTo.UI.WPF.Services;

public class ErrorReportingService
{
    private static int _isShowing;
    private readonly SupportSettings _settings;
    private readonly ErrorDiagnosticsService _diagService = new(null, null);

    public ErrorReportingService()
    {
        _settings = SupportSettings.Load();
    }

    public async Task HandleExceptionAsync(Exception ex, string? activity = null)
    {
        // Exchange returns the old value, so 1 means another report is already in progress. The
        // finally block resets the flag even when analysis or the dialog throws.
        if (Interlocked.Exchange(ref _isShowing, 1) == 1) return;
        try
        {
            var result = await _diagService.AnalyzeExceptionAsync(
                ex, activity, _settings.IncludeLogsByDefault, null, CancellationToken.None).ConfigureAwait(false);
            await ShowReportDialogAsync(result).ConfigureAwait(false);
        }
        catch (Exception guardEx)
        {
            await ShowMessageOnUiAsync(
                string.Format(Strings.ErrorReportUnrecoverable, ex.Message, guardEx.Message),
                Strings.ErrorReportTitleInfo,
                MessageBoxButton.OK,
                MessageBoxImage.Error).ConfigureAwait(false);
        }
        finally { Interlocked.Exchange(ref _isShowing, 0); }
    }

    public async Task AnalyzeRecentAsync(bool openLogFile = false)
    {
        if (Interlocked.Exchange(ref _isShowing, 1) == 1) return;
        try
        {
            // The newest log is opened before analysis starts, and failure to open it is ignored.
            if (openLogFile) TryOpenLatestLogFile();

            var result = await _diagService.AnalyzeRecentAsync(
                _settings.IncludeLogsByDefault, null, CancellationToken.None).ConfigureAwait(false);
            await ShowReportDialogAsync(result).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await ShowMessageOnUiAsync(
                string.Format(Strings.ErrorReportPrepareFailed, ex.Message),
                Strings.ErrorReportPrepareFailedTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Warning).ConfigureAwait(false);
        }
        finally { Interlocked.Exchange(ref _isShowing, 0); }
    }

    private static void TryOpenLatestLogFile()
    {
        try
        {
            var logDir = LoggingService.Instance.GetLogDirectory();
            if (!Directory.Exists(logDir)) return;
            var latest = Directory.GetFiles(logDir, "*.log", SearchOption.TopDirectoryOnly)
                .Select(p => new FileInfo(p))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault();
            if (latest == null) return;
            Process.Start(new ProcessStartInfo(latest.FullName) { UseShellExecute = true });
        }
        catch { /* non-fatal */ }
    }

    private Task ShowReportDialogAsync(ErrorDiagnosticsResult result)
        => InvokeOnUiAsync(() =>
        {
            var owner = Application.Current?.MainWindow;
            var dlg = new ErrorReportDialog(_settings, result.Summary, result.Attachments);
            // A hidden main window is not used as owner; the dialog is then shown without one.
            if (owner is { IsVisible: true })
                dlg.Owner = owner;
            dlg.ShowDialog();
        });

    private static Task ShowMessageOnUiAsync(string message, string caption, MessageBoxButton buttons, MessageBoxImage icon)
        => InvokeOnUiAsync(() =>
        {
            var owner = Application.Current?.MainWindow;
            if (owner is { IsVisible: true })
                MessageBox.Show(owner, message, caption, buttons, icon);
            else
                MessageBox.Show(message, caption, buttons, icon);
        });

    private static Task InvokeOnUiAsync(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no application dispatcher, or when already on the UI thread, the action runs
        // synchronously and its exceptions reach the caller. Otherwise it is queued at Normal
        // priority, and the returned task completes once it has run.
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }
        return dispatcher.InvokeAsync(action, System.Windows.Threading.DispatcherPriority.Normal).Task;
    }
}
