/*
 * Works out where the enterprise style library lives, which source supplied that path, and whether
 * the offline mirror is switched on, and caches the combined answer under a lock. Every public
 * getter goes through Resolve, so the root, its source and the mirror flag always come from the
 * same resolution. InvalidateCache forces the next getter to read the environment and settings
 * files again. A missing or unparsable settings file becomes null, and resolution moves on to the
 * next source.
 */
using System;
using System.IO;
using System.Text.Json;

namespace BelbeTo.Core.Services;

/// <summary>
/// Store-first configuration for the enterprise style catalogue on shared
/// storage. BelbeTo ships no company branding: every pointer into the
/// shared store lives in a settings file and is read here.
///
/// Precedence:
///   1. <c>BELBETOMD_STYLE_ROOT</c> environment variable
///   2. per-user   - %LOCALAPPDATA%\BelbeToMD\settings.json
///   3. fleet seed - %ProgramData%\BelbeToMD\settings.json
///
/// The per-user file wins, so an individual can override the fleet seed.
/// Changes take effect on the next catalogue probe (cached for a few seconds,
/// not for the life of the process) - no restart needed.
/// </summary>
public static class EnterpriseStyleLibraryConfig
{
    private const string EnvironmentVariableName = "BELBETOMD_STYLE_ROOT";
    private const string PathPropertyName = "EnterpriseStyleLibraryPath";
    private const string MirrorPropertyName = "EnableOfflineStyleMirror";

    private static readonly string UserSettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BelbeToMD", "settings.json");

    private static readonly string ProgramDataSettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "BelbeToMD", "settings.json");

    /// <summary>
    /// Settings edits appear after at most five seconds, or on the very next call after
    /// InvalidateCache.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(5);

    private static readonly object CacheLock = new();
    /// <summary>
    /// Null means nothing is cached yet; _cachedAtUtc is only read when this is non-null.
    /// </summary>
    private static (string? Root, EnterpriseStyleLibrarySource Source, bool OfflineMirrorEnabled)? _cached;
    private static DateTime _cachedAtUtc;

    public static string? GetConfiguredRoot() => GetConfiguredRootWithSource().Root;

    /// <summary>
    /// The flag comes from the same resolution as the root, so which file supplies it depends on
    /// where the root came from (see ResolveUncached).
    /// </summary>
    public static bool IsOfflineMirrorEnabled() => Resolve().OfflineMirrorEnabled;

    public static (string? Root, EnterpriseStyleLibrarySource Source) GetConfiguredRootWithSource()
    {
        var resolved = Resolve();
        return (resolved.Root, resolved.Source);
    }

    public static void InvalidateCache()
    {
        lock (CacheLock)
        {
            _cached = null;
        }
    }

    /// <summary>
    /// The check and the uncached resolve both run inside the lock, so other callers wait while the
    /// files are read and do not read them twice. For example, a call at 0s reads the files, a call
    /// at 3s gets the cached tuple, and a call at 6s reads the files again.
    /// </summary>
    private static (string? Root, EnterpriseStyleLibrarySource Source, bool OfflineMirrorEnabled) Resolve()
    {
        lock (CacheLock)
        {
            if (_cached is not null && DateTime.UtcNow - _cachedAtUtc < CacheTtl)
            {
                return _cached.Value;
            }

            var resolved = ResolveUncached();
            _cached = resolved;
            _cachedAtUtc = DateTime.UtcNow;
            return resolved;
        }
    }

    private static (string? Root, EnterpriseStyleLibrarySource Source, bool OfflineMirrorEnabled) ResolveUncached()
    {
        try
        {
            var fromEnv = Environment.GetEnvironmentVariable(EnvironmentVariableName);
            if (!string.IsNullOrWhiteSpace(fromEnv))
            {
                // With the environment override, the flag still comes from the settings files: the
                // user file first, then ProgramData, else false. The ?? operator only skips a
                // null, so an explicit false in the user file beats true in ProgramData.
                var mirror = TryReadBoolProperty(UserSettingsPath, MirrorPropertyName)
                    ?? TryReadBoolProperty(ProgramDataSettingsPath, MirrorPropertyName)
                    ?? false;
                return (fromEnv.Trim(), EnterpriseStyleLibrarySource.EnvironmentVariable, mirror);
            }
        }
        catch
        {
            // fall through
        }

        // If the user file exists but its path is absent, blank or not a string, resolution falls
        // to the fleet file. Any mirror flag in the user file is then ignored, because the fleet
        // branch reads the flag from ProgramData only.
        var userPath = TryReadStringProperty(UserSettingsPath, PathPropertyName);
        if (!string.IsNullOrWhiteSpace(userPath))
        {
            var mirror = TryReadBoolProperty(UserSettingsPath, MirrorPropertyName) ?? false;
            return (userPath.Trim(), EnterpriseStyleLibrarySource.UserSettings, mirror);
        }

        var fleetPath = TryReadStringProperty(ProgramDataSettingsPath, PathPropertyName);
        if (!string.IsNullOrWhiteSpace(fleetPath))
        {
            var mirror = TryReadBoolProperty(ProgramDataSettingsPath, MirrorPropertyName) ?? false;
            return (fleetPath.Trim(), EnterpriseStyleLibrarySource.ProgramDataSeed, mirror);
        }

        // No source gave a non-blank path, so there is no root and the mirror is off.
        return (null, EnterpriseStyleLibrarySource.None, false);
    }

    /// <summary>
    /// Each call opens and parses the file again, so ResolveUncached can parse one file twice, once
    /// for the path and once for the flag. A non-string value returns null, just like a missing
    /// file.
    /// </summary>
    private static string? TryReadStringProperty(string filePath, string propertyName)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return null;
            }

            using var stream = File.OpenRead(filePath);
            using var document = JsonDocument.Parse(stream);
            if (TryGetPropertyCaseInsensitive(document.RootElement, propertyName, out var element) &&
                element.ValueKind == JsonValueKind.String)
            {
                return element.GetString();
            }
        }
        catch
        {
            // Missing or unreadable settings files are benign - caller falls back.
        }

        return null;
    }

    private static bool? TryReadBoolProperty(string filePath, string propertyName)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return null;
            }

            using var stream = File.OpenRead(filePath);
            using var document = JsonDocument.Parse(stream);
            // Only JSON true or false count; a string "true" or the number 1 gives null, and the
            // caller falls back.
            if (TryGetPropertyCaseInsensitive(document.RootElement, propertyName, out var element) &&
                element.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                return element.GetBoolean();
            }
        }
        catch
        {
            // Missing or unreadable settings files are benign - caller falls back.
        }

        return null;
    }

    /// <summary>
    /// Property names match ignoring case and the first match in document order wins, so a file
    /// holding both "enterpriseStyleLibraryPath" and "EnterpriseStyleLibraryPath" uses the earlier
    /// one. A root that is not a JSON object is treated as having no properties.
    /// </summary>
    private static bool TryGetPropertyCaseInsensitive(JsonElement root, string propertyName, out JsonElement value)
    {
        if (root.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in root.EnumerateObject())
            {
                if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }
}
