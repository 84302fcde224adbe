/*
 * Holds support and e-mail settings and loads them from SupportSettings.json in the per-user local
 * application data folder. When that file is missing, Load tries three older locations in order
 * and copies the first one found into the local folder; if the copy fails, it reads the older file
 * where it is. Any error, a missing file or a JSON null yields an instance with the defaults set
 * by the property initializers.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace BelbeTo.UI.WPF.Services
{
    public class SupportSettings
    {
        public string SupportEmail { get; set; } = "support@helpdesk.example";
        public bool IncludeLogsByDefault { get; set; } = true;
        public int MaxEmailBodyChars { get; set; } = 18000;
        public int MaxZipSizeMB { get; set; } = 15;

        /// <summary>
        /// Initialized so callers can read the Email options without a null check when the JSON
        /// omits that section.
        /// </summary>
        public EmailOptions Email { get; set; } = new EmailOptions();

        public class EmailOptions
        {
            public bool EnableSmtp { get; set; } = false;
            public bool EnableOutlook { get; set; } = true;
            public bool EnableMailto { get; set; } = true;
            public bool EnableGmailWeb { get; set; } = true;
            public bool EnableOffice365Web { get; set; } = true;
        }

        public static SupportSettings Load()
        {
            try
            {
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var appDir = Path.Combine(localAppData, "BelbeToMD");
                var localPath = Path.Combine(appDir, "SupportSettings.json");
                if (!File.Exists(localPath))
                {
                    var migrationSources = new[]
                    {
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BelbeToMD", "SupportSettings.json"),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BelbeTo", "SupportSettings.json"),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelbeTo", "SupportSettings.json")
                    };

                    // Only the first existing source is used; the break stops the search whether
                    // or not the copy succeeded.
                    foreach (var source in migrationSources)
                    {
                        if (!File.Exists(source)) continue;
                        try
                        {
                            Directory.CreateDirectory(appDir);
                            // Copying without overwrite suits this case, because the target was
                            // just checked to be absent.
                            File.Copy(source, localPath);
                            break;
                        }
                        catch
                        {
                            // Keep fallback even if copy fails (permissions/path constraints).
                            localPath = source;
                            break;
                        }
                    }
                }

                if (File.Exists(localPath))
                {
                    var json = File.ReadAllText(localPath);
                    // Properties absent from the JSON keep their initializer defaults, because
                    // Json.NET fills a newly constructed instance.
                    var settings = JsonConvert.DeserializeObject<SupportSettings>(json);
                    if (settings != null) return settings;
                }
            }
            catch
            {
                // ignore and use defaults
            }

            return new SupportSettings();
        }
    }
}
