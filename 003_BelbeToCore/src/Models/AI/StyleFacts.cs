using System.Collections.Generic;

namespace BelbeTo.Core.Models.AI;

/// <summary>
/// Represents deterministic style facts extracted from a Word document.
/// </summary>
public class StyleFacts
{
    /// <summary>
    /// Gets or sets the document file name.
    /// </summary>
    public string DocumentFileName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets document-level defaults.
    /// </summary>
    public DocumentDefaults Defaults { get; set; } = new();

    /// <summary>
    /// Gets or sets the styles defined in the document.
    /// </summary>
    public Dictionary<string, StyleDefinition> Styles { get; set; } = new();

    /// <summary>
    /// Gets or sets theme colors.
    /// </summary>
    public ThemeColors? Theme { get; set; }

    /// <summary>
    /// Gets or sets page layout settings.
    /// </summary>
    public PageLayout Layout { get; set; } = new();

    /// <summary>
    /// Gets or sets table style information.
    /// </summary>
    public TableStyleInfo? TableStyle { get; set; }

    /// <summary>
    /// Gets or sets list style information.
    /// </summary>
    public ListStyleInfo? ListStyle { get; set; }

    /// <summary>
    /// Gets or sets header/footer information.
    /// </summary>
    public HeaderFooterInfo? HeaderFooter { get; set; }
}

/// <summary>
/// Document-level style defaults.
/// </summary>
public class DocumentDefaults
{
    /// <summary>
    /// Gets or sets the default font family.
    /// </summary>
    public string? DefaultFontFamily { get; set; }

    /// <summary>
    /// Gets or sets the default font size in half-points.
    /// </summary>
    public int? DefaultFontSizeHalfPoints { get; set; }

    /// <summary>
    /// Gets or sets the default line spacing.
    /// </summary>
    public int? DefaultLineSpacing { get; set; }
}

/// <summary>
/// Represents a style definition from the document.
/// </summary>
public class StyleDefinition
{
    /// <summary>
    /// Gets or sets the style ID.
    /// </summary>
    public string StyleId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the style name.
    /// </summary>
    public string StyleName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the style type (Paragraph, Character, Table, List).
    /// </summary>
    public string? StyleType { get; set; }

    /// <summary>
    /// Gets or sets the base style this style is derived from.
    /// </summary>
    public string? BasedOn { get; set; }

    /// <summary>
    /// Gets or sets the usage count in the document.
    /// </summary>
    public int UsageCount { get; set; }

    /// <summary>
    /// Gets or sets the font family.
    /// </summary>
    public string? FontFamily { get; set; }

    /// <summary>
    /// Gets or sets the font size in half-points.
    /// </summary>
    public int? FontSizeHalfPoints { get; set; }

    /// <summary>
    /// Gets or sets whether the style is bold.
    /// </summary>
    public bool? Bold { get; set; }

    /// <summary>
    /// Gets or sets whether the style is italic.
    /// </summary>
    public bool? Italic { get; set; }

    /// <summary>
    /// Gets or sets whether the style is underlined.
    /// </summary>
    public bool? Underline { get; set; }

    /// <summary>
    /// Gets or sets the text color (hex).
    /// </summary>
    public string? Color { get; set; }

    /// <summary>
    /// Gets or sets the space before the paragraph in twips.
    /// </summary>
    public int? SpaceBefore { get; set; }

    /// <summary>
    /// Gets or sets the space after the paragraph in twips.
    /// </summary>
    public int? SpaceAfter { get; set; }

    /// <summary>
    /// Gets or sets the line spacing.
    /// </summary>
    public int? LineSpacing { get; set; }

    /// <summary>
    /// Gets or sets the alignment (Left, Center, Right, Justify).
    /// </summary>
    public string? Alignment { get; set; }

    /// <summary>
    /// Gets or sets the left indent in twips.
    /// </summary>
    public int? IndentLeft { get; set; }

    /// <summary>
    /// Gets or sets the right indent in twips.
    /// </summary>
    public int? IndentRight { get; set; }

    /// <summary>
    /// Gets or sets the first-line indent in twips.
    /// </summary>
    public int? IndentFirstLine { get; set; }

    /// <summary>
    /// Gets or sets the hanging indent in twips.
    /// </summary>
    public int? IndentHanging { get; set; }

    /// <summary>
    /// Gets or sets shading/background color (hex).
    /// </summary>
    public string? ShadingColor { get; set; }
}

/// <summary>
/// Theme colors from the document.
/// </summary>
public class ThemeColors
{
    /// <summary>
    /// Gets or sets the accent color 1.
    /// </summary>
    public string? Accent1 { get; set; }

    /// <summary>
    /// Gets or sets the accent color 2.
    /// </summary>
    public string? Accent2 { get; set; }

    /// <summary>
    /// Gets or sets the accent color 3.
    /// </summary>
    public string? Accent3 { get; set; }

    /// <summary>
    /// Gets or sets the accent color 4.
    /// </summary>
    public string? Accent4 { get; set; }

    /// <summary>
    /// Gets or sets the accent color 5.
    /// </summary>
    public string? Accent5 { get; set; }

    /// <summary>
    /// Gets or sets the accent color 6.
    /// </summary>
    public string? Accent6 { get; set; }

    /// <summary>
    /// Gets or sets the hyperlink color.
    /// </summary>
    public string? Hyperlink { get; set; }

    /// <summary>
    /// Gets or sets the followed hyperlink color.
    /// </summary>
    public string? FollowedHyperlink { get; set; }
}

/// <summary>
/// Page layout settings.
/// </summary>
public class PageLayout
{
    /// <summary>
    /// Gets or sets the page width in twips.
    /// </summary>
    public int? PageWidthTwips { get; set; }

    /// <summary>
    /// Gets or sets the page height in twips.
    /// </summary>
    public int? PageHeightTwips { get; set; }

    /// <summary>
    /// Gets or sets the top margin in twips.
    /// </summary>
    public int? MarginTopTwips { get; set; }

    /// <summary>
    /// Gets or sets the bottom margin in twips.
    /// </summary>
    public int? MarginBottomTwips { get; set; }

    /// <summary>
    /// Gets or sets the left margin in twips.
    /// </summary>
    public int? MarginLeftTwips { get; set; }

    /// <summary>
    /// Gets or sets the right margin in twips.
    /// </summary>
    public int? MarginRightTwips { get; set; }

    /// <summary>
    /// Gets or sets the orientation (Portrait, Landscape).
    /// </summary>
    public string? Orientation { get; set; }
}

/// <summary>
/// Table style information.
/// </summary>
public class TableStyleInfo
{
    /// <summary>
    /// Gets or sets the border style.
    /// </summary>
    public string? BorderStyle { get; set; }

    /// <summary>
    /// Gets or sets the border size in eighths of a point.
    /// </summary>
    public int? BorderSizeEighthPoints { get; set; }

    /// <summary>
    /// Gets or sets the border color.
    /// </summary>
    public string? BorderColor { get; set; }

    /// <summary>
    /// Gets or sets the header background color.
    /// </summary>
    public string? HeaderBackgroundColor { get; set; }

    /// <summary>
    /// Gets or sets whether header text is bold.
    /// </summary>
    public bool? HeaderBold { get; set; }

    /// <summary>
    /// Gets or sets the header text color.
    /// </summary>
    public string? HeaderTextColor { get; set; }

    /// <summary>
    /// Gets or sets the header alignment.
    /// </summary>
    public string? HeaderAlignment { get; set; }

    /// <summary>
    /// Gets or sets the cell background color.
    /// </summary>
    public string? CellBackgroundColor { get; set; }

    /// <summary>
    /// Gets or sets the cell padding in twips.
    /// </summary>
    public int? CellPaddingTwips { get; set; }

    /// <summary>
    /// Gets or sets the cell alignment.
    /// </summary>
    public string? CellAlignment { get; set; }
}

/// <summary>
/// List style information.
/// </summary>
public class ListStyleInfo
{
    /// <summary>
    /// Gets or sets the unordered bullet character.
    /// </summary>
    public string? UnorderedBulletCharacter { get; set; }

    /// <summary>
    /// Gets or sets the unordered list indent in twips.
    /// </summary>
    public int? UnorderedIndentTwips { get; set; }

    /// <summary>
    /// Gets or sets the unordered list hanging indent in twips.
    /// </summary>
    public int? UnorderedHangingIndentTwips { get; set; }

    /// <summary>
    /// Gets or sets the ordered list number format (1, a, i, etc).
    /// </summary>
    public string? OrderedNumberFormat { get; set; }

    /// <summary>
    /// Gets or sets the ordered list number suffix (., ), etc).
    /// </summary>
    public string? OrderedNumberSuffix { get; set; }

    /// <summary>
    /// Gets or sets the ordered list indent in twips.
    /// </summary>
    public int? OrderedIndentTwips { get; set; }

    /// <summary>
    /// Gets or sets the ordered list hanging indent in twips.
    /// </summary>
    public int? OrderedHangingIndentTwips { get; set; }
}

/// <summary>
/// Header and footer information.
/// </summary>
public class HeaderFooterInfo
{
    /// <summary>
    /// Gets or sets whether the document has a header.
    /// </summary>
    public bool HasHeader { get; set; }

    /// <summary>
    /// Gets or sets whether the document has a footer.
    /// </summary>
    public bool HasFooter { get; set; }

    /// <summary>
    /// Gets or sets the header alignment.
    /// </summary>
    public string? HeaderAlignment { get; set; }

    /// <summary>
    /// Gets or sets the footer alignment.
    /// </summary>
    public string? FooterAlignment { get; set; }

    /// <summary>
    /// Gets or sets whether the header contains a page number.
    /// </summary>
    public bool HeaderContainsPageNumber { get; set; }

    /// <summary>
    /// Gets or sets whether the footer contains a page number.
    /// </summary>
    public bool FooterContainsPageNumber { get; set; }
}
