/*
 * Shows the current license tier and lets the user activate a key, deactivate, or open checkout in
 * the browser, all through the injected ILicenseManager. Activation and deactivation call the
 * manager, set a changed flag and then reload the status, which switches between the activation
 * and deactivation panels. When the Close button is clicked, that flag becomes the DialogResult,
 * so the caller learns whether the license changed. A single text element is used for both status
 * and error messages.
 */
using System;
using BelbeTo.Core.Services.Licensing;
using System.Windows;

namespace BelbeTo.UI.WPF.Views;

/// <summary>
/// Dialog for Pro license activation
/// Allows user to enter license key and view activation status
/// </summary>
public partial class LicenseDialog : Window
{
    private readonly ILicenseManager _licenseManager;
    /// <summary>
    /// This is set only after a successful activation or deactivation and is read by the Close
    /// button.
    /// </summary>
    private bool _licenseChanged;

    public LicenseDialog(ILicenseManager licenseManager)
    {
        InitializeComponent();
        _licenseManager = licenseManager;
        LoadLicenseStatus();
    }

    /// <summary>
    /// This is async void, called from the constructor and after each change. Every exception is
    /// caught here, because none could reach the caller.
    /// </summary>
    private async void LoadLicenseStatus()
    {
        try
        {
            // The manager's state is awaited first so CurrentEntitlements is up to date before the
            // tier is read.
            await _licenseManager.EnsureLicenseStateAsync();
            var ents = _licenseManager.CurrentEntitlements;
            // Pro and Enterprise both count as activated; any other license type is shown as
            // "Free" with the activation panel.
            var isActivated = ents.LicenseType == LicenseType.Pro || ents.LicenseType == LicenseType.Enterprise;

            var tier = ents.LicenseType switch
            {
                LicenseType.Pro => "Pro",
                LicenseType.Enterprise => "Enterprise",
                _ => "Free"
            };
            CurrentTierText.Text = "Current Tier: " + tier;

            if (isActivated)
            {
                ActivationPanel.Visibility = Visibility.Collapsed;
                DeactivationPanel.Visibility = Visibility.Visible;
            }
            else
            {
                ActivationPanel.Visibility = Visibility.Visible;
                DeactivationPanel.Visibility = Visibility.Collapsed;

                // When an enterprise license file exists but the tier is not activated, the text
                // explains why key activation is blocked. It reads differently depending on
                // whether the domain prompt is still needed, and it gives the file path.
                if (_licenseManager.HasEnterpriseLicenseFile)
                {
                    if (_licenseManager.NeedsEnterpriseDomainPrompt())
                    {
                        ShowError(
                            "An enterprise license.lic was found but is not fully activated yet. " +
                            "Close this dialog and enter your company email domain when prompted, or replace the file if it is invalid. " +
                            "Online Pro key activation is disabled while this file exists." +
                            Environment.NewLine +
                            _licenseManager.EnterpriseLicenseFilePath);
                    }
                    else
                    {
                        ShowError(
                            "An enterprise license.lic is present on this PC. Online Pro key activation is disabled until that file is removed or renamed." +
                            Environment.NewLine +
                            _licenseManager.EnterpriseLicenseFilePath);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            ShowError("Failed to load license: " + ex.Message);
        }
    }

    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        var licenseKey = LicenseKeyTextBox.Text?.Trim();

        if (string.IsNullOrEmpty(licenseKey))
        {
            ShowError("Please enter a license key.");
            return;
        }

        // The error text element doubles as a progress message while the key is validated.
        ErrorText.Text = "Validating license key...";
        ErrorText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
        ErrorText.Visibility = Visibility.Visible;

        try
        {
            var activation = await _licenseManager.ValidateLicenseKeyAsync(licenseKey);

            if (!activation.Success)
            {
                // The manager's own message is preferred, with a generic hint when it is blank.
                ShowError(string.IsNullOrWhiteSpace(activation.Message)
                    ? "License validation failed. Please check your key and internet connection."
                    : activation.Message);
                return;
            }

            _licenseChanged = true;
            ErrorText.Visibility = Visibility.Collapsed;
            MessageBox.Show(
                string.IsNullOrWhiteSpace(activation.Message) ? "Pro license activated successfully!" : activation.Message,
                "Success",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // The panels are rebuilt from the manager rather than set here, so the view follows
            // the stored state.
            LoadLicenseStatus();
        }
        catch (Exception ex)
        {
            ShowError("Activation failed: " + ex.Message);
        }
    }

    private async void DeactivateButton_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            "Are you sure you want to deactivate your Pro license?\n\n" +
            "You will revert to the Free tier (5 files per session).",
            "Confirm Deactivation",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Any answer other than Yes leaves the license untouched.
        if (result != MessageBoxResult.Yes)
            return;

        try
        {
            // The flag is set only if clearing succeeds, so a failed deactivation does not report
            // a change.
            await _licenseManager.ClearLicenseAsync();
            _licenseChanged = true;

            MessageBox.Show(
                "License deactivated. Reverted to Free tier.",
                "Deactivated",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            LoadLicenseStatus();
        }
        catch (Exception ex)
        {
            ShowError("Deactivation failed: " + ex.Message);
        }
    }

    private void ProceedToCheckoutButton_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute is needed for a URL to open in the default browser on .NET Core and
        // later.
        const string checkoutUrl = "https://shop.example/software/markdown-viewer/buy-now";

        try
        {
            // Open checkout URL in default browser
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = checkoutUrl,
                UseShellExecute = true
            });

            // Show helpful message
            MessageBox.Show(
                "You will now be redirected to our secure checkout.\n\n" +
                "After completing your purchase:\n" +
                "1. Your license key will be emailed to you\n" +
                "2. Copy the key and paste it in the activation field below\n\n" +
                "Thank you for supporting BelbeToMD!",
                "Proceeding to Checkout",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // Focus the license key textbox for easy pasting
            LicenseKeyTextBox.Focus();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Failed to open checkout: {ex.Message}",
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // A window closed some other way, such as its title bar, does not pass through here.
        DialogResult = _licenseChanged;
        Close();
    }

    /// <summary>
    /// The foreground is set on every call so status and error messages look the same.
    /// </summary>
    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
        ErrorText.Visibility = Visibility.Visible;
    }
}
