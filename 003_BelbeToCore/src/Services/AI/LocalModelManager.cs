namespace BelbeTo.Core.Services.AI;

/// <summary>
/// Manages locally stored LLM models.
/// Models are looked up as GGUF files in per-model directories.
/// </summary>
public class LocalModelManager : ILocalModelManager
{
    private readonly string _modelsBasePath;

    /// <summary>
    /// Creates a new LocalModelManager.
    /// </summary>
    /// <param name="modelsPath">Directory to store models. Defaults to %LOCALAPPDATA%/BelbeToMD/models/</param>
    public LocalModelManager(string? modelsPath = null)
    {
        _modelsBasePath = DetermineModelsPath(modelsPath);
        // Any directory-creation failure propagates out of the constructor.
        if (!Directory.Exists(_modelsBasePath))
        {
            Directory.CreateDirectory(_modelsBasePath);
        }
    }

    /// <summary>
    /// Returns the model's directory if it holds a GGUF file, otherwise null.
    /// </summary>
    public Task<string?> EnsureModelAvailableAsync(
        string modelId,
        IProgress<ModelDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var modelPath = GetModelDirectory(modelId);

        // A folder counts as installed only with at least one .gguf directly inside it; subfolders
        // are not searched, and an empty folder reports null.
        if (Directory.Exists(modelPath) && Directory.GetFiles(modelPath, "*.gguf").Length > 0)
        {
            return Task.FromResult<string?>(modelPath);
        }

        // User can manually place GGUF files in the models directory
        return Task.FromResult<string?>(null);
    }

    private static string DetermineModelsPath(string? customPath)
    {
        // An empty string is treated like null and falls back to the per-user default.
        if (!string.IsNullOrEmpty(customPath))
        {
            return customPath;
        }

        // Default: %LOCALAPPDATA%/BelbeToMD/models/
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(appData, "BelbeToMD", "models");
    }

    /// <inheritdoc />
    public Task<ModelInfo?> GetModelInfoAsync(string modelId)
    {
        var modelPath = GetModelDirectory(modelId);
        var isInstalled = Directory.Exists(modelPath) && Directory.GetFiles(modelPath, "*.gguf").Length > 0;

        var info = new ModelInfo
        {
            Id = modelId,
            DisplayName = modelId,
            Engine = "llama",
            LocalPath = isInstalled ? modelPath : null,
            IsInstalled = isInstalled,
            LastUpdated = isInstalled ? Directory.GetLastWriteTimeUtc(modelPath) : null
        };

        return Task.FromResult<ModelInfo?>(info);
    }

    /// <inheritdoc />
    public async Task<List<ModelInfo>> GetInstalledModelsAsync()
    {
        var results = new List<ModelInfo>();

        if (!Directory.Exists(_modelsBasePath))
        {
            return results;
        }

        foreach (var dir in Directory.GetDirectories(_modelsBasePath))
        {
            var files = Directory.GetFiles(dir, "*.gguf");
            if (files.Length > 0)
            {
                // The folder name is the model ID; GetModelDirectory leaves it unchanged only when
                // it holds no invalid characters, which a real folder name cannot.
                var modelId = Path.GetFileName(dir);
                var info = await GetModelInfoAsync(modelId);
                if (info != null)
                {
                    results.Add(info);
                }
            }
        }

        return results;
    }

    /// <inheritdoc />
    public Task<bool> DeleteModelAsync(string modelId)
    {
        var modelPath = GetModelDirectory(modelId);

        // A missing folder returns false, the same as a failed delete, so callers cannot tell the
        // two apart.
        if (!Directory.Exists(modelPath))
        {
            return Task.FromResult(false);
        }

        try
        {
            // Recursive delete removes everything in the model folder, not only the GGUF files.
            Directory.Delete(modelPath, true);
            return Task.FromResult(true);
        }
        catch
        {
            return Task.FromResult(false);
        }
    }

    /// <inheritdoc />
    public long GetAvailableDiskSpace()
    {
        try
        {
            // A relative base path gives an empty root, which DriveInfo rejects; the catch then
            // reports 0 bytes free.
            var drive = new DriveInfo(Path.GetPathRoot(_modelsBasePath) ?? "C:\\");
            return drive.AvailableFreeSpace;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Each invalid file-name character becomes "_", so "a/b" and "a:b" both map to folder "a_b";
    /// distinct IDs can share one directory. Path.Combine then keeps the result inside the base
    /// folder.
    /// </summary>
    private string GetModelDirectory(string modelId)
    {
        // Sanitize model ID for filesystem (replace invalid file name characters with _)
        var safeName = string.Join("_", modelId.Split(Path.GetInvalidFileNameChars()));
        // Names made only of dots and spaces (or empty) would resolve to the base folder or its parent
        if (safeName.Trim('.', ' ').Length == 0)
        {
            safeName = "_" + safeName;
        }
        return Path.Combine(_modelsBasePath, safeName);
    }
}
