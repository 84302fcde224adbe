using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using BelbeTo.Core.Models;
using BelbeTo.Core.Models.Formatting;
using BelbeTo.Core.Services.Licensing;

namespace BelbeTo.Core.Services;

/// <summary>
/// Service for managing diagram context profiles stored per user and in an Enterprise library.
/// </summary>

public class DiagramContextProfileService
{
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    private const string EnterpriseSubfolderName = "DiagramProfiles";
    private readonly string _userProfilesPath;
    private readonly ILicenseManager _licenseManager;
    /// <summary>
    /// The cache key uses the default comparer, so it is case-sensitive while the listing in
    /// GetAvailableProfiles merges names case-insensitively.
    /// </summary>
    private readonly Dictionary<string, DiagramContextProfile> _cache = new();

    public DiagramContextProfileService() : this(licenseManager: null) { }

    public DiagramContextProfileService(ILicenseManager? licenseManager)
    {
        // Diagram style profiles are local user data (Local AppData), not Roaming.
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _userProfilesPath = Path.Combine(localAppData, "BelbeToMD", EnterpriseSubfolderName);
        _licenseManager = licenseManager ?? new LicenseManager();

        if (!Directory.Exists(_userProfilesPath))
        {
            Directory.CreateDirectory(_userProfilesPath);
        }

        // This runs on every construction but finishes at once after the first success, because
        // the marker file is written then.
        MigrateLegacyRoamingDiagramProfilesOnce();
    }

    /// <summary>
    /// Gets the user profiles directory path.
    /// </summary>
    public string UserProfilesPath => _userProfilesPath;

    /// <summary>
    /// Offline mirror location for diagram style profiles:
    /// <c>%LOCALAPPDATA%\BelbeToMD\EnterpriseMirror\DiagramProfiles</c>.
    /// </summary>
    private static string MirrorProfilesPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BelbeToMD", "EnterpriseMirror", EnterpriseSubfolderName);

    private bool IsEnterpriseLicensed()
    {
        // Any failure reading entitlements is treated as not Enterprise, which turns off every
        // shared-library path.
        try { return _licenseManager.CurrentEntitlements.LicenseType == LicenseType.Enterprise; }
        catch { return false; }
    }

    private string? GetEnterpriseProfilesPathIfConfigured()
    {
        if (!IsEnterpriseLicensed())
        {
            return null;
        }

        var shareRoot = EnterpriseStyleLibraryConfig.GetConfiguredRoot();
        return string.IsNullOrWhiteSpace(shareRoot) ? null : Path.Combine(shareRoot, EnterpriseSubfolderName);
    }

    /// <summary>
    /// Resolves the secondary profile tier. Returns the offline mirror when the
    /// Enterprise share is unreachable and the mirror is enabled; the bool flags that
    /// offline state.
    /// </summary>
    private (string? Path, bool Offline) GetSecondaryTier()
    {
        var enterprisePath = GetEnterpriseProfilesPathIfConfigured();
        if (enterprisePath is null)
        {
            return (null, false);
        }
        // The mirror is refreshed only while the share answers, so the offline copy never lags
        // behind a reachable share by more than the refresh throttle allows.
        if (EnterpriseShareAccess.TryDirectoryExists(enterprisePath))
        {
            if (EnterpriseStyleLibraryConfig.IsOfflineMirrorEnabled())
            {
                EnterpriseStyleMirrorSync.TryRefreshThrottled(enterprisePath, MirrorProfilesPath, "*.json");
            }
            return (enterprisePath, false);
        }
        // With the share unreachable and no mirror enabled, the caller sees no secondary tier at
        // all.
        return EnterpriseStyleLibraryConfig.IsOfflineMirrorEnabled()
            ? (MirrorProfilesPath, true)
            : (null, false);
    }

    private void MigrateLegacyRoamingDiagramProfilesOnce()
    {
        try
        {
            var marker = Path.Combine(_userProfilesPath, ".roaming-diagram-profiles-migrated");
            if (File.Exists(marker))
            {
                return;
            }

            var legacy = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "BelbeToMD",
                EnterpriseSubfolderName);
            if (Directory.Exists(legacy))
            {
                foreach (var file in Directory.GetFiles(legacy, "*.json"))
                {
                    var dest = Path.Combine(_userProfilesPath, Path.GetFileName(file));
                    // Files already present locally are never overwritten, so local edits win over
                    // legacy copies.
                    if (!File.Exists(dest))
                    {
                        File.Copy(file, dest);
                    }
                }
            }

            // The marker is written only if the copy loop finished; an exception leaves it absent,
            // so the migration is tried again on the next construction.
            File.WriteAllText(marker, DateTime.UtcNow.ToString("o"));
        }
        catch
        {
            // best-effort
        }
    }

    /// <summary>
    /// Gets list of available profile names (all tiers).
    /// </summary>
    public List<string> GetAvailableProfiles()
    {
        var profiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Enterprise library tier — the verified offline mirror while the share is down.
        var (secondaryDir, offline) = GetSecondaryTier();
        if (!string.IsNullOrWhiteSpace(secondaryDir))
        {
            // While offline, only files the mirror has verified are listed; unverified copies in
            // the mirror folder are ignored.
            if (offline)
            {
                foreach (var fileName in EnterpriseStyleMirrorSync.GetVerifiedFileNames(secondaryDir))
                {
                    if (fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                    {
                        profiles.Add(Path.GetFileNameWithoutExtension(fileName));
                    }
                }
            }
            else
            {
                foreach (var file in EnterpriseShareAccess.TryGetFiles(secondaryDir, "*.json"))
                {
                    profiles.Add(Path.GetFileNameWithoutExtension(file));
                }
            }
        }

        // Add user profiles (Local AppData)
        if (Directory.Exists(_userProfilesPath))
        {
            foreach (var file in Directory.GetFiles(_userProfilesPath, "*.json"))
            {
                profiles.Add(Path.GetFileNameWithoutExtension(file));
            }
        }

        // Names in both tiers appear once, since the set ignores case; ordering is by the default
        // culture comparer.
        return profiles.OrderBy(p => p).ToList();
    }

    /// <summary>
    /// Loads a diagram context profile by name.
    /// </summary>
    public DiagramContextProfile LoadProfile(string profileName)
    {
        if (string.IsNullOrWhiteSpace(profileName))
        {
            throw new ArgumentException("Profile name cannot be empty", nameof(profileName));
        }

        // Check cache first
        if (_cache.TryGetValue(profileName, out var cachedProfile))
        {
            cachedProfile.EnsureCatalogCoverage();
            return cachedProfile;
        }

        // Try user profiles first
        var userProfilePath = Path.Combine(_userProfilesPath, $"{profileName}.json");
        // The user tier is checked before the shared tier, so a local profile hides a shared one
        // with the same name.
        if (File.Exists(userProfilePath))
        {
            var profile = LoadFromFile(userProfilePath);
            profile.EnsureCatalogCoverage();
            _cache[profileName] = profile;
            return profile;
        }

        // Secondary tier — Enterprise share, or its verified offline mirror
        var (secondaryDir, offline) = GetSecondaryTier();
        if (!string.IsNullOrWhiteSpace(secondaryDir))
        {
            // Offline reads go through the verified-path lookup, which returns null for files the
            // mirror has not verified.
            var path = offline
                ? EnterpriseStyleMirrorSync.TryGetVerifiedMirrorPath(secondaryDir, $"{profileName}.json")
                : Path.Combine(secondaryDir, $"{profileName}.json");
            if (path is not null && File.Exists(path))
            {
                var profile = LoadFromFile(path);
                profile.EnsureCatalogCoverage();
                _cache[profileName] = profile;
                return profile;
            }
        }

        // The system defaults answer last, so a saved profile with the same name takes their place.
        var systemProfile = DiagramContextProfile.CreateAllSystemDefaults()
            .FirstOrDefault(p => string.Equals(p.ProfileName, profileName, StringComparison.OrdinalIgnoreCase));
        if (systemProfile != null)
        {
            systemProfile.EnsureCatalogCoverage();
            _cache[profileName] = systemProfile;
            return systemProfile;
        }

        throw new FileNotFoundException(
            $"Diagram context profile '{profileName}' not found in Local AppData or Enterprise library.");
    }

    /// <summary>
    /// Saves a profile. Enterprise-licensed users with a configured share save there first;
    /// if that write fails, the profile falls back to per-user Local AppData when allowed.
    /// </summary>
    public ProfileSaveLocation SaveProfile(DiagramContextProfile profile, bool allowLocalFallback = true, bool forceLocalOnly = false)
    {
        if (profile == null)
        {
            throw new ArgumentNullException(nameof(profile));
        }

        // Catalogue coverage is filled in before validation so the check runs on the same contents
        // that will be written.
        profile.EnsureCatalogCoverage();
        profile.IsSystemProfile = false; // Ensure user profiles are not marked as system

        var (valid, errors) = profile.Validate();
        if (!valid)
        {
            throw new InvalidOperationException($"Cannot save invalid profile: {string.Join(", ", errors)}");
        }

        profile.ModifiedDate = DateTime.UtcNow;
        var json = JsonSerializer.Serialize(profile, _jsonOptions);
        // forceLocalOnly skips the shared library entirely, so the result is Local and fallback
        // stays false.
        var enterprisePath = forceLocalOnly ? null : GetEnterpriseProfilesPathIfConfigured();
        var fallback = false;

        if (enterprisePath is not null)
        {
            try
            {
                // Shared-library write with version history.
                EnterpriseSharedWrite.WriteWithHistory(enterprisePath, $"{profile.ProfileName}.json", json);
                // Reachability is reset after a successful write so the next tier lookup probes
                // the share again.
                EnterpriseShareAccess.InvalidateReachability(enterprisePath);
                _cache[profile.ProfileName] = profile;
                return ProfileSaveLocation.EnterpriseShared;
            }
            catch (UnauthorizedAccessException) { fallback = true; }
            catch (DirectoryNotFoundException) { fallback = true; }
            catch (IOException) { fallback = true; }

            // Local storage is reached without a fallback flag when no share is configured, giving
            // Local rather than EnterpriseFallbackToLocal.
            if (fallback && !allowLocalFallback)
            {
                return ProfileSaveLocation.NotSaved;
            }
        }

        if (!Directory.Exists(_userProfilesPath))
        {
            Directory.CreateDirectory(_userProfilesPath);
        }

        var userProfilePath = Path.Combine(_userProfilesPath, $"{profile.ProfileName}.json");
        File.WriteAllText(userProfilePath, json);
        _cache[profile.ProfileName] = profile;
        return fallback ? ProfileSaveLocation.EnterpriseFallbackToLocal : ProfileSaveLocation.Local;
    }

    /// <summary>
    /// Resolves the on-disk path for a profile just written to the given save location.
    /// </summary>
    public string ResolveSavedPath(string profileName, ProfileSaveLocation location)
    {
        if (location == ProfileSaveLocation.EnterpriseShared)
        {
            // If the share is no longer configured when this is called, the local path is returned
            // even for EnterpriseShared.
            var enterprisePath = GetEnterpriseProfilesPathIfConfigured();
            if (enterprisePath != null)
            {
                return Path.Combine(enterprisePath, $"{profileName}.json");
            }
        }

        return Path.Combine(_userProfilesPath, $"{profileName}.json");
    }

    /// <summary>
    /// Deletes a user profile.
    /// </summary>
    public bool DeleteProfile(string profileName)
    {
        if (string.IsNullOrWhiteSpace(profileName))
        {
            return false;
        }

        var deleted = false;

        var userProfilePath = Path.Combine(_userProfilesPath, $"{profileName}.json");
        if (File.Exists(userProfilePath))
        {
            File.Delete(userProfilePath);
            _cache.Remove(profileName);
            deleted = true;
        }

        // The shared copy is deleted as well, without regard to reachability or mirror state; the
        // cache entry is removed whenever a file in either tier is deleted.
        var enterprisePath = GetEnterpriseProfilesPathIfConfigured();
        if (enterprisePath != null)
        {
            try
            {
                var enterpriseProfilePath = Path.Combine(enterprisePath, $"{profileName}.json");
                if (File.Exists(enterpriseProfilePath))
                {
                    File.Delete(enterpriseProfilePath);
                    _cache.Remove(profileName);
                    deleted = true;
                }
            }
            catch
            {
                // Best-effort only; local delete result takes priority.
            }
        }

        return deleted;
    }

    /// <summary>
    /// Checks if a user profile exists.
    /// </summary>
    public bool ProfileExists(string profileName)
    {
        if (string.IsNullOrWhiteSpace(profileName))
        {
            return false;
        }

        if (File.Exists(Path.Combine(_userProfilesPath, $"{profileName}.json")))
        {
            return true;
        }

        var (secondaryDir, offline) = GetSecondaryTier();
        if (string.IsNullOrWhiteSpace(secondaryDir))
        {
            return false;
        }
        // Online, a plain existence check on the share is enough; offline, the file must also be
        // verified by the mirror.
        if (!offline)
        {
            return File.Exists(Path.Combine(secondaryDir, $"{profileName}.json"));
        }
        return EnterpriseStyleMirrorSync.TryGetVerifiedMirrorPath(secondaryDir, $"{profileName}.json") != null;
    }

    /// <summary>
    /// Checks if a profile exists in the per-user Local AppData tier specifically (i.e. editable).
    /// </summary>
    public bool IsUserProfile(string profileName)
    {
        if (string.IsNullOrWhiteSpace(profileName))
        {
            return false;
        }

        return File.Exists(Path.Combine(_userProfilesPath, $"{profileName}.json"));
    }

    /// <summary>
    /// Gets the effective document context for a profile.
    /// </summary>
    public DocumentContext GetContextForProfile(string profileName)
    {
        var profile = LoadProfile(profileName);
        return profile.Context;
    }

    /// <summary>
    /// Gets enabled diagram types for a profile.
    /// </summary>
    public List<DiagramKind> GetEnabledDiagramTypes(string profileName)
    {
        var profile = LoadProfile(profileName);
        // Only types set to true are returned; types absent from the map are treated as disabled.
        return profile.EnabledDiagramTypes
            .Where(kvp => kvp.Value)
            .Select(kvp => kvp.Key)
            .ToList();
    }

    /// <summary>
    /// Clears the in-memory cache.
    /// </summary>
    public void ClearCache()
    {
        _cache.Clear();
    }

    /// <summary>
    /// Exports a profile to a JSON file.
    /// </summary>
    public void ExportProfile(DiagramContextProfile profile, string filePath)
    {
        if (profile == null)
        {
            throw new ArgumentNullException(nameof(profile));
        }

        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("File path cannot be empty", nameof(filePath));
        }

        var json = JsonSerializer.Serialize(profile, _jsonOptions);
        File.WriteAllText(filePath, json);
    }

    /// <summary>
    /// Imports a profile from a JSON file.
    /// </summary>
    public DiagramContextProfile ImportProfile(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("File path cannot be empty", nameof(filePath));
        }

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Profile file not found", filePath);
        }

        return LoadFromFile(filePath);
    }

    private DiagramContextProfile LoadFromFile(string filePath)
    {
        try
        {
            var json = File.ReadAllText(filePath);
            // The same options are used as when saving, so camel-case names and enums written as
            // strings read back correctly.
            var profile = JsonSerializer.Deserialize<DiagramContextProfile>(json, _jsonOptions);

            if (profile == null)
            {
                throw new InvalidOperationException($"Failed to deserialize profile from '{filePath}'");
            }

            return profile;
        }
        catch (Exception ex)
        {
            // Every read or parse failure, including the null result above, is rethrown as
            // InvalidOperationException with the file path and the original as inner exception.
            throw new InvalidOperationException($"Failed to load profile from '{filePath}': {ex.Message}", ex);
        }
    }
}
