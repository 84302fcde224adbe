namespace BelbeTo.Core.Services.Licensing;

/// <summary>
/// Licence tiers.
/// </summary>
public enum LicenseType
{
    Free,
    Pro,
    Enterprise
}
