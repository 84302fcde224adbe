namespace BelbeTo.Core.Services;

/// <summary>
/// Where a profile ended up when it was saved.
/// </summary>
public enum ProfileSaveLocation
{
    NotSaved,
    Local,
    LocalStyles,
    UserLocal,
    LocalFallback,
    EnterpriseShared,
    EnterpriseOfficeFolder,
    EnterpriseFallbackToLocal,
    Failed
}

/// <summary>
/// Where the enterprise style library path was configured.
/// </summary>
public enum EnterpriseStyleLibrarySource
{
    None,
    Settings,
    UserSettings,
    EnvironmentVariable,
    InstalledConfig,
    ProgramDataSeed
}

/// <summary>
/// What the current user can do with the enterprise style share.
/// </summary>
public enum EnterpriseStyleAccessStatus
{
    NotConfigured,
    Unreachable,
    ReadOnly,
    ReadWrite
}
