/*
 * Turns resolved document content into QuestPDF layout: each block appends its items to a column
 * descriptor through Render. Paragraph blocks write styled text runs, including live page-number
 * and total-page fields. Image blocks place scaled pictures. Table-of-contents blocks emit linked
 * lines whose page numbers come from named sections, which paragraph blocks register when given a
 * section id. The table records hold cells as nested blocks, plus border settings.
 */
using QuestPDF.Fluent;

namespace BelbeTo.Core.Export;

internal abstract class PdfBlock
{
    public abstract void Render(QuestPDF.Fluent.ColumnDescriptor column);

    /// <summary>
    /// Reports whether the block asks to stay on the same page as the block after it; the base
    /// answer is false.
    /// </summary>
    public virtual bool RequiresKeepWithNext => false;
}

internal sealed class PdfParagraphBlock(
    IReadOnlyList<PdfRun> runs,
    ResolvedPdfStyle style,
    PdfListMarker? listMarker,
    PdfPagination pagination,
    bool isHeading,
    string? sectionId = null) : PdfBlock
{
    /// <summary>
    /// True only for a heading whose pagination asks for keep-with-next and that is not a list
    /// item, so a heading with a list marker never requests it.
    /// </summary>
    public override bool RequiresKeepWithNext => isHeading && pagination.KeepWithNext && listMarker is null;

    /// <summary>
    /// Null when there is neither a non-blank background color nor a border; otherwise it carries
    /// the same values that Render draws when applyOwnBox is true.
    /// </summary>
    public PdfParagraphBoxStyle? BoxStyle => string.IsNullOrWhiteSpace(style.BackgroundColor) && !style.HasBorder
        ? null
        : new PdfParagraphBoxStyle(style.BackgroundColor, style.HasBorder, style.BorderColor, style.BorderWidthPoints);

    public override void Render(QuestPDF.Fluent.ColumnDescriptor column)
    {
        Render(column, applyOwnBox: true);
    }

    /// <summary>
    /// With applyOwnBox false, the background, border and 6-point inner padding are left out, while
    /// spacing, indents, alignment and text are still applied.
    /// </summary>
    internal void Render(QuestPDF.Fluent.ColumnDescriptor column, bool applyOwnBox)
    {
        if (pagination.PageBreakBefore)
        {
            column.Item().PageBreak();
        }

        // The page break above is emitted before this check, so a paragraph with no runs can still
        // force a new page.
        if (runs.Count == 0)
        {
            return;
        }

        var container = column.Item();
        if (sectionId is not null)
        {
            // Registers a named location that table-of-contents entries with the same id link to
            // and take their page number from.
            container = container.Section(sectionId);
        }

        if (pagination.KeepLinesTogether)
        {
            // Moves the paragraph to the next page when fewer than 24 points remain, which keeps
            // its first lines together rather than guaranteeing the whole paragraph stays
            // together.
            container = container.EnsureSpace(24f);
        }

        container = container
            .PaddingTop(style.SpaceBeforePoints)
            .PaddingBottom(style.SpaceAfterPoints)
            .PaddingLeft(Math.Max(style.LeftIndentPoints, listMarker?.LeftIndent ?? 0f))
            .PaddingRight(style.RightIndentPoints);

        if (applyOwnBox)
        {
            var hasBackground = !string.IsNullOrWhiteSpace(style.BackgroundColor);
            if (hasBackground)
            {
                container = container.Background(style.BackgroundColor!);
            }

            if (style.HasBorder)
            {
                container = container.BorderColor(style.BorderColor).Border(style.BorderWidthPoints);
            }

            if (hasBackground || style.HasBorder)
            {
                // Applied after the background and border, so the text sits 6 points inside the
                // box.
                container = container.Padding(6f);
            }
        }

        // Compared case-insensitively; any other value, including null, keeps the default left
        // alignment.
        if (string.Equals(style.Alignment, "Center", StringComparison.OrdinalIgnoreCase))
        {
            container = container.AlignCenter();
        }
        else if (string.Equals(style.Alignment, "Right", StringComparison.OrdinalIgnoreCase))
        {
            container = container.AlignRight();
        }

        container.Text(text =>
        {
            if (listMarker is not null)
            {
                // The marker uses the paragraph's font, not a run's font, and is followed by one
                // space.
                text.Span(listMarker.Marker + " ").FontFamily(style.FontFamily).FontSize(style.FontSizePoints);
            }

            foreach (var run in runs)
            {
                // Page-field runs ignore Text and take only family, size and color; bold, italic,
                // underline and strike are not applied to them.
                if (run.Source == PdfFieldValueSource.CurrentPageNumber)
                {
                    text.CurrentPageNumber()
                        .FontFamily(run.Style.FontFamily)
                        .FontSize(run.Style.FontSizePoints)
                        .FontColor(run.Style.Color);

                    continue;
                }

                if (run.Source == PdfFieldValueSource.TotalPageCount)
                {
                    text.TotalPages()
                        .FontFamily(run.Style.FontFamily)
                        .FontSize(run.Style.FontSizePoints)
                        .FontColor(run.Style.Color);

                    continue;
                }

                // Null or empty text runs produce no span.
                if (string.IsNullOrEmpty(run.Text))
                {
                    continue;
                }

                var span = text.Span(run.Text)
                    .FontFamily(run.Style.FontFamily)
                    .FontSize(run.Style.FontSizePoints)
                    .FontColor(run.Style.Color);

                if (run.Style.Bold)
                {
                    span.Bold();
                }

                if (run.Style.Italic)
                {
                    span.Italic();
                }

                if (run.Style.Underline)
                {
                    span.Underline();
                }

                if (run.Style.Strike)
                {
                    span.Strikethrough();
                }
            }
        });
    }
}

internal sealed class PdfImageBlock(
    byte[] data,
    float width,
    float height,
    ResolvedPdfStyle style,
    PdfPagination pagination) : PdfBlock
{
    public override void Render(QuestPDF.Fluent.ColumnDescriptor column)
    {
        if (pagination.PageBreakBefore)
        {
            column.Item().PageBreak();
        }

        // EnsureSpace(72f) pushes the image to a new page when fewer than 72 points remain;
        // FitArea scales it to fit inside the width and height bounds.
        column.Item()
            .EnsureSpace(72f)
            .PaddingTop(style.SpaceBeforePoints)
            .PaddingBottom(style.SpaceAfterPoints)
            .MaxWidth(width)
            .MaxHeight(height)
            .Image(data)
            .UseOriginalImage()
            .FitArea();
    }
}

/// <summary>
/// SectionId has to match a paragraph's sectionId for the link and page number to resolve.
/// </summary>
internal sealed record PdfTocEntry(string Text, int Level, string SectionId);

internal sealed class PdfTocBlock(
    IReadOnlyList<PdfTocEntry> entries,
    int maxLevel,
    IReadOnlyDictionary<int, ResolvedPdfStyle> levelStyles,
    PdfPagination pagination) : PdfBlock
{
    public override void Render(QuestPDF.Fluent.ColumnDescriptor column)
    {
        if (pagination.PageBreakBefore)
        {
            column.Item().PageBreak();
        }

        foreach (var entry in entries)
        {
            // Entries deeper than maxLevel are skipped.
            if (entry.Level > maxLevel)
            {
                continue;
            }

            // Levels without a style entry fall back to the default style.
            var style = levelStyles.TryGetValue(entry.Level, out var value) ? value : ResolvedPdfStyle.Default;
            // Level 1 or lower gets no indent; level 3 gets (3 - 1) * 16 = 32 points.
            var indent = Math.Max(0, entry.Level - 1) * 16f;
            column.Item().PaddingLeft(indent).PaddingBottom(4f).Row(row =>
            {
                row.RelativeItem().SectionLink(entry.SectionId).Text(text =>
                {
                    var span = text.Span(entry.Text).FontFamily(style.FontFamily).FontSize(style.FontSizePoints).FontColor(style.Color);
                    if (style.Bold)
                    {
                        span.Bold();
                    }

                    if (style.Italic)
                    {
                        span.Italic();
                    }
                });

                // A fixed 36-point column on the right shows the page where the section begins,
                // and the title takes the remaining width.
                row.ConstantItem(36f).AlignRight().Text(text =>
                {
                    text.BeginPageNumberOfSection(entry.SectionId)
                        .FontFamily(style.FontFamily)
                        .FontSize(style.FontSizePoints)
                        .FontColor(style.Color);
                });
            });
        }
    }
}

/// <summary>
/// Cells hold nested blocks, so a cell can contain paragraphs, images or other blocks.
/// </summary>
internal sealed record PdfTableCell(IReadOnlyList<PdfBlock> Blocks, string? BackgroundColor);

internal sealed record PdfTableRow(IReadOnlyList<PdfTableCell> Cells);

/// <summary>
/// The flags choose which outer edges and inner lines are drawn, all with one color and width.
/// </summary>
internal sealed record PdfTableBorderStyle(
    string Color,
    float WidthPoints,
    bool Top,
    bool Bottom,
    bool Left,
    bool Right,
    bool InsideHorizontal,
    bool InsideVertical);
