/*
 * Opens a DOCX read-only, reads its section layout through DocxPdfLayout.Read, and builds one
 * QuestPDF page definition per section with that section's size, margins, default font, optional
 * header and footer, and body blocks. Headers and footers both go through RenderFirstAndDefault,
 * which stacks a first-page variant and a default variant in one column. GeneratePdf writes the
 * file to pdfPath, then the absolute path and byte size are logged and the path is returned.
 * DocxPdfSection carries each section's measurements in points and its block lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DocumentFormat.OpenXml.Packaging;
using BelbeTo.Core.Services;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace BelbeTo.Core.Export;

/// <summary>
/// Renders a saved DOCX package to PDF, page section by page section,
/// including first-page and default headers and footers.
/// </summary>
internal sealed class FinalizedDocxPdfRenderer
{
    public string Render(string docxPath, string pdfPath)
    {
        // The false argument opens the package read-only, so rendering never modifies the source
        // DOCX.
        using var document = WordprocessingDocument.Open(docxPath, false);
        // Without a main part there is no body to lay out, so the method fails before any PDF is
        // created.
        if (document.MainDocumentPart == null)
            throw new InvalidOperationException("DOCX has no main document part.");

        var layout = DocxPdfLayout.Read(document);
        LoggerFactory.Instance.Info(
            $"[PDF_LAYOUT] Source='{docxPath}', Sections={layout.Sections.Count}.");

        Document.Create(container =>
        {
            foreach (var section in layout.Sections)
            {
                container.Page(page =>
                {
                    page.Size(section.PageWidthPoints, section.PageHeightPoints);
                    page.MarginLeft(section.MarginLeftPoints);
                    page.MarginRight(section.MarginRightPoints);
                    page.MarginTop(section.MarginTopPoints);
                    page.MarginBottom(section.MarginBottomPoints);
                    page.PageColor("#FFFFFF");
                    page.DefaultTextStyle(text => text
                        .FontFamily(layout.DefaultStyle.FontFamily)
                        .FontSize(layout.DefaultStyle.FontSizePoints));

                    // A header slot is created only when at least one variant exists, so sections
                    // without headers reserve no header space.
                    if (section.DefaultHeader != null || section.FirstPageHeader != null)
                    {
                        page.Header().Column(headerColumn =>
                        {
                            RenderFirstAndDefault(
                                headerColumn,
                                section.FirstPageHeader,
                                section.DefaultHeader,
                                section.TitlePageDifferent);
                        });
                    }

                    if (section.DefaultFooter != null || section.FirstPageFooter != null)
                    {
                        page.Footer().Column(footerColumn =>
                        {
                            RenderFirstAndDefault(
                                footerColumn,
                                section.FirstPageFooter,
                                section.DefaultFooter,
                                section.TitlePageDifferent);
                        });
                    }

                    page.Content().Column(column =>
                        DocxPdfLayout.RenderBlocks(column, section.Blocks));
                });
            }
        }).GeneratePdf(pdfPath);

        // The logged and returned path is absolute; a relative pdfPath is resolved against the
        // current directory.
        var fullPath = Path.GetFullPath(pdfPath);
        LoggerFactory.Instance.Info(
            $"[PDF_EXPORT_COMPLETE] Target='{fullPath}', Bytes={new FileInfo(fullPath).Length}.");
        return fullPath;
    }

    /// <summary>
    /// ShowOnce limits first-page content to the section's first page, and SkipOnce hides default
    /// content there. With both lists present and titlePageDifferent true, page 1 shows the
    /// first-page blocks and later pages show the default blocks. With titlePageDifferent false,
    /// page 1 shows both stacked.
    /// </summary>
    private static void RenderFirstAndDefault(
        ColumnDescriptor column,
        IReadOnlyList<PdfBlock>? firstPageContent,
        IReadOnlyList<PdfBlock>? defaultContent,
        bool titlePageDifferent)
    {
        if (firstPageContent != null)
        {
            column.Item().ShowOnce().Column(itemColumn =>
                DocxPdfLayout.RenderBlocks(itemColumn, firstPageContent));
        }

        if (defaultContent != null)
        {
            var item = column.Item();
            if (titlePageDifferent)
                item = item.SkipOnce();
            item.Column(itemColumn => DocxPdfLayout.RenderBlocks(itemColumn, defaultContent));
        }
    }
}

/// <summary>
/// The defaults are 612 by 792 points with 72-point margins, which is 8.5 by 11 inches with
/// one-inch margins at 72 points per inch.
/// </summary>
internal sealed class DocxPdfSection
{
    public float PageWidthPoints { get; set; } = 612;
    public float PageHeightPoints { get; set; } = 792;
    public float MarginTopPoints { get; set; } = 72;
    public float MarginBottomPoints { get; set; } = 72;
    public float MarginLeftPoints { get; set; } = 72;
    public float MarginRightPoints { get; set; } = 72;
    public bool TitlePageDifferent { get; set; }
    /// <summary>
    /// Blocks is never null, while a null header or footer list means that variant is absent.
    /// </summary>
    public List<PdfBlock> Blocks { get; } = new();
    public List<PdfBlock>? DefaultHeader { get; set; }
    public List<PdfBlock>? DefaultFooter { get; set; }
    public List<PdfBlock>? FirstPageHeader { get; set; }
    public List<PdfBlock>? FirstPageFooter { get; set; }
}
