namespace BelbeTo.Core.Services.AI;

/// <summary>
/// The three texts of an error report and whether a local model helped write them.
/// </summary>
public class ErrorReportSummary
{
    public string Subject { get; set; } = string.Empty;
    public string CustomerMessage { get; set; } = string.Empty;
    public string EngineeringReport { get; set; } = string.Empty;
    public bool UsedAi { get; set; }
}

/// <summary>
/// What ErrorDiagnosticsService collected about a failure, handed to the summarizer.
/// </summary>
public class ErrorReportInput
{
    public string ExceptionType { get; set; } = string.Empty;
    public string ExceptionMessage { get; set; } = string.Empty;
    public string? StackTrace { get; set; }
    public string Activity { get; set; } = string.Empty;
    public string AppVersion { get; set; } = string.Empty;
    public string OS { get; set; } = string.Empty;
    public string DotNet { get; set; } = string.Empty;
    public string Culture { get; set; } = string.Empty;
    public string? GpuSummary { get; set; }
    public string? LogExcerpt { get; set; }
    public List<string> Attachments { get; set; } = new();
}
