using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace BelbeTo.Core.Services.Networking;

/// <summary>
/// Validates LAN-only network addresses. No public or wildcard binds.
/// </summary>
public static class PrivateNetworkAccess
{
    /// <summary>
    /// Canonical bind mode names; ValidateBindMode returns these exact spellings whatever casing
    /// the caller typed.
    /// </summary>
    public const string BindModeLoopback = "Loopback";
    public const string BindModePrivateNetwork = "PrivateNetwork";

    private static readonly string UnspecifiedV4 = IPAddress.Any.ToString();
    private static readonly string LoopbackV4 = IPAddress.Loopback.ToString();

    /// <summary>
    /// Compared without regard to case, so "ANY", "All" and "AllInterfaces" all match; "::" and
    /// "[::]" cover the IPv6 wildcard with and without brackets.
    /// </summary>
    private static readonly HashSet<string> AllInterfacesTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "*", "+", UnspecifiedV4, "::", "[::]", "any", "all", "allinterfaces", "all-interfaces"
    };

    /// <summary>
    /// Null or blank input is not a wildcard and returns false, so callers handle blank input with
    /// their own default. Input is trimmed before matching.
    /// </summary>
    public static bool IsAllInterfacesToken(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var v = value.Trim();
        if (AllInterfacesTokens.Contains(v))
            return true;

        if (v.StartsWith("*:", StringComparison.Ordinal) ||
            v.StartsWith(UnspecifiedV4 + ":", StringComparison.OrdinalIgnoreCase) ||
            v.StartsWith("[::]:", StringComparison.OrdinalIgnoreCase))
            return true;

        return string.Equals(v, "AllInterfaces", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsLoopback(IPAddress? address)
    {
        if (address is null)
            return false;

        if (IPAddress.IsLoopback(address))
            return true;

        return address.IsIPv4MappedToIPv6 && IPAddress.IsLoopback(address.MapToIPv4());
    }

    /// <summary>RFC1918 IPv4 or ULA IPv6 (fc00::/7).</summary>
    public static bool IsPrivateUnicast(IPAddress? address)
    {
        if (address is null)
            return false;

        var v = NormalizeAddress(address);
        if (v.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = v.GetAddressBytes();
            // 10.0.0.0/8
            if (b[0] == 10)
                return true;
            // 172.16.0.0/12
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                return true;
            // 192.168.0.0/16
            if (b[0] == 192 && b[1] == 168)
                return true;
            return false;
        }

        if (v.AddressFamily == AddressFamily.InterNetworkV6)
        {
            // fc00::/7 means the top seven bits are 1111110: masking off the lowest bit accepts
            // first bytes 0xFC and 0xFD, so fd12:: is private while link-local fe80:: (0xFE) is
            // not.
            var first = v.GetAddressBytes()[0];
            return (first & 0b1111_1110) == 0b1111_1100;
        }

        return false;
    }

    /// <summary>
    /// Single gate used for bind hosts, allowlist entries and remote peers: non-null, not a
    /// wildcard, and either loopback or private unicast.
    /// </summary>
    public static bool IsAllowedBindOrPeerAddress(IPAddress? address) =>
        address is not null &&
        !address.Equals(IPAddress.Any) &&
        !address.Equals(IPAddress.IPv6Any) &&
        (IsLoopback(address) || IsPrivateUnicast(address));

    /// <summary>
    /// Unlike the predicates here, which return false for null, this throws, so callers pass a
    /// non-null address.
    /// </summary>
    public static IPAddress NormalizeAddress(IPAddress address)
    {
        if (address is null)
            throw new ArgumentNullException(nameof(address));

        return address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
    }

    /// <summary>
    /// Loopback and private interface addresses suitable for dropdown pickers.
    /// </summary>
    public static IReadOnlyList<string> GetLocalBindCandidateStrings()
    {
        var list = new SortedSet<string>(StringComparer.OrdinalIgnoreCase) { LoopbackV4, IPAddress.IPv6Loopback.ToString() };
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Interfaces that are down or of loopback type are skipped; loopback is already
                // covered by the seeded entries.
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;

                foreach (var uni in nic.GetIPProperties().UnicastAddresses)
                {
                    if (uni.Address is not null && IsPrivateUnicast(uni.Address))
                        list.Add(NormalizeAddress(uni.Address).ToString());
                }
            }
        }
        catch
        {
            // Best effort
        }

        // Any exception while reading interfaces is swallowed, leaving whatever was gathered up to
        // that point.
        return list.ToList();
    }

    /// <summary>
    /// Blank input defaults to Loopback. Matching is on trimmed, case-insensitive text, and
    /// all-interface tokens get their own error code so the caller can tell them from a mistyped
    /// mode.
    /// </summary>
    public static NetworkAddressValidationResult ValidateBindMode(string? bindMode)
    {
        if (string.IsNullOrWhiteSpace(bindMode) ||
            string.Equals(bindMode.Trim(), BindModeLoopback, StringComparison.OrdinalIgnoreCase))
        {
            return NetworkAddressValidationResult.Ok(BindModeLoopback);
        }

        if (string.Equals(bindMode.Trim(), BindModePrivateNetwork, StringComparison.OrdinalIgnoreCase))
            return NetworkAddressValidationResult.Ok(BindModePrivateNetwork);

        if (IsAllInterfacesToken(bindMode))
        {
            return NetworkAddressValidationResult.Fail(
                "all_interfaces_forbidden",
                "Binding to all interfaces is not allowed. Use Loopback or a single private local IP.");
        }

        return NetworkAddressValidationResult.Fail(
            "invalid_bind_mode",
            "Bind mode must be Loopback or PrivateNetwork.");
    }

    /// <summary>
    /// Validates a host, IP, or localhost name for a resolved bind address.
    /// </summary>
    public static NetworkAddressValidationResult ValidateBindHost(string? hostOrIp, bool requireLocalInterface = true)
    {
        if (string.IsNullOrWhiteSpace(hostOrIp))
            return NetworkAddressValidationResult.Ok(LoopbackV4, IPAddress.Loopback);

        var trimmed = hostOrIp.Trim();
        if (IsAllInterfacesToken(trimmed))
        {
            return NetworkAddressValidationResult.Fail(
                "all_interfaces_forbidden",
                "Cannot bind to all interfaces or an unspecified address.");
        }

        if (IsLocalhostName(trimmed))
            return NetworkAddressValidationResult.Ok(LoopbackV4, IPAddress.Loopback);

        // Brackets are stripped so "[fd00::1]" parses as an IPv6 literal; the returned value is
        // the normalized address text, not the original input.
        if (IPAddress.TryParse(StripBrackets(trimmed), out var parsed))
        {
            if (!IsAllowedBindOrPeerAddress(parsed))
            {
                return NetworkAddressValidationResult.Fail(
                    "public_or_invalid_address",
                    $"Address '{trimmed}' is not a loopback or private network address.");
            }

            var normalized = NormalizeAddress(parsed);
            // With requireLocalInterface set, a private address must also belong to an up
            // interface on this host; loopback skips that check.
            if (requireLocalInterface && !IsLoopback(normalized) && !IsAddressOnLocalInterface(normalized))
            {
                return NetworkAddressValidationResult.Fail(
                    "not_local_interface",
                    $"Address '{normalized}' is not assigned to a local network interface on this machine.");
            }

            return NetworkAddressValidationResult.Ok(normalized.ToString(), normalized);
        }

        // Anything that is not a literal is resolved through DNS, which can block; resolver
        // exceptions become a failed result carrying the exception message.
        IPAddress[] addresses;
        try
        {
            addresses = Dns.GetHostAddresses(trimmed);
        }
        catch (Exception ex)
        {
            return NetworkAddressValidationResult.Fail(
                "hostname_resolve_failed",
                $"Could not resolve '{trimmed}': {ex.Message}");
        }

        if (addresses.Length == 0)
        {
            return NetworkAddressValidationResult.Fail(
                "hostname_resolve_failed",
                $"Host '{trimmed}' did not resolve to any addresses.");
        }

        // Every resolved address must be loopback or private, not just one, so a name with mixed
        // public and private records is rejected as a whole.
        foreach (var addr in addresses)
        {
            if (!IsAllowedBindOrPeerAddress(addr))
            {
                return NetworkAddressValidationResult.Fail(
                    "public_or_invalid_address",
                    $"Host '{trimmed}' resolves to a non-private address ({addr}) and cannot be used.");
            }
        }

        IPAddress? pick = null;
        foreach (var addr in addresses)
        {
            var n = NormalizeAddress(addr);
            if (IsLoopback(n))
            {
                pick = IPAddress.Loopback;
                break;
            }

            if (!requireLocalInterface || IsAddressOnLocalInterface(n))
            {
                pick = n;
                break;
            }
        }

        if (pick is null)
        {
            return NetworkAddressValidationResult.Fail(
                "not_local_interface",
                $"Host '{trimmed}' does not resolve to a private address on a local interface.");
        }

        // The returned value keeps the host name as given, while the picked address travels
        // alongside it.
        return NetworkAddressValidationResult.Ok(trimmed, pick);
    }

    /// <summary>
    /// Peer allowlist entries go through the same filters as bind hosts, plus CIDR ranges, but
    /// never need to be on a local interface.
    /// </summary>
    public static NetworkAddressValidationResult ValidateAllowlistEntry(string? entry)
    {
        if (string.IsNullOrWhiteSpace(entry))
            return NetworkAddressValidationResult.Fail("empty_entry", "Allowlist entry is empty.");

        var trimmed = entry.Trim();
        if (IsAllInterfacesToken(trimmed))
        {
            return NetworkAddressValidationResult.Fail(
                "all_interfaces_forbidden",
                "Allowlist cannot include all-interfaces tokens.");
        }

        if (IsLocalhostName(trimmed))
            return NetworkAddressValidationResult.Ok(trimmed, IPAddress.Loopback);

        // CIDR is tried first so any "address/prefix" entry goes this way; text that fails CIDR
        // parsing continues to the literal and DNS checks below.
        if (TryParseCidr(trimmed, out var network, out var prefixLength))
        {
            if (!IsAllowedBindOrPeerAddress(network))
            {
                return NetworkAddressValidationResult.Fail(
                    "public_or_invalid_address",
                    $"CIDR '{trimmed}' is not a private or loopback network.");
            }

            if (!IsCidrFullyPrivate(network, prefixLength))
            {
                return NetworkAddressValidationResult.Fail(
                    "public_or_invalid_address",
                    $"CIDR '{trimmed}' is not fully within a private or loopback range.");
            }

            return NetworkAddressValidationResult.Ok(trimmed, network, prefixLength);
        }

        // A plain address keeps the trimmed text as its value, with the normalized address
        // alongside.
        if (IPAddress.TryParse(StripBrackets(trimmed), out var ip))
        {
            if (!IsAllowedBindOrPeerAddress(ip))
            {
                return NetworkAddressValidationResult.Fail(
                    "public_or_invalid_address",
                    $"Address '{trimmed}' is not loopback or private.");
            }

            return NetworkAddressValidationResult.Ok(trimmed, NormalizeAddress(ip));
        }

        // Host names resolve now, at validation time; IsRemoteClientAllowed resolves them again on
        // each check.
        IPAddress[] hostAddresses;
        try
        {
            hostAddresses = Dns.GetHostAddresses(trimmed);
        }
        catch (Exception ex)
        {
            return NetworkAddressValidationResult.Fail(
                "hostname_resolve_failed",
                $"Could not resolve allowlist host '{trimmed}': {ex.Message}");
        }

        if (hostAddresses.Length == 0)
        {
            return NetworkAddressValidationResult.Fail(
                "hostname_resolve_failed",
                $"Allowlist host '{trimmed}' did not resolve.");
        }

        foreach (var addr in hostAddresses)
        {
            if (!IsAllowedBindOrPeerAddress(addr))
            {
                return NetworkAddressValidationResult.Fail(
                    "public_or_invalid_address",
                    $"Allowlist host '{trimmed}' resolves to non-private address {addr}.");
            }
        }

        // All resolved addresses are checked above, but only the first is attached to the result.
        return NetworkAddressValidationResult.Ok(trimmed, NormalizeAddress(hostAddresses[0]));
    }

    /// <summary>
    /// Returns true with an empty list when entries is null. Blank entries are skipped. The first
    /// invalid entry clears the list, stores its message in error and returns false, so callers
    /// never get a partial list.
    /// </summary>
    public static bool TryParseAllowlist(IEnumerable<string>? entries, out List<string> normalized, out string? error)
    {
        normalized = new List<string>();
        error = null;
        if (entries is null)
            return true;

        foreach (var raw in entries)
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;

            var result = ValidateAllowlistEntry(raw);
            if (!result.Success)
            {
                error = result.Message;
                normalized.Clear();
                return false;
            }

            // Falls back to the trimmed raw text if the result carries no normalized value.
            normalized.Add(result.NormalizedValue ?? raw.Trim());
        }

        return true;
    }

    /// <summary>
    /// Decides whether a connecting peer may be served, using allowlist text as stored by
    /// TryParseAllowlist.
    /// </summary>
    public static bool IsRemoteClientAllowed(IPAddress? remote, IReadOnlyList<string>? allowlist)
    {
        if (remote is null)
            return false;

        var normalizedRemote = NormalizeAddress(remote);
        // Loopback peers are always allowed, even with an empty or null allowlist.
        if (IsLoopback(normalizedRemote))
            return true;

        // A public peer is refused before the allowlist is read, so listing a public address
        // cannot admit it.
        if (!IsAllowedBindOrPeerAddress(normalizedRemote))
            return false;

        // No allowlist means only loopback peers are admitted.
        if (allowlist is null || allowlist.Count == 0)
            return false;

        foreach (var entry in allowlist)
        {
            if (string.IsNullOrWhiteSpace(entry))
                continue;

            var e = entry.Trim();
            // Localhost entries are skipped because loopback peers were already accepted above.
            if (IsLocalhostName(e))
                continue;

            // Each entry is tried as a CIDR range, then as an exact address; the first match
            // returns true.
            if (TryParseCidr(e, out var network, out var prefixLength) && IsAddressInCidr(normalizedRemote, network, prefixLength))
                return true;

            if (IPAddress.TryParse(StripBrackets(e), out var exact) && NormalizeAddress(exact).Equals(normalizedRemote))
                return true;

            // An entry matched neither way goes through a blocking DNS lookup on every call;
            // resolved addresses must themselves be private, and resolver errors just move on to
            // the next entry.
            try
            {
                foreach (var host in Dns.GetHostAddresses(e))
                {
                    if (IsAllowedBindOrPeerAddress(host) && NormalizeAddress(host).Equals(normalizedRemote))
                        return true;
                }
            }
            catch
            {
                // Unresolvable hostname in allowlist entry — skip
            }
        }

        return false;
    }

    /// <summary>
    /// Loopback counts as local without enumerating interfaces. Only interfaces that are up are
    /// searched, loopback-type ones included, and an enumeration error means false.
    /// </summary>
    public static bool IsAddressOnLocalInterface(IPAddress address)
    {
        if (address is null)
            return false;

        var normalized = NormalizeAddress(address);
        if (IsLoopback(normalized))
            return true;

        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up)
                    continue;

                foreach (var uni in nic.GetIPProperties().UnicastAddresses)
                {
                    if (uni.Address is not null && NormalizeAddress(uni.Address).Equals(normalized))
                        return true;
                }
            }
        }
        catch
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// Only "localhost" and its fully qualified form "localhost." match, case-insensitively after
    /// trimming.
    /// </summary>
    public static bool IsLocalhostName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var v = value.Trim();
        return string.Equals(v, "localhost", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(v, "localhost.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Removes one pair of surrounding square brackets; "[fd00::1]" becomes "fd00::1", while
    /// "[fd00::1]:80" is left unchanged because it does not end in ']'.
    /// </summary>
    private static string StripBrackets(string value)
    {
        if (value.Length >= 2 && value[0] == '[' && value[^1] == ']')
            return value[1..^1];
        return value;
    }

    public static bool TryParseCidr(string value, out IPAddress network, out int prefixLength)
    {
        network = IPAddress.None;
        prefixLength = 0;

        var parts = value.Split('/', 2, StringSplitOptions.TrimEntries);
        if (parts.Length != 2)
            return false;

        if (!IPAddress.TryParse(StripBrackets(parts[0]), out var parsed) || parsed is null)
            return false;

        if (!int.TryParse(parts[1], out var prefix))
            return false;

        // An IPv4-mapped IPv6 network is stored as IPv4, so its prefix drops the 96 mapped bits:
        // "::ffff:10.0.0.0/104" becomes 10.0.0.0/8.
        if (parsed.IsIPv4MappedToIPv6)
            prefix -= 96;

        // After a mapped address loses 96 bits, a prefix below 96 turns negative and is rejected
        // here.
        var maxPrefix = NormalizeAddress(parsed).AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        if (prefix < 0 || prefix > maxPrefix)
            return false;

        network = NormalizeAddress(parsed);
        prefixLength = prefix;
        return true;
    }

    /// <summary>
    /// Compares the first prefixLength bits. Mixed families never match; mapped IPv6 on either side
    /// is normalized first.
    /// </summary>
    public static bool IsAddressInCidr(IPAddress address, IPAddress network, int prefixLength)
    {
        var a = NormalizeAddress(address);
        var n = NormalizeAddress(network);
        if (a.AddressFamily != n.AddressFamily)
            return false;

        var aBytes = a.GetAddressBytes();
        var nBytes = n.GetAddressBytes();
        var fullBytes = prefixLength / 8;
        var remainingBits = prefixLength % 8;

        for (var i = 0; i < fullBytes; i++)
        {
            if (aBytes[i] != nBytes[i])
                return false;
        }

        // For /32 or /128 this returns before indexing past the last byte.
        if (remainingBits == 0)
            return true;

        var mask = (byte)(0xFF << (8 - remainingBits));
        return (aBytes[fullBytes] & mask) == (nBytes[fullBytes] & mask);
    }

    /// <summary>
    /// A range is fully private when its prefix is at least as long as the private block holding
    /// its base address.
    /// </summary>
    private static bool IsCidrFullyPrivate(IPAddress network, int prefixLength)
    {
        // IPv4 loopback may be any prefix of /8 or longer inside 127/8; IPv6 loopback only as the
        // single ::1/128.
        if (IsLoopback(network))
            return prefixLength >= (network.AddressFamily == AddressFamily.InterNetwork ? 8 : 128);

        if (!IsPrivateUnicast(network))
            return false;

        if (network.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = network.GetAddressBytes();
            if (b[0] == 10)
                return prefixLength >= 8;
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                return prefixLength >= 12;
            if (b[0] == 192 && b[1] == 168)
                return prefixLength >= 16;
        }

        // ULA ranges need a prefix of at least /7 to stay inside fc00::/7.
        return network.AddressFamily == AddressFamily.InterNetworkV6 && prefixLength >= 7;
    }
}
