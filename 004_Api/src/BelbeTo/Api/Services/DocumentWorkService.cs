/*
 * Validates and runs document formatting requests: single files, inline Markdown text, batches of
 * files found by a glob, and style training from sample .docx files. Every caller-supplied input
 * or output path passes through the allowlist, and its resolved form is what reaches the
 * converters. Each public operation reads one live-settings snapshot for its defaults, stamps a
 * new job or batch id, and turns every failure into a response object with a code and message
 * instead of throwing. A batch is handled in three steps: TryExpandBatchInputs validates it and
 * lists the files, the caller formats each file through CreateFormatRequestForBatchFile and
 * FormatPathAsync, and BuildBatchResponse sums up the per-file results.
 */
using System.Diagnostics;
using BelbeTo.Api.Configuration;
using BelbeTo.Api.Models;
using BelbeTo.Core.Conversion;
using BelbeTo.Core.Export;
using BelbeTo.Core.Models;
using BelbeTo.Core.Models.AI;
using BelbeTo.Core.Services;
using BelbeTo.Core.Services.Licensing;

namespace BelbeTo.Api.Services;

/// <summary>
/// Orchestrates Markdown and document formatting, batch formatting, and style training.
/// Requested input and output paths pass <see cref="PathAllowlist"/> before reaching converters.
/// </summary>
public sealed class DocumentWorkService
{
    /// <summary>
    /// Host options; this class reads only WorkRoot from them, as the parent folder for each job's
    /// scratch files.
    /// </summary>
    private readonly ApiHostOptions _options;
    private readonly PathAllowlist _pathAllowlist;
    private readonly FormatProfileService _formatProfiles;
    /// <summary>
    /// Source of the current settings snapshot; each operation reads Current once, so all of its
    /// defaults come from the same snapshot.
    /// </summary>
    private readonly IApiLiveSettings _liveSettings;

    public DocumentWorkService(
        ApiHostOptions options,
        PathAllowlist pathAllowlist,
        FormatProfileService formatProfiles,
        IApiLiveSettings liveSettings)
    {
        _options = options;
        _pathAllowlist = pathAllowlist;
        _formatProfiles = formatProfiles;
        _liveSettings = liveSettings;
    }

    public FormatProfileService Profiles => _formatProfiles;

    /// <summary>
    /// Builds one summary per profile the profile service returns, in that service's order.
    /// </summary>
    public StylesResponse ListStyles()
    {
        var styles = new List<StyleSummaryDto>();
        foreach (var profile in _formatProfiles.GetAllProfiles())
        {
            styles.Add(new StyleSummaryDto
            {
                Name = profile.Name,
                DisplayName = profile.Name,
                Category = profile.Category,
                Description = profile.Description,
                IsBuiltIn = false
            });
        }

        return new StylesResponse { Styles = styles };
    }

    public DefaultsResponse GetDefaults() => DefaultsResponse.FromSnapshot(_liveSettings.Current);

    /// <summary>
    /// Validates a batch request and expands it into the list of files to format, without
    /// converting anything. It returns true with matchedFiles set, or false with earlyFailure
    /// describing the first check that failed. Checks run in order: directory present, safe
    /// pattern, allowlisted input, input exists, allowlisted output, style exists, enumeration,
    /// empty result, size ceiling, licence reservation. freeTierWarning is set only when the
    /// licence grants fewer files than matched.
    /// </summary>
    public bool TryExpandBatchInputs(
        FormatBatchRequest request,
        ApiLicenseService license,
        out IReadOnlyList<string> matchedFiles,
        out string batchId,
        out FormatBatchResponse? earlyFailure,
        out string? freeTierWarning)
    {
        // Out values get defaults first so that every early return leaves them in a known state;
        // batchId is created now so failures carry it too.
        matchedFiles = Array.Empty<string>();
        batchId = Guid.NewGuid().ToString("N");
        earlyFailure = null;
        freeTierWarning = null;

        var settings = _liveSettings.Current;
        var sw = Stopwatch.StartNew();
        // A blank pattern matches every file; the extension filter below still limits the result
        // to supported types.
        var pattern = string.IsNullOrWhiteSpace(request.InputPattern) ? "*.*" : request.InputPattern.Trim();
        var recursive = request.Recursive == true;

        if (string.IsNullOrWhiteSpace(request.InputDirectory))
        {
            earlyFailure = FailBatch(batchId, sw, "invalid_request", "inputDirectory is required.", null, pattern, recursive);
            return false;
        }

        if (!IsSafeFilePattern(pattern))
        {
            earlyFailure = FailBatch(
                batchId,
                sw,
                "invalid_request",
                "inputPattern must be a file name glob only (e.g. report*.md). Directory separators and absolute paths are not allowed.",
                request.InputDirectory,
                pattern,
                recursive);
            return false;
        }

        string inputDirectory;
        try
        {
            // The allowlist returns the resolved directory, and that value, not the raw request
            // text, is used for enumeration and in later messages.
            inputDirectory = _pathAllowlist.RequireAllowed(request.InputDirectory);
        }
        catch (Exception ex)
        {
            earlyFailure = FailBatch(batchId, sw, "invalid_path", ex.Message, request.InputDirectory, pattern, recursive);
            return false;
        }

        if (!Directory.Exists(inputDirectory))
        {
            earlyFailure = FailBatch(
                batchId,
                sw,
                "not_found",
                $"Input directory not found: {inputDirectory}",
                inputDirectory,
                pattern,
                recursive);
            return false;
        }

        if (!string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            try
            {
                // Only the check matters here; the per-file requests later combine the raw
                // OutputDirectory again and check each output path themselves.
                _pathAllowlist.RequireAllowed(request.OutputDirectory);
            }
            catch (Exception ex)
            {
                earlyFailure = FailBatch(batchId, sw, "invalid_path", ex.Message, inputDirectory, pattern, recursive);
                return false;
            }
        }

        try
        {
            // Called only so an unknown style fails the whole batch up front instead of failing
            // once for every file.
            ResolveStyleName(request.StyleName, settings);
        }
        catch (Exception ex)
        {
            earlyFailure = FailBatch(batchId, sw, "style_not_found", ex.Message, inputDirectory, pattern, recursive);
            return false;
        }

        // A ceiling of zero or less means unlimited. When MaxBatchFiles equals int.MaxValue, the
        // unlimited branch below is taken, so maxFiles + 1 cannot overflow.
        var maxFiles = settings.MaxBatchFiles > 0 ? settings.MaxBatchFiles : int.MaxValue;
        var searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

        List<string> allMatches;
        try
        {
            // Paths are made absolute, de-duplicated without regard to case, and sorted, so the
            // batch order is stable and any later truncation keeps a predictable prefix. OrderBy
            // buffers every match before Take runs.
            var enumerated = Directory.EnumerateFiles(inputDirectory, pattern, searchOption)
                .Where(path => IsSupportedInputExtension(Path.GetExtension(path)))
                .Select(path => Path.GetFullPath(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase);

            // Over-read: distinguish "safety cap" from "250 files is the real matched_count".
            IEnumerable<string> capped = maxFiles == int.MaxValue
                ? enumerated
                : enumerated.Take(maxFiles + 1);

            // Example: with MaxBatchFiles = 250 the list holds at most 251 paths; getting 251
            // proves there are more than 250, while exactly 250 passes.
            allMatches = capped.ToList();
        }
        catch (Exception ex)
        {
            // Covers I/O and access errors thrown while the directory tree is walked, including
            // errors in subfolders of a recursive search.
            earlyFailure = FailBatch(
                batchId,
                sw,
                "invalid_path",
                $"Failed to enumerate files: {ex.Message}",
                inputDirectory,
                pattern,
                recursive);
            return false;
        }

        if (allMatches.Count == 0)
        {
            earlyFailure = FailBatch(
                batchId,
                sw,
                "not_found",
                $"No supported .md / .markdown / .docx files matched pattern '{pattern}' under {inputDirectory}.",
                inputDirectory,
                pattern,
                recursive);
            return false;
        }

        // MatchedCount reports the over-read count, so with a 250 ceiling it shows 251 and means
        // "at least 251", not the true total.
        if (settings.MaxBatchFiles > 0 && allMatches.Count > settings.MaxBatchFiles)
        {
            earlyFailure = FailBatch(
                batchId,
                sw,
                "too_many_files",
                $"Batch matched more than {settings.MaxBatchFiles} supported files (optional ApiHost:MaxBatchFiles ops ceiling). Narrow the pattern or set MaxBatchFiles to 0 for unlimited.",
                inputDirectory,
                pattern,
                recursive,
                matchedCount: allMatches.Count);
            return false;
        }

        // Free-tier per-session cap applies to what we are willing to convert, not to matched_count.
        if (!license.TryReserveFiles(allMatches.Count, out var granted, out var error))
        {
            earlyFailure = FailBatch(batchId, sw, error!.Code, error.Message, inputDirectory, pattern, recursive, matchedCount: allMatches.Count);
            return false;
        }

        if (granted < allMatches.Count)
        {
            // Example: 40 matched and 10 granted gives a warning naming both numbers, and only the
            // first 10 paths in sorted order are kept.
            freeTierWarning =
                $"Free tier allows {license.Entitlements.MaxFilesPerSession} files per API session. " +
                $"Matched {allMatches.Count}; processing first {granted}.";
            allMatches = allMatches.Take(granted).ToList();
        }

        matchedFiles = allMatches;
        return true;
    }

    /// <summary>
    /// Builds the single-file request for one batch member, copying the batch options as they are.
    /// Leaving OutputPath null makes FormatPathAsync choose the file name itself. Example: input
    /// directory C:\in, file C:\in\a\b.md and output directory D:\out give D:\out\a. A top-level
    /// file gives D:\out\., which ResolveOutputPath later normalizes through GetFullPath. When the
    /// output directory is set, InputDirectory must not be null.
    /// </summary>
    public static FormatRequest CreateFormatRequestForBatchFile(
        FormatBatchRequest batch,
        string inputPath) =>
        new()
        {
            InputPath = inputPath,
            OutputPath = null,
            // Each file keeps its folder below the input directory, so files of the same name in
            // different folders of a recursive batch do not share one output.
            OutputDirectory = string.IsNullOrWhiteSpace(batch.OutputDirectory)
                ? batch.OutputDirectory
                : Path.Combine(batch.OutputDirectory, Path.GetRelativePath(Path.GetFullPath(batch.InputDirectory!.Trim()), Path.GetDirectoryName(inputPath)!)),
            StyleName = batch.StyleName,
            ExportPdf = batch.ExportPdf,
            Overwrite = batch.Overwrite,
            FollowLinks = batch.FollowLinks,
            ClientRequestId = batch.ClientRequestId
        };

    /// <summary>
    /// Sums up per-file results into one batch response. Success needs at least one success and no
    /// failures; PartialSuccess needs both. Example: 3 successes and 1 failure give PartialSuccess,
    /// code batch_partial and "1 of 4 matched file(s) failed.". An empty result list sets both
    /// flags false and leaves Code and ErrorMessage null. MatchedCount is the number of results, so
    /// after free-tier truncation it is the processed count.
    /// </summary>
    public static FormatBatchResponse BuildBatchResponse(
        FormatBatchRequest request,
        string batchId,
        string resolvedDirectory,
        string pattern,
        bool recursive,
        IReadOnlyList<FormatResponse> results,
        long durationMs,
        IEnumerable<string>? extraWarnings = null)
    {
        var success = results.Count(r => r.Success);
        var failure = results.Count - success;
        var warnings = new List<string>();
        if (extraWarnings != null)
            warnings.AddRange(extraWarnings.Where(w => !string.IsNullOrWhiteSpace(w)));

        string? styleName = null;
        // The style reported is the first one a result resolved, so a blank request that fell back
        // to the default style still reports a name; if no result has one, the requested name is
        // used.
        foreach (var r in results)
        {
            if (!string.IsNullOrWhiteSpace(r.StyleName))
            {
                styleName = r.StyleName;
                break;
            }
        }

        return new FormatBatchResponse
        {
            Success = failure == 0 && success > 0,
            PartialSuccess = success > 0 && failure > 0,
            InputDirectory = resolvedDirectory,
            InputPattern = pattern,
            Recursive = recursive,
            StyleName = styleName ?? request.StyleName,
            OutputDirectory = string.IsNullOrWhiteSpace(request.OutputDirectory)
                ? null
                : Path.GetFullPath(request.OutputDirectory),
            MatchedCount = results.Count,
            SuccessCount = success,
            FailureCount = failure,
            DurationMs = durationMs,
            BatchId = batchId,
            Results = results.ToList(),
            Warnings = warnings,
            Code = failure == 0 ? null : success == 0 ? "batch_failed" : "batch_partial",
            ErrorMessage = failure == 0
                ? null
                : success == 0
                    ? $"All {failure} matched file(s) failed."
                    : $"{failure} of {results.Count} matched file(s) failed."
        };
    }

    /// <summary>
    /// Convenience overload that formats with Pro entitlements.
    /// </summary>
    public Task<FormatResponse> FormatPathAsync(
        FormatRequest request,
        CancellationToken cancellationToken) =>
        FormatPathAsync(request, Entitlements.Pro(), cancellationToken);

    /// <summary>
    /// Formats one file. .docx input is restyled by applying a profile, while .md and .markdown
    /// input is converted to .docx. The steps run in order: validate input, resolve style, resolve
    /// and allowlist output, check for conflict, convert, then optionally export a PDF. Each
    /// failure returns a coded FormatResponse.
    /// </summary>
    public async Task<FormatResponse> FormatPathAsync(
        FormatRequest request,
        Entitlements entitlements,
        CancellationToken cancellationToken)
    {
        var jobId = Guid.NewGuid().ToString("N");
        var sw = Stopwatch.StartNew();

        var settings = _liveSettings.Current;

        if (string.IsNullOrWhiteSpace(request.InputPath))
        {
            return FailFormat(jobId, sw, "invalid_request", "inputPath is required.");
        }

        string inputPath;
        try
        {
            inputPath = _pathAllowlist.RequireAllowed(request.InputPath);
        }
        catch (Exception ex)
        {
            return FailFormat(jobId, sw, "invalid_path", ex.Message);
        }

        if (!File.Exists(inputPath))
        {
            return FailFormat(jobId, sw, "not_found", $"Input file not found: {inputPath}");
        }

        var inputExt = Path.GetExtension(inputPath);
        if (!IsSupportedInputExtension(inputExt))
        {
            return FailFormat(jobId, sw, "unsupported_type", $"Unsupported input extension: {inputExt}");
        }

        string styleName;
        try
        {
            styleName = ResolveStyleName(request.StyleName, settings);
        }
        catch (Exception ex)
        {
            return FailFormat(jobId, sw, "style_not_found", ex.Message);
        }

        // Missing request flags fall back to the snapshot defaults read at the start of this call.
        var exportPdf = request.ExportPdf ?? settings.DefaultExportPdf;
        var overwrite = request.Overwrite ?? settings.DefaultOverwrite;
        var followLinks = request.FollowLinks ?? settings.DefaultFollowLinks;

        string outputPath;
        try
        {
            // The output is allowlisted after it is resolved, so paths derived from defaults or
            // from the input's own folder are checked as well as explicit ones.
            outputPath = ResolveOutputPath(inputPath, request.OutputPath, request.OutputDirectory, IsDocx(inputExt), settings);
            outputPath = _pathAllowlist.RequireAllowed(outputPath);
        }
        catch (Exception ex)
        {
            return FailFormat(jobId, sw, "invalid_path", ex.Message);
        }

        // An existing output is replaced only when overwrite is on; otherwise the request fails
        // before anything is written.
        if (File.Exists(outputPath) && !overwrite)
        {
            return FailFormat(jobId, sw, "conflict", $"Output already exists: {outputPath}");
        }

        EnsureParentDirectory(outputPath);
        var warnings = new List<string>();
        string? pdfPath = null;

        try
        {
            if (IsDocx(inputExt))
            {
                // Restyling takes the profile together with the style's branding template bytes
                // and writes a new file at outputPath; the input file itself is not the target.
                var profile = _formatProfiles.LoadProfile(styleName);
                var template = _formatProfiles.LoadBrandingTemplateBytes(styleName);
                var applicator = new DocumentProfileApplicator();
                await applicator
                    .ApplyAsync(inputPath, outputPath, profile, cancellationToken, template)
                    .ConfigureAwait(false);
            }
            else
            {
                // Extracted images go to a scratch folder under WorkRoot named by the job id, so
                // concurrent jobs never share one.
                var imagesDirectory = Path.Combine(_options.WorkRoot, jobId, "md_images");
                Directory.CreateDirectory(imagesDirectory);

                var conversionOptions = BuildConversionOptions(
                    styleName,
                    followLinks,
                    imagesDirectory,
                    entitlements,
                    settings);

                using var converter = new MarkdownToDocxConverter();
                var result = await converter
                    .ConvertAsync(inputPath, outputPath, conversionOptions, cancellationToken)
                    .ConfigureAwait(false);

                // A converter that reports failure without a message still yields a readable
                // error.
                if (!result.Success)
                {
                    return FailFormat(jobId, sw, "conversion_failed", result.ErrorMessage ?? "Conversion failed.");
                }

                if (result.Warnings.Count > 0)
                {
                    warnings.AddRange(result.Warnings);
                }
            }

            if (exportPdf)
            {
                // PDF export is best effort: a failure only adds a warning, and the formatted
                // .docx still counts as success.
                pdfPath = await TryExportPdfAsync(outputPath, warnings, cancellationToken).ConfigureAwait(false);
            }

            sw.Stop();
            return new FormatResponse
            {
                Success = true,
                StyleName = styleName,
                InputPath = inputPath,
                OutputPath = outputPath,
                PdfPath = pdfPath,
                DurationMs = sw.ElapsedMilliseconds,
                Warnings = warnings,
                JobId = jobId
            };
        }
        catch (Exception ex)
        {
            // Any exception thrown during conversion, including cancellation, becomes a
            // conversion_failed response rather than escaping the method.
            return FailFormat(jobId, sw, "conversion_failed", ex.Message);
        }
    }

    /// <summary>
    /// Convenience overload that formats inline Markdown with Pro entitlements.
    /// </summary>
    public Task<FormatResponse> FormatContentAsync(
        FormatContentRequest request,
        CancellationToken cancellationToken) =>
        FormatContentAsync(request, Entitlements.Pro(), cancellationToken);

    /// <summary>
    /// Formats Markdown text sent in the request body. The text is first written to input.md in a
    /// new job folder under WorkRoot, then converted like a file, with link following always off.
    /// The response's InputPath points to that scratch copy.
    /// </summary>
    public async Task<FormatResponse> FormatContentAsync(
        FormatContentRequest request,
        Entitlements entitlements,
        CancellationToken cancellationToken)
    {
        var jobId = Guid.NewGuid().ToString("N");
        var sw = Stopwatch.StartNew();

        var settings = _liveSettings.Current;

        if (string.IsNullOrWhiteSpace(request.Markdown))
        {
            return FailFormat(jobId, sw, "invalid_request", "markdown is required.");
        }

        string styleName;
        try
        {
            styleName = ResolveStyleName(request.StyleName, settings);
        }
        catch (Exception ex)
        {
            return FailFormat(jobId, sw, "style_not_found", ex.Message);
        }

        var workDir = Path.Combine(_options.WorkRoot, jobId);
        Directory.CreateDirectory(workDir);

        var inputPath = Path.Combine(workDir, "input.md");
        // The Markdown is written before the output path is checked, so a request that fails path
        // checks still leaves its job folder and input.md behind.
        await File.WriteAllTextAsync(inputPath, request.Markdown, cancellationToken).ConfigureAwait(false);

        string outputPath;
        try
        {
            // GetFileName drops any folders from the requested name. Example: "report" becomes
            // report.docx, while "notes.txt" becomes notes.txt.docx.
            var fileName = string.IsNullOrWhiteSpace(request.OutputFileName)
                ? "document.docx"
                : Path.GetFileName(request.OutputFileName);

            if (!fileName.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
            {
                fileName += ".docx";
            }

            // Output order of precedence: an explicit OutputPath, which ignores the file name;
            // then the request directory; then the default directory; then the job folder. Each
            // choice is checked against the allowlist.
            if (!string.IsNullOrWhiteSpace(request.OutputPath))
            {
                outputPath = _pathAllowlist.RequireAllowed(request.OutputPath);
            }
            else if (!string.IsNullOrWhiteSpace(request.OutputDirectory))
            {
                var dir = _pathAllowlist.RequireAllowed(request.OutputDirectory);
                outputPath = Path.Combine(dir, fileName);
            }
            else if (!string.IsNullOrWhiteSpace(settings.DefaultOutputDirectory))
            {
                var dir = _pathAllowlist.RequireAllowed(settings.DefaultOutputDirectory!);
                outputPath = Path.Combine(dir, fileName);
            }
            else
            {
                outputPath = Path.Combine(workDir, fileName);
                // The job-folder fallback is still checked, so a WorkRoot outside the allowlist
                // fails with invalid_path.
                _pathAllowlist.RequireAllowed(outputPath);
            }
        }
        catch (Exception ex)
        {
            return FailFormat(jobId, sw, "invalid_path", ex.Message);
        }

        var overwrite = request.Overwrite ?? settings.DefaultOverwrite;
        if (File.Exists(outputPath) && !overwrite)
        {
            return FailFormat(jobId, sw, "conflict", $"Output already exists: {outputPath}");
        }

        EnsureParentDirectory(outputPath);

        var exportPdf = request.ExportPdf ?? settings.DefaultExportPdf;
        var warnings = new List<string>();

        try
        {
            var imagesDirectory = Path.Combine(workDir, "md_images");
            Directory.CreateDirectory(imagesDirectory);

            // Link following is off because a temporary input.md has no folder of related
            // documents to follow.
            var conversionOptions = BuildConversionOptions(styleName, followLinks: false, imagesDirectory, entitlements, settings);

            using var converter = new MarkdownToDocxConverter();
            var result = await converter
                .ConvertAsync(inputPath, outputPath, conversionOptions, cancellationToken)
                .ConfigureAwait(false);

            if (!result.Success)
            {
                return FailFormat(jobId, sw, "conversion_failed", result.ErrorMessage ?? "Conversion failed.");
            }

            if (result.Warnings.Count > 0)
            {
                warnings.AddRange(result.Warnings);
            }

            string? pdfPath = null;
            if (exportPdf)
            {
                pdfPath = await TryExportPdfAsync(outputPath, warnings, cancellationToken).ConfigureAwait(false);
            }

            sw.Stop();
            return new FormatResponse
            {
                Success = true,
                StyleName = styleName,
                InputPath = inputPath,
                OutputPath = outputPath,
                PdfPath = pdfPath,
                DurationMs = sw.ElapsedMilliseconds,
                Warnings = warnings,
                JobId = jobId
            };
        }
        catch (Exception ex)
        {
            return FailFormat(jobId, sw, "conversion_failed", ex.Message);
        }
    }

    /// <summary>
    /// Trains a named style from one or more .docx samples and saves it as a profile. Every input
    /// must pass the allowlist, exist and end in .docx, and the first bad path fails the whole
    /// request. A single file and several files use different training calls. The saved profile
    /// always takes the trimmed requested name and replaces any profile of that name.
    /// </summary>
    public async Task<TrainStyleResponse> TrainAsync(
        TrainStyleRequest request,
        CancellationToken cancellationToken)
    {
        var jobId = Guid.NewGuid().ToString("N");
        var sw = Stopwatch.StartNew();

        if (string.IsNullOrWhiteSpace(request.StyleName))
        {
            return FailTrain(jobId, sw, "invalid_request", "styleName is required.");
        }

        // A null list is treated as empty, and blank entries are dropped before the count check.
        var inputPaths = (request.InputPaths ?? new List<string>())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .ToList();

        if (inputPaths.Count == 0)
        {
            return FailTrain(jobId, sw, "invalid_request", "inputPaths must contain at least one .docx file.");
        }

        var allowed = new List<string>();
        foreach (var raw in inputPaths)
        {
            try
            {
                var full = _pathAllowlist.RequireAllowed(raw);
                if (!File.Exists(full))
                {
                    return FailTrain(jobId, sw, "not_found", $"Input file not found: {full}");
                }

                // The extension is checked on the resolved path returned by the allowlist, not on
                // the raw input.
                if (!full.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
                {
                    return FailTrain(jobId, sw, "unsupported_type", $"Training input must be .docx: {full}");
                }

                allowed.Add(full);
            }
            catch (Exception ex)
            {
                return FailTrain(jobId, sw, "invalid_path", ex.Message);
            }
        }

        var captureBranding = request.CaptureBranding ?? _liveSettings.Current.DefaultCaptureBrandingOnTrain;
        var training = new AiFormatTrainingService();

        try
        {
            FormatProfileResult result;
            if (allowed.Count == 1)
            {
                result = await training
                    .TrainFromDocumentAsync(
                        allowed[0],
                        request.StyleName.Trim(),
                        cancellationToken,
                        captureBranding)
                    .ConfigureAwait(false);
            }
            else
            {
                result = await training
                    .TrainFromMultipleDocumentsAsync(
                        allowed,
                        request.StyleName.Trim(),
                        cancellationToken,
                        captureBranding)
                    .ConfigureAwait(false);
            }

            if (!result.Success || result.Profile == null)
            {
                return FailTrain(jobId, sw, "training_failed", result.ErrorMessage ?? "Training failed.");
            }

            // The name the trainer produced is replaced so the saved style matches what the caller
            // asked for.
            result.Profile.Name = request.StyleName.Trim();

            var saveLocation = _formatProfiles.SaveProfile(
                result.Profile,
                result.BrandingTemplateBytes,
                overwrite: true,
                false);

            // The reported path depends on where the save actually landed, shared library or local
            // fallback.
            var savedPath = _formatProfiles.ResolveSavedPath(result.Profile.Name, saveLocation);

            var profileBranding = result.Profile.Branding;
            // Example: a profile with both a cover page and headers/footers gives "Cover page +
            // Headers/Footers"; one with neither, or no branding at all, gives "None captured".
            var brandingSummary = profileBranding is null || (!profileBranding.HasCoverPage && !profileBranding.HasHeadersFooters)
                ? "None captured"
                : string.Join(
                    " + ",
                    new[]
                        {
                            profileBranding.HasCoverPage ? "Cover page" : null,
                            profileBranding.HasHeadersFooters ? "Headers/Footers" : null
                        }
                        .Where(p => p != null));

            var warnings = result.Warnings?.ToList() ?? new List<string>();
            // Landing in the local fallback still counts as success, but the caller is warned that
            // the style is not in the shared library.
            if (saveLocation == ProfileSaveLocation.LocalFallback)
            {
                warnings.Add(
                    "Enterprise shared style library is configured but was not writable; the trained style was saved to the local Formats folder instead.");
            }

            sw.Stop();
            return new TrainStyleResponse
            {
                Success = true,
                StyleName = result.Profile.Name,
                SavedPath = savedPath,
                SaveLocation = saveLocation.ToString(),
                DurationMs = sw.ElapsedMilliseconds,
                Warnings = warnings,
                Branding = brandingSummary,
                JobId = jobId
            };
        }
        catch (Exception ex)
        {
            return FailTrain(jobId, sw, "training_failed", ex.Message);
        }
    }

    /// <summary>
    /// Builds converter options. Mermaid rendering and emoji stripping are always on, while
    /// automatic diagrams and in-converter PDF export are off because PDF export is done here
    /// afterward. Diagram and render limits come from the entitlements, and a null entitlements
    /// value means Free limits.
    /// </summary>
    private ConversionOptions BuildConversionOptions(
        string styleName,
        bool followLinks,
        string imagesDirectory,
        Entitlements entitlements,
        ApiLiveSettingsSnapshot settings)
    {
        entitlements ??= Entitlements.Free();
        return new ConversionOptions
        {
            FormatProfileName = styleName,
            DiagramContextProfileName = settings.DefaultDiagramContext,
            FollowMarkdownLinks = followLinks,
            RenderMermaidDiagrams = true,
            AutoGenerateDiagrams = false,
            AlsoExportPdf = false,
            StripEmojis = true,
            ImagesDirectory = imagesDirectory,
            MaxDiagramsPerDocument = entitlements.MaxDiagramsPerDocument,
            MaxMermaidRendersPerDocument = entitlements.MaxMermaidRendersPerDocument
        };
    }

    /// <summary>
    /// Picks the trimmed requested name, then the snapshot default, then "Standard". Loading the
    /// profile throws for an unknown name, and callers map that to style_not_found.
    /// </summary>
    private string ResolveStyleName(string? requested, ApiLiveSettingsSnapshot settings)
    {
        var name = string.IsNullOrWhiteSpace(requested)
            ? settings.DefaultStyleName
            : requested.Trim();

        if (string.IsNullOrWhiteSpace(name))
        {
            name = "Standard";
        }

        // Ensures unknown styles fail fast.
        _ = _formatProfiles.LoadProfile(name);
        return name;
    }

    /// <summary>
    /// Resolves the output file by precedence: explicit path, then the given directory, then the
    /// default output directory, then the input's own folder. Example: C:\docs\report.docx restyled
    /// with no directories gives C:\docs\report.formatted.docx, so the input is not written over;
    /// notes.md gives notes.docx. Relative paths are resolved against the process's current
    /// directory.
    /// </summary>
    private string ResolveOutputPath(
        string inputPath,
        string? outputPath,
        string? outputDirectory,
        bool isDocxRestyle,
        ApiLiveSettingsSnapshot settings)
    {
        if (!string.IsNullOrWhiteSpace(outputPath))
        {
            return Path.GetFullPath(outputPath);
        }

        var baseName = Path.GetFileNameWithoutExtension(inputPath);
        var outputName = isDocxRestyle
            ? $"{baseName}.formatted.docx"
            : $"{baseName}.docx";

        if (!string.IsNullOrWhiteSpace(outputDirectory))
        {
            return Path.GetFullPath(Path.Combine(outputDirectory, outputName));
        }

        if (!string.IsNullOrWhiteSpace(settings.DefaultOutputDirectory))
        {
            return Path.GetFullPath(Path.Combine(settings.DefaultOutputDirectory!, outputName));
        }

        var directory = Path.GetDirectoryName(inputPath) ?? Environment.CurrentDirectory;
        return Path.GetFullPath(Path.Combine(directory, outputName));
    }

    /// <summary>
    /// Writes the PDF next to the .docx with the same base name and returns the exporter's result,
    /// or null after adding a warning. Cancellation is checked only after the export completes, and
    /// the resulting exception is caught below like any other, so a cancelled export becomes a
    /// warning.
    /// </summary>
    private static async Task<string?> TryExportPdfAsync(
        string docxPath,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        try
        {
            var pdfPath = Path.ChangeExtension(docxPath, ".pdf");
            var exporter = new PdfExporter();
            var result = await exporter.ConvertToPdfAsync(docxPath, pdfPath).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            return result;
        }
        catch (Exception ex)
        {
            warnings.Add($"PDF export failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Creates the output's folder if needed. A bare file name has no directory part, and nothing
    /// is created for it.
    /// </summary>
    private static void EnsureParentDirectory(string filePath)
    {
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    private static bool IsDocx(string ext) =>
        string.Equals(ext, ".docx", StringComparison.OrdinalIgnoreCase);

    private static bool IsSupportedInputExtension(string ext) =>
        string.Equals(ext, ".md", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(ext, ".markdown", StringComparison.OrdinalIgnoreCase) ||
        IsDocx(ext);

    /// <summary>
    /// Batch patterns are file-name globs only. Directory separators and absolute paths are rejected
    /// so the allowlist + enumeration root cannot be bypassed via the search pattern.
    /// </summary>
    private static bool IsSafeFilePattern(string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern))
            return false;

        // A colon is rejected as well, which blocks drive-qualified patterns such as C:*.md.
        if (pattern.IndexOf(Path.DirectorySeparatorChar) >= 0 ||
            pattern.IndexOf(Path.AltDirectorySeparatorChar) >= 0 ||
            pattern.IndexOf(':') >= 0)
        {
            return false;
        }

        if (pattern.Contains("..", StringComparison.Ordinal))
            return false;

        return true;
    }

    /// <summary>
    /// Failure shape for batch validation: counts are zero, and MatchedCount is set only for the
    /// too_many_files and licence-refusal cases. The stopwatch is stopped here, so DurationMs
    /// covers the validation time up to the failure.
    /// </summary>
    private static FormatBatchResponse FailBatch(
        string batchId,
        Stopwatch sw,
        string code,
        string message,
        string? inputDirectory,
        string? pattern,
        bool recursive,
        int matchedCount = 0)
    {
        sw.Stop();
        return new FormatBatchResponse
        {
            Success = false,
            PartialSuccess = false,
            InputDirectory = inputDirectory ?? string.Empty,
            InputPattern = pattern,
            Recursive = recursive,
            MatchedCount = matchedCount,
            SuccessCount = 0,
            FailureCount = 0,
            DurationMs = sw.ElapsedMilliseconds,
            BatchId = batchId,
            Code = code,
            ErrorMessage = message
        };
    }

    /// <summary>
    /// Failure shape for single formatting; it stops the job's stopwatch so DurationMs covers the
    /// work done before the failure.
    /// </summary>
    private static FormatResponse FailFormat(string jobId, Stopwatch sw, string code, string message)
    {
        sw.Stop();
        return new FormatResponse
        {
            Success = false,
            Code = code,
            ErrorMessage = message,
            DurationMs = sw.ElapsedMilliseconds,
            JobId = jobId
        };
    }

    /// <summary>
    /// Failure shape for training, built the same way as FailFormat: stopped stopwatch, code,
    /// message and job id.
    /// </summary>
    private static TrainStyleResponse FailTrain(string jobId, Stopwatch sw, string code, string message)
    {
        sw.Stop();
        return new TrainStyleResponse
        {
            Success = false,
            Code = code,
            ErrorMessage = message,
            DurationMs = sw.ElapsedMilliseconds,
            JobId = jobId
        };
    }
}
