using System.Windows;
using BelbeTo.Core.Services.Licensing;
using BelbeTo.UI.WPF.Resources;

namespace BelbeTo.UI.WPF.Views;

/// <summary>
/// Prompt for the entitled company domain on an offline Enterprise kit. The value is
/// only a pre-check; the signed license file carries the authoritative domain.
/// </summary>
public partial class EnterpriseDomainDialog : Window
{
    /// <summary>The normalized domain typed by the user, or null if cancelled.</summary>
    public string? EnteredDomain { get; private set; }

    public EnterpriseDomainDialog()
    {
        InitializeComponent();
        // Focus is set in the constructor so the user can type as soon as the dialog opens.
        DomainTextBox.Focus();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Input is normalized before the check, so text that normalizes to empty or blank is
        // rejected as invalid.
        var normalized = KeygenLicenseFileValidator.NormalizeDomain(DomainTextBox.Text);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ErrorText.Text = Strings.ErrorInvalidCompanyDomain;
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        EnteredDomain = normalized;
        // Setting DialogResult already closes a modal dialog, so ShowDialog returns true with
        // EnteredDomain filled in.
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
