using BelbeTo.Core.Models.Formatting;
using System;
using System.Collections.Generic;

namespace BelbeTo.Core.Models.AI;

/// <summary>
/// Represents the result of extracting a document format profile.
/// </summary>
public class FormatProfileResult
{
    /// <summary>
    /// Gets or sets whether the extraction was successful.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Gets or sets the extracted document format profile.
    /// </summary>
    public DocumentFormatProfile? Profile { get; set; }

    /// <summary>
    /// Gets or sets the extraction method used.
    /// </summary>
    public string? ExtractorUsed { get; set; }

    /// <summary>
    /// Gets or sets whether fallback was used during extraction.
    /// </summary>
    public bool UsedFallback { get; set; }

    /// <summary>
    /// Gets or sets the error message if extraction failed.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Gets or sets validation errors.
    /// </summary>
    public List<string> ValidationErrors { get; set; } = new();

    /// <summary>
    /// Gets or sets extraction warnings.
    /// </summary>
    public List<string> Warnings { get; set; } = new();

    /// <summary>
    /// Gets or sets the extraction duration in milliseconds.
    /// </summary>
    public long DurationMs { get; set; }

    /// <summary>
    /// Gets or sets the branding template bytes extracted from the source DOCX.
    /// </summary>
    public byte[]? BrandingTemplateBytes { get; set; }

    /// <summary>
    /// Creates a successful result.
    /// </summary>
    public static FormatProfileResult CreateSuccess(
        DocumentFormatProfile profile,
        string extractorUsed,
        long durationMs,
        bool usedFallback = false)
    {
        // A success result must always carry a profile, so callers can read Profile without a null
        // check when Success is true.
        if (profile == null)
            throw new ArgumentNullException(nameof(profile));
        
        return new FormatProfileResult
        {
            Success = true,
            Profile = profile,
            ExtractorUsed = extractorUsed,
            DurationMs = durationMs,
            UsedFallback = usedFallback
        };
    }

    /// <summary>
    /// Creates a failure result.
    /// </summary>
    public static FormatProfileResult CreateFailure(
        string errorMessage,
        string? extractorUsed = null,
        List<string>? validationErrors = null)
    {
        // ValidationErrors is never null on a failure result; a missing list becomes an empty one.
        return new FormatProfileResult
        {
            Success = false,
            ErrorMessage = errorMessage,
            ExtractorUsed = extractorUsed,
            ValidationErrors = validationErrors ?? new List<string>()
        };
    }
}
