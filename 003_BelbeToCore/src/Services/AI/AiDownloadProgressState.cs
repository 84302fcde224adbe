/*
 * Immutable progress snapshot: every property is init-only, so each report is a new instance
 * carrying per-file and overall byte counts, transfer speed, an optional time estimate and a
 * status message.
 */
namespace BelbeTo.Core.Services.AI;

/// <summary>
/// Progress snapshot reported by <see cref="AiModelDownloaderService"/>.
/// </summary>
public sealed class AiDownloadProgressState
{
    public string ModelDisplayName { get; init; } = string.Empty;
    public string CurrentFileName { get; init; } = string.Empty;
    public int CurrentFileIndex { get; init; }
    public int TotalFiles { get; init; }
    public long CurrentFileBytesReceived { get; init; }
    public long CurrentFileTotalBytes { get; init; }
    public long OverallBytesReceived { get; init; }
    public long OverallTotalBytes { get; init; }
    public double SpeedBytesPerSecond { get; init; }
    public TimeSpan? EstimatedTimeRemaining { get; init; }
    public string StatusMessage { get; init; } = string.Empty;
    public bool IsComplete { get; init; }
}
