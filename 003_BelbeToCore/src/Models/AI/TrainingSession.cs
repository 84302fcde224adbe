using BelbeTo.Core.Models.Formatting;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelbeTo.Core.Models.AI;

/// <summary>
/// Represents a category training session with multiple documents.
/// </summary>
public class TrainingSession
{
    /// <summary>
    /// Gets or sets the session ID.
    /// </summary>
    public string SessionId { get; set; } = Guid.NewGuid().ToString();

    /// <summary>
    /// Gets or sets the category name (e.g., "Engineering Reports").
    /// </summary>
    public string CategoryName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the description of the category.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Gets or sets the training status.
    /// </summary>
    public TrainingStatus Status { get; set; }

    /// <summary>
    /// Gets or sets the documents in this session.
    /// </summary>
    public List<TrainingDocument> Documents { get; set; } = new();

    /// <summary>
    /// Gets or sets the trained format profile.
    /// </summary>
    public DocumentFormatProfile? TrainedProfile { get; set; }

    /// <summary>
    /// Gets or sets the training date.
    /// </summary>
    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Gets or sets the completion date.
    /// </summary>
    public DateTime? CompletedDate { get; set; }

    /// <summary>
    /// Gets or sets the training duration in milliseconds.
    /// </summary>
    public long DurationMs { get; set; }

    /// <summary>
    /// Gets or sets training warnings.
    /// </summary>
    public List<string> Warnings { get; set; } = new();

    /// <summary>
    /// Gets or sets the error message if training failed.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Gets or sets progress percentage (0-100).
    /// </summary>
    public int ProgressPercent { get; set; }

    /// <summary>
    /// Gets or sets the current status message.
    /// </summary>
    public string? StatusMessage { get; set; }

    /// <summary>
    /// Gets the number of successfully analyzed documents.
    /// </summary>
    public int SuccessfulDocumentCount => Documents.Count(d => d.Status == DocumentStatus.Completed);

    /// <summary>
    /// Gets the number of failed document analyses.
    /// </summary>
    public int FailedDocumentCount => Documents.Count(d => d.Status == DocumentStatus.Failed);

    /// <summary>
    /// Gets the total number of documents.
    /// </summary>
    public int TotalDocumentCount => Documents.Count;

    /// <summary>
    /// Gets or sets the confidence score (0-1).
    /// </summary>
    public double ConfidenceScore { get; set; }

    /// <summary>
    /// Gets or sets the branding template bytes extracted from the training documents.
    /// </summary>
    public byte[]? BrandingTemplateBytes { get; set; }
}

/// <summary>
/// Represents a document in a training session.
/// </summary>
public class TrainingDocument
{
    /// <summary>
    /// Gets or sets the file path.
    /// </summary>
    public string FilePath { get; set; } = string.Empty;

    /// <summary>
    /// Gets the file name from the path.
    /// </summary>
    public string DisplayName => System.IO.Path.GetFileName(FilePath);

    /// <summary>
    /// Gets or sets the document status.
    /// </summary>
    public DocumentStatus Status { get; set; }

    /// <summary>
    /// Gets or sets the document's importance weight (used for aggregation).
    /// </summary>
    public double Weight { get; set; } = 1.0;

    /// <summary>
    /// Gets or sets the extracted facts.
    /// </summary>
    public StyleFacts? ExtractedFacts { get; set; }

    /// <summary>
    /// Gets or sets the error message if analysis failed.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Gets or sets the extraction duration in milliseconds.
    /// </summary>
    public long ExtractionDurationMs { get; set; }

    /// <summary>
    /// Gets or sets the start time of analysis.
    /// </summary>
    public DateTime? StartedDate { get; set; }

    /// <summary>
    /// Gets or sets the completion time of analysis.
    /// </summary>
    public DateTime? CompletedDate { get; set; }

    /// <summary>
    /// Gets or sets the file size in bytes.
    /// </summary>
    public long FileSizeBytes { get; set; }

    /// <summary>
    /// Gets or sets the quality/confidence score (0-1).
    /// </summary>
    public double QualityScore { get; set; }
}

/// <summary>
/// Options for aggregating multiple document analyses.
/// </summary>
public class AggregationOptions
{
    /// <summary>
    /// Gets or sets the conflict resolution strategy.
    /// </summary>
    public ConflictResolutionStrategy ConflictResolution { get; set; }

    /// <summary>
    /// Gets or sets the minimum consensus threshold (0-1).
    /// For example, 0.5 means a value must appear in at least 50% of documents.
    /// </summary>
    public double MinimumConsensusThreshold { get; set; } = 0.5;

    /// <summary>
    /// Gets or sets whether to weight recent documents more heavily.
    /// </summary>
    public bool PreferRecentDocuments { get; set; }

    /// <summary>
    /// Gets or sets whether to use document weights in aggregation.
    /// </summary>
    public bool UseWeighting { get; set; } = true;

    /// <summary>
    /// Gets or sets the recency weight multiplier (applies to the most recent doc).
    /// </summary>
    public double RecencyWeightMultiplier { get; set; } = 1.5;
}
