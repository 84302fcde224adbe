namespace BelbeTo.CLI.Models;

/// <summary>
/// Command-line options for Markdown to DOCX conversion
/// </summary>
public class CliOptions
{
    /// <summary>
    /// Input Markdown file path
    /// </summary>
    public string InputPath { get; set; } = string.Empty;

    /// <summary>
    /// Output DOCX file path (optional - will auto-generate if not specified)
    /// </summary>
    public string? OutputPath { get; set; }

    /// <summary>
    /// Format profile to use (Standard, Technical, Simple)
    /// </summary>
    public string FormatProfile { get; set; } = "Standard";

    /// <summary>
    /// Diagram context profile (UML, Flow, Architecture, General)
    /// </summary>
    public string DiagramContext { get; set; } = "General";

    /// <summary>
    /// Follow Markdown links to include additional files
    /// </summary>
    public bool FollowLinks { get; set; }

    /// <summary>
    /// Render Mermaid diagrams as embedded SVG/PNG images
    /// </summary>
    public bool RenderMermaid { get; set; }

    /// <summary>
    /// Auto-generate diagrams when enhancing
    /// </summary>
    public bool AutoDiagrams { get; set; }

    /// <summary>
    /// Export PDF in addition to DOCX
    /// </summary>
    public bool ExportPdf { get; set; }

    /// <summary>
    /// Verbosity level for console output
    /// </summary>
    public VerbosityLevel Verbosity { get; set; } = VerbosityLevel.Normal;

    /// <summary>
    /// Open output file after conversion
    /// </summary>
    public bool Open { get; set; }

    /// <summary>
    /// OpenAI API key for AI-generated diagram captions (optional)
    /// </summary>
    public string? ApiKey { get; set; }

    /// <summary>
    /// Enable AI-generated captions for diagrams
    /// </summary>
    public bool AiCaptions { get; set; }

    /// <summary>
    /// Strip emoji characters before rendering
    /// </summary>
    public bool StripEmojis { get; set; } = true;

    /// <summary>
    /// Prefer vector diagram generation (SVG)
    /// </summary>
    public bool PreferVector { get; set; }

    /// <summary>
    /// DPI used for raster previews and fallbacks
    /// </summary>
    public int DiagramDpi { get; set; } = 300;

    /// <summary>
    /// Run diagram QA checks after generation
    /// </summary>
    public bool DiagramQa { get; set; }

    /// <summary>
    /// Attempt auto-heal when QA fails
    /// </summary>
    public bool AutoHeal { get; set; }

    /// <summary>
    /// Maximum retry attempts for QA + heal
    /// </summary>
    public int MaxQaRetries { get; set; } = 2;

    /// <summary>
    /// Minimum pixel gap for text-overlap checks
    /// </summary>
    public int MinTextGapPx { get; set; } = 2;

    /// <summary>
    /// Fail conversion when overlap is detected
    /// </summary>
    public bool FailOnOverlap { get; set; }

    /// <summary>
    /// Apply a cover page to the generated document
    /// </summary>
    public bool ApplyCoverPage { get; set; } = true;

    /// <summary>
    /// Apply custom headers and footers
    /// </summary>
    public bool ApplyHeadersFooters { get; set; } = true;

    /// <summary>
    /// Include a generated table of contents
    /// </summary>
    public bool IncludeTableOfContents { get; set; } = true;

    /// <summary>
    /// Include the default company header/footer text
    /// </summary>
    public bool IncludeDefaultHeaderFooter { get; set; } = true;

    /// <summary>
    /// Enable automatic page appending
    /// </summary>
    public bool AutoPagination { get; set; }

    /// <summary>
    /// Document title override
    /// </summary>
    public string? DocumentTitle { get; set; }

    /// <summary>
    /// Document subtitle override
    /// </summary>
    public string? DocumentSubtitle { get; set; }

    /// <summary>
    /// The document metadata overrides below are optional; null leaves the value to the converter.
    /// </summary>
    public string? DocumentAuthor { get; set; }

    public string? DocumentClient { get; set; }

    public string? DocumentVersion { get; set; }

    public string? DocumentStatus { get; set; }

    public string? DocumentDate { get; set; }

    /// <summary>
    /// Optional output root for automatic diagnostics packaging.
    /// </summary>
    public string? DiagnosticsOut { get; set; }

    /// <summary>
    /// Error-like log-line count that triggers automatic diagnostics packaging.
    /// </summary>
    public int DiagnosticsThreshold { get; set; } = 1;
}
