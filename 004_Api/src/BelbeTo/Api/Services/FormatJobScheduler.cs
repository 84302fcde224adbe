using System.Diagnostics;
using System.Text.RegularExpressions;
using BelbeTo.Api.Configuration;

namespace BelbeTo.Api.Services;

/// <summary>Thrown when a job arrives while <see cref="ApiHostOptions.MaxQueueLength"/> jobs already wait.</summary>
public sealed class QueueFullException : Exception
{
    public QueueFullException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Runs format and training jobs with bounded concurrency. DOCX and plain Markdown jobs share the
/// CPU lane of <see cref="MaxFormatJobs"/> slots; Markdown with Mermaid fences also passes a serial
/// lane first, because the Mermaid renderer's worker is shared. A job that would make the waiting
/// count exceed <see cref="ApiHostOptions.MaxQueueLength"/> is refused with
/// <see cref="QueueFullException"/>; one that waits longer than
/// <see cref="ApiHostOptions.QueueTimeoutSeconds"/> for a slot fails with <see cref="TimeoutException"/>.
/// </summary>
public sealed class FormatJobScheduler
{
    private static readonly Regex MermaidFence = new(
        @"^[ \t]*(```|~~~)[ \t]*mermaid\b",
        RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private readonly PathAllowlist _pathAllowlist;
    private readonly SemaphoreSlim _cpuLane;
    private readonly SemaphoreSlim _mermaidLane = new(1, 1);
    private readonly int _maxQueueLength;
    private readonly TimeSpan _queueTimeout;
    private int _activeJobs;
    private int _queuedJobs;

    public FormatJobScheduler(ApiHostOptions options, PathAllowlist pathAllowlist)
    {
        ArgumentNullException.ThrowIfNull(options);
        _pathAllowlist = pathAllowlist ?? throw new ArgumentNullException(nameof(pathAllowlist));
        MaxFormatJobs = Math.Max(1, options.MaxFormatJobs);
        _maxQueueLength = Math.Max(1, options.MaxQueueLength);
        _queueTimeout = options.QueueTimeoutSeconds > 0
            ? TimeSpan.FromSeconds(options.QueueTimeoutSeconds)
            : Timeout.InfiniteTimeSpan;
        _cpuLane = new SemaphoreSlim(MaxFormatJobs, MaxFormatJobs);
    }

    public int MaxFormatJobs { get; }

    public int ActiveJobs => Volatile.Read(ref _activeJobs);

    public int QueuedJobs => Volatile.Read(ref _queuedJobs);

    /// <summary>True when the Markdown has a ```mermaid (or ~~~mermaid) fenced block.</summary>
    public static bool ContainsMermaidFence(string? markdown) =>
        !string.IsNullOrEmpty(markdown) && MermaidFence.IsMatch(markdown);

    /// <summary>
    /// Runs <paramref name="work"/> once its lanes have a free slot. <paramref name="label"/> is the
    /// input path for "format_path", the "mermaid=0|1|chars=N" summary for "format_content", and
    /// is only logged otherwise.
    /// </summary>
    public async Task<T> RunAsync<T>(
        string operation,
        string label,
        Func<CancellationToken, Task<T>> work,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(work);

        var kind = Classify(operation, label);
        if (Interlocked.Increment(ref _queuedJobs) > _maxQueueLength)
        {
            Interlocked.Decrement(ref _queuedJobs);
            ConcurrentJobLog.Warn($"{operation} refused queue_full Kind={kind} Label={label}");
            throw new QueueFullException($"The format queue is full ({_maxQueueLength} jobs waiting). Try again later.");
        }

        var lanes = kind == FormatJobKind.MarkdownMermaid
            ? new[] { _mermaidLane, _cpuLane }
            : new[] { _cpuLane };
        var held = 0;
        var sw = Stopwatch.StartNew();
        try
        {
            try
            {
                foreach (var lane in lanes)
                {
                    if (!await lane.WaitAsync(_queueTimeout, cancellationToken).ConfigureAwait(false))
                    {
                        ConcurrentJobLog.Warn($"{operation} timed out waiting Kind={kind} Label={label} after {sw.ElapsedMilliseconds}ms");
                        throw new TimeoutException($"Timed out after {_queueTimeout.TotalSeconds:0}s waiting for a free format slot.");
                    }

                    held++;
                }
            }
            finally
            {
                Interlocked.Decrement(ref _queuedJobs);
            }

            var active = Interlocked.Increment(ref _activeJobs);
            ConcurrentJobLog.Info($"{operation} start Kind={kind} Label={label} Active={active} Queued={QueuedJobs} Waited={sw.ElapsedMilliseconds}ms");
            try
            {
                return await work(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                Interlocked.Decrement(ref _activeJobs);
                ConcurrentJobLog.Info($"{operation} end Kind={kind} Label={label} Total={sw.ElapsedMilliseconds}ms");
            }
        }
        finally
        {
            for (var i = held - 1; i >= 0; i--)
            {
                lanes[i].Release();
            }
        }
    }

    private FormatJobKind Classify(string operation, string label)
    {
        if (string.Equals(operation, "format_content", StringComparison.Ordinal))
        {
            return label.StartsWith("mermaid=1", StringComparison.Ordinal)
                ? FormatJobKind.MarkdownMermaid
                : FormatJobKind.MarkdownPlain;
        }

        if (!string.Equals(operation, "format_path", StringComparison.Ordinal) ||
            string.Equals(Path.GetExtension(label), ".docx", StringComparison.OrdinalIgnoreCase))
        {
            return FormatJobKind.DocxCpu;
        }

        try
        {
            // Only an allowed Markdown file is read. The job validates the path itself; a file that
            // cannot be read here runs as plain.
            var path = _pathAllowlist.RequireAllowed(label);
            var ext = Path.GetExtension(path);
            var isMarkdown = string.Equals(ext, ".md", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ext, ".markdown", StringComparison.OrdinalIgnoreCase);
            return isMarkdown && File.Exists(path) && ContainsMermaidFence(File.ReadAllText(path))
                ? FormatJobKind.MarkdownMermaid
                : FormatJobKind.MarkdownPlain;
        }
        catch
        {
            return FormatJobKind.MarkdownPlain;
        }
    }
}
