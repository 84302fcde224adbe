/*
 * Builds a product name, a major.minor version and an optional build number from an assembly: the
 * one passed in, else the entry assembly, else the executing one. The version comes from the
 * assembly version when its major part is positive, else from the file product version, else
 * "1.0". The build number is tried in order: "build N" in the informational version, the same in
 * the file product version, then the fourth or third numeric part of the product version, then a
 * BuildNumber.txt file. Lookups that read files catch their exceptions and fall through to the
 * next source.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace BelbeTo.Core.Services;

/// <summary>
/// Resolves product name, major.minor version, and optional CI build number for chrome (title bar, status bar).
/// </summary>
public readonly record struct ProductVersionInfo(
    string ProductName,
    string VersionMajorMinor,
    int? BuildNumber);

public static class ProductVersionResolver
{
    /// <summary>
    /// Finds "build" in any case, optional whitespace, then digits. For example, "1.2.0+Build 57"
    /// gives 57 and "build123" gives 123.
    /// </summary>
    private static readonly Regex BuildRegex = new(
        @"(?i)build\s*(?<n>\d+)",
        RegexOptions.Compiled);

    public static ProductVersionInfo Resolve(Assembly? assembly = null)
    {
        var asm = assembly
                  ?? Assembly.GetEntryAssembly()
                  ?? Assembly.GetExecutingAssembly();

        var productName = asm.GetName().Name ?? "BelbeToMD";
        var versionMajorMinor = ResolveMajorMinorVersion(asm);
        var buildNumber = ResolveBuildNumber(asm) ?? ResolveBuildNumberFromBuildFile();

        return new ProductVersionInfo(productName, versionMajorMinor, buildNumber);
    }

    /// <summary>
    /// Formats version for display, including build when available.
    /// </summary>
    public static string FormatVersionWithBuild(ProductVersionInfo info)
    {
        // For example, version "2.3" with build 57 gives "2.3 (Build 57)"; without a build only
        // "2.3".
        return info.BuildNumber.HasValue
            ? $"{info.VersionMajorMinor} (Build {info.BuildNumber.Value})"
            : info.VersionMajorMinor;
    }

    private static string ResolveMajorMinorVersion(Assembly asm)
    {
        var version = asm.GetName().Version;
        if (version is { Major: > 0 })
        {
            return $"{version.Major}.{version.Minor}";
        }

        try
        {
            var info = FileVersionInfo.GetVersionInfo(asm.Location);
            var productVersion = info.ProductVersion;
            var parts = ParseNumericVersionParts(productVersion);
            // For example, the product version "2.3.1+abc" parses to [2, 3, 1] and gives "2.3".
            if (parts.Length >= 2)
            {
                return $"{parts[0]}.{parts[1]}";
            }
        }
        catch
        {
            // ignore
        }

        return "1.0";
    }

    private static int? ResolveBuildNumber(Assembly asm)
    {
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
        var fromAttr = ParseBuildFromInformationalVersion(info?.InformationalVersion);
        if (fromAttr.HasValue)
        {
            return fromAttr;
        }

        try
        {
            var fileInfo = FileVersionInfo.GetVersionInfo(asm.Location);
            var fromProduct = ParseBuildFromInformationalVersion(fileInfo.ProductVersion);
            if (fromProduct.HasValue)
            {
                return fromProduct;
            }

            var parts = ParseNumericVersionParts(fileInfo.ProductVersion);
            if (parts.Length >= 4 && parts[3] > 0)
            {
                return parts[3];
            }

            if (parts.Length >= 3 && parts[2] > 0)
            {
                return parts[2];
            }
        }
        catch
        {
            // ignore
        }

        return null;
    }

    /// <summary>
    /// Reads BuildNumber.txt from the output directory or up to two levels above it.
    /// </summary>
    private static int? ResolveBuildNumberFromBuildFile()
    {
        try
        {
            var baseDir = AppContext.BaseDirectory;
            // The base directory first, then one and two levels up; the first file with a positive
            // integer wins.
            var candidates = new[]
            {
                Path.Combine(baseDir, "BuildNumber.txt"),
                Path.Combine(baseDir, "..", "BuildNumber.txt"),
                Path.Combine(baseDir, "..", "..", "BuildNumber.txt"),
            };

            foreach (var candidate in candidates)
            {
                var path = Path.GetFullPath(candidate);
                if (!File.Exists(path))
                {
                    continue;
                }

                // Content is trimmed and must parse as a positive integer; otherwise the next
                // candidate is tried.
                if (int.TryParse(File.ReadAllText(path).Trim(), out var build) && build > 0)
                {
                    return build;
                }
            }
        }
        catch
        {
            // ignore
        }

        return null;
    }

    private static int[] ParseNumericVersionParts(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Array.Empty<int>();
        }

        // Drops "+metadata" and keeps leading numeric segments, stopping at the first that fails.
        // For example, "1.2-beta.3" gives [1].
        var core = value.Split('+')[0];
        var segments = core.Split('.', StringSplitOptions.RemoveEmptyEntries);
        var parsed = new List<int>();
        foreach (var segment in segments)
        {
            if (!int.TryParse(segment, out var n))
            {
                break;
            }

            parsed.Add(n);
        }

        return parsed.ToArray();
    }

    private static int? ParseBuildFromInformationalVersion(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var match = BuildRegex.Match(value);
        if (!match.Success)
        {
            return null;
        }

        // Digit runs too large for int fail TryParse and give null, as does zero.
        if (int.TryParse(match.Groups["n"].Value, out var build) && build > 0)
        {
            return build;
        }

        return null;
    }
}
