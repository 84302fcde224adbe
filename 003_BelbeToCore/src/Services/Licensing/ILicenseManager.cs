namespace BelbeTo.Core.Services.Licensing;

/// <summary>
/// The user's licence state and the actions that change it.
/// </summary>
public interface ILicenseManager
{
    Entitlements CurrentEntitlements { get; }
    bool IsPro { get; }
    bool HasEnterpriseLicenseFile { get; }
    string EnterpriseLicenseFilePath { get; }
    bool IsEnterpriseOfflineMode { get; }
    Task<LicenseFile?> LoadLicenseAsync();
    Task SaveLicenseAsync(LicenseFile license);
    Task ClearLicenseAsync();
    bool NeedsEnterpriseDomainPrompt();
    Task EnsureLicenseStateAsync();
    Task<(bool Success, string Message)> TryActivateEnterpriseLicenseFileAsync(string companyDomain);
    Task<LicenseActivationResult> ValidateLicenseKeyAsync(string key);
}

/// <summary>
/// Checks licence keys against the licence server.
/// </summary>
public interface ILicenseValidator
{
    Task<LicenseActivationResult> ValidateLicenseKeyAsync(string licenseKey);
    Task<LicenseInfo> GetLicenseInfoAsync();
    Task ClearLicenseAsync();
}
