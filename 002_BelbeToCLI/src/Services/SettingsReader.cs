/*
 * Loads the CLI's user settings from JSON. It tries the local application-data folder first, then
 * the roaming one, and otherwise uses defaults. A read or parse error, or a file that deserializes
 * to null, also yields a fresh CliAppSettings, so callers never receive null.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace BelbeTo.CLI.Services;

public static class SettingsReader
{
    private static readonly string SettingsDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelbeToMD");
    private static readonly string SettingsFilePath = Path.Combine(SettingsDirectory, "settings.json");

    public static CliAppSettings Load()
    {
        try
        {
            var path = SettingsFilePath;
            if (!File.Exists(path))
            {
                var roaming = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "BelbeToMD",
                    "settings.json");
                if (File.Exists(roaming))
                {
                    path = roaming;
                }
                else
                {
                    return new CliAppSettings();
                }
            }

            var json = File.ReadAllText(path);
            return JsonConvert.DeserializeObject<CliAppSettings>(json) ?? new CliAppSettings();
        }
        catch
        {
            return new CliAppSettings();
        }
    }
}

public class CliAppSettings
{
    /// <summary>
    /// Defaults to true, so emojis are stripped unless a settings file sets this to false.
    /// </summary>
    public bool StripEmojis { get; set; } = true;
}
