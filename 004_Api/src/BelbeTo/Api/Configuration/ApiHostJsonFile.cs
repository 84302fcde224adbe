using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BelbeTo.Api.Configuration;

/// <summary>
/// Reads and writes api-host.json. Values live in the "ApiHost" section when present, otherwise at
/// the root, so a flat file is still read. Keys match case-insensitively, as configuration does.
/// </summary>
public static class ApiHostJsonFile
{
    private const string SectionName = "ApiHost";
    private const int ReadAttempts = 4;

    private static readonly JsonDocumentOptions ParseOptions = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip
    };

    /// <summary>
    /// The file's text, or null when it is missing or unreadable. A writer may hold the file
    /// briefly, so reading is retried a few times.
    /// </summary>
    public static string? TryReadAllText(string path)
    {
        for (var attempt = 1; attempt <= ReadAttempts; attempt++)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                return reader.ReadToEnd();
            }
            catch (IOException) when (attempt < ReadAttempts)
            {
                Thread.Sleep(60);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        return null;
    }

    /// <summary>The object holding the settings, or null when the root is not an object.</summary>
    public static JsonElement? FindSettingsObject(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return TryGetProperty(root, SectionName, out var section) && section.ValueKind == JsonValueKind.Object
            ? section
            : root;
    }

    public static bool TryGetProperty(JsonElement settings, string key, out JsonElement value)
    {
        if (settings.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in settings.EnumerateObject())
            {
                if (string.Equals(property.Name, key, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Sets DefaultStyleName and DefaultDiagramContext, keeping every other key, and replaces the
    /// file through a temp file so a reader never sees a half-written one.
    /// </summary>
    public static void WriteDefaultStyleAtomic(string path, string styleName, string diagramContext)
    {
        var text = TryReadAllText(path);
        JsonObject root;
        JsonObject settings;
        if (string.IsNullOrWhiteSpace(text))
        {
            root = new JsonObject();
            settings = new JsonObject();
            root[SectionName] = settings;
        }
        else
        {
            root = JsonNode.Parse(text, documentOptions: ParseOptions) as JsonObject
                ?? throw new JsonException("Settings file root is not a JSON object.");
            // Writes go to the same object that FindSettingsObject reads.
            var sectionKey = root.Select(p => p.Key).FirstOrDefault(k => string.Equals(k, SectionName, StringComparison.OrdinalIgnoreCase));
            settings = sectionKey is not null && root[sectionKey] is JsonObject section ? section : root;
        }

        SetValue(settings, "DefaultStyleName", styleName);
        SetValue(settings, "DefaultDiagramContext", diagramContext);

        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    private static void SetValue(JsonObject settings, string key, string value)
    {
        // A key spelled in another case would otherwise stay and be read first.
        foreach (var existing in settings.Select(p => p.Key).Where(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            settings.Remove(existing);
        }

        settings[key] = value;
    }
}
