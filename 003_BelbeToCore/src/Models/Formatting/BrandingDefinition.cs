using System.Collections.Generic;

namespace BelbeTo.Core.Models.Formatting;

/// <summary>
/// Represents reusable branding elements extracted from a source document.
/// </summary>
public class BrandingDefinition
{
    /// <summary>
    /// Whether a cover page was detected in the source document.
    /// </summary>
    public bool HasCoverPage { get; set; }

    /// <summary>
    /// Whether headers or footers were detected.
    /// </summary>
    public bool HasHeadersFooters { get; set; }

    /// <summary>
    /// The source document filename this branding was captured from.
    /// </summary>
    public string? SourceDocumentFileName { get; set; }

    /// <summary>
    /// Cover page capture metadata.
    /// </summary>
    public CoverPageCapture? CoverPage { get; set; }

    /// <summary>
    /// Header/footer capture metadata.
    /// </summary>
    public HeaderFooterCapture? HeaderFooter { get; set; }

    /// <summary>
    /// Placeholders detected in headers/footers.
    /// </summary>
    public List<PlaceholderDefinition> Placeholders { get; set; } = new List<PlaceholderDefinition>();

    /// <summary>
    /// Template filename used for these assets.
    /// </summary>
    public string TemplateFileName { get; set; }

    /// <summary>
    /// Whether TOC styles were detected.
    /// </summary>
    public bool HasTableOfContentsStyle { get; set; }

    /// <summary>
    /// Whether heading numbering is present.
    /// </summary>
    public bool HasHeadingNumbering { get; set; }
}

/// <summary>
/// Lightweight description of a captured cover page block.
/// </summary>
public class CoverPageCapture
{
    /// <summary>
    /// Deterministic fingerprint (SHA256 hex) for the extracted building block payload.
    /// </summary>
    public string Fingerprint { get; set; } = string.Empty;

    /// <summary>
    /// Indicates whether the section was detected via a dedicated document part and gallery metadata.
    /// </summary>
    public bool IsBuildingBlockGallery { get; set; }

    /// <summary>
    /// Number of blocks detected in the source cover page (non-empty).
    /// </summary>
    public int BlockCount { get; set; }

    /// <summary>
    /// Break metadata preserved when reconstructing the cover page.
    /// </summary>
    public string BreakType { get; set; } = "page";

    /// <summary>
    /// Manifest entries for embedded images referenced by the cover page.
    /// </summary>
    public List<BrandingImageManifestEntry> Images { get; set; } = new List<BrandingImageManifestEntry>();
}

/// <summary>
/// Captured representation of header and footer parts.
/// </summary>
public class HeaderFooterCapture
{
    /// <summary>
    /// Deterministic fingerprint (SHA256 hex) for the normalized header/footer set.
    /// </summary>
    public string Fingerprint { get; set; } = string.Empty;

    /// <summary>
    /// Indicates default header part is present.
    /// </summary>
    public bool HasDefaultHeader { get; set; }

    /// <summary>
    /// Indicates default footer part is present.
    /// </summary>
    public bool HasDefaultFooter { get; set; }

    /// <summary>
    /// Indicates first-page header part is present.
    /// </summary>
    public bool HasFirstPageHeader { get; set; }

    /// <summary>
    /// Indicates first-page footer part is present.
    /// </summary>
    public bool HasFirstPageFooter { get; set; }

    /// <summary>
    /// Indicates even-page header part is present.
    /// </summary>
    public bool HasEvenPageHeader { get; set; }

    /// <summary>
    /// Indicates even-page footer part is present.
    /// </summary>
    public bool HasEvenPageFooter { get; set; }

    /// <summary>
    /// Indicates whether first page uses a different header/footer.
    /// </summary>
    public bool TitlePageDifferent { get; set; }

    /// <summary>
    /// Indicates whether even/odd pages use different headers/footers.
    /// </summary>
    public bool EvenOddDifferent { get; set; }

    /// <summary>
    /// Header distance from content in twips.
    /// </summary>
    public int HeaderDistanceTwips { get; set; }

    /// <summary>
    /// Footer distance from content in twips.
    /// </summary>
    public int FooterDistanceTwips { get; set; }

    /// <summary>
    /// Manifest entries for images contained in headers and footers.
    /// </summary>
    public List<BrandingImageManifestEntry> Images { get; set; } = new List<BrandingImageManifestEntry>();
}

/// <summary>
/// Describes an image extracted from branding assets.
/// </summary>
public class BrandingImageManifestEntry
{
    /// <summary>
    /// File name relative to the images/ folder inside the zip archive.
    /// </summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>
    /// MIME content type of the image.
    /// </summary>
    public string ContentType { get; set; } = string.Empty;

    /// <summary>
    /// SHA256 fingerprint of the raw image bytes.
    /// </summary>
    public string Sha256 { get; set; } = string.Empty;

    /// <summary>
    /// Pixel width reported by the Open XML drawing (0 when unknown).
    /// </summary>
    public int PixelWidth { get; set; }

    /// <summary>
    /// Pixel height reported by the Open XML drawing (0 when unknown).
    /// </summary>
    public int PixelHeight { get; set; }

    /// <summary>
    /// Display width in English Metric Units (1 inch = 914,400 EMU).
    /// </summary>
    public long DisplayWidthEmu { get; set; }

    /// <summary>
    /// Display height in English Metric Units (1 inch = 914,400 EMU).
    /// </summary>
    public long DisplayHeightEmu { get; set; }
}

/// <summary>
/// Placeholder token and resolution metadata.
/// </summary>
public class PlaceholderDefinition
{
    /// <summary>
    /// Canonical token written inside branding assets (e.g., {{Page}}).
    /// </summary>
    public string Token { get; set; } = string.Empty;

    /// <summary>
    /// Placeholder type.
    /// </summary>
    public PlaceholderKind Kind { get; set; }

    /// <summary>
    /// Optional fixed text override.
    /// </summary>
    public string? SourceLiteral { get; set; }

    /// <summary>
    /// Optional date formatting string.
    /// </summary>
    public string? DateFormat { get; set; }
}
