/*
 * Carries the outcome of checking an IP or CIDR string: a success holds the normalized text and
 * optionally the parsed address and prefix length, while a failure holds only a code and message.
 * The private constructor leaves Ok and Fail as the only factories, so success and failure fields
 * are never set together.
 */
using System.Net;

namespace BelbeTo.Core.Services.Networking;

/// <summary>Validated IP or CIDR string before persistence.</summary>
public sealed class NetworkAddressValidationResult
{
    private NetworkAddressValidationResult(bool success, string? code, string? message, string? normalizedValue,
        IPAddress? address, int? cidrPrefix)
    {
        Success = success;
        Code = code;
        Message = message;
        NormalizedValue = normalizedValue;
        Address = address;
        CidrPrefixLength = cidrPrefix;
    }

    public bool Success { get; }
    public string? Code { get; }
    public string? Message { get; }
    public string? NormalizedValue { get; }
    public IPAddress? Address { get; }
    public int? CidrPrefixLength { get; }

    public static NetworkAddressValidationResult Ok(string normalized, IPAddress? address = null, int? cidrPrefix = null) =>
        new(true, null, null, normalized, address, cidrPrefix);

    public static NetworkAddressValidationResult Fail(string code, string message) =>
        new(false, code, message, null, null, null);
}
