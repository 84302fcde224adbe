using QuestPDF.Fluent;

namespace BelbeTo.Core.Export;

internal enum DocxElementType
{
    Paragraph,
    Heading,
    Table,
    Image
}

/// <summary>Where a run's text comes from: literal text, or a page number filled in at layout time.</summary>
internal enum PdfFieldValueSource
{
    Literal,
    CurrentPageNumber,
    TotalPageCount
}

internal sealed record PdfRun(string Text, ResolvedPdfStyle Style, PdfFieldValueSource Source);

/// <summary>Value equality lets consecutive paragraphs with the same box share one frame.</summary>
internal sealed record PdfParagraphBoxStyle(string? BackgroundColor, bool HasBorder, string BorderColor, float BorderWidthPoints);

internal sealed record PdfListMarker(string Marker, int Level, float LeftIndent, float Hanging);

internal sealed record PdfPagination(bool PageBreakBefore, bool KeepLinesTogether, bool KeepWithNext);

/// <summary>
/// A table drawn as one row per table row with equal-width cells. Each cell draws its top and left
/// edge, the last row its bottom edge and the last cell its right edge, so inside borders are drawn
/// once.
/// </summary>
internal sealed class PdfTableBlock(
    IReadOnlyList<PdfTableRow> rows,
    PdfTableBorderStyle borders,
    bool pageBreakBefore) : PdfBlock
{
    public override void Render(ColumnDescriptor column)
    {
        if (pageBreakBefore)
        {
            column.Item().PageBreak();
        }

        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var cells = rows[rowIndex].Cells;
            var firstRow = rowIndex == 0;
            var lastRow = rowIndex == rows.Count - 1;
            column.Item().Row(row =>
            {
                for (var cellIndex = 0; cellIndex < cells.Count; cellIndex++)
                {
                    var cell = cells[cellIndex];
                    var container = row.RelativeItem();
                    if (!string.IsNullOrWhiteSpace(cell.BackgroundColor))
                    {
                        container = container.Background(cell.BackgroundColor!);
                    }

                    container = container.BorderColor(borders.Color)
                        .BorderTop((firstRow ? borders.Top : borders.InsideHorizontal) ? borders.WidthPoints : 0)
                        .BorderLeft((cellIndex == 0 ? borders.Left : borders.InsideVertical) ? borders.WidthPoints : 0)
                        .BorderBottom(lastRow && borders.Bottom ? borders.WidthPoints : 0)
                        .BorderRight(cellIndex == cells.Count - 1 && borders.Right ? borders.WidthPoints : 0);

                    container.Padding(4f).Column(cellColumn =>
                    {
                        foreach (var block in cell.Blocks)
                        {
                            block.Render(cellColumn);
                        }
                    });
                }
            });
        }
    }
}
