/*
 * Changes the host's default style on request by running, in order, a caller check, input
 * validation and a catalog lookup, then writing the resolved style to the settings file, reloading
 * the live settings and checking that the new style took effect. Every outcome comes back as a
 * DefaultsUpdateResult carrying an HTTP status and either the new defaults or an error code and
 * message, which ToProblem turns into a problem body. A static lock makes the write, reload and
 * check one step per process, so concurrent requests cannot interleave.
 */
using System;
using System.IO;
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using BelbeTo.Api.Configuration;
using BelbeTo.Api.Models;
using BelbeTo.Core.Services.Networking;

namespace BelbeTo.Api.Services;

/// <summary>
/// Outcome of an attempted host defaults change.
/// </summary>
public sealed class DefaultsUpdateResult
{
    public bool Success { get; init; }

    public string? Code { get; init; }

    public string? Message { get; init; }

    /// <summary>
    /// HTTP status for the response: 200 on success, otherwise 400, 403, 404 or 500 depending on
    /// where the update stopped.
    /// </summary>
    public int StatusCode { get; init; }

    public DefaultsResponse? Defaults { get; init; }

    public static DefaultsUpdateResult Succeeded(DefaultsResponse defaults)
    {
        return new DefaultsUpdateResult
        {
            Success = true,
            StatusCode = StatusCodes.Status200OK,
            Defaults = defaults,
        };
    }

    public static DefaultsUpdateResult Failed(int statusCode, string code, string message)
    {
        return new DefaultsUpdateResult
        {
            Success = false,
            StatusCode = statusCode,
            Code = code,
            Message = message,
        };
    }

    /// <summary>
    /// Falls back to the code "error" and an empty message when they are unset, as on a success
    /// result.
    /// </summary>
    public ProblemDto ToProblem()
    {
        return new ProblemDto
        {
            Success = false,
            Code = Code ?? "error",
            Message = Message ?? string.Empty,
        };
    }
}

/// <summary>
/// Applies host-owned default changes (style) to settings.json and the live settings store.
/// MCP clients cannot carry defaults; they call host tools that route here.
/// </summary>
public sealed class ApiDefaultsUpdater
{
    private const string LogSource = "BelbeTo.Api.Settings";
    /// <summary>
    /// Static, so it serializes writes across every instance of the updater, not just one.
    /// </summary>
    private static readonly object WriteGate = new();

    private readonly ApiHostOptions _startupOptions;
    private readonly IApiLiveSettings _liveSettings;
    private readonly IStyleCatalog _styleCatalog;

    public ApiDefaultsUpdater(
        ApiHostOptions startupOptions,
        IApiLiveSettings liveSettings,
        IStyleCatalog styleCatalog)
    {
        _startupOptions = startupOptions ?? throw new ArgumentNullException(nameof(startupOptions));
        _liveSettings = liveSettings ?? throw new ArgumentNullException(nameof(liveSettings));
        _styleCatalog = styleCatalog ?? throw new ArgumentNullException(nameof(styleCatalog));
    }

    public DefaultsUpdateResult SetDefaultStyle(string? styleName, IPAddress? remoteAddress)
    {
        // Checked first, so a non-local caller gets 403 even when the style name is empty or
        // unknown.
        if (!IsCallerLocal(remoteAddress))
        {
            ApiAppLog.Warn(LogSource, $"set default style refused: caller {remoteAddress} is not on this machine.");
            return DefaultsUpdateResult.Failed(
                StatusCodes.Status403Forbidden,
                "local_only",
                "Host defaults can only be changed from the machine that runs the API.");
        }

        if (string.IsNullOrWhiteSpace(styleName))
        {
            return DefaultsUpdateResult.Failed(
                StatusCodes.Status400BadRequest,
                "invalid_request",
                "A style name is required. Call list_styles for valid names.");
        }

        // A lookup that reports success but yields a null style is treated as not found.
        if (!_styleCatalog.TryResolve(styleName, out var resolved) || resolved is null)
        {
            return DefaultsUpdateResult.Failed(
                StatusCodes.Status404NotFound,
                "style_not_found",
                $"Style '{styleName.Trim()}' was not found. Call list_styles for valid names.");
        }

        return WriteAndApply(resolved);
    }

    private DefaultsUpdateResult WriteAndApply(ResolvedStyle resolved)
    {
        lock (WriteGate)
        {
            // Only I/O, access and JSON failures become a 500 result; any other exception
            // propagates to the caller.
            try
            {
                ApiHostJsonFile.WriteDefaultStyleAtomic(
                    _liveSettings.SettingsFilePath,
                    resolved.Name,
                    resolved.DiagramContext);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                ApiAppLog.Error(
                    LogSource,
                    $"Could not write default style '{resolved.Name}' to settings file.",
                    ex);
                return DefaultsUpdateResult.Failed(
                    StatusCodes.Status500InternalServerError,
                    "settings_write_failed",
                    $"The settings file could not be updated: {ex.Message}");
            }

            // The reload's return value is not used; the name check on the resulting snapshot
            // decides success instead.
            _liveSettings.TryReload("set-default-style");

            var snapshot = _liveSettings.Current;
            ApiAppLog.Info(LogSource,
                $"Default style set to '{resolved.Name}' (settings version {snapshot.Version}).");

            // File was written, but verify propagation before confirming.
            if (!string.Equals(snapshot.DefaultStyleName, resolved.Name, StringComparison.OrdinalIgnoreCase))
            {
                // The comparison ignores case, so a snapshot name differing from the resolved name
                // only in case counts as applied.
                return DefaultsUpdateResult.Failed(
                    StatusCodes.Status500InternalServerError,
                    "settings_not_applied",
                    "The settings file was updated but the host did not apply the new style.");
            }

            return DefaultsUpdateResult.Succeeded(DefaultsResponse.FromSnapshot(snapshot));
        }
    }

    /// <summary>
    /// In Loopback bind mode every caller counts as local without looking at the address; otherwise
    /// a null address is refused and only loopback addresses pass.
    /// </summary>
    private bool IsCallerLocal(IPAddress? remoteAddress)
    {
        if (string.Equals(_startupOptions.BindMode, "Loopback", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return remoteAddress is not null && PrivateNetworkAccess.IsLoopback(remoteAddress);
    }
}
