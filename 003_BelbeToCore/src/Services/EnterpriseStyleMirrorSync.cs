using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace BelbeTo.Core.Services;

/// <summary>
/// Optional local mirror of the enterprise style catalogue so templates and themes
/// stay available when the shared drive is unreachable (field laptop, off-VPN).
///
/// The mirror is a read cache, not a source of truth: every mirrored file is
/// hashed into a manifest on refresh, and a cached file is only trusted when its
/// hash still matches. A corrupted or tampered mirror fails closed.
/// </summary>
internal class MirrorManifestEntry
{
    /// <summary>
    /// Names are compared case-insensitively throughout, matching the cache dictionaries.
    /// </summary>
    public string FileName { get; set; } = string.Empty;
    /// <summary>
    /// Uppercase hex from Convert.ToHexString, compared case-insensitively on read.
    /// </summary>
    public string Sha256 { get; set; } = string.Empty;
    public long Size { get; set; }
    public DateTime LastSyncedUtc { get; set; }
}

internal class MirrorManifest
{
    public List<MirrorManifestEntry> Files { get; set; } = new();
    public DateTime LastSyncedUtc { get; set; }
}

public static class EnterpriseStyleMirrorSync
{
    private const string ManifestFileName = "_mirror.manifest.json";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private static readonly TimeSpan RefreshThrottle = TimeSpan.FromMinutes(5);

    // Keyed per source directory, mirror directory and pattern so refreshing
    // one catalogue never suppresses another.
    private static readonly Dictionary<string, DateTime> LastRefreshAttemptUtcByKey =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly object ThrottleLock = new();

    /// <summary>
    /// Refreshes the mirror at most once per <see cref="RefreshThrottle"/> per
    /// source directory - no full copy from shared storage on every catalogue load.
    /// </summary>
    public static void TryRefreshThrottled(string sourceDirectory, string mirrorDirectory, string searchPattern = "*.json")
    {
        // The raw strings are joined, so the same directory spelled differently (trailing slash,
        // relative form) gets its own throttle entry.
        var key = $"{sourceDirectory}|{mirrorDirectory}|{searchPattern}";
        lock (ThrottleLock)
        {
            if (LastRefreshAttemptUtcByKey.TryGetValue(key, out var last) &&
                DateTime.UtcNow - last < RefreshThrottle)
            {
                return;
            }

            // The attempt time is stamped before refreshing, so a failed or empty refresh still
            // blocks retries for the full five minutes.
            LastRefreshAttemptUtcByKey[key] = DateTime.UtcNow;
        }

        TryRefresh(sourceDirectory, mirrorDirectory, searchPattern);
    }

    /// <summary>
    /// Best-effort refresh of the mirror from the shared store. Never throws:
    /// a refresh that cannot complete leaves the previous manifest in place, and
    /// any file whose hash no longer matches it fails verification.
    /// </summary>
    public static void TryRefresh(string sourceDirectory, string mirrorDirectory, string searchPattern = "*.json")
    {
        try
        {
            // An unreachable source returns before touching the mirror, so the previous mirror and
            // manifest stay usable offline.
            if (!Directory.Exists(sourceDirectory))
            {
                return;
            }

            Directory.CreateDirectory(mirrorDirectory);

            // An unreadable or corrupt manifest starts fresh; mirrored files missing from it then
            // fail verification until copied again.
            var manifest = LoadManifest(mirrorDirectory) ?? new MirrorManifest();
            var byName = new Dictionary<string, MirrorManifestEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in manifest.Files)
            {
                byName[entry.FileName] = entry;
            }

            // Files deleted from the source are never removed from the manifest or mirror; they
            // stay verifiable from the earlier copy.
            foreach (var sourcePath in Directory.GetFiles(sourceDirectory, searchPattern))
            {
                var fileName = Path.GetFileName(sourcePath);
                var bytes = File.ReadAllBytes(sourcePath);
                // The hash is taken over the bytes read once, which are also the bytes written, so
                // the manifest matches the mirrored file even if the source changes meanwhile.
                var hash = ComputeHash(bytes);

                var destination = Path.Combine(mirrorDirectory, fileName);
                var temp = Path.Combine(mirrorDirectory, $".{fileName}.tmp-{Guid.NewGuid():N}");
                File.WriteAllBytes(temp, bytes);
                // Each file is replaced by rename, so a reader never sees a half-written mirror
                // copy.
                File.Move(temp, destination, overwrite: true);

                byName[fileName] = new MirrorManifestEntry
                {
                    FileName = fileName,
                    Sha256 = hash,
                    Size = bytes.Length,
                    LastSyncedUtc = DateTime.UtcNow,
                };
            }

            // The manifest is written only after every file is copied; a failure partway leaves
            // the old manifest, whose hashes no longer match the newly replaced files, so they
            // fail verification.
            manifest.Files = new List<MirrorManifestEntry>(byName.Values);
            manifest.LastSyncedUtc = DateTime.UtcNow;
            SaveManifest(mirrorDirectory, manifest);
        }
        catch
        {
            // best-effort - mirror quality is never a hard failure
        }
    }

    /// <summary>
    /// Returns the local mirror path for <paramref name="fileName"/> only when the
    /// manifest records it AND its current hash still matches. Any mismatch (missing
    /// file, corruption, tampering) fails closed and returns null.
    /// </summary>
    public static string? TryGetVerifiedMirrorPath(string mirrorDirectory, string fileName)
    {
        try
        {
            var path = Path.Combine(mirrorDirectory, fileName);
            if (!File.Exists(path))
            {
                return null;
            }

            // The manifest is reloaded and the file rehashed on every call, so verifying n files
            // costs n manifest parses.
            var manifest = LoadManifest(mirrorDirectory);
            var entry = manifest?.Files.Find(f => string.Equals(f.FileName, fileName, StringComparison.OrdinalIgnoreCase));
            if (entry is null)
            {
                return null;
            }

            var currentHash = ComputeHash(File.ReadAllBytes(path));
            return string.Equals(currentHash, entry.Sha256, StringComparison.OrdinalIgnoreCase)
                ? path
                : null;
        }
        catch
        {
            return null;
        }
    }

    public static IReadOnlyList<string> GetVerifiedFileNames(string mirrorDirectory)
    {
        // A missing or unreadable manifest yields an empty list, not an error.
        var manifest = LoadManifest(mirrorDirectory);
        if (manifest is null)
        {
            return Array.Empty<string>();
        }

        var verified = new List<string>();
        foreach (var entry in manifest.Files)
        {
            if (TryGetVerifiedMirrorPath(mirrorDirectory, entry.FileName) is not null)
            {
                verified.Add(entry.FileName);
            }
        }

        return verified;
    }

    /// <summary>
    /// Null when there is no manifest yet.
    /// </summary>
    public static DateTime? GetLastSyncedUtc(string mirrorDirectory) => LoadManifest(mirrorDirectory)?.LastSyncedUtc;

    private static MirrorManifest? LoadManifest(string mirrorDirectory)
    {
        try
        {
            var manifestPath = Path.Combine(mirrorDirectory, ManifestFileName);
            if (!File.Exists(manifestPath))
            {
                return null;
            }

            return JsonSerializer.Deserialize<MirrorManifest>(File.ReadAllText(manifestPath), JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    private static void SaveManifest(string mirrorDirectory, MirrorManifest manifest)
    {
        var manifestPath = Path.Combine(mirrorDirectory, ManifestFileName);
        var json = JsonSerializer.Serialize(manifest, JsonOptions);
        // Written directly, not via temp and rename; a torn write makes LoadManifest return null
        // and every file reads as unverified.
        File.WriteAllText(manifestPath, json);
    }

    private static string ComputeHash(byte[] bytes)
    {
        return Convert.ToHexString(SHA256.HashData(bytes));
    }
}
