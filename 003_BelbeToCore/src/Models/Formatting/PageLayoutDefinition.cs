/*
 * Describes page size and margins in twips, 1440 to the inch, with presets for Letter, A4 and
 * Legal and helpers that convert the area inside the margins to inches. Presets set only size,
 * Portrait orientation and margins, leaving MarginGutter at 0.
 */
namespace BelbeTo.Core.Models.Formatting;

/// <summary>
/// Page layout configuration for the document template.
/// Defines dimensions, margins, and orientation.
/// </summary>
public class PageLayoutDefinition
{
    public string PageSize { get; set; } = "Letter";
    public int PageWidth { get; set; } = 12240; // twips (8.5 inches for Letter)
    public int PageHeight { get; set; } = 15840; // twips (11 inches for Letter)
    public string Orientation { get; set; } = "Portrait";
    public int MarginTop { get; set; } = 1440; // twips (1 inch)
    public int MarginBottom { get; set; } = 1440;
    public int MarginLeft { get; set; } = 1440;
    public int MarginRight { get; set; } = 1440;
    public int MarginHeader { get; set; } = 720; // twips (0.5 inch)
    public int MarginFooter { get; set; } = 720;
    /// <summary>
    /// Subtracted from usable width only, not from height.
    /// </summary>
    public int MarginGutter { get; set; } = 0;

    public static PageLayoutDefinition CreateLetter()
    {
        return new PageLayoutDefinition
        {
            PageSize = "Letter",
            PageWidth = 12240,
            PageHeight = 15840,
            Orientation = "Portrait",
            MarginTop = 1440,
            MarginBottom = 1440,
            MarginLeft = 1440,
            MarginRight = 1440,
            MarginHeader = 720,
            MarginFooter = 720
        };
    }

    /// <summary>
    /// 11906 by 16838 twips is about 8.27 by 11.69 inches.
    /// </summary>
    public static PageLayoutDefinition CreateA4()
    {
        return new PageLayoutDefinition
        {
            PageSize = "A4",
            PageWidth = 11906,
            PageHeight = 16838,
            Orientation = "Portrait",
            MarginTop = 1440,
            MarginBottom = 1440,
            MarginLeft = 1440,
            MarginRight = 1440,
            MarginHeader = 720,
            MarginFooter = 720
        };
    }

    public static PageLayoutDefinition CreateLegal()
    {
        return new PageLayoutDefinition
        {
            PageSize = "Legal",
            PageWidth = 12240,
            PageHeight = 20160,
            Orientation = "Portrait",
            MarginTop = 1440,
            MarginBottom = 1440,
            MarginLeft = 1440,
            MarginRight = 1440,
            MarginHeader = 720,
            MarginFooter = 720
        };
    }

    /// <summary>
    /// Letter with default margins gives (12240 - 1440 - 1440 - 0) / 1440 = 6.5 inches, the same
    /// value as the image tiers' MaxWidthInches. Orientation is not consulted; only PageWidth
    /// counts.
    /// </summary>
    public double GetUsableWidthInches()
    {
        return (PageWidth - MarginLeft - MarginRight - MarginGutter) / 1440.0;
    }

    /// <summary>
    /// Header and footer margins are not subtracted. Letter gives (15840 - 1440 - 1440) / 1440 =
    /// 9.0 inches, matching the image tiers' default MaxHeightInches.
    /// </summary>
    public double GetUsableHeightInches()
    {
        return (PageHeight - MarginTop - MarginBottom) / 1440.0;
    }
}
