/*
 * Checks a signed license file offline and turns its contents into a ParsedLicenseFile.
 * TryParseFile reads the file and passes the text to TryParseText. TryParseText strips the armor
 * lines, base64-decodes a JSON certificate holding enc, sig and alg, and verifies an Ed25519
 * signature against the embedded key. Only then does it decode enc into the payload JSON and read
 * data.attributes and meta. Every failure returns false with an error message instead of throwing.
 * NormalizeDomain and DomainsMatch reduce URLs and email-style text to a bare lowercase host for
 * comparing against the file's company domain.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace BelbeTo.Core.Services.Licensing;

/// <summary>
/// Validates Keygen .lic files entirely offline: certificate signature + embedded metadata.
/// No API call is required after the customer downloads the file.
/// </summary>
public static class KeygenLicenseFileValidator
{
    /// <summary>Ed25519 public key matching the Keygen account signing key.</summary>
    private const string EmbeddedPublicKeyHex = "a695b2a22dc2a3da6439122d0a6d6e1099c5e7327b8fa85ff8968e9639e80ba8";

    /// <summary>
    /// Removes both armor lines and every whitespace run, including line breaks, so a body wrapped
    /// over many lines becomes one contiguous base64 string; matching ignores case.
    /// </summary>
    private static readonly Regex PemStrip = new(
        "(-----BEGIN LICENSE FILE-----|-----END LICENSE FILE-----|\\s+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Built only after the signature, suspension and both expiry checks pass, so Suspended is
    /// false in any instance TryParseText returns.
    /// </summary>
    public sealed class ParsedLicenseFile
    {
        public string LicenseKey { get; init; } = string.Empty;
        public string? CustomerName { get; init; }
        public string? Email { get; init; }
        public string? CompanyName { get; init; }
        public string? CompanyDomain { get; init; }
        public string? LicenseType { get; init; }
        public string? LicenseTier { get; init; }
        public DateTime? ExpiryDate { get; init; }
        /// <summary>
        /// Expiry of the certificate file itself (meta.expiry), separate from ExpiryDate, the
        /// license's own expiry; both are UTC when set.
        /// </summary>
        public DateTime? FileExpiryDate { get; init; }
        public bool Suspended { get; init; }
        public string Algorithm { get; init; } = string.Empty;
        /// <summary>
        /// Full decoded payload JSON, including fields not mapped to the properties above.
        /// </summary>
        public string RawJson { get; init; } = string.Empty;
    }

    public static bool TryParseFile(string path, out ParsedLicenseFile? parsed, out string error)
    {
        parsed = null;
        error = string.Empty;
        // A blank path and a nonexistent file give the same error; read failures such as access
        // errors are caught below and report the exception message.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            error = "License file not found.";
            return false;
        }

        try
        {
            var text = File.ReadAllText(path);
            return TryParseText(text, out parsed, out error);
        }
        catch (Exception ex)
        {
            error = $"Failed to read license file: {ex.Message}";
            return false;
        }
    }

    public static bool TryParseText(string licenseFileText, out ParsedLicenseFile? parsed, out string error)
    {
        parsed = null;
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(licenseFileText))
        {
            error = "License file is empty.";
            return false;
        }

        try
        {
            var base64 = PemStrip.Replace(licenseFileText, string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(base64))
            {
                error = "License file is missing certificate payload.";
                return false;
            }

            var certBytes = Convert.FromBase64String(base64);
            // GetProperty throws KeyNotFoundException when enc, sig or alg is absent, which falls
            // through to the general catch at the end.
            using var certDocument = JsonDocument.Parse(Encoding.UTF8.GetString(certBytes));
            var root = certDocument.RootElement;
            var encodedPayload = root.GetProperty("enc").GetString() ?? string.Empty;
            var signature = root.GetProperty("sig").GetString() ?? string.Empty;
            var algorithm = root.GetProperty("alg").GetString() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(encodedPayload) ||
                string.IsNullOrWhiteSpace(signature) ||
                string.IsNullOrWhiteSpace(algorithm))
            {
                error = "License file certificate is incomplete.";
                return false;
            }

            // Only the unencrypted signed scheme is accepted; any algorithm name containing aes
            // gets a specific message, and every other name gets the generic one.
            if (!algorithm.Equals("base64+ed25519", StringComparison.OrdinalIgnoreCase))
            {
                if (algorithm.Contains("aes", StringComparison.OrdinalIgnoreCase))
                {
                    error = "This license file is encrypted. Regenerate an unencrypted enterprise .lic file and try again.";
                    return false;
                }

                error = $"Unsupported license file algorithm: {algorithm}";
                return false;
            }

            // The signed bytes are the literal prefix license/ followed by enc still in base64, so
            // verification must use the exact certificate text before enc is decoded.
            if (!VerifyEd25519($"license/{encodedPayload}", signature, EmbeddedPublicKeyHex))
            {
                error = "License file signature is invalid.";
                return false;
            }

            // Decoded only after the signature passes, so every field read below comes from signed
            // data.
            var payloadJson = Encoding.UTF8.GetString(Convert.FromBase64String(encodedPayload));
            using var payloadDocument = JsonDocument.Parse(payloadJson);
            var payloadRoot = payloadDocument.RootElement;
            if (!payloadRoot.TryGetProperty("data", out var data) ||
                !data.TryGetProperty("attributes", out var attrs))
            {
                error = "License file payload is missing license attributes.";
                return false;
            }

            // A key that is absent, null or blank rejects the file.
            var key = attrs.TryGetProperty("key", out var keyEl) ? keyEl.GetString() ?? string.Empty : string.Empty;
            if (string.IsNullOrWhiteSpace(key))
            {
                error = "License file does not contain a license key.";
                return false;
            }

            // DateTime.TryParse uses the current culture; a string with Z or an offset parses to
            // local time, which ToUniversalTime turns back into UTC. A missing, non-string or
            // unparseable value leaves expiry null, meaning no expiry check.
            DateTime? expiry = null;
            if (attrs.TryGetProperty("expiry", out var expiryEl) &&
                expiryEl.ValueKind == JsonValueKind.String &&
                DateTime.TryParse(expiryEl.GetString(), out var parsedExpiry))
            {
                expiry = parsedExpiry.ToUniversalTime();
            }

            // Only a JSON true counts; false, null, a missing property or the string "true" all
            // mean not suspended.
            var suspended = attrs.TryGetProperty("suspended", out var suspendedEl) &&
                            suspendedEl.ValueKind == JsonValueKind.True;

            string? name = attrs.TryGetProperty("name", out var nameEl) ? nameEl.GetString() : null;
            string? email = null;
            string? company = null;
            string? companyDomain = null;
            string? licenseType = null;
            string? licenseTier = null;
            if (attrs.TryGetProperty("metadata", out var metadata) && metadata.ValueKind == JsonValueKind.Object)
            {
                email = GetString(metadata, "email");
                company = GetString(metadata, "companyName");
                companyDomain = NormalizeDomain(GetString(metadata, "companyDomain"));
                licenseType = GetString(metadata, "licenseType");
                licenseTier = GetString(metadata, "licenseTier");
                if (string.IsNullOrWhiteSpace(name))
                {
                    name = GetString(metadata, "customerName");
                }

                if (string.IsNullOrWhiteSpace(companyDomain) && !string.IsNullOrWhiteSpace(email) && email.Contains('@'))
                {
                    companyDomain = NormalizeDomain(email.Split('@').Last());
                }
            }

            // Outer certificate TTL (meta.expiry in payloadRoot) — not the license subscription expiry.
            DateTime? fileExpiry = null;
            if (payloadRoot.TryGetProperty("meta", out var meta) &&
                meta.TryGetProperty("expiry", out var metaExpiryEl) &&
                metaExpiryEl.ValueKind == JsonValueKind.String &&
                DateTime.TryParse(metaExpiryEl.GetString(), out var parsedFileExpiry))
            {
                fileExpiry = parsedFileExpiry.ToUniversalTime();
            }

            // Status checks run after all fields are read, in the order suspension, license
            // expiry, file expiry, so a suspended and expired license reports suspension. An
            // expiry equal to the current time already counts as expired.
            if (suspended)
            {
                error = "License is suspended.";
                return false;
            }

            if (expiry.HasValue && expiry.Value <= DateTime.UtcNow)
            {
                error = $"License expired on {expiry.Value:u}.";
                return false;
            }

            if (fileExpiry.HasValue && fileExpiry.Value <= DateTime.UtcNow)
            {
                error = $"License file expired on {fileExpiry.Value:u}. Request a new enterprise license file.";
                return false;
            }

            parsed = new ParsedLicenseFile
            {
                LicenseKey = key,
                CustomerName = name,
                Email = email,
                CompanyName = company,
                CompanyDomain = companyDomain,
                LicenseType = licenseType,
                LicenseTier = licenseTier,
                ExpiryDate = expiry,
                FileExpiryDate = fileExpiry,
                Suspended = suspended,
                Algorithm = algorithm,
                RawJson = payloadJson
            };
            return true;
        }
        catch (FormatException)
        {
            // Reached by bad base64 in the file body, enc or sig, including from VerifyEd25519,
            // which does not catch its own decoding errors.
            error = "License file is not valid base64/certificate data.";
            return false;
        }
        catch (JsonException ex)
        {
            error = $"License file JSON is invalid: {ex.Message}";
            return false;
        }
        catch (Exception ex)
        {
            // Covers the rest, such as a missing enc, sig or alg property or a field holding the
            // wrong JSON type.
            error = $"Failed to parse license file: {ex.Message}";
            return false;
        }
    }

    public static bool DomainsMatch(string expectedDomain, string userDomain)
    {
        var expected = NormalizeDomain(expectedDomain);
        var actual = NormalizeDomain(userDomain);
        // An expected domain that normalizes to empty never matches, even against an empty user
        // domain.
        return !string.IsNullOrWhiteSpace(expected) &&
               string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);
    }

    public static string NormalizeDomain(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = value.Trim().ToLowerInvariant();
        // Removes scheme prefixes wherever they occur in the string, not only at the start.
        normalized = normalized.Replace("https://", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("http://", string.Empty, StringComparison.OrdinalIgnoreCase);
        // Keeps only the text before the first slash; a port, as in example.com:8080, stays
        // attached.
        normalized = normalized.Split('/')[0].Trim();
        if (normalized.StartsWith("@", StringComparison.Ordinal))
        {
            normalized = normalized[1..];
        }

        // Strips surrounding quote and angle-bracket characters, then trailing dots, so
        // "example.com." becomes "example.com".
        normalized = normalized.Trim('"', '\'', '<', '>', ' ', '\t');
        normalized = normalized.TrimEnd('.');

        if (string.IsNullOrWhiteSpace(normalized) || !normalized.Contains('.') || normalized.Any(char.IsWhiteSpace))
        {
            return string.Empty;
        }

        return normalized;
    }

    /// <summary>
    /// Returns null for a missing property or any non-string value, so numbers or nulls in metadata
    /// never throw here.
    /// </summary>
    private static string? GetString(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()
            : null;

    private static bool VerifyEd25519(string signingPayload, string signatureBase64, string publicKeyHex)
    {
        var signatureBytes = Convert.FromBase64String(signatureBase64);
        var signingBytes = Encoding.UTF8.GetBytes(signingPayload);
        var publicKeyBytes = Convert.FromHexString(publicKeyHex);
        // Ed25519 keys are 32 bytes and signatures 64, so any other length fails verification
        // without calling the signer.
        if (publicKeyBytes.Length != 32 || signatureBytes.Length != 64)
        {
            return false;
        }

        var publicKey = new Ed25519PublicKeyParameters(publicKeyBytes, 0);
        var verifier = new Ed25519Signer();
        // false selects verification mode; the whole payload is fed in one block before
        // VerifySignature checks it against the key.
        verifier.Init(false, publicKey);
        verifier.BlockUpdate(signingBytes, 0, signingBytes.Length);
        return verifier.VerifySignature(signatureBytes);
    }
}
