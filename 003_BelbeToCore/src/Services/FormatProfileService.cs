using System.Text.Json;
using System.Text.Json.Serialization;
using BelbeTo.Core.Models.Formatting;
using BelbeTo.Core.Services.Licensing;

namespace BelbeTo.Core.Services;

/// <summary>
/// Finds, loads and saves document format profiles. A name is looked up in the user's folder
/// first, then in the Enterprise style library (Enterprise licence with a configured share), then
/// in the system folder shipped with the program, then among the built-in profiles. Profiles are
/// stored as <c>{name}.json</c>; a captured branding template is stored beside it.
/// </summary>
public class FormatProfileService
{
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    private const string EnterpriseSubfolderName = "Formats";

    private static readonly (string Key, Func<DocumentFormatProfile> Create)[] BuiltInProfiles =
    {
        ("Standard", DocumentFormatProfile.CreateStandard),
        ("Minimal", DocumentFormatProfile.CreateMinimal),
        ("Business", DocumentFormatProfile.CreateBusiness),
        ("Marketing", DocumentFormatProfile.CreateMarketing),
        ("Technical", DocumentFormatProfile.CreateTechnical),
        ("ExecutiveSummary", DocumentFormatProfile.CreateExecutiveSummary)
    };

    private readonly string _systemProfilesPath;
    private readonly string _userProfilesPath;
    private readonly ILicenseManager _licenseManager;
    private readonly Dictionary<string, DocumentFormatProfile> _cache = new(StringComparer.OrdinalIgnoreCase);

    public FormatProfileService() : this(null, null, null) { }

    /// <summary>
    /// Null or empty paths fall back to the "Formats" folder beside the program and
    /// %LOCALAPPDATA%\BelbeToMD\Formats.
    /// </summary>
    public FormatProfileService(string? systemPath, string? userPath, ILicenseManager? licenseManager)
    {
        _systemProfilesPath = string.IsNullOrWhiteSpace(systemPath)
            ? Path.Combine(AppContext.BaseDirectory, EnterpriseSubfolderName)
            : systemPath;
        _userProfilesPath = string.IsNullOrWhiteSpace(userPath)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelbeToMD", EnterpriseSubfolderName)
            : userPath;
        _licenseManager = licenseManager ?? new LicenseManager();
    }

    private string? GetEnterpriseProfilesPathIfConfigured()
    {
        try
        {
            if (_licenseManager.CurrentEntitlements.LicenseType != LicenseType.Enterprise)
            {
                return null;
            }
        }
        catch
        {
            return null;
        }

        var shareRoot = EnterpriseStyleLibraryConfig.GetConfiguredRoot();
        return string.IsNullOrWhiteSpace(shareRoot) ? null : Path.Combine(shareRoot, EnterpriseSubfolderName);
    }

    // Folders in lookup order: user, Enterprise share, system.
    private IEnumerable<string> ProfileFolders()
    {
        yield return _userProfilesPath;
        var enterprisePath = GetEnterpriseProfilesPathIfConfigured();
        if (enterprisePath != null && EnterpriseShareAccess.TryDirectoryExists(enterprisePath))
        {
            yield return enterprisePath;
        }
        yield return _systemProfilesPath;
    }

    private string? FindProfileFile(string profileName) =>
        ProfileFolders()
            .Select(folder => Path.Combine(folder, $"{profileName}.json"))
            .FirstOrDefault(File.Exists);

    private static Func<DocumentFormatProfile>? FindBuiltIn(string profileName) =>
        BuiltInProfiles
            .Where(p => p.Key.Equals(profileName, StringComparison.OrdinalIgnoreCase)
                || p.Create().Name.Equals(profileName, StringComparison.OrdinalIgnoreCase))
            .Select(p => p.Create)
            .FirstOrDefault();

    /// <summary>
    /// Names of every profile: the built-in ones first, then the saved ones in name order.
    /// </summary>
    public List<string> GetAvailableProfiles()
    {
        var names = BuiltInProfiles.Select(p => p.Key).ToList();
        var saved = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in ProfileFolders().Where(Directory.Exists))
        {
            foreach (var file in EnterpriseShareAccess.TryGetFiles(folder, "*.json"))
            {
                saved.Add(Path.GetFileNameWithoutExtension(file));
            }
        }

        names.AddRange(saved.Where(name => !names.Contains(name, StringComparer.OrdinalIgnoreCase)));
        return names;
    }

    /// <summary>
    /// Loads every available profile; one that fails to load is left out.
    /// </summary>
    public List<DocumentFormatProfile> GetAllProfiles()
    {
        var profiles = new List<DocumentFormatProfile>();
        foreach (var name in GetAvailableProfiles())
        {
            try { profiles.Add(LoadProfile(name)); }
            catch (Exception ex) { LoggerFactory.Instance.Warn($"[FormatProfiles] Skipped '{name}': {ex.Message}"); }
        }
        return profiles;
    }

    /// <summary>
    /// Loads a profile by name. An unknown name throws <see cref="FileNotFoundException"/>.
    /// </summary>
    public DocumentFormatProfile LoadProfile(string profileName)
    {
        if (string.IsNullOrWhiteSpace(profileName))
        {
            throw new ArgumentException("Profile name cannot be empty", nameof(profileName));
        }

        if (_cache.TryGetValue(profileName, out var cached))
        {
            return cached;
        }

        DocumentFormatProfile profile;
        var path = FindProfileFile(profileName);
        if (path != null)
        {
            profile = JsonSerializer.Deserialize<DocumentFormatProfile>(File.ReadAllText(path), _jsonOptions)
                ?? throw new InvalidOperationException($"Failed to deserialize format profile from '{path}'");
        }
        else
        {
            var create = FindBuiltIn(profileName)
                ?? throw new FileNotFoundException($"Format profile '{profileName}' not found.");
            profile = create();
        }

        _cache[profileName] = profile;
        return profile;
    }

    public bool ProfileExists(string profileName) =>
        !string.IsNullOrWhiteSpace(profileName)
        && (FindProfileFile(profileName) != null || FindBuiltIn(profileName) != null);

    /// <summary>
    /// The branding template saved with a profile, or null when it has none.
    /// </summary>
    public byte[]? LoadBrandingTemplateBytes(string profileName)
    {
        if (string.IsNullOrWhiteSpace(profileName))
        {
            return null;
        }

        var path = FindProfileFile(profileName);
        if (path == null)
        {
            return null;
        }

        var templateFileName = LoadProfile(profileName).Branding?.TemplateFileName;
        if (string.IsNullOrWhiteSpace(templateFileName))
        {
            return null;
        }

        var templatePath = Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileName(templateFileName));
        return File.Exists(templatePath) ? File.ReadAllBytes(templatePath) : null;
    }

    /// <summary>
    /// Saves a profile under its name. With an Enterprise share configured it is written there
    /// (EnterpriseOfficeFolder), and a failed write returns Failed so the caller can offer a
    /// local copy; forceLocal writes the user's folder instead (LocalFallback), and
    /// removeSharedCopy then deletes the shared file of that name. Without a share it goes to the
    /// user's folder (LocalStyles). With overwrite false an existing name is left alone (NotSaved).
    /// </summary>
    public ProfileSaveLocation SaveProfile(
        DocumentFormatProfile profile,
        byte[]? brandingTemplateBytes = null,
        bool overwrite = true,
        bool forceLocal = false,
        bool removeSharedCopy = false)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (string.IsNullOrWhiteSpace(profile.Name))
        {
            throw new ArgumentException("Profile name cannot be empty", nameof(profile));
        }

        var validation = profile.Validate();
        if (!validation.IsValid)
        {
            throw new InvalidOperationException($"Cannot save invalid profile: {string.Join(", ", validation.Errors)}");
        }

        if (!overwrite && ProfileExists(profile.Name))
        {
            return ProfileSaveLocation.NotSaved;
        }

        profile.ModifiedDate = DateTime.UtcNow;
        if (brandingTemplateBytes != null && profile.Branding != null)
        {
            profile.Branding.TemplateFileName = $"{profile.Name}.branding.docx";
        }
        var json = JsonSerializer.Serialize(profile, _jsonOptions);

        var enterprisePath = GetEnterpriseProfilesPathIfConfigured();
        if (enterprisePath != null && !forceLocal)
        {
            try
            {
                EnterpriseSharedWrite.WriteWithHistory(enterprisePath, $"{profile.Name}.json", json);
                if (brandingTemplateBytes != null && profile.Branding != null)
                {
                    EnterpriseSharedWrite.WriteWithHistory(enterprisePath, profile.Branding.TemplateFileName, brandingTemplateBytes);
                }
                EnterpriseShareAccess.InvalidateReachability(enterprisePath);
                _cache[profile.Name] = profile;
                return ProfileSaveLocation.EnterpriseOfficeFolder;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                LoggerFactory.Instance.Warn($"[FormatProfiles] Could not write '{profile.Name}' to the Enterprise library: {ex.Message}");
                return ProfileSaveLocation.Failed;
            }
        }

        Directory.CreateDirectory(_userProfilesPath);
        File.WriteAllText(Path.Combine(_userProfilesPath, $"{profile.Name}.json"), json);
        if (brandingTemplateBytes != null && profile.Branding != null)
        {
            File.WriteAllBytes(Path.Combine(_userProfilesPath, profile.Branding.TemplateFileName), brandingTemplateBytes);
        }

        if (removeSharedCopy && enterprisePath != null)
        {
            try { File.Delete(Path.Combine(enterprisePath, $"{profile.Name}.json")); }
            catch { /* A read-only share keeps its copy; the local one is found first. */ }
        }

        _cache[profile.Name] = profile;
        return forceLocal ? ProfileSaveLocation.LocalFallback : ProfileSaveLocation.LocalStyles;
    }

    /// <summary>
    /// Saves a renamed profile, carrying over the branding template saved under its old name.
    /// </summary>
    public ProfileSaveLocation SaveProfileAs(
        DocumentFormatProfile profile,
        string oldName,
        byte[]? brandingTemplateBytes = null,
        bool forceLocal = false,
        bool removeSharedCopy = false) =>
        SaveProfile(profile, brandingTemplateBytes ?? LoadBrandingTemplateBytes(oldName), overwrite: true, forceLocal, removeSharedCopy);

    /// <summary>
    /// Deletes a saved profile from the user's folder and the Enterprise library; built-in and
    /// system profiles stay.
    /// </summary>
    public bool DeleteProfile(string profileName)
    {
        if (string.IsNullOrWhiteSpace(profileName))
        {
            return false;
        }

        var folders = new List<string> { _userProfilesPath };
        var enterprisePath = GetEnterpriseProfilesPathIfConfigured();
        if (enterprisePath != null)
        {
            folders.Add(enterprisePath);
        }

        var deleted = false;
        foreach (var folder in folders)
        {
            try
            {
                var path = Path.Combine(folder, $"{profileName}.json");
                if (File.Exists(path))
                {
                    File.Delete(path);
                    deleted = true;
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                LoggerFactory.Instance.Warn($"[FormatProfiles] Could not delete '{profileName}' in {folder}: {ex.Message}");
            }
        }

        _cache.Remove(profileName);
        return deleted;
    }

    public void ClearCache() => _cache.Clear();

    /// <summary>
    /// The file a profile was just written to, for the given save result.
    /// </summary>
    public string ResolveSavedPath(string profileName, ProfileSaveLocation location)
    {
        var enterprisePath = location == ProfileSaveLocation.EnterpriseOfficeFolder
            ? GetEnterpriseProfilesPathIfConfigured()
            : null;
        return Path.Combine(enterprisePath ?? _userProfilesPath, $"{profileName}.json");
    }
}
