/*
 * Checks license keys against the Keygen licensing API and keeps the last good license on disk, so
 * the app can report a Pro or Free tier offline. ValidateLicenseKeyAsync posts the key to the
 * validate-key action. On success it fetches the full license record, holds it in memory and
 * writes it as JSON to license.json in the local application data folder. GetLicenseInfoAsync
 * loads that file when nothing is in memory and revalidates the stored key online. It falls back
 * to the stored data on network or HTTP errors, unless the server explicitly rejected the key or
 * the stored expiry has passed. A license.lic file in the same folder short-circuits both paths
 * without any network call, and neither path lets an exception escape.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace BelbeTo.Core.Services.Licensing;

/// <summary>
/// Keygen-supported license validator implementation.
/// </summary>
public class KeygenLicenseValidator : ILicenseValidator
{
    private readonly ILogger<KeygenLicenseValidator> _logger;
    private readonly HttpClient _httpClient;
    private readonly string _licenseFilePath;
    /// <summary>
    /// In-memory copy of the last fetched or loaded license record; null means GetLicenseInfoAsync
    /// will try the file on its next call.
    /// </summary>
    private KeygenLicenseData? _cachedLicenseData;
    /// <summary>
    /// Set only when the server answered with a parsed meta block that was not valid, letting
    /// GetLicenseInfoAsync tell a real rejection apart from a network or HTTP failure.
    /// </summary>
    private bool _lastKeyRejectedByServer;
    /// <summary>
    /// Read from the environment on every access, so changing the variable redirects later requests
    /// without recreating the validator.
    /// </summary>
    private static string BaseUrl => Environment.GetEnvironmentVariable("BELBETOMD_LICENSE_SERVER_URL") ?? "https://api.keygen.sh/v1";

    public KeygenLicenseValidator(ILogger<KeygenLicenseValidator> logger)
    {
        _logger = logger;
        _httpClient = new HttpClient();
        _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "YOUR_KEYGEN_PRODUCT_TOKEN");
        
        var appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelbeToMD");
        _licenseFilePath = Path.Combine(appDataPath, "license.json");
        
        // Ensures the folder exists up front so the later WriteAllTextAsync to license.json does
        // not fail on a missing directory.
        Directory.CreateDirectory(appDataPath);
    }

    public async Task<LicenseActivationResult> ValidateLicenseKeyAsync(string licenseKey)
    {
        // Reset on every call so a rejection from an earlier key cannot leak into the caller's
        // decision for this one.
        _lastKeyRejectedByServer = false;
        try
        {
            // The enterprise file check runs before even the empty-key check, so with license.lic
            // present every key, blank or not, gets ENTERPRISE_LIC_PRESENT.
            if (IsEnterpriseLicenseFilePresent())
            {
                var enterprisePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BelbeToMD",
                    "license.lic");
                _logger.LogInformation("Enterprise license.lic present — skipping Keygen network validation.");
                return LicenseActivationResult.Fail(
                    "An enterprise license file (license.lic) is present on this PC, so online Pro key activation is disabled." +
                    $"{Environment.NewLine}{Environment.NewLine}" +
                    "Finish enterprise activation with your company email domain when prompted, " +
                    $"or remove/rename this file and try again:{Environment.NewLine}{enterprisePath}",
                    "ENTERPRISE_LIC_PRESENT");
            }

            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return LicenseActivationResult.Fail("Please enter a license key.", "EMPTY_KEY");
            }

            // The trimmed key is both sent to the server and later cached and saved, so stray
            // spaces from pasting never reach the license file.
            var trimmedKey = licenseKey.Trim();
            _logger.LogInformation("Validating license key with Keygen...");
            
            var url = $"{BaseUrl}/accounts/{"YOUR_KEYGEN_ACCOUNT_ID"}/licenses/actions/validate-key";
            
            // Create validation request
            var validationData = new
            {
                meta = new
                {
                    key = trimmedKey,
                    scope = new
                    {
                        product = "YOUR_KEYGEN_PRODUCT_ID"
                    }
                }
            };
            
            var json = JsonSerializer.Serialize(validationData);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            
            var response = await _httpClient.PostAsync(url, content);
            var responseContent = await response.Content.ReadAsStringAsync();
            
            _logger.LogDebug($"Keygen API response: {response.StatusCode}");
            
            // A non-success status leaves _lastKeyRejectedByServer false, so GetLicenseInfoAsync
            // still falls back to cached data; for example a 404 yields the code KEYGEN_HTTP_404.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning($"License validation failed: {response.StatusCode} - {responseContent}");
                var keygenDetail = TryExtractKeygenError(responseContent);
                var message = string.IsNullOrWhiteSpace(keygenDetail)
                    ? $"License validation failed (HTTP {(int)response.StatusCode}). Check the key, product assignment, and internet connection."
                    : $"License validation failed: {keygenDetail}";
                return LicenseActivationResult.Fail(message, $"KEYGEN_HTTP_{(int)response.StatusCode}");
            }
            
            // Parse validation response
            var validationResponse = JsonSerializer.Deserialize<KeygenValidationResponse>(responseContent);
            
            // A 2xx body can still report an invalid key; a missing body or missing meta is
            // treated the same as valid being false.
            if (validationResponse == null || validationResponse.Meta?.Valid != true)
            {
                // Only counts as a server rejection when meta was actually present; an empty or
                // meta-less body is treated like an unreadable reply.
                _lastKeyRejectedByServer = validationResponse?.Meta != null;
                var detail = validationResponse?.Meta?.Detail;
                var code = validationResponse?.Meta?.Code ?? "KEYGEN_INVALID";
                _logger.LogWarning(
                    "License is not valid according to Keygen: {Code} {Detail}",
                    code,
                    detail);
                var message = string.IsNullOrWhiteSpace(detail)
                    ? "This license key is not valid for BelbeToMD. Confirm the key was issued for this product and is still active."
                    : $"License is not valid: {detail} ({code})";
                return LicenseActivationResult.Fail(message, code);
            }
            
            _logger.LogInformation("License validated successfully with Keygen");
            
            // Fetch and cache license details
            await FetchAndCacheLicenseDetailsAsync(trimmedKey);

            return LicenseActivationResult.Ok("License validated successfully with Keygen.");
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "License validation failed with network exception");
            return LicenseActivationResult.Fail(
                $"Could not reach the license server. Check your internet connection and try again.{Environment.NewLine}{ex.Message}",
                "NETWORK_ERROR");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "License validation failed with exception");
            return LicenseActivationResult.Fail($"License validation failed: {ex.Message}", "EXCEPTION");
        }
    }

    /// <summary>
    /// Builds a readable message from an error body, preferring the first entry of an errors array
    /// and then a meta block; returns null when neither gives text, so the caller falls back to the
    /// HTTP status.
    /// </summary>
    private static string? TryExtractKeygenError(string? responseBody)
    {
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(responseBody);
            if (document.RootElement.TryGetProperty("errors", out var errorsElement)
                && errorsElement.ValueKind == JsonValueKind.Array
                && errorsElement.GetArrayLength() > 0)
            {
                var firstError = errorsElement[0];
                var title = firstError.TryGetProperty("title", out var titleElement)
                    ? titleElement.GetString()
                    : null;
                var detail = firstError.TryGetProperty("detail", out var detailElement)
                    ? detailElement.GetString()
                    : null;

                // With title "Not found" and detail "License does not exist" this gives "Not found
                // — License does not exist"; with only one of them, that one is returned alone.
                if (!string.IsNullOrWhiteSpace(title) && !string.IsNullOrWhiteSpace(detail))
                {
                    return $"{title} — {detail}";
                }

                return detail ?? title;
            }

            if (document.RootElement.TryGetProperty("meta", out var meta))
            {
                var detail = meta.TryGetProperty("detail", out var detailElement)
                    ? detailElement.GetString()
                    : null;
                var code = meta.TryGetProperty("code", out var codeElement)
                    ? codeElement.GetString()
                    : null;

                if (!string.IsNullOrWhiteSpace(detail))
                {
                    // A meta detail "is expired" with code "EXPIRED" becomes "is expired
                    // (EXPIRED)"; without a code the detail stands alone.
                    return string.IsNullOrWhiteSpace(code) ? detail : $"{detail} ({code})";
                }
            }
        }
        catch
        {
            // Ignore unparseable error bodies; caller uses HTTP status as fallback.
        }

        return null;
    }

    /// <summary>
    /// Looks up the full license record by key and, on a 2xx reply with data, replaces the
    /// in-memory cache and rewrites license.json; non-success replies leave the previous cache
    /// untouched.
    /// </summary>
    private async Task FetchAndCacheLicenseDetailsAsync(string licenseKey)
    {
        try
        {
            var url = $"{BaseUrl}/accounts/{"YOUR_KEYGEN_ACCOUNT_ID"}/licenses/{licenseKey}";
            var response = await _httpClient.GetAsync(url);
            var responseContent = await response.Content.ReadAsStringAsync();
            
            if (response.IsSuccessStatusCode)
            {
                var licenseResponse = JsonSerializer.Deserialize<KeygenLicenseResponse>(responseContent);
                if (licenseResponse?.Data != null)
                {
                    _cachedLicenseData = licenseResponse.Data;
                    await SaveLicenseFileAsync(licenseKey, licenseResponse.Data);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to fetch license details");
        }
    }

    /// <summary>
    /// Always yields a LicenseInfo, never an exception: Pro from validated or still-unexpired
    /// cached data, otherwise the Free tier.
    /// </summary>
    public async Task<LicenseInfo> GetLicenseInfoAsync()
    {
        try
        {
            // With license.lic present this validator reports the Free tier and makes no network
            // calls.
            if (IsEnterpriseLicenseFilePresent())
            {
                _logger.LogInformation("Enterprise license.lic present — offline mode, no Keygen network calls.");
                return CreateFreeTierLicense();
            }

            // Try to load cached license first
            if (_cachedLicenseData == null)
            {
                // Disk is read only when memory is empty, so later calls reuse the record
                // refreshed by the previous validation.
                await LoadCachedLicenseAsync();
            }

            if (_cachedLicenseData == null || string.IsNullOrEmpty(_cachedLicenseData.Attributes?.Key))
            {
                _logger.LogInformation("No valid cached license found, returning Free tier");
                return CreateFreeTierLicense();
            }

            // Try online validation first
            try
            {
                _logger.LogInformation("Attempting online license check...");
                // Revalidation uses the key stored inside the server's license attributes, and a
                // success refreshes _cachedLicenseData through FetchAndCacheLicenseDetailsAsync.
                var validationResult = await ValidateLicenseKeyAsync(_cachedLicenseData.Attributes.Key);
                if (validationResult.Success && _cachedLicenseData != null)
                {
                    _logger.LogInformation("Online license check successful");
                    return CreateLicenseInfoFromData(_cachedLicenseData);
                }

                // An explicit server rejection wins over any cached data, so a revoked key drops
                // to Free even though the file still exists.
                if (_lastKeyRejectedByServer)
                {
                    _logger.LogWarning("Keygen reported the stored license key as not valid, returning Free tier");
                    return CreateFreeTierLicense();
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Online license check failed, using cached data");
            }

            // Fall back to cached data if still valid
            if (_cachedLicenseData != null && IsLicenseStillValid(_cachedLicenseData))
            {
                _logger.LogInformation("Using cached license data (offline mode)");
                return CreateLicenseInfoFromData(_cachedLicenseData);
            }

            _logger.LogWarning("License validation failed, returning Free tier");
            return CreateFreeTierLicense();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting license info");
            return CreateFreeTierLicense();
        }
    }

    /// <summary>
    /// True when an enterprise license.lic is present, which takes precedence over the
    /// Keygen license JSON.
    /// </summary>
    private static bool IsEnterpriseLicenseFilePresent()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var licPath = Path.Combine(appData, "BelbeToMD", "license.lic");
        return File.Exists(licPath);
    }

    /// <summary>
    /// Adopts the saved record only when the file has a non-empty key; KeygenData may still be
    /// null, which the caller then treats as no license.
    /// </summary>
    private async Task LoadCachedLicenseAsync()
    {
        if (!File.Exists(_licenseFilePath))
        {
            return;
        }

        try
        {
            var json = await File.ReadAllTextAsync(_licenseFilePath);
            var savedData = JsonSerializer.Deserialize<SavedLicenseData>(json);
            
            if (savedData != null && !string.IsNullOrEmpty(savedData.LicenseKey))
            {
                // Read or JSON errors are logged and leave the cache null instead of propagating.
                _cachedLicenseData = savedData.KeygenData;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load cached license");
        }
    }

    private async Task SaveLicenseFileAsync(string licenseKey, KeygenLicenseData licenseData)
    {
        try
        {
            var savedData = new SavedLicenseData
            {
                LicenseKey = licenseKey,
                SavedDate = DateTime.UtcNow,
                KeygenData = licenseData
            };
            
            // Indented output keeps the license file readable; SavedLicenseData has no
            // JsonPropertyName attributes, so its properties are written under their C# names.
            var json = JsonSerializer.Serialize(savedData, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(_licenseFilePath, json);
            _logger.LogInformation("License file saved successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save license file");
        }
    }

    /// <summary>
    /// A license with no expiry never expires here; one with an expiry is rejected once that time
    /// is earlier than the current UTC time.
    /// </summary>
    private bool IsLicenseStillValid(KeygenLicenseData licenseData)
    {
        if (licenseData.Attributes?.Expiry != null)
        {
            var expiryDate = DateTime.Parse(licenseData.Attributes.Expiry);
            if (expiryDate < DateTime.UtcNow)
            {
                _logger.LogWarning($"License expired on {expiryDate}");
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Any record that reaches here is reported as Pro and valid; missing key or name fall back to
    /// fixed strings, and an unparsable expiry throws to the caller's catch.
    /// </summary>
    private LicenseInfo CreateLicenseInfoFromData(KeygenLicenseData licenseData)
    {
        DateTime? expiryDate = null;
        if (!string.IsNullOrEmpty(licenseData.Attributes?.Expiry))
        {
            expiryDate = DateTime.Parse(licenseData.Attributes.Expiry);
        }
        
        return new LicenseInfo
        {
            LicenseKey = licenseData.Attributes?.Key ?? "UNKNOWN",
            LicenseType = LicenseType.Pro,
            CustomerName = licenseData.Attributes?.Name ?? "Licensed User",
            ExpiryDate = expiryDate,
            IsValid = true,
            ProductVersion = "BelbeToMD_2026.1"
        };
    }

    private LicenseInfo CreateFreeTierLicense()
    {
        return new LicenseInfo
        {
            LicenseKey = "FREE-TIER",
            LicenseType = LicenseType.Free,
            CustomerName = "Free User",
            ExpiryDate = null,
            IsValid = true,
            ProductVersion = "BelbeToMD_2026.1"
        };
    }

    /// <summary>
    /// Unlike the other methods this rethrows after logging, so callers learn when the file could
    /// not be deleted; the memory cache is cleared only after a successful delete.
    /// </summary>
    public async Task ClearLicenseAsync()
    {
        try
        {
            if (File.Exists(_licenseFilePath))
            {
                File.Delete(_licenseFilePath);
                _logger.LogInformation("License file deleted");
            }
            
            _cachedLicenseData = null;
            // Gives the async method an await so its signature matches the interface without extra
            // work.
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error clearing license");
            throw;
        }
    }

    #region Response Models

    /// <summary>
    /// The JsonPropertyName attributes map the API's lowercase JSON names, since System.Text.Json
    /// matches property names case-sensitively by default.
    /// </summary>
    private class KeygenValidationResponse
    {
        [JsonPropertyName("meta")]
        public ValidationMeta? Meta { get; set; }
    }

    private class ValidationMeta
    {
        [JsonPropertyName("valid")]
        public bool Valid { get; set; }

        [JsonPropertyName("detail")]
        public string? Detail { get; set; }

        [JsonPropertyName("code")]
        public string? Code { get; set; }
    }

    private class KeygenLicenseResponse
    {
        [JsonPropertyName("data")]
        public KeygenLicenseData? Data { get; set; }
    }

    /// <summary>
    /// The same type is read from the API response and written back inside SavedLicenseData, so its
    /// shape defines both the network and the file format.
    /// </summary>
    private class KeygenLicenseData
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("type")]
        public string? Type { get; set; }

        [JsonPropertyName("attributes")]
        public KeygenLicenseAttributes? Attributes { get; set; }
    }

    private class KeygenLicenseAttributes
    {
        [JsonPropertyName("key")]
        public string? Key { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("expiry")]
        public string? Expiry { get; set; }

        [JsonPropertyName("status")]
        public string? Status { get; set; }

        [JsonPropertyName("uses")]
        public int? Uses { get; set; }

        [JsonPropertyName("suspended")]
        public bool Suspended { get; set; }

        [JsonPropertyName("metadata")]
        public JsonElement? Metadata { get; set; }
    }

    /// <summary>
    /// Shape of license.json: the key as entered, the UTC save time, and the server's license
    /// record.
    /// </summary>
    private class SavedLicenseData
    {
        public string LicenseKey { get; set; } = string.Empty;
        public DateTime SavedDate { get; set; }
        public KeygenLicenseData? KeygenData { get; set; }
    }

    #endregion
}
