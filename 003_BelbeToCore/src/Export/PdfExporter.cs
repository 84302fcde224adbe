using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;

using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Linq;
using BelbeTo.Core.Services;

namespace BelbeTo.Core.Export
{
    /// <summary>
    /// Converts DOCX files to PDF format using QuestPDF
    /// </summary>
    public class PdfExporter
    {
        public PdfExporter()
        {
            // These are process-wide QuestPDF settings, so creating any exporter changes them for
            // every document generated afterwards.
            QuestPDF.Settings.License = LicenseType.Community;
            QuestPDF.Settings.EnableDebugging = false;
            // Text with characters missing from the chosen font then fails generation instead of
            // producing blank glyphs.
            QuestPDF.Settings.CheckIfAllTextGlyphsAreAvailable = true;
        }

        /// <summary>
        /// Converts a DOCX file to PDF format
        /// </summary>
        /// <param name="docxFilePath">Path to the source DOCX file</param>
        /// <param name="pdfFilePath">Path where the PDF should be saved (optional, defaults to same name with .pdf extension)</param>
        /// <returns>Path to the generated PDF file</returns>
        /// <exception cref="ArgumentException">Thrown when file path is null or empty</exception>
        /// <exception cref="FileNotFoundException">Thrown when DOCX file doesn't exist</exception>
        public async Task<string> ConvertToPdfAsync(string docxFilePath, string? pdfFilePath = null)
        {
            if (string.IsNullOrWhiteSpace(docxFilePath))
                throw new ArgumentException("DOCX file path cannot be null or empty", nameof(docxFilePath));

            if (!File.Exists(docxFilePath))
                throw new FileNotFoundException($"DOCX file not found: {docxFilePath}");

            // If no PDF path specified, generate one from the DOCX path
            if (string.IsNullOrWhiteSpace(pdfFilePath))
            {
                // Without a target, the PDF is written beside the source and overwrites any
                // existing file of that name.
                pdfFilePath = Path.ChangeExtension(docxFilePath, ".pdf");
            }

            LoggerFactory.Instance.Info($"[PDF_EXPORT_START] Source='{docxFilePath}', Target='{pdfFilePath}', Renderer='FinalizedDocxPdfRenderer'.");

            // Rendering is synchronous and CPU-bound, so it runs on a pool thread to keep the
            // caller responsive.
            return await Task.Run(() => ConvertToPdfUsingQuestPdf(docxFilePath, pdfFilePath));
        }

        /// <summary>
        /// Converts a finalized DOCX into PDF without changing the document content.
        /// DOCX remains the canonical rendering artifact; PDF is a deterministic physical projection.
        /// </summary>
        private string ConvertToPdfUsingQuestPdf(string docxPath, string pdfPath)
        {
            try
            {
                var renderer = new FinalizedDocxPdfRenderer();
                return renderer.Render(docxPath, pdfPath);
            }
            catch (Exception ex)
            {
                LoggerFactory.Instance.Error($"[PDF_EXPORT_FAILED] Source='{docxPath}', Target='{pdfPath}'.", ex);
                // Every renderer failure is logged and then rethrown as InvalidOperationException,
                // keeping the original as the inner exception.
                throw new InvalidOperationException($"Failed to convert DOCX to PDF: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Checks if the PDF exporter is available (always true with QuestPDF)
        /// </summary>
        /// <returns>True if export is available, false otherwise</returns>
        public bool IsPdfExportAvailable()
        {
            // QuestPDF is always available as it's bundled with the app
            return true;
        }

        /// <summary>
        /// Gets a message explaining why PDF export is unavailable (if applicable)
        /// </summary>
        public string GetPdfExportUnavailableMessage()
        {
            // Always empty because the availability check always returns true.
            return string.Empty;
        }

        private DocxContent ReadDocxContent(string docxPath)
        {
            var content = new DocxContent();

            using (var wordDoc = WordprocessingDocument.Open(docxPath, false))
            {
                // A package without a body yields an empty content object rather than an error.
                if (wordDoc.MainDocumentPart?.Document.Body == null)
                    return content;

                // Only top-level paragraphs and tables are read; section properties and other
                // block elements are skipped.
                foreach (var element in wordDoc.MainDocumentPart.Document.Body.Elements())
                {
                    if (element is Paragraph para)
                    {
                        content.Elements.Add(ReadParagraph(para, wordDoc));
                    }
                    else if (element is Table table)
                    {
                        content.Elements.Add(ReadTable(table));
                    }
                }
            }

            return content;
        }

        private DocxElement ReadParagraph(Paragraph para, WordprocessingDocument wordDoc)
        {
            var element = new DocxElement { Type = DocxElementType.Paragraph };
            var text = new System.Text.StringBuilder();

            // Check for heading style
            var styleName = para.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
            if (!string.IsNullOrEmpty(styleName) && styleName.StartsWith("Heading"))
            {
                element.Type = DocxElementType.Heading;
                // "Heading2" yields 2. A style like "HeadingTitle" still marks a heading but
                // leaves the level at 0, which renders at the default 12 pt.
                if (int.TryParse(styleName.Replace("Heading", ""), out int level))
                {
                    element.HeadingLevel = level;
                }
            }

            var drawings = para.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().ToList();

            // Extract text from runs
            foreach (var run in para.Elements<Run>())
            {
                // InnerText of each direct run joins text with no separators; text in hyperlinks
                // or other non-run children is skipped.
                text.Append(run.InnerText);
            }

            element.Text = text.ToString();

            var blip = drawings.FirstOrDefault();
            var embedId = blip?.Embed?.Value;

            // Check for images
            if (drawings.Any())
            {
                Console.WriteLine($"[PdfExporter] Found {drawings.Count} image(s) in paragraph");
                // Any paragraph containing a picture becomes an image element, and its run text is
                // no longer rendered. Only the first picture is extracted; others are counted but
                // dropped.
                element.Type = DocxElementType.Image;
                try
                {
                    if (!string.IsNullOrEmpty(embedId) && wordDoc.MainDocumentPart != null)
                    {
                        // Find the image part
                        var imagePart = wordDoc.MainDocumentPart.GetPartById(embedId);
                        if (imagePart != null)
                        {
                            using (var stream = imagePart.GetStream())
                            {
                                using var ms = new MemoryStream();
                                stream.CopyTo(ms);
                                element.ImageData = ms.ToArray();
                                Console.WriteLine($"[PdfExporter] Extracted image data: {element.ImageData.Length / 1024} KB");

                                // If this is an SVG payload, try to rasterize it for QuestPDF.
                                if (element.ImageData != null && IsLikelySvg(element.ImageData))
                                {
                                    try
                                    {
                                        // 6.5 in at 300 DPI, matching the 6.5 in maximum width
                                        // used when the image is laid out.
                                        int targetWidthPx = 1950; // ~6.5in * 300 DPI
                                        var rasterBytes = TryRasterizeSvgToPng(element.ImageData, targetWidthPx);
                                        if (rasterBytes != null && rasterBytes.Length > 0)
                                        {
                                            element.ImageData = rasterBytes;
                                            Console.WriteLine($"[PdfExporter] Rasterized SVG to PNG for PDF: {rasterBytes.Length / 1024} KB");
                                        }
                                    }
                                    catch (Exception rex)
                                    {
                                        Console.WriteLine($"[PdfExporter] SVG rasterization failed, leaving original data: {rex.Message}");
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[PdfExporter] Failed to extract image: {ex.Message}");
                    // Image extraction failed, will use placeholder in PDF
                }
            }

            return element;
        }

        private DocxElement ReadTable(Table table)
        {
            var element = new DocxElement { Type = DocxElementType.Table };
            var tableText = new List<string>();

            foreach (var row in table.Elements<TableRow>())
            {
                var cellTexts = new List<string>();
                foreach (var cell in row.Elements<TableCell>())
                {
                    cellTexts.Add(cell.InnerText);
                }
                // Tables are flattened to text, one line per row with cells joined by " | ";
                // merged or nested cells are not laid out.
                tableText.Add(string.Join(" | ", cellTexts));
            }

            element.Text = string.Join("\n", tableText);
            return element;
        }

        private void RenderElement(ColumnDescriptor column, DocxElement element)
        {
            switch (element.Type)
            {
                case DocxElementType.Heading:
                    int fontSize = element.HeadingLevel switch
                    {
                        1 => 20,
                        2 => 18,
                        3 => 16,
                        4 => 14,
                        _ => 12
                    };
                    column.Item().PaddingTop(10).PaddingBottom(5).Text(element.Text).Bold().FontSize(fontSize);
                    break;

                case DocxElementType.Paragraph:
                    if (!string.IsNullOrWhiteSpace(element.Text))
                    {
                        column.Item().PaddingBottom(5).Text(element.Text).FontSize(11);
                    }
                    break;

                case DocxElementType.Table:
                    // A monospaced font keeps the flattened table columns roughly aligned.
                    column.Item().PaddingBottom(10).Text(element.Text).FontSize(10).FontFamily("Courier New");
                    break;

                case DocxElementType.Image:
                    // Empty or missing data means extraction failed or found nothing, so a text
                    // placeholder keeps the image's position visible.
                    if (element.ImageData != null && element.ImageData.Length > 0)
                    {
                        try
                        {
                            Console.WriteLine($"[PdfExporter] Rendering image in PDF: {element.ImageData.Length / 1024} KB");
                            // Render actual image with constraints
                            column.Item()
                                .PaddingVertical(5)
                                .MaxHeight(5, Unit.Inch)
                                .MaxWidth(6.5f, Unit.Inch)
                                .Image(element.ImageData)
                                .FitArea();
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"[PdfExporter] Failed to render image: {ex.Message}");
                            // If image rendering fails, show placeholder
                            column.Item().PaddingBottom(10).Text("[Image - Failed to render]");
                        }
                    }
                    else
                    {
                        // Image extraction failed or no data, show placeholder
                        Console.WriteLine($"[PdfExporter] No image data available, using placeholder");
                        column.Item().PaddingBottom(10).Text("[Image - No data]");
                    }
                    break;
            }
        }

        /// <summary>
        /// Detects whether the provided bytes likely contain an SVG payload. Cheap heuristic: look for "<svg" in the prefix.
        /// </summary>
        private static bool IsLikelySvg(byte[]? data)
        {
            if (data == null || data.Length < 4)
                return false;

            // Check prefix for '<svg' allowing for BOM and leading whitespace
            int start = 0;
            // Skip UTF-8 BOM if present
            if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
                start = 3;

            // At most 1024 bytes are decoded, so large payloads cost little. An XML declaration or
            // comments longer than that before the root element hide the tag and the data stays
            // as-is.
            int maxCheck = Math.Min(data.Length - start, 1024);
            try
            {
                // Invalid UTF-8 is replaced rather than thrown by this decoder, so the catch below
                // only guards unexpected failures.
                var prefix = Encoding.UTF8.GetString(data, start, maxCheck);
                return prefix.IndexOf("<svg", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Attempts to rasterize an SVG byte array into PNG bytes at the requested target width.
        /// Returns null on failure.
        /// </summary>
        private static byte[]? TryRasterizeSvgToPng(byte[] svgData, int targetWidthPx)
        {
            try
            {
                var svg = new Svg.Skia.SKSvg();
                using (var svgStream = new MemoryStream(svgData))
                {
                    svg.Load(svgStream);
                }

                if (svg.Picture == null)
                    return null;

                var bounds = svg.Picture.CullRect;
                // A zero or negative cull rect would make the scale divide by zero or flip the
                // image, so such pictures are treated as failures.
                if (bounds.Width <= 0 || bounds.Height <= 0)
                    return null;

                // Scale is fixed by width alone and applied to both axes, so aspect ratio is kept.
                // A 650x400 SVG at 1950 px gives scale 3.0 and a 1950x1200 bitmap.
                float scale = targetWidthPx / bounds.Width;
                // The cast truncates, and Math.Max keeps each side at least 1 px so
                // SKSurface.Create gets a valid size even for very thin drawings.
                int pxWidth = Math.Max(1, (int)(bounds.Width * scale));
                int pxHeight = Math.Max(1, (int)(bounds.Height * scale));

                using var surface = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(pxWidth, pxHeight, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul));
                var canvas = surface.Canvas;
                // Clearing to transparent keeps areas the SVG does not paint see-through instead
                // of leaving undefined pixels.
                canvas.Clear(SkiaSharp.SKColors.Transparent);
                // The scale must be set before DrawPicture; the picture is recorded in SVG units,
                // and without it only the top-left corner would be drawn at target size.
                canvas.Scale(scale, scale);
                canvas.DrawPicture(svg.Picture);
                canvas.Flush();

                using var image = surface.Snapshot();
                // PNG is lossless, so the quality value 90 has no effect on the output.
                using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 90);
                return data.ToArray();
            }
            catch
            {
                return null;
            }
        }
    }

    internal class DocxContent
    {
        public List<DocxElement> Elements { get; set; } = new();
    }

    internal class DocxElement
    {
        public DocxElementType Type { get; set; }
        public string Text { get; set; } = string.Empty;
        public int HeadingLevel { get; set; }
        public byte[]? ImageData { get; set; } // For rendering images in PDF
    }
}
