/*
 * Builds the About dialog. It formats the product version with the shared version resolver and
 * shows it in the window title, heading and product line. It then loads a third-party notices text
 * file from the application folder into a text box. When that file is missing or cannot be read,
 * the box shows a localized message instead. Hyperlink clicks open in the system's default
 * handler.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Navigation;
using BelbeTo.Core.Services;
using BelbeTo.UI.WPF.Services;

namespace BelbeTo.UI.WPF.Views;

/// <summary>
/// About dialog: product version, Solletro copyright, and the bundled third-party
/// notices reflecting the packages actually shipping in this build.
/// </summary>
public partial class AboutWindow : Window
{
    private const string CompanyName = "Solletro, Inc.";
    private const string ProductCopyright = "Copyright 2024-2026 Solletro, Inc.";

    /// <summary>
    /// Worked out once, next to the executable, so the notices must be shipped in the install
    /// folder.
    /// </summary>
    private static readonly string ThirdPartyNoticesPath = Path.Combine(
        AppDomain.CurrentDomain.BaseDirectory,
        "BelbeToMD_THIRD_PARTY_NOTICES.txt");

    public AboutWindow()
    {
        InitializeComponent();

        var ver = ProductVersionResolver.Resolve(System.Reflection.Assembly.GetExecutingAssembly());
        var displayVer = ProductVersionResolver.FormatVersionWithBuild(ver);
        var productLine = $"BelbeToMD {displayVer}";

        Title = $"About {productLine}";
        TitleTextBlock.Text = $"About {productLine}";
        ProductValueTextBlock.Text = $"{productLine}  ({ProductCopyright})";

        // Called after InitializeComponent, because it writes into NoticesTextBox.
        LoadThirdPartyNotices();
    }

    private void LoadThirdPartyNotices()
    {
        try
        {
            // A missing file is treated as a normal case: the message shows the expected path and
            // nothing is logged.
            if (!File.Exists(ThirdPartyNoticesPath))
            {
                NoticesTextBox.Text =
                    BelbeTo.UI.WPF.Resources.Strings.AboutNoticesFileMissing
                    + Environment.NewLine
                    + ThirdPartyNoticesPath;
                return;
            }

            NoticesTextBox.Text = File.ReadAllText(ThirdPartyNoticesPath);
        }
        catch (Exception ex)
        {
            // Read failures such as access or encoding errors are logged, and the exception
            // message is shown in place of the notices.
            LoggingService.Instance.Error($"Failed to read third-party notices from '{ThirdPartyNoticesPath}': {ex.Message}", ex);
            NoticesTextBox.Text =
                BelbeTo.UI.WPF.Resources.Strings.AboutNoticesLoadFailed
                + Environment.NewLine
                + ex.Message;
        }
    }

    private void CompanyLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute lets the shell open the URI with its default handler; Handled stops the
        // Hyperlink from also trying to navigate itself.
        Process.Start(new ProcessStartInfo { FileName = e.Uri.AbsoluteUri, UseShellExecute = true });
        e.Handled = true;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
