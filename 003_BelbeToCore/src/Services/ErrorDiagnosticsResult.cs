/*
 * Carries the results of an error diagnostics run as settable properties; most start empty rather
 * than null, so unset values read as empty.
 */
using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using BelbeTo.Core.Services.AI;

namespace BelbeTo.Core.Services;

public class ErrorDiagnosticsResult
{
    public BelbeTo.Core.Services.AI.ErrorReportSummary Summary { get; set; } = new BelbeTo.Core.Services.AI.ErrorReportSummary();
    public string ReportMarkdownPath { get; set; } = string.Empty;
    /// <summary>
    /// With no initializer, this stays null until assigned, unlike the other path properties, which
    /// default to an empty string.
    /// </summary>
    public string LogsZipPath { get; set; }
    public System.Collections.Generic.List<string> Attachments { get; set; } = new System.Collections.Generic.List<string>();
    public string LogExcerpt { get; set; } = string.Empty;
    public string CaseDirectoryPath { get; set; } = string.Empty;
    public string EmailTextPath { get; set; } = string.Empty;
}
