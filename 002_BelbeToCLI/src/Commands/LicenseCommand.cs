/*
 * Implements the license subcommands: showing status, activating a key and deactivating. Each
 * method builds its own LicenseManager, works through it and writes coloured console output.
 * Success maps to exit code 0, and any caught exception is printed in red and returns 1. Status
 * reads both the stored license and the manager's current entitlements. Activation passes the key
 * to ValidateLicenseKeyAsync and relays its result, and deactivation clears a stored Pro license.
 */
using BelbeTo.Core.Services.Licensing;
using System;
using System.Threading.Tasks;

namespace BelbeTo.CLI.Commands;

/// <summary>
/// Implements license management CLI commands.
/// </summary>
public static class LicenseCommand
{
    /// <summary>
    /// Shows current license status and tier information.
    /// </summary>
    public static async Task<int> ShowStatusAsync()
    {
        try
        {
            var licenseManager = new LicenseManager();
            // The enterprise license file note is printed before the stored license is loaded, so
            // it appears above the status banner.
            if (licenseManager.HasEnterpriseLicenseFile)
            {
                Console.WriteLine("License file: license.lic present (Enterprise entitlements active for CLI).");
            }

            var license = await licenseManager.LoadLicenseAsync();
            // CurrentEntitlements is read only after LoadLicenseAsync has completed; the tier text
            // and the feature list below both come from it.
            var entitlements = licenseManager.CurrentEntitlements;

            Console.WriteLine();
            Console.WriteLine("═══════════════════════════════════════");
            Console.WriteLine("  License Status");
            Console.WriteLine("═══════════════════════════════════════");
            Console.WriteLine();

            // Pro details need both Pro entitlements and a loaded license object; every other
            // combination falls to the Free branch below.
            if (entitlements.LicenseType == LicenseType.Pro && license != null)
            {
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("Tier: Pro");
                Console.ResetColor();
                Console.WriteLine($"Customer: {license.CustomerName ?? "N/A"}");
                Console.WriteLine($"Email: {license.Email}");
                Console.WriteLine($"Product Version: {license.ProductVersion ?? "N/A"}");
                Console.WriteLine($"Activated: {license.ActivationDate:yyyy-MM-dd}");
                // A null ExpiryDate means the license has no end and is shown as "Never"; both
                // dates use the yyyy-MM-dd format.
                Console.WriteLine($"Expires: {(license.ExpiryDate.HasValue ? license.ExpiryDate.Value.ToString("yyyy-MM-dd") : "Never")}");
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("Tier: Free");
                Console.ResetColor();

                if (LicenseManager.IsLicenseExpired(license, DateTime.UtcNow))
                {
                    // The ! operators assume that a true result from IsLicenseExpired means
                    // license and its ExpiryDate are both set; otherwise the exception reaches the
                    // catch and the command returns 1.
                    Console.WriteLine($"Previous Pro license expired: {license!.ExpiryDate!.Value:yyyy-MM-dd}");
                }
            }

            Console.WriteLine();
            Console.WriteLine("Features:");
            // A null limit means no cap and prints "Unlimited"; a value such as 10 prints as "10".
            Console.WriteLine($"  Files per session: {(entitlements.MaxFilesPerSession.HasValue ? entitlements.MaxFilesPerSession.Value.ToString() : "Unlimited")}");
            Console.WriteLine($"  AI diagrams per document: {(entitlements.MaxDiagramsPerDocument.HasValue ? entitlements.MaxDiagramsPerDocument.Value.ToString() : "Unlimited")}");
            Console.WriteLine($"  Mermaid diagrams rendered per document: {(entitlements.MaxMermaidRendersPerDocument.HasValue ? entitlements.MaxMermaidRendersPerDocument.Value.ToString() : "Unlimited")}");
            // These two lines test for any tier other than Free, not specifically for Pro.
            Console.WriteLine($"  PDF export: {(entitlements.LicenseType != LicenseType.Free ? "Available" : "Requires Pro")}");
            Console.WriteLine($"  Custom format profiles and training: {(entitlements.LicenseType != LicenseType.Free ? "Available" : "Requires Pro")}");

            if (entitlements.LicenseType == LicenseType.Free)
            {
                Console.WriteLine();
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.WriteLine("Upgrade to Pro for unlimited files per session!");
                Console.WriteLine("Visit: https://docwriter.example/buy/pro");
                Console.ResetColor();
            }

            Console.WriteLine();
            Console.WriteLine("═══════════════════════════════════════");
            Console.WriteLine();

            return 0;
        }
        catch (Exception ex)
        {
            // The colour is reset after the message so the terminal does not stay red.
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine($"Error loading license status: {ex.Message}");
            Console.ResetColor();
            return 1;
        }
    }

    /// <summary>
    /// Activates a Pro license with a license key.
    /// </summary>
    public static async Task<int> ActivateAsync(string key)
    {
        try
        {
            Console.WriteLine();
            Console.WriteLine("Validating license key...");

            var licenseManager = new LicenseManager();
            var result = await licenseManager.ValidateLicenseKeyAsync(key);

            if (!result.Success)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("Error: License key validation failed.");
                // A blank message from the validator is replaced with a generic hint, and the code
                // line is printed only when the result carries a non-blank code.
                Console.WriteLine(string.IsNullOrWhiteSpace(result.Message) ? "Please check your key and internet connection." : result.Message);
                if (!string.IsNullOrWhiteSpace(result.Code))
                {
                    Console.WriteLine($"Code: {result.Code}");
                }
                Console.ResetColor();
                return 1;
            }

            Console.ForegroundColor = ConsoleColor.Green;
            // A non-blank message from the validator replaces the default success text.
            Console.WriteLine(string.IsNullOrWhiteSpace(result.Message) ? "Pro license activated successfully!" : result.Message);
            Console.ResetColor();
            Console.WriteLine();
            Console.WriteLine("Run 'BelbeToMD-cli license status' to view details.");
            Console.WriteLine();

            return 0;
        }
        catch (Exception ex)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine($"Error activating license: {ex.Message}");
            Console.ResetColor();
            return 1;
        }
    }

    /// <summary>
    /// Deactivates the current license and reverts to Free tier.
    /// </summary>
    public static async Task<int> DeactivateAsync()
    {
        try
        {
            var licenseManager = new LicenseManager();
            var license = await licenseManager.LoadLicenseAsync();

            // Deactivation checks the stored license's own LicenseType rather than the
            // entitlements, and returns 0 when there is nothing to clear, so repeating the command
            // still succeeds.
            if (license == null || license.LicenseType != LicenseType.Pro)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("No Pro license is currently active.");
                Console.ResetColor();
                return 0;
            }

            // ClearLicenseAsync runs only for a stored Pro license; an exception from it is
            // reported by the catch and returns 1.
            await licenseManager.ClearLicenseAsync();

            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("✓ License deactivated. Reverted to Free tier.");
            Console.ResetColor();
            Console.WriteLine();

            return 0;
        }
        catch (Exception ex)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine($"Error deactivating license: {ex.Message}");
            Console.ResetColor();
            return 1;
        }
    }
}
