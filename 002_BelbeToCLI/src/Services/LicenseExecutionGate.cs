/*
 * Turns stored license state into entitlements and a printed banner for CLI commands. ResolveAsync
 * checks for an enterprise license file first. Otherwise it loads the cached license and derives
 * the status through CreateStatus, which takes the clock as a parameter. RequireProFeature then
 * lets a command refuse a feature unless the status is Pro or Enterprise.
 */
using BelbeTo.Core.Services.Licensing;

namespace BelbeTo.CLI.Services;

/// <summary>
/// Resolves CLI license entitlements for conversion and batch commands.
/// </summary>
public static class LicenseExecutionGate
{
    /// <summary>Loads license state and prints the license banner.</summary>
    public static async Task<LicenseExecutionStatus> ResolveAsync(
        Action<string> writeInfo,
        Action<string> writeWarning)
    {
        var gate = new LicenseManager();

        // An enterprise license file short-circuits: no cached license is loaded, License stays
        // null and expiry is reported as false.
        if (gate.HasEnterpriseLicenseFile)
        {
            writeInfo("License: Enterprise (license.lic).");
            return new LicenseExecutionStatus(null, Entitlements.Enterprise(), isExpired: false);
        }

        var license = await gate.LoadLicenseAsync();
        var status = CreateStatus(license, DateTime.UtcNow);

        // Expiry is checked before the Pro branch, so an expired license gets the warning rather
        // than the Pro banner.
        if (status.IsExpired)
        {
            writeWarning("The cached Pro license has expired. Running in Free tier mode.");
        }
        else if (status.IsPro)
        {
            // The displayed name falls back from the customer name to the email, then to a generic
            // label.
            writeInfo($"License: Pro ({license?.CustomerName ?? license?.Email ?? "Licensed customer"}).");
        }
        else
        {
            writeWarning("License: Free tier. Run 'BelbeToMD-cli license status' for limits or 'BelbeToMD-cli license activate <key>' to activate Pro.");
        }

        return status;
    }

    /// <summary>Builds status from a loaded license (also usable in tests).</summary>
    public static LicenseExecutionStatus CreateStatus(LicenseFile? license, DateTime utcNow)
    {
        // Expiry is recorded separately from the choice of entitlements, so ResolveAsync can warn
        // about it on its own.
        var isExpired = LicenseManager.IsLicenseExpired(license, utcNow);
        // An active license maps to Enterprise entitlements when its type is Enterprise and to Pro
        // otherwise; an inactive one gets Free.
        var entitlements = LicenseManager.IsActiveProLicense(license, utcNow)
            ? license?.LicenseType == LicenseType.Enterprise
                ? Entitlements.Enterprise()
                : Entitlements.Pro()
            : Entitlements.Free();

        return new LicenseExecutionStatus(license, entitlements, isExpired);
    }

    /// <summary>Writes an error and returns false when a Pro feature is requested without an active license.</summary>
    public static bool RequireProFeature(LicenseExecutionStatus status, string featureName, Action<string> writeError)
    {
        if (status.IsPro)
        {
            return true;
        }

        writeError($"{featureName} requires a Pro license. Activate one with 'BelbeToMD-cli license activate <key>' or place license.lic under %LOCALAPPDATA%\\BelbeToMD\\.");
        return false;
    }
}

public sealed class LicenseExecutionStatus
{
    public LicenseExecutionStatus(LicenseFile? license, Entitlements entitlements, bool isExpired)
    {
        License = license;
        Entitlements = entitlements;
        IsExpired = isExpired;
    }

    public LicenseFile? License { get; }

    public Entitlements Entitlements { get; }

    public bool IsExpired { get; }

    /// <summary>
    /// Derived from the entitlements rather than the license, so an enterprise license file with no
    /// cached license still counts as Pro.
    /// </summary>
    public bool IsPro => Entitlements.LicenseType == LicenseType.Pro
        || Entitlements.LicenseType == LicenseType.Enterprise;
}
