/*
 * Request and response shapes shared by the REST endpoints and the MCP tools. Requests use
 * nullable fields, so a left-out value stays null and is filled from the host defaults. Responses
 * report success with a Code and message on failure, plus per-job or per-batch details.
 * DefaultsResponse is the one type here with logic: it copies a live settings snapshot and has no
 * field for the API key.
 */
using BelbeTo.Api.Configuration;

namespace BelbeTo.Api.Models;

/// <summary>Error body of a refused request.</summary>
public sealed class ProblemDto
{
    public bool Success { get; set; }

    /// <summary>
    /// Short machine-readable reason; Message holds the text meant for people.
    /// </summary>
    public string? Code { get; set; }

    public string? Message { get; set; }
}

/// <summary>GET /v1/health.</summary>
public sealed class HealthResponse
{
    public string Status { get; set; } = string.Empty;

    public string Product { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public bool Licensed { get; set; }

    public string LicenseTier { get; set; } = string.Empty;

    public bool MermaidRender { get; set; }

    public bool AutoDiagrams { get; set; }

    public int ActiveJobs { get; set; }

    public int QueuedJobs { get; set; }

    public int MaxFormatJobs { get; set; }

    public string HostName { get; set; } = string.Empty;

    public int Port { get; set; }
}

/// <summary>One style of GET /v1/styles.</summary>
public sealed class StyleSummaryDto
{
    public string Name { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string? Category { get; set; }

    public string? Description { get; set; }

    /// <summary>
    /// Tells shipped styles apart from trained ones, which the styles listing returns together.
    /// </summary>
    public bool IsBuiltIn { get; set; }
}

public sealed class StylesResponse
{
    public List<StyleSummaryDto> Styles { get; set; } = new();
}

/// <summary>The host defaults new jobs start from (the API key itself is never returned).</summary>
public sealed class DefaultsResponse
{
    public string DefaultStyleName { get; set; } = string.Empty;

    public string DefaultDiagramContext { get; set; } = string.Empty;

    public string? DefaultOutputDirectory { get; set; }

    public bool DefaultExportPdf { get; set; }

    public bool DefaultOverwrite { get; set; }

    public bool DefaultFollowLinks { get; set; }

    public bool DefaultCaptureBrandingOnTrain { get; set; }

    /// <summary>
    /// Only whether a key is required is reported, never the key itself.
    /// </summary>
    public bool RequireApiKey { get; set; }

    public int MaxBatchFiles { get; set; }

    /// <summary>
    /// Filled from the snapshot's Version property under a different name.
    /// </summary>
    public long SettingsVersion { get; set; }

    public DateTime LoadedAtUtc { get; set; }

    public static DefaultsResponse FromSnapshot(ApiLiveSettingsSnapshot snapshot)
    {
        // A null snapshot throws instead of yielding an empty response.
        ArgumentNullException.ThrowIfNull(snapshot);

        // Field-by-field copy: a setting added to the snapshot appears in this response only once
        // it is mapped here.
        return new DefaultsResponse
        {
            DefaultStyleName = snapshot.DefaultStyleName,
            DefaultDiagramContext = snapshot.DefaultDiagramContext,
            DefaultOutputDirectory = snapshot.DefaultOutputDirectory,
            DefaultExportPdf = snapshot.DefaultExportPdf,
            DefaultOverwrite = snapshot.DefaultOverwrite,
            DefaultFollowLinks = snapshot.DefaultFollowLinks,
            DefaultCaptureBrandingOnTrain = snapshot.DefaultCaptureBrandingOnTrain,
            RequireApiKey = snapshot.RequireApiKey,
            MaxBatchFiles = snapshot.MaxBatchFiles,
            SettingsVersion = snapshot.Version,
            LoadedAtUtc = snapshot.LoadedAtUtc
        };
    }
}

/// <summary>PUT /v1/defaults.</summary>
public sealed class SetDefaultsRequest
{
    /// <summary>
    /// Only the default style can be changed through this request; it is null when the body leaves
    /// it out.
    /// </summary>
    public string? DefaultStyleName { get; set; }
}

/// <summary>POST /v1/format: one file on this machine. Null fields take the host defaults.</summary>
public sealed class FormatRequest
{
    public string? InputPath { get; set; }

    public string? OutputPath { get; set; }

    public string? OutputDirectory { get; set; }

    public string? StyleName { get; set; }

    public bool? ExportPdf { get; set; }

    public bool? Overwrite { get; set; }

    public bool? FollowLinks { get; set; }

    public string? ClientRequestId { get; set; }
}

/// <summary>POST /v1/format/content: Markdown text sent in the request.</summary>
public sealed class FormatContentRequest
{
    public string? Markdown { get; set; }

    /// <summary>
    /// Only a file name; OutputPath is a full path and OutputDirectory is the folder used when no
    /// OutputPath is given.
    /// </summary>
    public string? OutputFileName { get; set; }

    public string? OutputPath { get; set; }

    public string? OutputDirectory { get; set; }

    public string? StyleName { get; set; }

    public bool? ExportPdf { get; set; }

    public bool? Overwrite { get; set; }

    public string? ClientRequestId { get; set; }
}

/// <summary>POST /v1/format/batch: every supported file of a folder that matches a pattern.</summary>
public sealed class FormatBatchRequest
{
    public string? InputDirectory { get; set; }

    /// <summary>
    /// Blank means all files; the MCP batch tool reports a blank pattern as *.*.
    /// </summary>
    public string? InputPattern { get; set; }

    /// <summary>
    /// Null stays null here; the MCP batch tool reports it as false in its response.
    /// </summary>
    public bool? Recursive { get; set; }

    public string? OutputDirectory { get; set; }

    public string? StyleName { get; set; }

    public bool? ExportPdf { get; set; }

    public bool? Overwrite { get; set; }

    public bool? FollowLinks { get; set; }

    public string? ClientRequestId { get; set; }
}

public sealed class FormatResponse
{
    public bool Success { get; set; }

    public string? Code { get; set; }

    public string? ErrorMessage { get; set; }

    public string? StyleName { get; set; }

    public string? InputPath { get; set; }

    public string? OutputPath { get; set; }

    public string? PdfPath { get; set; }

    public long DurationMs { get; set; }

    /// <summary>
    /// Starts as an empty list, so warnings can be appended without a null check.
    /// </summary>
    public List<string> Warnings { get; set; } = new();

    public string? JobId { get; set; }
}

public sealed class FormatBatchResponse
{
    public bool Success { get; set; }

    public bool PartialSuccess { get; set; }

    public string? Code { get; set; }

    public string? ErrorMessage { get; set; }

    public string? BatchId { get; set; }

    public string InputDirectory { get; set; } = string.Empty;

    public string? InputPattern { get; set; }

    public bool Recursive { get; set; }

    public string? StyleName { get; set; }

    public string? OutputDirectory { get; set; }

    public int MatchedCount { get; set; }

    public int SuccessCount { get; set; }

    public int FailureCount { get; set; }

    public long DurationMs { get; set; }

    /// <summary>
    /// One entry per matched file, in the order the files were expanded, as the MCP batch tool
    /// passes its WhenAll results.
    /// </summary>
    public List<FormatResponse> Results { get; set; } = new();

    public List<string> Warnings { get; set; } = new();
}

/// <summary>POST /v1/styles/train: learn a style from sample .docx files.</summary>
public sealed class TrainStyleRequest
{
    public string? StyleName { get; set; }

    /// <summary>
    /// Null when the MCP caller sends no array, because the tool converts with a null-conditional
    /// ToList.
    /// </summary>
    public List<string>? InputPaths { get; set; }

    public bool? CaptureBranding { get; set; }
}

public sealed class TrainStyleResponse
{
    public bool Success { get; set; }

    public string? Code { get; set; }

    public string? ErrorMessage { get; set; }

    public string? StyleName { get; set; }

    public string? SavedPath { get; set; }

    public string? SaveLocation { get; set; }

    public string? Branding { get; set; }

    public long DurationMs { get; set; }

    /// <summary>
    /// Starts empty, like the other responses' warning lists, so it is not null unless a caller
    /// sets it so.
    /// </summary>
    public List<string> Warnings { get; set; } = new();

    public string? JobId { get; set; }
}
