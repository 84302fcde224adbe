/*
 * Carries what was captured from a source document's branding: the file name, a branding
 * definition, optional template bytes, and a check for whether any branding part was found.
 */
using BelbeTo.Core.Models.Formatting;

namespace BelbeTo.Core.Services.Branding;

public class BrandingCaptureResult
{
    public string SourceDocumentFileName { get; set; } = string.Empty;
    public BrandingDefinition Definition { get; set; } = new();
    public byte[]? TemplateBytes { get; set; }
    /// <summary>
    /// True if any one of the four Definition flags is set, so a definition with only a cover page
    /// still counts as content.
    /// </summary>
    public bool HasContent => Definition.HasCoverPage || Definition.HasHeadersFooters || Definition.HasTableOfContentsStyle || Definition.HasHeadingNumbering;

    /// <summary>
    /// Builds a result with no template bytes, storing the file name on both the result and its new
    /// definition.
    /// </summary>
    public static BrandingCaptureResult Empty(string sourceDocumentFileName)
    {
        return new BrandingCaptureResult
        {
            SourceDocumentFileName = sourceDocumentFileName,
            Definition = new BrandingDefinition { SourceDocumentFileName = sourceDocumentFileName },
            TemplateBytes = null
        };
    }
}
