/*
 * Rewrites the host options in place so bind mode, bind address, advertised host name and client
 * allowlist agree with the license tier, throwing InvalidOperationException when an Enterprise
 * configuration cannot be made consistent. Non-Enterprise tiers are forced to loopback with an
 * empty allowlist. Enterprise options pass bind-mode validation and then either a loopback path or
 * a private-network path that checks the bind host against local interfaces, validates the
 * advertised name and demands a non-empty allowlist.
 */
using System;
using System.Collections.Generic;
using BelbeTo.Api.Configuration;
using BelbeTo.Core.Services.Licensing;
using BelbeTo.Core.Services.Networking;

namespace BelbeTo.Api.Services;

/// <summary>
/// Enforces Enterprise-only private LAN bind policy after options and license state are known.
/// Community/free always uses loopback for both the REST API and the MCP endpoint on the same port.
/// </summary>
public static class ApiNetworkPolicy
{
    public static void Apply(ApiHostOptions options, LicenseSnapshot license)
    {
        if (options is null)
        {
            throw new ArgumentNullException(nameof(options));
        }

        if (license.Tier != LicenseType.Enterprise)
        {
            // Configured values are overwritten without validation; a host name is kept only if it
            // is already a localhost name, and the allowlist is emptied rather than parsed.
            options.BindMode = "Loopback";
            options.BindAddress = System.Net.IPAddress.Loopback.ToString();
            options.HostName = string.IsNullOrWhiteSpace(options.HostName) || !PrivateNetworkAccess.IsLocalhostName(options.HostName)
                ? "localhost"
                : options.HostName.Trim();
            options.ClientAllowlist = new List<string>();
            options.ResolvedBindAddress = System.Net.IPAddress.Loopback.ToString();
            return;
        }

        var validation = PrivateNetworkAccess.ValidateBindMode(options.BindMode);
        if (!validation.Success)
        {
            throw new InvalidOperationException(validation.Message ?? "Invalid bind mode.");
        }

        // A successful validation without a normalized value falls back to Loopback.
        options.BindMode = validation.NormalizedValue ?? "Loopback";

        if (string.Equals(options.BindMode, "Loopback", StringComparison.OrdinalIgnoreCase))
        {
            options.BindAddress = System.Net.IPAddress.Loopback.ToString();
            options.ResolvedBindAddress = System.Net.IPAddress.Loopback.ToString();
            if (string.IsNullOrWhiteSpace(options.HostName))
            {
                options.HostName = "localhost";
            }

            // Enterprise loopback still parses and normalizes the allowlist, but allows it to be
            // empty.
            SanitizeAllowlistOrThrow(options, requireNonEmpty: false);
            return;
        }

        // Enterprise PrivateNetwork: bind to a private NIC address.
        var bindCandidate = !string.IsNullOrWhiteSpace(options.BindAddress)
            ? options.BindAddress!
            : options.HostName;

        // BindAddress takes precedence over HostName as the candidate, and it must resolve to an
        // address on a local interface.
        var bindValidation = PrivateNetworkAccess.ValidateBindHost(bindCandidate, requireLocalInterface: true);
        if (!bindValidation.Success || bindValidation.Address is null)
        {
            throw new InvalidOperationException(
                bindValidation.Message ?? "Enterprise PrivateNetwork bind requires a private IP assigned to this machine.");
        }

        // Falls back to loopback only when all three hold: the validated address is loopback, the
        // mode is PrivateNetwork, and the candidate is a localhost name.
        if (PrivateNetworkAccess.IsLoopback(bindValidation.Address)
            && string.Equals(options.BindMode, "PrivateNetwork", StringComparison.OrdinalIgnoreCase)
            && PrivateNetworkAccess.IsLocalhostName(bindCandidate))
        {
            // Enterprise but no LAN address on the machine — fall back to loopback only.
            options.BindMode = "Loopback";
            options.BindAddress = System.Net.IPAddress.Loopback.ToString();
            options.ResolvedBindAddress = System.Net.IPAddress.Loopback.ToString();
            SanitizeAllowlistOrThrow(options, requireNonEmpty: false);
            return;
        }

        options.BindAddress = bindValidation.Address.ToString();
        options.ResolvedBindAddress = bindValidation.Address.ToString();

        // An empty or all-interfaces host name is replaced by the concrete bind address so the
        // advertised name is never a wildcard.
        if (string.IsNullOrWhiteSpace(options.HostName)
            || PrivateNetworkAccess.IsAllInterfacesToken(options.HostName))
        {
            options.HostName = options.ResolvedBindAddress!;
        }
        else
        {
            // An explicit host name must pass private-host validation but need not belong to a
            // local interface.
            var hostValidation = PrivateNetworkAccess.ValidateBindHost(options.HostName, requireLocalInterface: false);
            if (!hostValidation.Success)
            {
                throw new InvalidOperationException(
                    $"Advertised HostName is not private-only: {hostValidation.Message ?? options.HostName}");
            }
        }

        SanitizeAllowlistOrThrow(options, requireNonEmpty: true);
    }

    /// <summary>
    /// Replaces the allowlist with the normalized list from the parser; any invalid entry throws
    /// instead of being dropped.
    /// </summary>
    private static void SanitizeAllowlistOrThrow(ApiHostOptions options, bool requireNonEmpty)
    {
        if (!PrivateNetworkAccess.TryParseAllowlist(
                options.ClientAllowlist,
                out var normalized,
                out var error))
        {
            throw new InvalidOperationException(error ?? "Invalid client allowlist entry.");
        }

        options.ClientAllowlist = normalized;

        if (requireNonEmpty && options.ClientAllowlist.Count == 0)
        {
            throw new InvalidOperationException(
                "Enterprise PrivateNetwork bind requires a non-empty client allowlist of private IPs, CIDRs, or internal hostnames.");
        }
    }
}
