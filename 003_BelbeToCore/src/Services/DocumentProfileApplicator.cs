using BelbeTo.Core.Conversion;
using BelbeTo.Core.Models;
using BelbeTo.Core.Models.Formatting;
using BelbeTo.Core.Services.Branding;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace BelbeTo.Core.Services;

/// <summary>
/// Restyles an existing Word document with a format profile: the input is copied to the output,
/// the styles that <see cref="DocumentStyleManager"/> manages are replaced by the profile's, the
/// page layout is set, and the profile's branding is applied when a template is given.
/// </summary>
public class DocumentProfileApplicator
{
    public Task ApplyAsync(
        string inputPath,
        string outputPath,
        DocumentFormatProfile profile,
        CancellationToken cancellationToken = default,
        byte[]? brandingTemplateBytes = null,
        DocumentMetadata? documentMetadata = null,
        bool applyCoverPage = true,
        bool applyHeadersFooters = true)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (!File.Exists(inputPath))
        {
            throw new FileNotFoundException($"Input file not found: {inputPath}", inputPath);
        }

        cancellationToken.ThrowIfCancellationRequested();
        var outputDirectory = Path.GetDirectoryName(Path.GetFullPath(outputPath));
        if (!string.IsNullOrEmpty(outputDirectory))
        {
            Directory.CreateDirectory(outputDirectory);
        }
        File.Copy(inputPath, outputPath, overwrite: true);

        using (var document = WordprocessingDocument.Open(outputPath, true))
        {
            var mainPart = document.MainDocumentPart
                ?? throw new InvalidOperationException("The document has no main part.");

            // InitializeStyles only adds missing styles, so the managed ones are removed first.
            var styles = mainPart.StyleDefinitionsPart?.Styles;
            if (styles != null)
            {
                var managed = DocumentStyleManager.GetManagedStyleIds();
                foreach (var style in styles.Elements<Style>().Where(s => s.StyleId?.Value is { } id && managed.Contains(id)).ToList())
                {
                    style.Remove();
                }
            }

            var styleManager = new DocumentStyleManager(profile);
            styleManager.InitializeStyles(mainPart);
            styleManager.ConfigurePageLayout(mainPart);
            mainPart.Document?.Save();
        }

        cancellationToken.ThrowIfCancellationRequested();
        if (profile.Branding != null && brandingTemplateBytes != null && (applyCoverPage || applyHeadersFooters))
        {
            new BrandingApplicator().Apply(
                outputPath,
                profile.Branding,
                brandingTemplateBytes,
                documentMetadata ?? new DocumentMetadata(),
                applyCoverPage,
                applyHeadersFooters);
        }

        return Task.CompletedTask;
    }
}
