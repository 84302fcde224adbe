/*
 * Turns one or more source documents into a named format profile and reports the outcome as a
 * FormatProfileResult that holds either the profile or a failure message. Inputs are checked
 * first. A single document has its style facts read by the shared extractor and passed to
 * BuildProfileAsync. Several documents go to a TrainingService session that aggregates them. When
 * branding capture is on, branding found in the source document is attached as well, and
 * exceptions thrown while extracting or building become "Training failed" results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelbeTo.Core.Models.AI;
using BelbeTo.Core.Services.AI;
using BelbeTo.Core.Services.Branding;

namespace BelbeTo.Core.Services;

public class AiFormatTrainingService
{
    /// <summary>
    /// One extractor instance is created per service and reused by every training call.
    /// </summary>
    private readonly OpenXmlStyleExtractor _styleExtractor;

    public AiFormatTrainingService()
    {
        _styleExtractor = new OpenXmlStyleExtractor();
    }

    public async Task<FormatProfileResult> TrainFromDocumentAsync(
        string documentPath,
        string profileName,
        CancellationToken cancellationToken = default,
        bool captureBranding = true)
    {
        if (string.IsNullOrWhiteSpace(documentPath))
        {
            return FormatProfileResult.CreateFailure("Document path cannot be empty");
        }

        // The file check runs before the try block, so a missing file gets its own message instead
        // of a generic training failure.
        if (!File.Exists(documentPath))
        {
            return FormatProfileResult.CreateFailure($"Document not found: {documentPath}");
        }

        if (string.IsNullOrWhiteSpace(profileName))
        {
            return FormatProfileResult.CreateFailure("Profile name cannot be empty");
        }

        try
        {
            var styleFacts = _styleExtractor.Extract(documentPath);
            // Cancellation is only checked inside BuildProfileAsync, after extraction. The
            // OperationCanceledException it throws is caught below and returned as a "Training
            // failed" result, not rethrown.
            return await BuildProfileAsync(styleFacts, profileName, documentPath, cancellationToken, captureBranding);
        }
        catch (Exception ex)
        {
            return FormatProfileResult.CreateFailure($"Training failed: {ex.Message}");
        }
    }

    public async Task<FormatProfileResult> TrainFromMultipleDocumentsAsync(
        IEnumerable<string> documentPaths,
        string profileName,
        CancellationToken cancellationToken = default,
        bool captureBranding = true)
    {
        // The sequence is materialized once so the checks and training below all see the same
        // list; a null or empty sequence becomes a failure result.
        var paths = documentPaths?.ToList();
        if (paths == null || !paths.Any())
        {
            return FormatProfileResult.CreateFailure("At least one document path must be provided");
        }

        if (string.IsNullOrWhiteSpace(profileName))
        {
            return FormatProfileResult.CreateFailure("Profile name cannot be empty");
        }

        // Every path is checked before any training starts, and the first empty or missing path
        // ends the call.
        foreach (var path in paths)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return FormatProfileResult.CreateFailure("Document path cannot be empty");
            }

            if (!File.Exists(path))
            {
                return FormatProfileResult.CreateFailure($"Document not found: {path}");
            }
        }

        try
        {
            // Multi-document training: aggregate style signals across all documents.
            StyleFacts singleDocumentFacts;

            // Only two or more paths are aggregated. With exactly one path, for example
            // ["a.docx"], control skips to the single-document extraction below, matching
            // TrainFromDocumentAsync.
            if (paths.Count > 1)
            {
                var trainingService = new TrainingService(new ProfileAggregator());
                var session = trainingService.CreateSession(profileName, paths);
                var trained = await trainingService.TrainAsync(
                    session,
                    aggregationOptions: null,
                    progress: null,
                    cancellationToken: cancellationToken,
                    captureBranding: captureBranding);

                // The aggregated profile is used only when training completed with a profile; any
                // other outcome becomes a failure, using the training service's message when one is
                // given.
                if (trained.Status == TrainingStatus.Completed && trained.TrainedProfile != null)
                {
                    var mergeResult = FormatProfileResult.CreateSuccess(
                        trained.TrainedProfile,
                        extractorUsed: "style-blend",
                        durationMs: trained.DurationMs,
                        usedFallback: false);
                    // CreateSuccess is not given branding bytes or warnings, so they are copied
                    // from the training result here.
                    mergeResult.BrandingTemplateBytes = trained.BrandingTemplateBytes;
                    mergeResult.Warnings = trained.Warnings;
                    return mergeResult;
                }

                return FormatProfileResult.CreateFailure(trained.ErrorMessage ?? "Multi-document style training failed");
            }

            singleDocumentFacts = _styleExtractor.Extract(paths[0]);
            return await BuildProfileAsync(singleDocumentFacts, profileName, paths[0], cancellationToken, captureBranding);
        }
        catch (Exception ex)
        {
            return FormatProfileResult.CreateFailure($"Training failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs synchronously and returns an already completed task, which is why the duration is
    /// reported as 0.
    /// </summary>
    private Task<FormatProfileResult> BuildProfileAsync(
        StyleFacts styleFacts,
        string profileName,
        string documentPath,
        CancellationToken cancellationToken,
        bool captureBranding = true)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var finalProfile = SimpleProfileBuilder.BuildFromStyleFacts(styleFacts, profileName);
        // The description set by the builder is replaced so it names the source file.
        finalProfile.Description = $"Trained from {styleFacts.DocumentFileName} (document style extraction)";

        var result = FormatProfileResult.CreateSuccess(
            finalProfile,
            extractorUsed: "style-extract",
            durationMs: 0,
            usedFallback: false);

        if (captureBranding)
        {
            var coordinator = new BrandingTrainingCoordinator();
            // Branding is selected from the document path itself, independently of the extracted
            // style facts.
            var brandingResult = coordinator.SelectBranding(new List<string> { documentPath });
            // When no branding is found, nothing is assigned here and the profile keeps whatever
            // branding the builder gave it.
            if (brandingResult.HasBranding)
            {
                finalProfile.Branding = brandingResult.Selected!.Definition;
                result.BrandingTemplateBytes = brandingResult.Selected.TemplateBytes;
            }
        }

        return Task.FromResult(result);
    }
}
