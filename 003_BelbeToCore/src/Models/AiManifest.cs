namespace BelbeTo.Core.Models;

/// <summary>
/// Schema for the AI model manifest.
/// </summary>
public class AiManifest
{
    /// <summary>Model catalog schema version (e.g., "1.0").</summary>
    public string ManifestVersion { get; set; } = string.Empty;

    /// <summary>Date the manifest was published.</summary>
    public string Published { get; set; } = string.Empty;

    /// <summary>Entries the client can offer its user to download.</summary>
    public List<AiModelEntry> Models { get; set; } = new();
}

/// <summary>Per-model row in the AI manifest.</summary>
public class AiModelEntry
{
    /// <summary>Stable ID of the model.</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>Human-visible name of the model.</summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>Model release version.</summary>
    public string Version { get; set; } = string.Empty;

    /// <summary>Inference engine this model runs on (e.g., "LLamaSharp").</summary>
    public string Engine { get; set; } = string.Empty;

    /// <summary>
    /// Sub-folder that this model's files are installed into.
    /// </summary>
    public string InstallSubFolder { get; set; } = string.Empty;

    /// <summary>File entries belonging to this model.</summary>
    public List<AiFileEntry> Files { get; set; } = new();
}

/// <summary>Single file belonging to a manifest model.</summary>
public class AiFileEntry
{
    /// <summary>Filename as it will land in the install sub-folder.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>File size in bytes.</summary>
    public long SizeBytes { get; set; }

    /// <summary>Hex SHA-256 of the file body.</summary>
    public string Sha256 { get; set; } = string.Empty;

    /// <summary>URL the file is downloaded from.</summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>
    /// True if the model cannot function without this file.
    /// False for optional add-ons.
    /// </summary>
    public bool Required { get; set; }
}
