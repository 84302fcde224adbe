/*
 * LicenseManager keeps one license record as JSON in the current user's local application data
 * folder, protected with Windows DPAPI, and turns it into the Entitlements the app works under.
 * CurrentEntitlements works them out from disk once and caches the result. Saving, clearing or
 * calling EnsureLicenseStateAsync drops that cache so the next read reloads. Licenses are
 * activated in one of two ways: a Pro key checked online by the validator, or an offline
 * license.lic file whose company domain must match what the user types. Either a license.lic file
 * or a saved, verified enterprise record turns off Pro key activation.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BelbeTo.Core.Services.Licensing
{
    public class LicenseManager : ILicenseManager
    {
        /// <summary>
        /// Both the protected license.json and the enterprise license.lic live in this per-user
        /// folder.
        /// </summary>
        private static readonly string LicenseFolder =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BelbeToMD");

        private static readonly string LicenseFilePath =
            Path.Combine(LicenseFolder, "license.json");
        private static readonly string LicPath =
            Path.Combine(LicenseFolder, "license.lic");
        /// <summary>
        /// Null means the next CurrentEntitlements read must reload the license from disk.
        /// </summary>
        private Entitlements? _cachedEntitlements;

        public string EnterpriseLicenseFilePath => LicPath;

        /// <summary>
        /// The validator gets a no-op logger, so its log output is dropped.
        /// </summary>
        public LicenseManager()
        {
            // Use NullLoggerFactory when no DI container is available.
            ILogger<KeygenLicenseValidator> logger =
                NullLoggerFactory.Instance.CreateLogger<KeygenLicenseValidator>();
            _validator = new KeygenLicenseValidator(logger);
        }

        // ============================================================
        // ENTITLEMENTS (single source of truth)
        // ============================================================

        public Entitlements CurrentEntitlements
        {
            get
            {
                // The cache is filled lazily here and only cleared by save, clear and
                // EnsureLicenseStateAsync. Changes made to the file by anything else are not seen
                // until one of those runs.
                if (_cachedEntitlements == null)
                {
                    var license = LoadLicense();

                    // A missing, unreadable, expired or unverified license all end up as Free. For
                    // example, an Enterprise record with EnterpriseDomainVerified false gives Free
                    // entitlements.
                    if (IsPaidLicense(license, DateTime.UtcNow))
                    {
                        _cachedEntitlements =
                            license?.LicenseType == LicenseType.Enterprise
                                ? Entitlements.Enterprise()
                                : Entitlements.Pro();
                    }
                    else
                    {
                        _cachedEntitlements = Entitlements.Free();
                    }
                }

                return _cachedEntitlements;
            }
        }

        public bool IsPro =>
            CurrentEntitlements.LicenseType == LicenseType.Pro ||
            CurrentEntitlements.LicenseType == LicenseType.Enterprise;

        public bool HasEnterpriseLicenseFile => File.Exists(LicPath);

        /// <summary>
        /// Paid tiers only count when the license is present and not past <see cref="LicenseFile.ExpiryDate"/>.
        /// </summary>
        public static bool IsLicenseExpired(LicenseFile? license, DateTime utcNow)
        {
            // A null license or a missing expiry date counts as not expired, so a paid license
            // with no ExpiryDate never lapses here.
            if (license?.ExpiryDate == null)
                return false;

            // Both sides are converted to UTC, and a Kind of Unspecified is treated as local time.
            // The comparison uses <=, so an expiry equal to utcNow already counts as expired.
            return license.ExpiryDate.Value.ToUniversalTime() <= utcNow.ToUniversalTime();
        }

        /// <summary>
        /// True when the license should grant Pro or Enterprise entitlements (not expired; enterprise also needs domain activation).
        /// </summary>
        public static bool IsActiveProLicense(LicenseFile? license, DateTime utcNow) =>
            IsPaidLicense(license, utcNow);

        public static bool IsPaidLicense(LicenseFile? license, DateTime utcNow)
        {
            if (license == null || IsLicenseExpired(license, utcNow))
                return false;

            // Enterprise needs both the verified flag and a non-blank domain. These are set
            // together only by TryActivateEnterpriseLicenseFileAsync.
            if (license.LicenseType == LicenseType.Enterprise)
            {
                return license.EnterpriseDomainVerified
                    && !string.IsNullOrWhiteSpace(license.CompanyDomain);
            }

            // Any other type, such as Free, is never paid.
            return license.LicenseType == LicenseType.Pro;
        }

        // ============================================================
        // LOAD / SAVE LICENSE
        // ============================================================

        private LicenseFile? LoadLicense()
        {
            // No saved license file means null, which callers treat as Free.
            if (!File.Exists(LicenseFilePath))
                return null;

            try
            {
                var encryptedBytes = File.ReadAllBytes(LicenseFilePath);
                // DPAPI with CurrentUser scope only decrypts data protected by the same Windows
                // user. A file copied from another account throws, and the catch below handles it.
                var json = Unprotect(encryptedBytes);
                return JsonSerializer.Deserialize<LicenseFile>(json);
            }
            catch (Exception ex)
            {
                // Every failure, whether missing data, a decryption error or bad JSON, is reported
                // as null so entitlements fall back to Free.
                Console.WriteLine($"[Licensing] Failed to load license: {ex.Message} — falling back to Free");
                return null;
            }
        }

        public async Task<LicenseFile?> LoadLicenseAsync()
        {
            // Runs the synchronous file read and decryption on a thread-pool thread.
            return await Task.Run(LoadLicense);
        }

        public async Task SaveLicenseAsync(LicenseFile license)
        {
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(LicenseFolder);

            var json = JsonSerializer.Serialize(
                license,
                new JsonSerializerOptions { WriteIndented = true });

            var encryptedBytes = Protect(json);

            await File.WriteAllBytesAsync(
                LicenseFilePath,
                encryptedBytes);

            // Saving changes the license, so the cached entitlements must be rebuilt on the next
            // read.
            _cachedEntitlements = null;
        }

        public async Task ClearLicenseAsync()
        {
            // Only license.json is removed. A license.lic file stays, so IsEnterpriseOfflineMode
            // still reports true afterwards.
            if (File.Exists(LicenseFilePath))
                File.Delete(LicenseFilePath);

            _cachedEntitlements = null;

            await Task.CompletedTask;
        }

        /// <summary>
        /// True when an enterprise license file is present but no active, domain-verified license is on disk.
        /// Enterprise customers must enter their company email domain to activate entitlements.
        /// </summary>
        public bool NeedsEnterpriseDomainPrompt() {
            if (!File.Exists(LicPath)) {
                return false; // No enterprise license file, so no prompt needed.
            }
            var license = LoadLicense();
            // The verified flag is needed beyond IsPaidLicense because a valid Pro record passes
            // IsPaidLicense but has the flag false. With license.lic present it still returns true
            // here.
            if (IsPaidLicense(license, DateTime.UtcNow) && license?.EnterpriseDomainVerified == true) {
                return false; // Already verified, so no prompt needed.
            }
            return true; // License file exists but not verified — enters free mode, so prompt user for domain.
        }

        public async Task EnsureLicenseStateAsync()
        {
            // Only drops the cache, so the next CurrentEntitlements read recomputes from disk.
            _cachedEntitlements = null;
            await Task.CompletedTask;
        }

        public async Task<(bool Success, string Message)> TryActivateEnterpriseLicenseFileAsync(string companyDomain)
        {
            // Input is normalized before validation, and a result that is blank after
            // normalization is rejected at once.
            string normalized = KeygenLicenseFileValidator.NormalizeDomain(companyDomain);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return (false, "Enter a valid company email domain (example: acme.com).");
            }

            if (!File.Exists(LicPath))
            {
                return (false,
                    "Enterprise license file not found at:" +
                    Environment.NewLine + LicPath);
            }

            // Parsing fails if TryParseFile returns false or gives no parsed object. Its own error
            // text is shown when it has one.
            if (!KeygenLicenseFileValidator.TryParseFile(LicPath, out KeygenLicenseFileValidator.ParsedLicenseFile? parsed, out string? parseError)
                || parsed == null)
            {
                return (false, string.IsNullOrWhiteSpace(parseError)
                    ? "Unable to read enterprise license file."
                    : parseError);
            }

            if (string.IsNullOrWhiteSpace(parsed.CompanyDomain))
            {
                return (false, "License file does not include a company domain. Contact support for a new enterprise license file.");
            }

            // The domain typed by the user must match the one inside the license file. On a
            // mismatch nothing is saved and the tier stays unchanged.
            if (!KeygenLicenseFileValidator.DomainsMatch(parsed.CompanyDomain, normalized))
            {
                return (false,
                    $"Company domain does not match this license (expected {parsed.CompanyDomain}). Application will remain in Free mode.");
            }

            // The saved record keeps the file's domain, not the user's input, and marks it
            // verified. IsPaidLicense will then grant Enterprise until the file's ExpiryDate, if
            // any.
            var license = new LicenseFile
            {
                Key = parsed.LicenseKey,
                Email = parsed.Email ?? string.Empty,
                CustomerName = parsed.CustomerName ?? parsed.CompanyName ?? "Enterprise Customer",
                ProductVersion = "BelbeToMD_2026.1",
                LicenseType = LicenseType.Enterprise,
                IssuedAt = DateTime.UtcNow,
                ExpiryDate = parsed.ExpiryDate,
                ActivationDate = DateTime.UtcNow,
                MachineCode = string.Empty,
                CompanyName = parsed.CompanyName,
                CompanyDomain = parsed.CompanyDomain,
                EnterpriseDomainVerified = true,
                LicenseFileSource = LicPath
            };

            // Saving also resets the entitlement cache, so Enterprise applies on the next read.
            await SaveLicenseAsync(license);
            return (true, $"Enterprise license activated for {parsed.CompanyDomain}.");
        }

        public bool IsEnterpriseOfflineMode
        {
            get
            {
                // The presence of license.lic alone is enough, even before domain activation
                // succeeds.
                if (File.Exists(LicPath))
                {
                    return true;
                }

                var license = LoadLicense();
                return license?.LicenseType == LicenseType.Enterprise
                    && license.EnterpriseDomainVerified;
            }
        }

        // ============================================================
        // SIMPLE ACTIVATION
        // ============================================================

        public async Task<LicenseActivationResult> ValidateLicenseKeyAsync(string key)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(key))
                    return LicenseActivationResult.Fail("Please enter a license key.", code: "EMPTY_KEY");

                // Enterprise takes precedence: with license.lic present or a verified enterprise
                // record saved, a Pro key is refused before any online call.
                if (IsEnterpriseOfflineMode)
                {
                    var blocked = BuildEnterpriseBlocksProKeyMessage();
                    Console.WriteLine($"[Licensing] {blocked.Message}");
                    return blocked;
                }

                // If the online check fails, its result is returned unchanged and nothing is
                // saved.
                var validation = await _validator.ValidateLicenseKeyAsync(key);

                if (!validation.Success)
                    return validation;

                // Customer name, version and expiry come from the validator after a successful
                // check.
                var info = await _validator.GetLicenseInfoAsync();

                // The key is saved trimmed and typed as Pro with no enterprise verification, so
                // IsPaidLicense depends only on expiry.
                var license = new LicenseFile
                {
                    Key = key.Trim(),
                    Email = string.Empty,
                    CustomerName = info.CustomerName ?? "Unknown",
                    ProductVersion = info.ProductVersion,
                    LicenseType = LicenseType.Pro,
                    IssuedAt = DateTime.UtcNow,
                    ExpiryDate = info.ExpiryDate,
                    ActivationDate = DateTime.UtcNow,
                    MachineCode = string.Empty,
                    EnterpriseDomainVerified = false
                };

                await SaveLicenseAsync(license);

                return LicenseActivationResult.Ok("Pro license activated successfully.");
            }
            catch (Exception ex)
            {
                // Exceptions from the validator or from saving become a failure result with code
                // EXCEPTION instead of being thrown.
                Console.WriteLine($"[Licensing] Validation error: {ex.Message}");

                return LicenseActivationResult.Fail(
                    $"License activation failed: {ex.Message}",
                    code: "EXCEPTION");
            }
        }

        private LicenseActivationResult BuildEnterpriseBlocksProKeyMessage()
        {
            // The message depends on which condition blocked activation: the license.lic file on
            // disk, or a verified enterprise record saved earlier.
            if (File.Exists(LicPath))
            {
                return LicenseActivationResult.Fail(
                    "An enterprise license file (license.lic) is present on this PC, so online Pro key activation is disabled." +
                    Environment.NewLine + Environment.NewLine +
                    "Finish enterprise activation with your company email domain when prompted, or remove/rename this file and try again:" +
                    Environment.NewLine +
                    LicPath,
                    code: "ENTERPRISE_LIC_PRESENT");
            }

            return LicenseActivationResult.Fail(
                "This PC already has a verified enterprise license on file. Online Pro key activation is disabled until that enterprise license is cleared (Deactivate) or the enterprise license.lic file is removed.",
                code: "ENTERPRISE_CACHE_ACTIVE");
        }

        // ============================================================
        // ENCRYPTION
        // ============================================================

        private byte[] Protect(string data)
        {
            var bytes = Encoding.UTF8.GetBytes(data);
            // No extra entropy is supplied, and CurrentUser scope ties the ciphertext to this
            // Windows user.
            return ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        }

        private string Unprotect(byte[] data)
        {
            var bytes = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Assigned once in the constructor and used only by ValidateLicenseKeyAsync.
        /// </summary>
        private readonly ILicenseValidator _validator;
    }

    /// <summary>
    /// An outcome plus a short Code that callers can check without parsing the message text.
    /// </summary>
    public sealed class LicenseActivationResult
    {
        public bool Success { get; init; }
        public string Code { get; init; }
        public string Message { get; init; } = string.Empty;

        public static LicenseActivationResult Ok(
            string message = "License activated successfully.") =>
            new()
            {
                Success = true,
                Message = message,
                Code = "OK"
            };

        /// <summary>
        /// Code is optional and stays null when no code is given.
        /// </summary>
        public static LicenseActivationResult Fail(
            string message,
            string? code = null) =>
            new()
            {
                Success = false,
                Message = message,
                Code = code
            };
    }

    public class LicenseInfo
    {
        public LicenseType LicenseType { get; set; }
        public string LicenseKey { get; set; } = string.Empty;
        public string CustomerName { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public bool IsValid { get; set; }
        public string ProductVersion { get; set; }
    }
}
