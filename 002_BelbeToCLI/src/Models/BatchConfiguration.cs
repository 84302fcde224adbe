/*
 * Defines the shape of the batch JSON file for Newtonsoft deserialization: an optional defaults
 * object and a list of per-file conversion tasks, each of which may carry its own options. The
 * task-level flags are nullable, so an omitted key falls through to the matching default. Most
 * default flags are plain booleans that read false when omitted.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace BelbeTo.CLI.Models;

/// <summary>
/// Batch conversion configuration
/// </summary>
public class BatchConfiguration
{
    [JsonProperty("defaults")]
    public BatchDefaults? Defaults { get; set; }

    /// <summary>
    /// Initialized empty, so a file without a conversions key deserializes to zero tasks, which the
    /// batch command rejects.
    /// </summary>
    [JsonProperty("conversions")]
    public List<ConversionTask> Conversions { get; set; } = new();
}

/// <summary>
/// Default options applied to all conversions
/// </summary>
public class BatchDefaults
{
    [JsonProperty("format")]
    public string? Format { get; set; }

    [JsonProperty("diagramContext")]
    public string? DiagramContext { get; set; }

    [JsonProperty("followLinks")]
    public bool FollowLinks { get; set; }

    [JsonProperty("autoDiagrams")]
    public bool AutoDiagrams { get; set; }

    /// <summary>
    /// Nullable, unlike the other default flags, so an omitted value leaves the batch command's
    /// fallback of true in force.
    /// </summary>
    [JsonProperty("renderMermaid")]
    public bool? RenderMermaid { get; set; }

    [JsonProperty("exportPdf")]
    public bool ExportPdf { get; set; }

    [JsonProperty("apiKey")]
    public string? ApiKey { get; set; }

    [JsonProperty("autoPagination")]
    public bool AutoPagination { get; set; }

    [JsonProperty("diagnosticsOut")]
    public string? DiagnosticsOut { get; set; }

    /// <summary>
    /// The default of 1 means a single error-like log line after a successful conversion is enough
    /// to trigger diagnostics packaging.
    /// </summary>
    [JsonProperty("diagnosticsThreshold")]
    public int DiagnosticsThreshold { get; set; } = 1;

}

/// <summary>
/// Individual conversion task
/// </summary>
public class ConversionTask
{
    [JsonProperty("input")]
    public string Input { get; set; } = string.Empty;

    [JsonProperty("output")]
    public string Output { get; set; } = string.Empty;

    [JsonProperty("format")]
    public string? Format { get; set; }

    [JsonProperty("diagramContext")]
    public string? DiagramContext { get; set; }

    [JsonProperty("options")]
    public TaskOptions? Options { get; set; }
}

/// <summary>
/// Task-specific options
/// </summary>
public class TaskOptions
{
    [JsonProperty("followLinks")]
    public bool? FollowLinks { get; set; }

    [JsonProperty("autoDiagrams")]
    public bool? AutoDiagrams { get; set; }

    [JsonProperty("renderMermaid")]
    public bool? RenderMermaid { get; set; }

    [JsonProperty("exportPdf")]
    public bool? ExportPdf { get; set; }

    [JsonProperty("aiCaptions")]
    public bool? AiCaptions { get; set; }

    [JsonProperty("autoPagination")]
    public bool? AutoPagination { get; set; }
}
