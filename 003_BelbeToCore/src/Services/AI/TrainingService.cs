/*
 * Runs style training over a session of .docx files and records results and status on the session
 * object itself. CreateSession checks the paths and builds the session. TrainAsync extracts style
 * facts from each document on a worker task, scores them, passes the documents to the injected
 * IProfileAggregator, optionally attaches branding, and stores the profile and confidence.
 * Progress goes to the optional IProgress callback and into session fields. Extraction covers 0 to
 * 50 percent, and completion sets 100. Apart from invalid arguments, failures and cancellation are
 * recorded as session status rather than thrown.
 */
using BelbeTo.Core.Models.AI;
using BelbeTo.Core.Models.Formatting;
using BelbeTo.Core.Services.Branding;
using System.Diagnostics;

namespace BelbeTo.Core.Services.AI;

public class TrainingService
{
    private readonly IProfileAggregator _aggregator;

    public TrainingService(IProfileAggregator aggregator)
    {
        _aggregator = aggregator ?? throw new ArgumentNullException(nameof(aggregator));
    }

    /// <summary>
    /// Trains a style profile from the session's documents and, when requested,
    /// captures the template-style document's branding in the same pass.
    /// </summary>
    public async Task<TrainingSession> TrainAsync(
        TrainingSession session,
        AggregationOptions? aggregationOptions = null,
        IProgress<TrainingProgress>? progress = null,
        CancellationToken cancellationToken = default,
        bool captureBranding = true)
    {
        // Argument problems throw before any status changes; after the stopwatch starts, results
        // are reported only through the returned session.
        if (session == null)
            throw new ArgumentNullException(nameof(session));

        if (string.IsNullOrWhiteSpace(session.CategoryName))
            throw new ArgumentException("Category name is required", nameof(session));

        if (session.Documents == null || session.Documents.Count == 0)
            throw new ArgumentException("At least one document is required", nameof(session));

        var stopwatch = Stopwatch.StartNew();

        try
        {
            // Phase 1: Extract styles from each document
            session.Status = TrainingStatus.Extracting;
            session.ProgressPercent = 0;

            // One extractor instance is shared by every document in the loop.
            var extractor = new OpenXmlStyleExtractor();
            var completedDocs = 0;

            foreach (var doc in session.Documents)
            {
                // Cancellation is checked before each document. Returning here leaves Status
                // Cancelled without an ErrorMessage or DurationMs.
                if (cancellationToken.IsCancellationRequested)
                {
                    session.Status = TrainingStatus.Cancelled;
                    return session;
                }

                doc.Status = DocumentStatus.Extracting;
                doc.StartedDate = DateTime.UtcNow;
                // completedDocs counts only successes, so after a failure the "n of N" text and
                // the reported percent do not advance. With four documents where the first fails,
                // the second shows (1 of 4) and 0 percent.
                session.StatusMessage = $"Extracting styles from {doc.DisplayName} ({completedDocs + 1} of {session.Documents.Count})...";
                progress?.Report(new TrainingProgress
                {
                    SessionId = session.SessionId,
                    Status = session.Status,
                    ProgressPercent = (completedDocs * 100) / session.Documents.Count,
                    StatusMessage = session.StatusMessage
                });

                try
                {
                    var docStopwatch = Stopwatch.StartNew();
                    // Extraction runs on a worker thread, and the token only stops the task from
                    // starting. Any exception here, including a cancellation, is caught below and
                    // marks only this document Failed. The next iteration's token check then ends
                    // the session.
                    doc.ExtractedFacts = await Task.Run(() => extractor.Extract(doc.FilePath), cancellationToken);
                    // QualityScore is a 0 to 1 completeness measure from CalculateQualityScore.
                    doc.QualityScore = CalculateQualityScore(doc.ExtractedFacts);

                    docStopwatch.Stop();
                    doc.ExtractionDurationMs = docStopwatch.ElapsedMilliseconds;
                    doc.CompletedDate = DateTime.UtcNow;
                    doc.Status = DocumentStatus.Completed;
                    completedDocs++;
                }
                catch (Exception ex)
                {
                    // A failed document keeps its error message and the loop moves on. The session
                    // fails only if no document succeeded.
                    doc.Status = DocumentStatus.Failed;
                    doc.ErrorMessage = ex.Message;
                    doc.CompletedDate = DateTime.UtcNow;
                }

                // Extraction fills the first half of the session's progress, so 3 successes out of
                // 4 give (3 * 50) / 4 = 37 with integer division. The percent reported before each
                // document uses a 0 to 100 scale instead, so the two values differ during this
                // phase.
                session.ProgressPercent = (completedDocs * 50) / session.Documents.Count;
            }

            if (session.SuccessfulDocumentCount == 0)
            {
                session.Status = TrainingStatus.Failed;
                session.ErrorMessage = "Failed to extract styles from any documents";
                return session;
            }

            // Phase 2: Aggregate profiles with confidence weighting
            session.Status = TrainingStatus.Aggregating;
            session.StatusMessage = "Blending styles across documents (weighted consensus)...";
            session.ProgressPercent = 50;
            progress?.Report(new TrainingProgress
            {
                SessionId = session.SessionId,
                Status = session.Status,
                ProgressPercent = session.ProgressPercent,
                StatusMessage = session.StatusMessage
            });

            // These defaults are used only when the caller passes no options.
            var options = aggregationOptions ?? new AggregationOptions
            {
                MinimumConsensusThreshold = 0.5,
                ConflictResolution = ConflictResolutionStrategy.Average,
                UseWeighting = true,
                PreferRecentDocuments = false
            };

            // The aggregator receives every document in the session, including failed ones. A
            // cancellation here reaches the outer catch and marks the session Cancelled.
            var (profile, confidence) = await Task.Run(
                () => _aggregator.Aggregate(session.Documents, options),
                cancellationToken);

            // Set metadata
            profile.Name = session.CategoryName;
            // Without a description, one is generated from the success count and the current UTC
            // date.
            profile.Description = session.Description ?? $"Trained from {session.SuccessfulDocumentCount} document(s) on {DateTime.UtcNow:yyyy-MM-dd}";
            profile.CreatedDate = DateTime.UtcNow;
            profile.ModifiedDate = DateTime.UtcNow;

            // ── Branding capture ─────────────────────────────────────────────
            // Select the single template-style document's branding from the same
            // uploaded DOCX files.
            if (captureBranding)
            {
                // Branding is chosen from all document paths, including those whose extraction
                // failed. When HasBranding is true, the selected definition and template bytes are
                // copied to the profile and the session. A warning is recorded even when no
                // branding was selected.
                var branding = new BrandingTrainingCoordinator().SelectBranding(
                    session.Documents.Select(d => d.FilePath).ToList());
                if (branding.HasBranding)
                {
                    profile.Branding = branding.Selected!.Definition;
                    session.BrandingTemplateBytes = branding.Selected.TemplateBytes;
                }
                if (!string.IsNullOrEmpty(branding.Warning))
                {
                    session.Warnings.Add(branding.Warning);
                }
            }

            // Set results
            session.TrainedProfile = profile;
            session.ConfidenceScore = confidence;
            session.ProgressPercent = 100;
            session.Status = TrainingStatus.Completed;
            session.StatusMessage = "Training completed successfully";
            session.CompletedDate = DateTime.UtcNow;

            stopwatch.Stop();
            session.DurationMs = stopwatch.ElapsedMilliseconds;

            progress?.Report(new TrainingProgress
            {
                SessionId = session.SessionId,
                Status = session.Status,
                ProgressPercent = 100,
                StatusMessage = session.StatusMessage
            });

            return session;
        }
        catch (OperationCanceledException)
        {
            session.Status = TrainingStatus.Cancelled;
            session.ErrorMessage = "Training was cancelled by user";
            stopwatch.Stop();
            session.DurationMs = stopwatch.ElapsedMilliseconds;
            return session;
        }
        catch (Exception ex)
        {
            // Any other failure is recorded rather than rethrown, so callers must check Status and
            // ErrorMessage.
            session.Status = TrainingStatus.Failed;
            session.ErrorMessage = $"Training failed: {ex.Message}";
            stopwatch.Stop();
            session.DurationMs = stopwatch.ElapsedMilliseconds;
            return session;
        }
    }

    /// <summary>
    /// Creates a new training session.
    /// </summary>
    public TrainingSession CreateSession(string categoryName, IEnumerable<string> documentPaths, string? description = null)
    {
        // Paths are checked in order, and the first missing or non-.docx path throws and discards
        // the session. An empty path list gives a session that TrainAsync rejects. Each document
        // starts Pending with weight 1.0.
        var session = new TrainingSession
        {
            SessionId = Guid.NewGuid().ToString(),
            CategoryName = categoryName,
            Description = description,
            CreatedDate = DateTime.UtcNow,
            Status = TrainingStatus.NotStarted
        };

        foreach (var path in documentPaths)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException($"Document not found: {path}");
            }

            if (!path.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException($"File must be a .docx document: {path}");
            }

            var fileInfo = new FileInfo(path);
            session.Documents.Add(new TrainingDocument
            {
                FilePath = path,
                Status = DocumentStatus.Pending,
                Weight = 1.0,
                FileSizeBytes = fileInfo.Length
            });
        }

        return session;
    }

    /// <summary>
    /// Scores which style areas the facts contain, out of 8 points, with styles worth 2. Default
    /// font family and size, styles and a theme score (1 + 1 + 2 + 1) / 8 = 0.625. Null facts score
    /// 0.
    /// </summary>
    private double CalculateQualityScore(StyleFacts facts)
    {
        if (facts == null)
            return 0;

        double score = 0;
        int maxScore = 0;

        // Has document defaults?
        if (facts.Defaults?.DefaultFontFamily != null)
        {
            score += 1.0;
        }
        maxScore += 1;

        if (facts.Defaults?.DefaultFontSizeHalfPoints != null)
        {
            score += 1.0;
        }
        maxScore += 1;

        // Has styles?
        if (facts.Styles != null && facts.Styles.Count > 0)
        {
            score += 2.0;
        }
        maxScore += 2;

        // Has theme?
        if (facts.Theme != null)
        {
            score += 1.0;
        }
        maxScore += 1;

        // Has layout?
        if (facts.Layout?.MarginTopTwips != null)
        {
            score += 1.0;
        }
        maxScore += 1;

        // Has table style?
        if (facts.TableStyle != null)
        {
            score += 1.0;
        }
        maxScore += 1;

        // Has list style?
        if (facts.ListStyle != null)
        {
            score += 1.0;
        }
        maxScore += 1;

        return maxScore > 0 ? score / maxScore : 0;
    }
}

/// <summary>
/// Provides progress updates during training.
/// </summary>
public class TrainingProgress
{
    public string SessionId { get; set; } = string.Empty;

    public TrainingStatus Status { get; set; }

    /// <summary>
    /// During extraction this uses the 0 to 100 document scale; afterwards it carries the session's
    /// own percent.
    /// </summary>
    public int ProgressPercent { get; set; }

    public string? StatusMessage { get; set; }

    public string? CurrentDocument { get; set; }
}
