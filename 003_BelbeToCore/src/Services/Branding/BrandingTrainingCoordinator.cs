/*
 * Runs each path through one shared extractor, keeps only captures that have content, and collects
 * unreadable files by name instead of throwing. The pick and any warnings come back together in a
 * selection result.
 */
namespace BelbeTo.Core.Services.Branding;

/// <summary>
/// Chooses the branding (cover page, headers/footers, contents styles, heading numbering) that a
/// trained profile takes from its training documents: the document with the most captured features
/// wins, earlier documents winning ties.
/// </summary>
public class BrandingTrainingCoordinator
{
    private readonly BrandingExtractor _extractor = new();

    public BrandingSelectionResult SelectBranding(List<string> documentPaths)
    {
        var captured = new List<BrandingCaptureResult>();
        var unreadable = new List<string>();
        // A null list is treated as empty, which yields a result with no branding and no warning.
        foreach (var path in documentPaths ?? [])
        {
            try
            {
                var capture = _extractor.Extract(path);
                if (capture.HasContent) captured.Add(capture);
            }
            catch (Exception ex)
            {
                // One unreadable document does not stop branding from the others.
                LoggerFactory.Instance.Warn($"[Branding] Skipping branding of '{path}': {ex.Message}");
                unreadable.Add(Path.GetFileName(path));
            }
        }

        // OrderByDescending is a stable sort, which is what keeps the earlier of two equally
        // counted captures; with no captures the selection is null.
        var selected = captured.OrderByDescending(FeatureCount).FirstOrDefault();
        var warnings = new List<string>();
        if (unreadable.Count > 0)
        {
            warnings.Add($"Branding could not be read from: {string.Join(", ", unreadable)}.");
        }
        // The mismatch warning needs at least two captures whose fingerprints differ, so a single
        // capture never warns.
        if (selected != null && captured.Select(Fingerprint).Distinct().Count() > 1)
        {
            warnings.Add($"{captured.Count} documents carry different branding; using the one from '{selected.SourceDocumentFileName}'.");
        }

        return new BrandingSelectionResult
        {
            Selected = selected,
            Warning = warnings.Count > 0 ? string.Join(" ", warnings) : null
        };
    }

    private static int FeatureCount(BrandingCaptureResult capture)
    {
        var d = capture.Definition;
        // Gives 0 to 4; a capture with a cover page and heading numbering only scores 2.
        return (d.HasCoverPage ? 1 : 0) + (d.HasHeadersFooters ? 1 : 0) + (d.HasTableOfContentsStyle ? 1 : 0) + (d.HasHeadingNumbering ? 1 : 0);
    }

    /// <summary>
    /// Captures with the same cover and header but different contents styles still match unless
    /// their feature counts differ.
    /// </summary>
    private static string Fingerprint(BrandingCaptureResult capture)
        => $"{capture.Definition.CoverPage?.Fingerprint}|{capture.Definition.HeaderFooter?.Fingerprint}|{FeatureCount(capture)}";
}

public class BrandingSelectionResult
{
    public BrandingCaptureResult? Selected { get; set; }

    public bool HasBranding => Selected != null;

    public string? Warning { get; set; }
}
