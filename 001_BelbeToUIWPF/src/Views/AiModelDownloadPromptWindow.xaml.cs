/*
 * Decides at startup whether to offer the AI model download, and shows that choice. ShouldPrompt
 * returns false in enterprise offline mode or when a "don't ask again" flag file exists under
 * local app data. If the flag exists only in the roaming app-data location, it is first copied
 * across. Otherwise it asks the downloader service whether the models are installed. Download
 * closes this prompt and opens the download window without blocking. Skip writes the flag only
 * when the checkbox is ticked.
 */
using System;
using System.IO;
using System.Windows;
using BelbeTo.Core.Services.AI;

namespace BelbeTo.UI.WPF.Views;

/// <summary>
/// Small prompt shown at startup when any AI model is missing.
/// Offers the user the choice to open the full download window now or defer.
/// </summary>
public partial class AiModelDownloadPromptWindow : Window
{
    /// <summary>
    /// Only whether this file exists matters; its content is just a timestamp.
    /// </summary>
    private static readonly string _skipFlagPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BelbeToMD", "ai-download-skipped.flag");

    public AiModelDownloadPromptWindow()
    {
        InitializeComponent();
    }

    /// <summary>Returns true when the app should show this dialog.</summary>
    public static bool ShouldPrompt()
    {
        // Never prompt for AI model download while in enterprise offline mode.
        try
        {
            // An exception while reading the license state is ignored, so the check goes on as if
            // offline mode were off.
            if (App.LicenseManager?.IsEnterpriseOfflineMode == true)
                return false;
        }
        catch { /* ignore */ }

        // Migrate flag from legacy ApplicationData -> LocalApplicationData if needed.
        if (!File.Exists(_skipFlagPath))
        {
            // A failed copy is ignored; the prompt then appears as if no flag had been set.
            try
            {
                var legacyPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "BelbeToMD", "ai-download-skipped.flag");
                if (File.Exists(legacyPath))
                {
                    var newDir = Path.GetDirectoryName(_skipFlagPath);
                    if (!string.IsNullOrEmpty(newDir)) Directory.CreateDirectory(newDir);
                    // Copy without overwrite is safe here because this branch runs only when the
                    // new path does not exist.
                    File.Copy(legacyPath, _skipFlagPath);
                }
            }
            catch { }
        }

        if (File.Exists(_skipFlagPath))
            return false;
        // Disposed when ShouldPrompt returns, through using var.
        using var downloader = new AiModelDownloaderService();
        return !downloader.AreModelsInstalled();
    }

    private void OnDownloadClicked(object sender, RoutedEventArgs e)
    {
        // The owner is read before Close, with the main window as a fallback, so the new window is
        // still attached to the main window.
        var owner = Owner ?? Application.Current.MainWindow;
        Close();
        try
        {
            var win = new AiModelDownloadWindow { Owner = owner };
            // Show rather than ShowDialog, so the download runs while the main window stays
            // usable.
            win.Show();
            win.Activate();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                "Could not open the AI model download window.\n\n" +
                ex.Message + (ex.InnerException != null ? "\n\n" + ex.InnerException.Message : string.Empty),
                "BelbeToMD — Download Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void OnSkipClicked(object sender, RoutedEventArgs e)
    {
        // The flag is saved only on Skip; choosing Download never suppresses future prompts.
        SaveSkipFlagIfRequested();
        Close();
    }

    private void SaveSkipFlagIfRequested()
    {
        if (DontAskAgainCheckBox.IsChecked == true)
        {
            try
            {
                var dir = Path.GetDirectoryName(_skipFlagPath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                // Round-trip "o" format in UTC; ShouldPrompt never reads the content back.
                File.WriteAllText(_skipFlagPath, DateTime.UtcNow.ToString("o"));
            }
            catch { /* ignore */ }
        }
    }
}
