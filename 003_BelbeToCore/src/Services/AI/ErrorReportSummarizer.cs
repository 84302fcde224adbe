/*
 * Turns an ErrorReportInput into an ErrorReportSummary. GenerateAsync fills in the subject and
 * customer message and builds a Markdown report from the collected facts. It then appends
 * TryAnalyzeAsync's text under an analysis heading when that call returns any. A marker in
 * ExceptionMessage switches the wording to that of a report the user asked for. Model weights load
 * on the first analysis, stay in a field for later calls and are released by Dispose.
 */
using System.Text;
using LLama;
using LLama.Common;

namespace BelbeTo.Core.Services.AI;

/// <summary>
/// Writes the error report from the collected facts. When a local GGUF model is installed it also
/// asks the model for a short analysis of the failure; otherwise the report holds the facts only.
/// </summary>
public sealed class ErrorReportSummarizer : IDisposable
{
    private const string ModelId = "phi-3.5-mini-instruct-int4";
    /// <summary>
    /// Compared ordinally with the whole ExceptionMessage, so any input whose message is exactly
    /// this text is treated as user-initiated.
    /// </summary>
    private const string UserRequestMarker = "UserRequestedAnalysis";

    private readonly ILocalModelManager _modelManager;
    private readonly IGpuCapabilityDetector _gpuDetector;
    private LLamaWeights? _weights;

    public ErrorReportSummarizer(ILocalModelManager modelManager, IGpuCapabilityDetector gpuDetector)
    {
        _modelManager = modelManager;
        _gpuDetector = gpuDetector;
    }

    /// <summary>
    /// True for a report the user asked for (ErrorDiagnosticsService.AnalyzeRecentAsync) rather than a caught failure.
    /// </summary>
    public static bool IsUserInitiated(ErrorReportInput input) =>
        string.Equals(input.ExceptionMessage, UserRequestMarker, StringComparison.Ordinal);

    public async Task<ErrorReportSummary> GenerateAsync(ErrorReportInput input, CancellationToken ct)
    {
        var userInitiated = IsUserInitiated(input);
        // Keeps the last dotted segment, e.g. "System.IO.IOException" gives "IOException"; a name
        // without dots is used whole.
        var shortType = input.ExceptionType.Split('.').Last();

        var summary = new ErrorReportSummary
        {
            Subject = userInitiated ? "Issue report" : $"{shortType} during {input.Activity}",
            CustomerMessage = userInitiated
                ? "Please describe what you noticed, what you expected, and the steps that led to it."
                : $"Something went wrong while BelbeToMD was running {input.Activity}: {input.ExceptionMessage}{Environment.NewLine}" +
                  "Please add any extra detail about what you were doing when it happened."
        };

        var report = new StringBuilder()
            .AppendLine($"# {summary.Subject}")
            .AppendLine()
            .AppendLine($"- Activity: {input.Activity}")
            .AppendLine(userInitiated ? "- Exception: none (report requested by the user)" : $"- Exception: {input.ExceptionType}: {input.ExceptionMessage}")
            .AppendLine($"- App version: {input.AppVersion}")
            .AppendLine($"- OS: {input.OS}")
            .AppendLine($"- .NET: {input.DotNet}")
            .AppendLine($"- Culture: {(string.IsNullOrEmpty(input.Culture) ? "invariant" : input.Culture)}")
            .AppendLine($"- GPU: {input.GpuSummary ?? "unknown"}");
        // The stack trace section appears only when a trace exists, while the log and attachments
        // sections always appear, with a placeholder line when they are empty.
        if (!string.IsNullOrWhiteSpace(input.StackTrace))
            report.AppendLine().AppendLine("## Stack trace").AppendLine("```").AppendLine(input.StackTrace).AppendLine("```");
        report.AppendLine().AppendLine("## Log excerpt").AppendLine("```")
            .AppendLine(string.IsNullOrWhiteSpace(input.LogExcerpt) ? "(no log found)" : input.LogExcerpt).AppendLine("```");
        report.AppendLine().AppendLine("## Attachments");
        foreach (var a in input.Attachments) report.AppendLine($"- {a}");
        if (input.Attachments.Count == 0) report.AppendLine("- none");

        // Called after every fact section is written, so any analysis ends the report;
        // cancellation is not swallowed and propagates out of GenerateAsync.
        var analysis = await TryAnalyzeAsync(input, userInitiated, ct).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(analysis))
        {
            report.AppendLine().AppendLine($"## Analysis (local model {ModelId})").AppendLine(analysis.Trim());
            // Set only for non-blank model output, so a model that answers with whitespace leaves
            // UsedAi false.
            summary.UsedAi = true;
        }

        summary.EngineeringReport = report.ToString();
        return summary;
    }

    /// <summary>
    /// Asks the installed local model for a short analysis; null when no model is installed or it cannot run.
    /// </summary>
    private async Task<string?> TryAnalyzeAsync(ErrorReportInput input, bool userInitiated, CancellationToken ct)
    {
        // A null directory, or one with no .gguf file, ends the analysis with null; when there are
        // several files, the first in sorted path order is used.
        var modelDir = await _modelManager.EnsureModelAvailableAsync(ModelId, null, ct).ConfigureAwait(false);
        var gguf = modelDir == null ? null : Directory.GetFiles(modelDir, "*.gguf").OrderBy(p => p).FirstOrDefault();
        if (gguf == null) return null;

        try
        {
            var caps = await _gpuDetector.DetectCapabilitiesAsync().ConfigureAwait(false);
            // GPU layers are offloaded only when the detector reports acceleration; a count of 0
            // keeps the model on the CPU.
            var parameters = new ModelParams(gguf) { ContextSize = 4096, GpuLayerCount = caps.HasGpuAcceleration ? 99 : 0 };
            // Loaded once per instance. Later calls reuse these weights even though a fresh
            // ModelParams is built each time, and Dispose clears the field so the next call
            // reloads them.
            _weights ??= LLamaWeights.LoadFromFile(parameters);
            var executor = new StatelessExecutor(_weights, parameters)
            {
                ApplyTemplate = true,
                SystemMessage = "You are a support engineer. Answer in at most five sentences: the likely cause and what to check next."
            };

            var log = input.LogExcerpt ?? string.Empty;
            // Keeps only the tail: a 9000-character excerpt loses its first 3000 characters, and
            // the prompt gets the last 6000.
            if (log.Length > 6000) log = log[^6000..];
            var prompt = userInitiated
                ? $"A user reported an issue in BelbeToMD (Markdown to Word converter). Recent log:\n{log}"
                : $"BelbeToMD (Markdown to Word converter) failed during {input.Activity} with {input.ExceptionType}: {input.ExceptionMessage}\n" +
                  $"Stack trace:\n{input.StackTrace}\nRecent log:\n{log}";

            var text = new StringBuilder();
            // Streamed pieces are concatenated; MaxTokens caps the answer at 256 tokens, and the
            // cancellation token can stop the stream partway.
            await foreach (var piece in executor.InferAsync(prompt, new InferenceParams { MaxTokens = 256 }, ct).ConfigureAwait(false))
                text.Append(piece);
            return text.ToString();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A model that cannot load or run leaves the report with the collected facts only.
            return null;
        }
    }

    public void Dispose()
    {
        _weights?.Dispose();
        _weights = null;
    }
}
