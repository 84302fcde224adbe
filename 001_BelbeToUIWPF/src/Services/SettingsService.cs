/*
 * Loads and saves the application's settings object as indented JSON in a per-user local
 * application data folder, and protects API keys with Windows DPAPI. Both LoadSettings and
 * SaveSettings first run a migration step that, once per process, copies a settings file from the
 * roaming profile into the local folder if no local file exists yet. Loading never throws: a
 * missing file, unreadable JSON or a JSON null all yield default settings, while saving logs to
 * the console and rethrows. Key encryption and decryption keep no state and return null on blank
 * input or on any failure.
 */
using BelbeTo.UI.WPF.Models;
using Newtonsoft.Json;
using System;
using System.IO;

namespace BelbeTo.UI.WPF.Services
{
    /// <summary>
    /// Service for managing application settings persistence
    /// </summary>
    public class SettingsService
    {
        private static readonly string SettingsDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BelbeToMD");

        private static readonly string SettingsFilePath = Path.Combine(SettingsDirectory, "settings.json");

        /// <summary>
        /// Static, so the migration check runs at most once per process however many
        /// SettingsService objects exist.
        /// </summary>
        private static bool _roamingSettingsMigrated;

        /// <summary>
        /// Load settings from disk
        /// </summary>
        public AppSettings LoadSettings()
        {
            try
            {
                // Runs before the existence check, so a roaming-profile file copied in now is read
                // on this same call.
                EnsureMigratedFromRoaming();

                if (!File.Exists(SettingsFilePath))
                {
                    return new AppSettings();
                }
                var json = File.ReadAllText(SettingsFilePath);
                // DeserializeObject returns null for the literal JSON null, so fall back to
                // defaults and never hand callers null.
                var settings = JsonConvert.DeserializeObject<AppSettings>(json) ?? new AppSettings();
                // Mermaid default: on for existing installs whose settings.json predates this property.
                if (json.IndexOf("RenderMermaidDiagrams", StringComparison.OrdinalIgnoreCase) < 0)
                    settings.RenderMermaidDiagrams = true;
                return settings;
            }
            catch (Exception ex)
            {
                // Malformed JSON or an access error is reported only to the console and replaced
                // by defaults, so the next save overwrites the unreadable file.
                Console.WriteLine($"Error loading settings: {ex.Message}");
                return new AppSettings();
            }
        }

        /// <summary>
        /// Save settings to disk
        /// </summary>
        public void SaveSettings(AppSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            try
            {
                EnsureMigratedFromRoaming();
                // Migration creates the folder only on its first run in the process, so creating
                // it here keeps the write working if the folder is missing on a later call; it
                // does nothing when the folder exists.
                Directory.CreateDirectory(SettingsDirectory);
                var json = JsonConvert.SerializeObject(settings, Formatting.Indented);
                File.WriteAllText(SettingsFilePath, json);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error saving settings: {ex.Message}");
                // Unlike loading, a save failure is rethrown so the caller learns the settings
                // were not written.
                throw;
            }
        }

        /// <summary>
        /// One-time copy from roaming profile on first run after the move to LocalApplicationData.
        /// </summary>
        private static void EnsureMigratedFromRoaming()
        {
            if (_roamingSettingsMigrated)
                return;
            // Set before the work, so a failed copy is not retried later in the process.
            _roamingSettingsMigrated = true;
            try
            {
                Directory.CreateDirectory(SettingsDirectory);
                // An existing local file wins; the roaming file is used only when nothing local
                // exists, and it is copied, not moved.
                if (File.Exists(SettingsFilePath))
                    return;
                var oldPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "BelbeToMD",
                    "settings.json");
                if (File.Exists(oldPath))
                    File.Copy(oldPath, SettingsFilePath);
            }
            catch
            {
                // Non-fatal: fresh settings are acceptable.
            }
        }

        /// <summary>
        /// Encrypt API key using DPAPI
        /// </summary>
        public string? EncryptApiKey(string? plainTextKey)
        {
            // Blank keys map to null rather than to ciphertext, so an empty key is stored as
            // absent.
            if (string.IsNullOrWhiteSpace(plainTextKey))
                return null;

            try
            {
                var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainTextKey);
                // CurrentUser scope ties the ciphertext to this Windows user account; no extra
                // entropy is passed, so decryption must also pass null, and the bytes are
                // base64-encoded to fit in the JSON settings.
                var encryptedBytes = System.Security.Cryptography.ProtectedData.Protect(
                    plainTextBytes,
                    null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(encryptedBytes);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error encrypting API key: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Decrypt API key using DPAPI
        /// </summary>
        public string? DecryptApiKey(string? encryptedKey)
        {
            if (string.IsNullOrWhiteSpace(encryptedKey))
                return null;

            try
            {
                // Malformed base64, or ciphertext made under another user account, throws and ends
                // in the catch, returning null instead of a key.
                var encryptedBytes = Convert.FromBase64String(encryptedKey);
                var plainTextBytes = System.Security.Cryptography.ProtectedData.Unprotect(
                    encryptedBytes,
                    null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return System.Text.Encoding.UTF8.GetString(plainTextBytes);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error decrypting API key: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Get settings directory path
        /// </summary>
        public string GetSettingsDirectory() => SettingsDirectory;

        /// <summary>
        /// Get settings file path
        /// </summary>
        public string GetSettingsFilePath() => SettingsFilePath;
    }
}
