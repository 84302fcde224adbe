using System.Collections.Generic;

namespace BelbeTo.CLI.Models;

/// <summary>
/// Options for brand training from Word documents
/// </summary>
public class TrainOptions
{
    /// <summary>
    /// Input Word document path for brand training
    /// </summary>
    public string InputPath { get; set; } = string.Empty;
    /// <summary>
    /// Holds several inputs alongside the single InputPath.
    /// </summary>
    public List<string> InputPaths { get; set; } = new List<string>();

    /// <summary>
    /// Output profile file path
    /// </summary>
    public string? OutputPath { get; set; }

    /// <summary>
    /// Custom profile name
    /// </summary>
    public string ProfileName { get; set; } = "Custom";

    /// <summary>
    /// Verbosity level
    /// </summary>
    public VerbosityLevel Verbosity { get; set; } = VerbosityLevel.Normal;

    /// <summary>
    /// Capture complete branding elements (logos, headers, footers, cover pages)
    /// </summary>
    public bool CaptureBranding { get; set; } = true;
}
