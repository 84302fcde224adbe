namespace BelbeTo.Core.Services;

/// <summary>
/// The argument names the CLI commands pass: includeLogs/outputDir (diagnose, convert),
/// outputRoot (batch), context/includeAttachments (convert).
/// </summary>
public partial class ErrorDiagnosticsService
{
    public Task<ErrorDiagnosticsResult> AnalyzeRecentAsync(bool includeLogs, string? outputDir = null, string? outputRoot = null) =>
        AnalyzeRecentAsync(includeLogs, outputDir ?? outputRoot, CancellationToken.None);

    public Task<ErrorDiagnosticsResult> AnalyzeExceptionAsync(Exception ex, string context, bool? includeAttachments = null,
        bool? includeLogs = null, string? outputDir = null, string? outputRoot = null) =>
        AnalyzeExceptionAsync(ex, context, includeAttachments ?? includeLogs ?? true, outputDir ?? outputRoot, CancellationToken.None);
}
