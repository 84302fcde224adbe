/*
 * Models one named paragraph style and offers factories for built-in styles: Normal, headings,
 * code blocks, captions, table text, the table-of-contents heading and entries, and hyperlinks.
 * Styles refer to each other by StyleId through BasedOn and NextParagraphStyle, so renaming a
 * StyleId means updating every factory that points to it. Null numbers and null strings mean the
 * style leaves that property unset.
 */
namespace BelbeTo.Core.Models.Formatting;

/// <summary>
/// A single paragraph style definition within the document template.
/// Represents a named paragraph style with all formatting properties.
/// </summary>
public class ParagraphStyleDefinition
{
    /// <summary>
    /// A directly constructed instance matches CreateNormal, except that SpaceAfter, LineSpacing
    /// and LineSpacingRule stay null.
    /// </summary>
    public string StyleId { get; set; } = "Normal";
    public string StyleName { get; set; } = "Normal";
    public string FontFamily { get; set; } = "Calibri";
    public int FontSize { get; set; } = 22;
    public bool Bold { get; set; } = false;
    public bool Italic { get; set; } = false;
    public bool Underline { get; set; } = false;
    public string Color { get; set; }
    public int? SpaceBefore { get; set; }
    public int? SpaceAfter { get; set; }
    public int? LineSpacing { get; set; }
    public string LineSpacingRule { get; set; }
    public int? IndentLeft { get; set; }
    public int? IndentRight { get; set; }
    public int? IndentFirstLine { get; set; }
    public string ShadingColor { get; set; }
    public BorderDefinition Border { get; set; }
    public string Alignment { get; set; } = "Left";
    public string BasedOn { get; set; }
    public string NextParagraphStyle { get; set; }

    // ---- Factory methods ----

    public static ParagraphStyleDefinition CreateNormal()
    {
        return new ParagraphStyleDefinition
        {
            StyleId = "Normal",
            StyleName = "Normal",
            FontFamily = "Calibri",
            FontSize = 22,
            Bold = false,
            Italic = false,
            Alignment = "Left",
            SpaceAfter = 120,
            LineSpacing = 276,
            LineSpacingRule = "Auto"
        };
    }

    public static ParagraphStyleDefinition CreateHeading(int level)
    {
        // Font size drops by 2 per level: level 1 gives 26, and level 3 gives 22, the same as
        // Normal. There is no range check, so level 14 yields 0 and higher levels go negative.
        // StyleId has no space ("Heading2") while StyleName does ("Heading 2"), and other styles
        // reference the StyleId.
        var fontSize = 28 - (level * 2); // 26, 24, 22, 20, 18, 16 etc.
        return new ParagraphStyleDefinition
        {
            StyleId = $"Heading{level}",
            StyleName = $"Heading {level}",
            FontFamily = "Calibri",
            FontSize = fontSize,
            Bold = true,
            Italic = false,
            Alignment = "Left",
            SpaceBefore = 240,
            SpaceAfter = 120,
            BasedOn = "Normal",
            NextParagraphStyle = "Normal"
        };
    }

    /// <summary>
    /// Consolas at size 18 matches the InlineCode defaults in InlineStyleDefinition. All four
    /// border sides are single lines of size 4, which is half a point by BorderDefinition's unit
    /// comment.
    /// </summary>
    public static ParagraphStyleDefinition CreateCodeBlock()
    {
        return new ParagraphStyleDefinition
        {
            StyleId = "CodeBlock",
            StyleName = "Code Block",
            FontFamily = "Consolas",
            FontSize = 18,
            Bold = false,
            Italic = false,
            Alignment = "Left",
            ShadingColor = "F5F5F5",
            IndentLeft = 200,
            IndentRight = 200,
            Border = new BorderDefinition
            {
                Top = "Single",
                Bottom = "Single",
                Left = "Single",
                Right = "Single",
                Size = 4,
                Color = "CCCCCC"
            },
            BasedOn = "Normal"
        };
    }

    public static ParagraphStyleDefinition CreateCaption()
    {
        return new ParagraphStyleDefinition
        {
            StyleId = "Caption",
            StyleName = "Caption",
            FontFamily = "Calibri",
            FontSize = 20,
            Bold = false,
            Italic = true,
            Alignment = "Center",
            SpaceBefore = 60,
            SpaceAfter = 120,
            BasedOn = "Normal"
        };
    }

    public static ParagraphStyleDefinition CreateTableText()
    {
        return new ParagraphStyleDefinition
        {
            StyleId = "TableText",
            StyleName = "Table Text",
            FontFamily = "Calibri",
            FontSize = 20,
            Bold = false,
            Italic = false,
            Alignment = "Left",
            BasedOn = "Normal"
        };
    }

    /// <summary>
    /// At size 28 this is larger than CreateHeading(1), which is 26, and it sets its own spacing.
    /// BasedOn uses the StyleId "Heading1" that CreateHeading(1) produces.
    /// </summary>
    public static ParagraphStyleDefinition CreateTocHeading()
    {
        return new ParagraphStyleDefinition
        {
            StyleId = "TOCHeading",
            StyleName = "TOC Heading",
            FontFamily = "Calibri",
            FontSize = 28,
            Bold = true,
            Italic = false,
            Alignment = "Left",
            SpaceBefore = 240,
            SpaceAfter = 240,
            BasedOn = "Heading1",
            NextParagraphStyle = "Normal"
        };
    }

    /// <summary>
    /// Indent grows by 200 per level after the first: level 1 gives 0 and level 3 gives 400. Level
    /// 0 or below gives a negative indent. Only level 1 is bold, and StyleName is lowercase "toc N"
    /// while StyleId is "TOCN".
    /// </summary>
    public static ParagraphStyleDefinition CreateTocEntry(int level)
    {
        return new ParagraphStyleDefinition
        {
            StyleId = $"TOC{level}",
            StyleName = $"toc {level}",
            FontFamily = "Calibri",
            FontSize = 22,
            Bold = level == 1,
            Italic = false,
            Alignment = "Left",
            IndentLeft = (level - 1) * 200,
            SpaceAfter = 40,
            BasedOn = "Normal",
            NextParagraphStyle = "Normal"
        };
    }

    /// <summary>
    /// The color matches the Hyperlink default in InlineStyleDefinition, and Alignment stays at the
    /// class default "Left".
    /// </summary>
    public static ParagraphStyleDefinition CreateHyperlink()
    {
        return new ParagraphStyleDefinition
        {
            StyleId = "Hyperlink",
            StyleName = "Hyperlink",
            FontFamily = "Calibri",
            FontSize = 22,
            Underline = true,
            Color = "0563C1",
            BasedOn = "Normal"
        };
    }

    /// <summary>
    /// Paragraph border settings.
    /// </summary>
    public class BorderDefinition
    {
        /// <summary>
        /// Each side holds a border type name such as "Single", and null leaves that side unset.
        /// Size and Color apply to every side.
        /// </summary>
        public string Top { get; set; }
        public string Bottom { get; set; }
        public string Left { get; set; }
        public string Right { get; set; }
        public int Size { get; set; } = 4; // eighths of a point
        public string Color { get; set; } = "000000";
    }
}
