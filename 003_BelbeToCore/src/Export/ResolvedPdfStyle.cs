/*
 * Turns WordprocessingML run and paragraph properties into one flat, immutable style for PDF
 * rendering. FromOpenXml starts from Default, applies run properties, then applies paragraph
 * properties. Each Apply method returns a copy made with `with` and keeps every value the element
 * leaves unset, so the calls chain and later layers override earlier ones. Units are converted to
 * points: half-points for font size, twips for spacing and indents, and eighths of a point for
 * border width.
 */
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace BelbeTo.Core.Export;

internal sealed record ResolvedPdfStyle(
    string FontFamily,
    float FontSizePoints,
    string Color,
    bool Bold,
    bool Italic,
    bool Underline,
    bool Strike,
    float SpaceBeforePoints,
    float SpaceAfterPoints,
    float LeftIndentPoints,
    float RightIndentPoints,
    string Alignment,
    string? BackgroundColor = null,
    bool HasBorder = false,
    string BorderColor = "#000000",
    float BorderWidthPoints = 0.5f)
{
    /// <summary>
    /// This is the baseline for every resolution: Arial 11pt black, left aligned, with no emphasis,
    /// spacing, indent, background or border.
    /// </summary>
    public static ResolvedPdfStyle Default { get; } = new(
        FontFamily: "Arial",
        FontSizePoints: 11,
        Color: "#000000",
        Bold: false,
        Italic: false,
        Underline: false,
        Strike: false,
        SpaceBeforePoints: 0,
        SpaceAfterPoints: 0,
        LeftIndentPoints: 0,
        RightIndentPoints: 0,
        Alignment: "Left");

    public static ResolvedPdfStyle FromOpenXml(OpenXmlElement? runProperties, OpenXmlElement? paragraphProperties)
    {
        return Default
            .ApplyRunProperties(runProperties)
            .ApplyParagraphProperties(paragraphProperties);
    }

    /// <summary>
    /// Returns the receiver unchanged when there are no properties, so a missing element costs
    /// nothing and keeps inherited values.
    /// </summary>
    public ResolvedPdfStyle ApplyRunProperties(OpenXmlElement? properties)
    {
        if (properties is null)
        {
            return this;
        }

        // Only the Ascii font slot is read. When it is absent, the current family stays.
        var font = properties.GetFirstChild<RunFonts>()?.Ascii?.Value ?? FontFamily;
        var size = properties.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.FontSize>()?.Val?.Value;
        // A blank or "auto" color keeps the current color. Otherwise a single '#' is ensured, so
        // "FF0000" becomes "#FF0000".
        var color = properties.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.Color>()?.Val?.Value;
        // FontSize is stored in half-points, so "24" gives 12pt. A missing or unparseable value
        // keeps the current size.
        var parsedSize = int.TryParse(size, out var halfPoints) ? halfPoints / 2f : FontSizePoints;

        // An emphasis element turns its flag on unless its value explicitly turns it off. A missing
        // element keeps the current flag.
        return this with
        {
            FontFamily = font,
            FontSizePoints = parsedSize,
            Color = string.IsNullOrWhiteSpace(color) || color == "auto" ? Color : "#" + color.TrimStart('#'),
            Bold = properties.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.Bold>() is { } b ? (b.Val?.Value ?? true) : Bold,
            Italic = properties.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.Italic>() is { } i ? (i.Val?.Value ?? true) : Italic,
            Underline = properties.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.Underline>() is { } u ? u.Val?.Value != UnderlineValues.None : Underline,
            Strike = properties.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.Strike>() is { } s ? (s.Val?.Value ?? true) : Strike
        };
    }

    public ResolvedPdfStyle ApplyParagraphProperties(OpenXmlElement? properties)
    {
        if (properties is null)
        {
            return this;
        }

        var spacing = properties.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines>();
        var indentation = properties.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.Indentation>();
        // Alignment receives the raw OOXML token text of the justification value, not a mapped
        // name.
        var justification = properties.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.Justification>()?.Val?.InnerText;
        var shading = properties.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.Shading>();

        // Overwrite background if shading exists
        var bg = BackgroundColor;
        // A blank or "auto" fill leaves the inherited background in place.
        if (shading?.Fill?.Value is { } fill && !string.IsNullOrWhiteSpace(fill) && fill != "auto")
        {
            bg = "#" + fill.TrimStart('#');
        }

        var borders = properties.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.ParagraphBorders>();
        // Only the first side present, checked in the order top, bottom, left, right, supplies
        // color and width. The other sides are ignored.
        var firstBorder = borders == null ? null : 
            new DocumentFormat.OpenXml.Wordprocessing.BorderType?[] { borders.TopBorder, borders.BottomBorder, borders.LeftBorder, borders.RightBorder }.FirstOrDefault(b => b is not null);
        
        // HasBorder only ever turns on here. A paragraph without borders does not clear a border
        // inherited from an earlier layer.
        bool hasBorder = HasBorder || firstBorder is not null;
        string borderColor = BorderColor;
        float borderWidth = BorderWidthPoints;

        if (firstBorder is not null)
        {
            var borderColorAttr = firstBorder.Color?.Value;
            if (!string.IsNullOrWhiteSpace(borderColorAttr) && borderColorAttr != "auto")
            {
                borderColor = "#" + borderColorAttr.TrimStart('#');
            }
            
            // Without a Size attribute, the inherited width is kept. A Size of 4 gives 0.5pt.
            var sz = firstBorder.Size?.Value;
            if (sz.HasValue)
            {
                borderWidth = sz.Value / 8f; // size is in 1/8 of a point
            }
        }

        return this with
        {
            SpaceBeforePoints = ParseTwips(spacing?.Before?.Value, SpaceBeforePoints),
            SpaceAfterPoints = ParseTwips(spacing?.After?.Value, SpaceAfterPoints),
            LeftIndentPoints = ParseTwips(indentation?.Left?.Value, LeftIndentPoints),
            RightIndentPoints = ParseTwips(indentation?.Right?.Value, RightIndentPoints),
            Alignment = string.IsNullOrWhiteSpace(justification) ? Alignment : justification,
            BackgroundColor = bg,
            HasBorder = hasBorder,
            BorderColor = borderColor,
            BorderWidthPoints = borderWidth
        };
    }

    /// <summary>
    /// Twips are 1/20 of a point, so "240" gives 12pt. A null or unparseable value returns the
    /// fallback, which is the inherited value.
    /// </summary>
    private static float ParseTwips(string? value, float fallback)
    {
        return float.TryParse(value, out var twips) ? twips / 20f : fallback;
    }
}
