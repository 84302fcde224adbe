using System;
using System.Collections.Generic;
using System.IO;

namespace BelbeTo.Core.Services;

/// <summary>
/// Low-level access primitives for enterprise file shares. Enterprise shares
/// hang or stall for tens of seconds when unreachable;
/// <see cref="TryDirectoryExists"/> and <see cref="TryGetFiles"/> never propagate,
/// so callers can treat "missing share" and "empty share" identically.
/// </summary>
public static class EnterpriseShareAccess
{
    /// <summary>
    /// Thirty seconds bounds how stale a cached answer can get; TestAccess and
    /// InvalidateReachability bypass it when a fresh probe is wanted.
    /// </summary>
    private static readonly TimeSpan ReachabilityTtl = TimeSpan.FromSeconds(30);

    // Positive AND negative cache. Both outcomes are expensive (an unavailable
    // share can stall the calling thread), so a negative answer must not be
    // re-probed on every read.
    private static readonly Dictionary<string, (bool Exists, DateTime CheckedAtUtc)> ReachabilityCache =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly object Lock = new();

    public static bool TryDirectoryExists(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // The lock covers only the cache lookup and update, never the Directory.Exists probe, so
        // one slow share does not block readers of other paths.
        lock (Lock)
        {
            if (ReachabilityCache.TryGetValue(path, out var cached) &&
                DateTime.UtcNow - cached.CheckedAtUtc < ReachabilityTtl)
            {
                return cached.Exists;
            }
        }

        // Two threads that miss together may both probe the same path; the later result simply
        // overwrites the earlier one.
        bool exists;
        try
        {
            exists = Directory.Exists(path);
        }
        catch
        {
            // Any exception counts as "not there" and is cached like a real miss, so a faulting
            // path is not re-probed until the TTL runs out.
            exists = false;
        }

        lock (Lock)
        {
            ReachabilityCache[path] = (exists, DateTime.UtcNow);
        }

        return exists;
    }

    /// <summary>
    /// Unlike TryDirectoryExists this is never cached, so each call touches the share; a blank
    /// directory, a missing one and a failed listing all give an empty array.
    /// </summary>
    public static string[] TryGetFiles(string directory, string searchPattern)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            return Array.Empty<string>();
        }

        try
        {
            return Directory.Exists(directory)
                ? Directory.GetFiles(directory, searchPattern)
                : Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Clears cached advice for a path so the next probe re-tests the share.
    /// Does nothing when the path is null or blank.
    /// </summary>
    public static void InvalidateReachability(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        lock (Lock)
        {
            ReachabilityCache.Remove(path);
        }
    }

    /// <summary>
    /// Probes whether a UNC root is reachable and writable. The only reliable
    /// test on a file share is an actual write; a directory listing can succeed
    /// over a read-only mount (see <see cref="EnterpriseStyleAccessStatus.ReadOnly"/>).
    /// </summary>
    public static EnterpriseStyleAccessStatus TestAccess(string? rootPath, string subfolder)
    {
        if (string.IsNullOrWhiteSpace(rootPath))
        {
            return EnterpriseStyleAccessStatus.NotConfigured;
        }

        // Always re-probe on an explicit access test, never cached advice.
        InvalidateReachability(rootPath);
        // The cache was just cleared, so this check always runs a live Directory.Exists.
        if (!TryDirectoryExists(rootPath))
        {
            return EnterpriseStyleAccessStatus.Unreachable;
        }

        try
        {
            var probeDir = Path.Combine(rootPath, subfolder);
            Directory.CreateDirectory(probeDir);

            // A random GUID name keeps concurrent probes from different machines or users from
            // colliding on one file.
            var probeFile = Path.Combine(probeDir, $".belbeto-write-test-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(probeFile, string.Empty);
            File.Delete(probeFile);

            return EnterpriseStyleAccessStatus.ReadWrite;
        }
        catch (UnauthorizedAccessException)
        {
            // Denied or failing writes on a reachable root are reported as read-only, not
            // unreachable, because the root itself exists.
            return EnterpriseStyleAccessStatus.ReadOnly;
        }
        catch (IOException)
        {
            return EnterpriseStyleAccessStatus.ReadOnly;
        }
        catch
        {
            // Other failures, such as an invalid path or an empty subfolder, are treated as
            // unreachable.
            return EnterpriseStyleAccessStatus.Unreachable;
        }
    }
}
