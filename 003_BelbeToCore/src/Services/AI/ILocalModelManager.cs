namespace BelbeTo.Core.Services.AI;

/// <summary>
/// Finds and manages locally stored GGUF models.
/// </summary>
public interface ILocalModelManager
{
    Task<string?> EnsureModelAvailableAsync(
        string modelId,
        IProgress<ModelDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task<ModelInfo?> GetModelInfoAsync(string modelId);

    Task<List<ModelInfo>> GetInstalledModelsAsync();

    Task<bool> DeleteModelAsync(string modelId);

    long GetAvailableDiskSpace();
}

/// <summary>
/// A local model and where it is installed.
/// </summary>
public class ModelInfo
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Engine { get; set; } = string.Empty;
    public string? LocalPath { get; set; }
    public bool IsInstalled { get; set; }
    public DateTime? LastUpdated { get; set; }
}

/// <summary>
/// Progress of a model download.
/// </summary>
public class ModelDownloadProgress
{
}
