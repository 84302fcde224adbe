/*
 * Exposes the formatting service as MCP tools. Each tool builds the same request model the REST
 * endpoints take and hands it to DocumentWorkService. Single-file tools go through RunFormatAsync,
 * which reserves one file against the licence before queueing the work on FormatJobScheduler. It
 * also turns queue-full and timeout exceptions into failed responses instead of throwing. The
 * batch tool first expands the folder, runs every matched file through
 * Program.ProcessBatchFileAsync under one shared in-flight semaphore, and then builds a single
 * batch response. Training checks for a paid licence and is queued on the same scheduler, with no
 * file reservation.
 */
using System.ComponentModel;
using System.Diagnostics;
using BelbeTo.Api.Configuration;
using BelbeTo.Api.Models;
using BelbeTo.Api.Services;
using BelbeTo.Core.Diagrams;
using ModelContextProtocol.Server;

namespace BelbeTo.Api.Mcp;

/// <summary>
/// MCP tools over the same services as the REST endpoints: the licence limits, the path allowlist
/// and the job scheduler apply in the same way. Host defaults fill every argument left out.
/// </summary>
[McpServerToolType]
public sealed class BelbeToMcpTools
{
    private readonly DocumentWorkService _work;
    private readonly ApiLicenseService _license;
    /// <summary>
    /// The batch in-flight cap reads MaxFormatJobs from here, so the cap follows the scheduler's
    /// slot count rather than the options value.
    /// </summary>
    private readonly FormatJobScheduler _scheduler;
    private readonly ApiDefaultsUpdater _defaultsUpdater;
    /// <summary>
    /// Used here only for MaxQueueLength in the batch in-flight cap.
    /// </summary>
    private readonly ApiHostOptions _options;
    /// <summary>
    /// Read only to pass the caller's remote address on to the defaults updater.
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;

    public BelbeToMcpTools(
        DocumentWorkService work,
        ApiLicenseService license,
        FormatJobScheduler scheduler,
        ApiDefaultsUpdater defaultsUpdater,
        ApiHostOptions options,
        IHttpContextAccessor httpContextAccessor)
    {
        _work = work;
        _license = license;
        _scheduler = scheduler;
        _defaultsUpdater = defaultsUpdater;
        _options = options;
        _httpContextAccessor = httpContextAccessor;
    }

    [McpServerTool(Name = "list_styles", ReadOnly = true)]
    [Description("Lists the format styles (built-in and trained) that the format tools accept.")]
    public StylesResponse ListStyles() => _work.ListStyles();

    [McpServerTool(Name = "get_defaults", ReadOnly = true)]
    [Description("Shows the host defaults (style, output folder, PDF, overwrite, link following) used for arguments left out.")]
    public DefaultsResponse GetDefaults() => _work.GetDefaults();

    /// <summary>
    /// HttpContext can be null here, and then a null address is passed to the updater; whether the
    /// change is allowed is decided there, not in this class.
    /// </summary>
    [McpServerTool(Name = "set_default_style")]
    [Description("Sets the host's default style. Only allowed from the machine that runs the API.")]
    public DefaultsUpdateResult SetDefaultStyle(
        [Description("A style name from list_styles.")] string styleName) =>
        _defaultsUpdater.SetDefaultStyle(styleName, _httpContextAccessor.HttpContext?.Connection.RemoteIpAddress);

    [McpServerTool(Name = "format_file")]
    [Description("Formats a Markdown (.md, .markdown) or Word (.docx) file on this machine into a styled .docx, optionally also a PDF.")]
    public async Task<FormatResponse> FormatFile(
        [Description("Full path of the input file.")] string inputPath,
        [Description("Full path of the output .docx.")] string? outputPath = null,
        [Description("Folder for the output when outputPath is not given.")] string? outputDirectory = null,
        [Description("Style name from list_styles.")] string? styleName = null,
        [Description("Also write a PDF beside the .docx.")] bool? exportPdf = null,
        [Description("Replace an existing output file.")] bool? overwrite = null,
        [Description("Follow links to other Markdown files.")] bool? followLinks = null,
        CancellationToken cancellationToken = default)
    {
        var request = new FormatRequest
        {
            InputPath = inputPath,
            OutputPath = outputPath,
            OutputDirectory = outputDirectory,
            StyleName = styleName,
            ExportPdf = exportPdf,
            Overwrite = overwrite,
            FollowLinks = followLinks
        };

        // The scheduler label is the input path, or empty when the argument is null, and the
        // operation is recorded as format_path rather than the tool name.
        return await RunFormatAsync("format_path", inputPath ?? string.Empty, ct =>
            _work.FormatPathAsync(request, _license.Entitlements, ct), cancellationToken).ConfigureAwait(false);
    }

    [McpServerTool(Name = "format_markdown")]
    [Description("Formats Markdown text into a styled .docx, optionally also a PDF.")]
    public async Task<FormatResponse> FormatMarkdown(
        [Description("The Markdown text.")] string markdown,
        [Description("File name of the output .docx.")] string? outputFileName = null,
        [Description("Full path of the output .docx.")] string? outputPath = null,
        [Description("Folder for the output when outputPath is not given.")] string? outputDirectory = null,
        [Description("Style name from list_styles.")] string? styleName = null,
        [Description("Also write a PDF beside the .docx.")] bool? exportPdf = null,
        [Description("Replace an existing output file.")] bool? overwrite = null,
        CancellationToken cancellationToken = default)
    {
        var request = new FormatContentRequest
        {
            Markdown = markdown,
            OutputFileName = outputFileName,
            OutputPath = outputPath,
            OutputDirectory = outputDirectory,
            StyleName = styleName,
            ExportPdf = exportPdf,
            Overwrite = overwrite
        };

        // The label carries only whether a Mermaid fence is present and the text length, e.g.
        // mermaid=1|chars=1200, never the Markdown itself; a null text gives chars=0.
        var label = $"mermaid={(FormatJobScheduler.ContainsMermaidFence(markdown) ? 1 : 0)}|chars={markdown?.Length ?? 0}";
        return await RunFormatAsync("format_content", label, ct =>
            _work.FormatContentAsync(request, _license.Entitlements, ct), cancellationToken).ConfigureAwait(false);
    }

    [McpServerTool(Name = "format_batch")]
    [Description("Formats every .md, .markdown and .docx file of a folder that matches a file name pattern.")]
    public async Task<FormatBatchResponse> FormatBatch(
        [Description("Full path of the input folder.")] string inputDirectory,
        [Description("File name pattern such as *.md; all files when left out.")] string? inputPattern = null,
        [Description("Include sub-folders.")] bool? recursive = null,
        [Description("Folder for the outputs; beside each input when left out.")] string? outputDirectory = null,
        [Description("Style name from list_styles.")] string? styleName = null,
        [Description("Also write PDFs.")] bool? exportPdf = null,
        [Description("Replace existing output files.")] bool? overwrite = null,
        [Description("Follow links to other Markdown files.")] bool? followLinks = null,
        CancellationToken cancellationToken = default)
    {
        var request = new FormatBatchRequest
        {
            InputDirectory = inputDirectory,
            InputPattern = inputPattern,
            Recursive = recursive,
            OutputDirectory = outputDirectory,
            StyleName = styleName,
            ExportPdf = exportPdf,
            Overwrite = overwrite,
            FollowLinks = followLinks
        };

        // Expansion turns the folder and pattern into input paths, a batch id and possibly a
        // notice. On failure the expansion's own error response is returned when it gives one;
        // otherwise a generic invalid_request is returned.
        if (!_work.TryExpandBatchInputs(request, _license, out var inputPaths, out var batchId, out var batchError, out var notice))
        {
            return batchError ?? new FormatBatchResponse { Success = false, Code = "invalid_request", ErrorMessage = "Batch expansion failed." };
        }

        // Same in-flight cap as the REST batch endpoint.
        var pattern = string.IsNullOrWhiteSpace(request.InputPattern) ? "*.*" : request.InputPattern.Trim();
        // Worked example: MaxFormatJobs 2 and MaxQueueLength 10 give Min(4, Max(4, 5)) = 4.
        // MaxFormatJobs 1 and MaxQueueLength 4 give Min(2, Max(4, 2)) = 2. The outer Max keeps at
        // least two files in flight.
        var inFlightCap = Math.Max(2, Math.Min(_scheduler.MaxFormatJobs * 2, Math.Max(4, _options.MaxQueueLength / 2)));
        var sw = Stopwatch.StartNew();
        FormatResponse[] results;
        using (var inFlight = new SemaphoreSlim(inFlightCap, inFlightCap))
        {
            try
            {
                // Every matched path gets its task at once; the shared semaphore limits how many
                // of them process at the same time. WhenAll returns the results in the order of
                // inputPaths.
                results = await Task.WhenAll(inputPaths.Select(path =>
                    Program.ProcessBatchFileAsync(_work, _scheduler, _license, request, path, inFlight, cancellationToken))).ConfigureAwait(false);
            }
            finally
            {
                try
                {
                    // Runs whether the batch finished, threw or was cancelled. An error from the
                    // shutdown is swallowed so it cannot replace the batch result or its
                    // exception.
                    MermaidCliRenderer.ShutdownWorkerAfterBatch();
                }
                catch
                {
                    // ignore
                }
            }
        }

        sw.Stop();
        // The folder is reported as a full path and the pattern as the blank-to-*.* value computed
        // above. A null recursive is reported as false, and a blank notice adds no warning.
        return DocumentWorkService.BuildBatchResponse(
            request,
            batchId,
            Path.GetFullPath(request.InputDirectory!),
            pattern,
            recursive ?? false,
            results,
            sw.ElapsedMilliseconds,
            string.IsNullOrWhiteSpace(notice) ? null : new[] { notice! });
    }

    [McpServerTool(Name = "train_style")]
    [Description("Learns a named style from one or more sample .docx files and saves it for the format tools (Pro or Enterprise).")]
    public async Task<TrainStyleResponse> TrainStyle(
        [Description("Name to save the style under.")] string styleName,
        [Description("Full paths of the sample .docx files.")] string[] inputPaths,
        [Description("Also capture the cover page and headers/footers.")] bool? captureBranding = null,
        CancellationToken cancellationToken = default)
    {
        // The paid-licence check comes before any request is built or queued; training reserves no
        // files against the licence limit.
        if (!_license.TryEnsurePaid(out var paidError))
        {
            return new TrainStyleResponse { Success = false, Code = paidError.Code, ErrorMessage = paidError.Message };
        }

        var request = new TrainStyleRequest
        {
            StyleName = styleName,
            InputPaths = inputPaths?.ToList(),
            CaptureBranding = captureBranding
        };

        try
        {
            // Queued as train_style with the style name as label, on the same scheduler as the
            // format tools; a null style name becomes an empty label.
            return await _scheduler.RunAsync("train_style", styleName ?? string.Empty, ct =>
                _work.TrainAsync(request, ct), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is QueueFullException or TimeoutException)
        {
            // Only queue-full and timeout become failed responses; any other exception propagates
            // to the MCP caller.
            return new TrainStyleResponse { Success = false, Code = ex is QueueFullException ? "queue_full" : "timeout", ErrorMessage = ex.Message };
        }
    }

    private async Task<FormatResponse> RunFormatAsync(
        string operation,
        string label,
        Func<CancellationToken, Task<FormatResponse>> work,
        CancellationToken cancellationToken)
    {
        // One file is reserved against the licence limit before the job is queued, as in REST.
        if (!_license.TryReserveFiles(1, out _, out var limitError))
        {
            // A refused reservation returns before anything is queued, carrying the licence
            // service's own code and message.
            return new FormatResponse { Success = false, Code = limitError.Code, ErrorMessage = limitError.Message };
        }

        try
        {
            return await _scheduler.RunAsync(operation, label, work, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is QueueFullException or TimeoutException)
        {
            // Same mapping as in training: a queue_full or timeout code with the exception
            // message. Other exceptions propagate.
            return new FormatResponse { Success = false, Code = ex is QueueFullException ? "queue_full" : "timeout", ErrorMessage = ex.Message };
        }
    }
}
