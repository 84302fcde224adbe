/*
 * Downloads the required files listed in a JSON manifest into per-model folders under a local
 * models root, then writes a small version file into each model folder. A caller first gets the
 * manifest from FetchManifestAsync and then passes it to DownloadAllAsync. DownloadAllAsync
 * flattens the manifest into a queue, skips files already on disk, and hands the rest one at a
 * time to DownloadFileAsync. DownloadFileAsync streams each file into a ".part" file, resuming
 * with an HTTP Range request when part of the file exists, and renames it once the stream ends.
 * Progress reports carry overall byte counts, so each report includes the bytes from the files
 * before it.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Json;
using BelbeTo.Core.Models;

namespace BelbeTo.Core.Services.AI;

/// <summary>
/// Downloads AI model files from a remote CDN manifest into the local %LOCALAPPDATA% model directory.
/// Supports resume-on-interruption via HTTP Range requests.
/// Fires <see cref="IProgress{AiDownloadProgressState}"/> at ~300 ms intervals for the UI.
/// </summary>
public class AiModelDownloaderService : IDisposable
{
    private static readonly string _defaultManifestUrl =
        "https://models.example/ai-models/ai-model-manifest.json";

    private static readonly string _defaultModelsRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BelbeToMD", "models");

    /// <summary>
    /// Only the manifest is read with these options; they accept both camelCase and differently
    /// cased property names.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy    = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Used both as the read buffer size and as the FileStream's internal buffer.
    /// </summary>
    private const int BufferSize             = 65_536;   // 64 KB read chunks
    private const int ProgressUpdateIntervalMs = 300;    // UI update rate (~3 Hz)

    private readonly HttpClient _httpClient;
    private readonly string     _modelsRoot;

    public AiModelDownloaderService(string? modelsRoot = null)
    {
        _modelsRoot = modelsRoot ?? _defaultModelsRoot;
        _httpClient = new HttpClient();
        // With no client timeout, a stalled download only stops when the caller's cancellation
        // token fires.
        _httpClient.Timeout = System.Threading.Timeout.InfiniteTimeSpan; // no global timeout; per-operation cancellation used
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("BelbeToMD/1.0");
    }

    // ──────────────────────────────────────────────────────────────────────────
    // Public API
    // ──────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Fetches the manifest JSON from the CDN URL.
    /// Returns the manifest on success, or an error message on failure.
    /// </summary>
    public async Task<(AiManifest? Manifest, string? Error)> FetchManifestAsync(
        string? manifestUrl = null,
        CancellationToken cancellationToken = default)
    {
        var url = manifestUrl ?? _defaultManifestUrl;
        try
        {
            // Any failure, whether network, HTTP status, bad JSON or cancellation, is caught below
            // and returned as a message. A JSON body of literal null deserializes to null and
            // yields (null, null).
            var json     = await _httpClient.GetStringAsync(url, cancellationToken);
            var manifest = JsonSerializer.Deserialize<AiManifest>(json, _jsonOptions);
            return (manifest, null);
        }
        catch (Exception ex)
        {
            return (null, $"Cannot reach manifest: {ex.Message}");
        }
    }

    /// <summary>
    /// Downloads all required files in the manifest, reporting progress via <paramref name="progress"/>.
    /// Skips files already on disk (checked by size). Supports resume via partial-file detection.
    /// </summary>
    public async Task DownloadAllAsync(
        AiManifest manifest,
        IProgress<AiDownloadProgressState> progress,
        CancellationToken cancellationToken = default)
    {
        var tasks        = BuildDownloadQueue(manifest);
        // The total covers only required files, because the queue holds nothing else.
        var overallTotal = tasks.Sum(t => t.File.SizeBytes);
        var overallRecv  = 0L;

        for (var i = 0; i < tasks.Count; i++)
        {
            // Cancellation is checked between files here; within a file, the read and write calls
            // throw instead. In both cases any ".part" file stays on disk for a later resume.
            cancellationToken.ThrowIfCancellationRequested();

            var item     = tasks[i];
            var destDir  = Path.Combine(_modelsRoot, item.Model.InstallSubFolder);
            Directory.CreateDirectory(destDir);

            var destPath    = Path.Combine(destDir, item.File.Name);
            var partialPath = destPath + ".part";

            // ── Skip if already complete ─────────────────────────────────────
            if (IsFileComplete(destPath, item.File.SizeBytes))
            {
                // A skipped file counts in full toward the overall total, so the progress bar
                // starts past zero on a rerun.
                overallRecv += item.File.SizeBytes;
                ReportProgress(progress, new AiDownloadProgressState
                {
                    ModelDisplayName        = item.Model.DisplayName,
                    CurrentFileName         = item.File.Name,
                    CurrentFileIndex        = i + 1,
                    TotalFiles              = tasks.Count,
                    CurrentFileBytesReceived = item.File.SizeBytes,
                    CurrentFileTotalBytes   = item.File.SizeBytes,
                    OverallBytesReceived    = overallRecv,
                    OverallTotalBytes       = overallTotal,
                    StatusMessage           = $"Already installed — {item.File.Name}",
                });
                continue;
            }

            var fileRecv = await DownloadFileAsync(item, destPath, partialPath,
                i + 1, tasks.Count,
                overallTotal, overallRecv, progress, cancellationToken);

            // Only the bytes fetched in this call are added. Bytes already in a resumed ".part"
            // file are not counted toward the overall figure.
            overallRecv += fileRecv;
        }

        // Write model-version.json sidecar for each model
        foreach (var model in manifest.Models)
            WriteVersionSidecar(model);

        // The final report has no file fields and forces received equal to total, whatever the
        // per-file sums were.
        ReportProgress(progress, new AiDownloadProgressState
        {
            OverallBytesReceived = overallTotal,
            OverallTotalBytes    = overallTotal,
            StatusMessage        = "Download complete — AI features are ready.",
            IsComplete           = true,
        });
    }

    /// <summary>
    /// Returns <c>true</c> if the Phi model folder holds at least one GGUF file.
    /// </summary>
    public bool AreModelsInstalled()
    {
        // Light check: verify the Phi model GGUF exists
        var phiDir = Path.Combine(_modelsRoot, "phi-3.5-mini-instruct-int4");
        // This checks only for at least one top-level .gguf file in one fixed folder. It does not
        // check sizes or the version file.
        if (!Directory.Exists(phiDir)) return false;
        var ggufFiles = Directory.GetFiles(phiDir, "*.gguf", SearchOption.TopDirectoryOnly);
        return ggufFiles.Length > 0;
    }

    // ──────────────────────────────────────────────────────────────────────────
    // Private helpers
    // ──────────────────────────────────────────────────────────────────────────

    private record DownloadTask(AiModelEntry Model, AiFileEntry File);

    /// <summary>
    /// Files are queued in manifest order, model by model, and non-required files are dropped. Each
    /// task keeps its model so the install folder and display name travel with the file.
    /// </summary>
    private static List<DownloadTask> BuildDownloadQueue(AiManifest manifest)
    {
        var queue = new List<DownloadTask>();
        foreach (var model in manifest.Models)
            foreach (var file in model.Files.Where(f => f.Required))
                queue.Add(new DownloadTask(model, file));
        return queue;
    }

    private static bool IsFileComplete(string destPath, long expectedSize)
    {
        if (!File.Exists(destPath)) return false;
        var info = new FileInfo(destPath);
        // A file at or above the manifest size counts as complete, so a larger file is also
        // skipped.
        return info.Length >= expectedSize;
    }

    /// <summary>
    /// Downloads a single file with progress reporting and resume support.
    /// Returns the number of bytes downloaded in this call (not bytes already on disk).
    /// </summary>
    private async Task<long> DownloadFileAsync(
        DownloadTask item,
        string destPath,
        string partialPath,
        int fileIndex,
        int totalFiles,
        long overallTotal,
        long overallStart,
        IProgress<AiDownloadProgressState> progress,
        CancellationToken cancellationToken)
    {
        // ── Determine resume offset ──────────────────────────────────────────
        var resumeFrom = 0L;
        // The length of the ".part" file becomes the resume offset. For example, a 400-byte
        // partial file sends "Range: bytes=400-".
        if (File.Exists(partialPath))
            resumeFrom = new FileInfo(partialPath).Length;

        using var request = new HttpRequestMessage(HttpMethod.Get, item.File.Url);
        if (resumeFrom > 0)
            request.Headers.Range = new RangeHeaderValue(resumeFrom, null);

        using var response = await _httpClient.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // A server that ignores the range answers 200 with the whole body. Resetting the offset
        // then makes the file open in Create mode, which truncates the partial data instead of
        // appending a duplicate.
        if (resumeFrom > 0 && response.StatusCode != System.Net.HttpStatusCode.PartialContent)
            resumeFrom = 0;

        // If the server sends no Content-Length, the manifest size is used instead. For example,
        // with a size of 1000 and an offset of 400, the fallback is 600 and fileTotal is 1000.
        var contentLength = response.Content.Headers.ContentLength ?? (item.File.SizeBytes - resumeFrom);
        var fileTotal     = resumeFrom + contentLength;
        var fileOpenMode  = resumeFrom > 0 ? FileMode.Append : FileMode.Create;

        await using var stream     = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var fileStream = new FileStream(partialPath, fileOpenMode,
            FileAccess.Write, FileShare.None, BufferSize, useAsync: true);

        var buffer       = new byte[BufferSize];
        var fileReceived = resumeFrom;
        var stopwatch    = Stopwatch.StartNew();
        var lastReport   = stopwatch.Elapsed;
        var speedSamples = new Queue<(TimeSpan Time, long Bytes)>();
        // The first sample holds the resume offset, so the speed reflects only new bytes.
        speedSamples.Enqueue((stopwatch.Elapsed, fileReceived));

        int bytesRead;
        while ((bytesRead = await stream.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
            fileReceived += bytesRead;

            var now = stopwatch.Elapsed;
            speedSamples.Enqueue((now, fileReceived));

            // Keep 3-second window
            while (speedSamples.Count > 1 &&
                   (now - speedSamples.Peek().Time).TotalSeconds > 3)
                speedSamples.Dequeue();

            // Reports are throttled, so a file that finishes within 300 ms produces no per-file
            // report.
            if ((now - lastReport).TotalMilliseconds >= ProgressUpdateIntervalMs)
            {
                lastReport = now;
                var overallRecv = overallStart + (fileReceived - resumeFrom);
                var speed       = CalculateSpeed(speedSamples, now);
                // The ETA is the overall remaining bytes divided by the current speed. For
                // example, with 10,000,000 total, 4,000,000 received and 2,000,000 B/s, the ETA is
                // 3 seconds.
                TimeSpan? eta   = speed > 0
                    ? TimeSpan.FromSeconds((overallTotal - overallRecv) / speed)
                    : null;

                ReportProgress(progress, new AiDownloadProgressState
                {
                    ModelDisplayName         = item.Model.DisplayName,
                    CurrentFileName          = item.File.Name,
                    CurrentFileIndex         = fileIndex,
                    TotalFiles               = totalFiles,
                    CurrentFileBytesReceived = fileReceived,
                    CurrentFileTotalBytes    = fileTotal,
                    OverallBytesReceived     = overallRecv,
                    OverallTotalBytes        = overallTotal,
                    SpeedBytesPerSecond      = speed,
                    EstimatedTimeRemaining   = eta,
                    StatusMessage            = $"Downloading file {fileIndex} of {totalFiles}…",
                });
            }
        }

        // ── Finalise: move .part → final file ────────────────────────────────
        fileStream.Close();
        // The stream must be closed first because it was opened with FileShare.None. The old
        // destination is deleted because File.Move with two arguments throws when the target
        // already exists.
        if (File.Exists(destPath))
            File.Delete(destPath);
        File.Move(partialPath, destPath);

        // The return value is the bytes added in this call. For example, a 1000-byte file resumed
        // from 400 returns 600.
        return fileReceived - resumeFrom;
    }

    private static double CalculateSpeed(Queue<(TimeSpan Time, long Bytes)> samples, TimeSpan now)
    {
        // The oldest sample still in the window is compared with the newest one. For example,
        // 1,000,000 bytes at 1 s and 5,000,000 bytes at 3 s give 2,000,000 B/s. A single sample or
        // no elapsed time gives 0, which makes the ETA null.
        if (samples.Count < 2) return 0;
        var oldest = samples.Peek();
        var elapsed = (now - oldest.Time).TotalSeconds;
        return elapsed > 0 ? (samples.Last().Bytes - oldest.Bytes) / elapsed : 0;
    }

    private void WriteVersionSidecar(AiModelEntry model)
    {
        try
        {
            // This runs for every model, including one that had no required files. If that model's
            // folder was never created, the write throws and the error is swallowed.
            var path    = Path.Combine(_modelsRoot, model.InstallSubFolder, "model-version.json");
            var content = JsonSerializer.Serialize(new
            {
                modelId            = model.Id,
                manifestVersion    = model.Version,
                lastCheckedUtc     = DateTime.UtcNow.ToString("o"),
            });
            File.WriteAllText(path, content);
        }
        catch { /* non-critical — don't block install */ }
    }

    /// <summary>
    /// Every report goes straight to the caller's IProgress, so a null progress argument throws at
    /// the first report.
    /// </summary>
    private static void ReportProgress(IProgress<AiDownloadProgressState> progress,
        AiDownloadProgressState state) => progress.Report(state);

    /// <summary>
    /// The service owns its HttpClient, so disposing the service ends any further requests from it.
    /// </summary>
    public void Dispose() => _httpClient.Dispose();
}
