using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.Pictures;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using BelbeTo.Core.Models;
using BelbeTo.Core.Models.Formatting;
using BelbeTo.Core.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ListItem = BelbeTo.Core.Models.ListItem;
using Drawing = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Wordprocessing;
using Pictures = DocumentFormat.OpenXml.Drawing.Pictures;

namespace BelbeTo.Core.Conversion
{
    /// <summary>
    /// Exports Markdown content to DOCX format
    /// </summary>
    public class DocxExporter : IDisposable
    {
        private readonly WordprocessingDocument _document;
        private readonly Body _body;
        private readonly DocumentStyleManager _styleManager;
        private readonly DocumentFormatProfile _profile;
        private readonly Stream? _ownedStream;
        private bool _disposed;
        /// <summary>
        /// Static, so IDs keep rising across every exporter in the process; bookmark and drawing
        /// IDs stay distinct within one document but do not start at 1 again.
        /// </summary>
        private static uint _uniqueIdCounter = 1;
        /// <summary>
        /// Counts H1/H2 headings seen with pagination enabled; it drives the page break before the
        /// third and later major headings.
        /// </summary>
        private int _majorHeadingCount = 0;
        private readonly bool _enablePagination;
        private bool _isFirstMajorHeading = true;
        /// <summary>
        /// Only AddParagraph sets this, and AddTable uses it to attach KeepNext to the paragraph
        /// before a table.
        /// </summary>
        private Paragraph? _lastParagraph;

        // EMU (English Metric Units) conversion: 1 inch = 914400 EMUs
        private const long EmusPerInch = 914400;

        /// <summary>
        /// Creates a new DOCX document by file path
        /// </summary>
        /// <param name="filePath">Output file path</param>
        /// <param name="profile">Formatting profile to use (defaults to standard)</param>
        public static DocxExporter Create(string filePath, DocumentFormatProfile? profile = null, bool enablePagination = false)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("File path cannot be empty", nameof(filePath));

            // The exporter owns this stream and disposes it in Dispose; FileShare.Read lets other
            // readers open the file while it is written.
            var stream = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            var document = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document);
            return new DocxExporter(document, profile, ownedStream: stream, enablePagination: enablePagination);
        }

        /// <summary>
        /// Creates a new DOCX document in memory
        /// </summary>
        /// <param name="stream">Output stream</param>
        /// <param name="profile">Formatting profile to use (defaults to standard)</param>
        public static DocxExporter Create(Stream stream, DocumentFormatProfile? profile = null, bool enablePagination = false)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            var document = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document);
            // The caller's stream is not owned, so Dispose saves the package but leaves the stream
            // open.
            return new DocxExporter(document, profile, ownedStream: null, enablePagination: enablePagination);
        }

        /// <summary>
        /// Tracks last element type to enable keepNext on next element
        /// </summary>
        private bool _lastElementWasHeadingWithKeepNext = false;

        /// <summary>
        /// Private constructor
        /// </summary>
        private DocxExporter(WordprocessingDocument document, DocumentFormatProfile? profile = null, Stream? ownedStream = null, bool enablePagination = false)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _profile = profile ?? DocumentFormatProfile.CreateStandard();
            _ownedStream = ownedStream;
            _enablePagination = enablePagination;

            // Add main document part
            var mainPart = _document.AddMainDocumentPart();
            // The body must exist before any Add method runs, because they all append to _body.
            mainPart.Document = new DW.Document();
            _body = mainPart.Document.AppendChild(new Body());
            _styleManager = new DocumentStyleManager(_profile);

            // Initialize styles
            _styleManager.InitializeStyles(mainPart);
        }

        /// <summary>
        /// Adds a heading to the document with outline level and optional bookmark
        /// </summary>
        public void AddHeading(int level, string text, string? bookmarkId = null)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;

            // Ensure level is in valid range 1-9
            level = Math.Clamp(level, 1, 9);

            var paragraph = new Paragraph();
            var paragraphProperties = new ParagraphProperties(
                new ParagraphStyleId() { Val = _styleManager.GetStyleIdForHeading(level) }
            );

            // Enable pagination: H1-H3 headings get KeepNext to prevent orphaning
            // Track H1/H2 headings for pagination
            if (_enablePagination)
            {
                // Only H1 and H2 count as major headings; the first two start no new page, and
                // from the third on each starts on a new page.
                if (level <= 2)
                {
                    _majorHeadingCount++;
                    // Apply page break before major headings after the first two
                    if (_majorHeadingCount > 2)
                    {
                        paragraphProperties.AppendChild(new PageBreakBefore());
                    }
                    // First major heading is added without keepNext
                    if (_majorHeadingCount == 1)
                    {
                        // The first major heading gets no KeepNext, so the element that follows
                        // can still flow onto the next page.
                        _lastElementWasHeadingWithKeepNext = false;
                        paragraph.AppendChild(paragraphProperties);
                        var runs = ParseInlineFormatting(text);

                        // Add bookmark around the text
                        if (!string.IsNullOrWhiteSpace(bookmarkId))
                        {
                            // The bookmark Name is the caller's anchor used for links; the Id only
                            // pairs the start and end markers and must be unique in the document.
                            var bookmarkUniqueId = GenerateUniqueId();
                            var bookmarkStart = new BookmarkStart()
                            {
                                Name = bookmarkId,
                                Id = bookmarkUniqueId.ToString()
                            };
                            var bookmarkEnd = new BookmarkEnd()
                            {
                                Id = bookmarkUniqueId.ToString()
                            };

                            paragraph.AppendChild(bookmarkStart);
                            foreach (var run in runs)
                            {
                                paragraph.AppendChild(run);
                            }
                            paragraph.AppendChild(bookmarkEnd);
                        }
                        else
                        {
                            foreach (var run in runs)
                            {
                                paragraph.AppendChild(run);
                            }
                        }

                        _body.AppendChild(paragraph);
                        // Early return so the first major heading skips the KeepNext handling
                        // below.
                        return;
                    }
                }

                // H3 headings also get keepNext (to attach to following paragraph/list/table)
                // H4+ headings do NOT get keepNext (they handle their own pagination)
                if (level <= 3)
                {
                    // KeepNext keeps the heading on the same page as the next block, so an H1 to
                    // H3 is not left alone at the foot of a page.
                    paragraphProperties.KeepNext = new KeepNext();
                    _lastElementWasHeadingWithKeepNext = true; // Next element should also keep together
                }
                else
                {
                    _lastElementWasHeadingWithKeepNext = false;
                }
            }
            else
            {
                // With pagination off the flag always resets, so later blocks never add KeepNext.
                _lastElementWasHeadingWithKeepNext = false;
            }

            paragraph.AppendChild(paragraphProperties);

            var parsedRuns = ParseInlineFormatting(text);

            // Add bookmark around the text
            if (!string.IsNullOrWhiteSpace(bookmarkId))
            {
                var bookmarkUniqueId = GenerateUniqueId();
                var bookmarkIdStr = bookmarkUniqueId.ToString();
                var bookmarkStart = new BookmarkStart()
                {
                    Name = bookmarkId,
                    Id = bookmarkIdStr
                };
                var bookmarkEnd = new BookmarkEnd()
                {
                    Id = bookmarkIdStr
                };

                paragraph.AppendChild(bookmarkStart);
                foreach (var run in parsedRuns)
                {
                    paragraph.AppendChild(run);
                }
                paragraph.AppendChild(bookmarkEnd);
            }
            else
            {
                foreach (var run in parsedRuns)
                {
                    paragraph.AppendChild(run);
                }
            }

            // The heading is not stored in _lastParagraph, so a table right after a heading
            // changes nothing through the AddTable path.
            _body.AppendChild(paragraph);
        }

        /// <summary>
        /// Adds a table of contents placeholder (user must update field in Word)
        /// </summary>
        public void InsertTableOfContents()
        {
            var tocHeadingParagraph = new Paragraph(
                new ParagraphProperties(
                    new ParagraphStyleId() { Val = "TOCHeading" }
                ),
                new Run(new Text("Table of Contents"))
            );
            _body.AppendChild(tocHeadingParagraph);

            var tocFieldParagraph = new Paragraph();
            // \o "1-3" collects heading levels 1 to 3, \h makes the entries hyperlinks and \z
            // hides page numbers in web layout; Word fills the field only when it is updated.
            var simpleField = new SimpleField()
            {
                Instruction = "TOC \\o \"1-3\" \\h \\z"
            };
            simpleField.AppendChild(new Run(new Text("Right-click here and select \"Update Field\" to generate the table of contents.") { Space = SpaceProcessingModeValues.Preserve }));
            tocFieldParagraph.AppendChild(simpleField);
            _body.AppendChild(tocFieldParagraph);
            // The page break puts the body after the table of contents onto a new page.
            _body.AppendChild(new Paragraph(new Run(new Break() { Type = BreakValues.Page })));

            // Reset pagination state after TOC
            _lastElementWasHeadingWithKeepNext = false;
            // The break paragraph ends any keep-together chain, so the next block starts fresh.
            _lastParagraph = null;
        }

        /// <summary>
        /// Inserts a default header/footer combination.
        ///
        /// Callers should invoke this once after all content has been added and before <see cref="Save"/>,
        /// since the method resolves the document's last section properties to attach the references.
        /// </summary>
        /// <param name="title">Optional title displayed in the header (right-aligned)</param>
        public void InsertDefaultHeaderFooter(string title)
        {
            var mainPart = _document.MainDocumentPart;
            if (mainPart == null)
            {
                return;
            }

            // Emit explicit trailing section properties so header/footer attach to the span of paragraphs
            // that follow the last section change (typically the TOC page break).
            EnsureTrailingSectionProperties();

            // Only a SectionProperties that is a direct child of the body is found; one nested
            // inside a paragraph is ignored and the method returns.
            var sectionProperties = _body.Elements<SectionProperties>().FirstOrDefault();
            if (sectionProperties == null)
            {
                return;
            }

            // Header part (optional)
            string? headerId = null;
            // With an empty title no header part is made, and only the footer reference is added.
            if (!string.IsNullOrWhiteSpace(title))
            {
                var headerPart = mainPart.AddNewPart<HeaderPart>();
                headerPart.Header = new DW.Header(
                    new DW.Paragraph(
                        new ParagraphProperties(
                            new Justification { Val = JustificationValues.Right },
                            new ParagraphBorders(
                                new BottomBorder
                                {
                                    Val = BorderValues.Single,
                                    Size = 4U,
                                    Space = 1U,
                                    Color = "BFBFBF"
                                })),
                        new Run(
                            GetMutedRunProperties(),
                            new Text(title) { Space = SpaceProcessingModeValues.Preserve })));
                headerPart.Header.Save();

                headerId = mainPart.GetIdOfPart(headerPart);
            }

            // Footer part with PAGE / NUMPAGES fields
            var footerPart = mainPart.AddNewPart<FooterPart>();
            var pageSimpleField = new SimpleField() { Instruction = "PAGE" };
            // The "1" is only placeholder text shown until Word computes the field.
            pageSimpleField.AppendChild(new Run(GetMutedRunProperties(), new Text("1")));

            var pageCountSimpleField = new SimpleField() { Instruction = "NUMPAGES" };
            pageCountSimpleField.AppendChild(new Run(GetMutedRunProperties(), new Text("1")));

            footerPart.Footer = new DW.Footer(
                new DW.Paragraph(
                    new ParagraphProperties(new Justification { Val = JustificationValues.Center }),
                    new Run(
                        GetMutedRunProperties(),
                        new Text("Page ") { Space = SpaceProcessingModeValues.Preserve }),
                    pageSimpleField,
                    new Run(
                        GetMutedRunProperties(),
                        new Text(" of ") { Space = SpaceProcessingModeValues.Preserve }),
                    pageCountSimpleField));
            footerPart.Footer.Save();

            var footerId = mainPart.GetIdOfPart(footerPart);

            // Remove any existing references so we can re-apply cleanly
            var existingReferences = sectionProperties.Elements<HeaderReference>().Cast<OpenXmlElement>()
                .Concat(sectionProperties.Elements<FooterReference>().Cast<OpenXmlElement>())
                .ToList();
            foreach (var element in existingReferences)
            {
                element.Remove();
            }

            // References go at the front of the section properties, with the header before the
            // footer, as the schema order requires them to come before page size and margins.
            var insertIndex = 0;
            if (headerId != null)
            {
                sectionProperties.InsertAt(new HeaderReference
                {
                    Type = DW.HeaderFooterValues.Default,
                    Id = headerId,
                }, insertIndex++);
            }

            sectionProperties.InsertAt(new FooterReference
            {
                Type = DW.HeaderFooterValues.Default,
                Id = footerId,
            }, insertIndex);
        }

        /// <summary>
        /// Makes sure the document ends with an explicit SectionProperties element so headers/footers
        /// apply across the entire preceding section span (e.g., TOC, front matter, body).
        /// </summary>
        private void EnsureTrailingSectionProperties()
        {
            var mainPart = _document.MainDocumentPart;
            if (mainPart == null)
            {
                return;
            }

            // The section properties are produced by the style manager's page layout step; this
            // method only forwards to it.
            _styleManager.ConfigurePageLayout(mainPart);
        }

        /// <summary>
        /// Hook for refreshing fields when the document is opened; currently does nothing.
        /// </summary>
        private void EnsureFieldsUpdateOnOpen()
        {
        }

        /// <summary>
        /// Adds a paragraph with inline formatting
        /// </summary>
        public void AddParagraph(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;

            var trimmed = text.Trim();
            // Text that is nothing but a lone emphasis marker is skipped, so no stray "*", "**" or
            // "`" paragraph appears.
            if (trimmed == "**" || trimmed == "*" || trimmed == "`")
                return;

            var paragraph = new Paragraph();
            var paragraphProperties = new ParagraphProperties(
                new ParagraphStyleId() { Val = _styleManager.GetStyleIdForParagraph() }
            );

            // Keep paragraph with previous element if it had keepNext
            if (_enablePagination && _lastElementWasHeadingWithKeepNext)
            {
                // The paragraph carries KeepNext only when a heading asked for it, and the flag is
                // reset here, so only the first paragraph after the heading keeps with its successor.
                paragraphProperties.AppendChild(new KeepNext());
                _lastElementWasHeadingWithKeepNext = false;
            }

            paragraph.AppendChild(paragraphProperties);

            // Parse inline formatting
            var runs = ParseInlineFormatting(text);
            foreach (var run in runs)
            {
                paragraph.AppendChild(run);
            }

            _body.AppendChild(paragraph);
            // Remembered so that a table added next can tie this paragraph to itself.
            _lastParagraph = paragraph;
        }

        /// <summary>
        /// Adds a code block, one paragraph per line
        /// </summary>
        public void AddCodeBlock(string code, string? language = null)
        {
            if (string.IsNullOrWhiteSpace(code))
                return;

            // Split code into lines
            var lines = code.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);

            for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
            {
                var line = lines[lineIndex];
                var paragraph = new Paragraph();
                var paragraphProperties = new ParagraphProperties(
                    new ParagraphStyleId() { Val = _styleManager.GetStyleIdForCodeBlock() }
                );

                // Keep code lines together on the same page
                if (_enablePagination)
                {
                    // KeepLines stops a single line from splitting; KeepNext on every line but the
                    // last keeps the whole block on one page when it fits.
                    paragraphProperties.KeepLines = new KeepLines();
                    // Keep all code lines together with the next code line
                    if (lineIndex < lines.Length - 1)
                    {
                        paragraphProperties.KeepNext = new KeepNext();
                    }
                }

                paragraph.AppendChild(paragraphProperties);

                var run = new Run();
                // Preserve keeps indentation spaces that Word would otherwise drop.
                run.AppendChild(new Text(line) { Space = SpaceProcessingModeValues.Preserve });
                paragraph.AppendChild(run);

                _body.AppendChild(paragraph);
            }

            // Reset pagination state after code block
            _lastElementWasHeadingWithKeepNext = false;
            _lastParagraph = null;
        }

        /// <summary>
        /// Creates table borders element based on border style
        /// </summary>
        private static TableBorders CreateTableBorders(TableStyleDefinition.TableBorderConfig style)
        {
            var borderValue = GetBorderValue(style.Style);
            // Negative sizes are clamped to 0 before the cast to uint, which would otherwise wrap
            // to a huge value.
            var size = (uint)Math.Max(0, style.Size); // Border size in eighths of a point

            return new TableBorders(
                new TopBorder
                {
                    Val = style.Top ? borderValue : BorderValues.Nil,
                    Size = size,
                    Color = style.Color
                },
                new BottomBorder
                {
                    Val = style.Bottom ? borderValue : BorderValues.Nil,
                    Size = size,
                    Color = style.Color
                },
                new LeftBorder
                {
                    Val = style.Left ? borderValue : BorderValues.Nil,
                    Size = size,
                    Color = style.Color
                },
                new RightBorder
                {
                    Val = style.Right ? borderValue : BorderValues.Nil,
                    Size = size,
                    Color = style.Color
                },
                new InsideHorizontalBorder
                {
                    Val = style.InsideHorizontal ? borderValue : BorderValues.Nil,
                    Size = size,
                    Color = style.Color
                },
                new InsideVerticalBorder
                {
                    Val = style.InsideVertical ? borderValue : BorderValues.Nil,
                    Size = size,
                    Color = style.Color
                }
            );
        }

        /// <summary>
        /// Gets table width type from string
        /// </summary>
        private static TableWidthUnitValues GetTableWidthType(string widthType)
        {
            // Any unrecognized width type falls back to a percentage width.
            return widthType switch
            {
                "Dxa" => TableWidthUnitValues.Dxa,
                "Auto" => TableWidthUnitValues.Auto,
                _ => TableWidthUnitValues.Pct
            };
        }

        /// <summary>
        /// Gets border value from string
        /// </summary>
        private static BorderValues GetBorderValue(string style)
        {
            // Unknown style names give a single line; "None" turns the border off.
            return style switch
            {
                "Double" => BorderValues.Double,
                "Dashed" => BorderValues.Dashed,
                "Dotted" => BorderValues.Dotted,
                "None" => BorderValues.Nil,
                _ => BorderValues.Single
            };
        }

        /// <summary>
        /// Gets justification value from string
        /// </summary>
        private static JustificationValues GetJustification(string alignment)
        {
            return alignment switch
            {
                "Center" => JustificationValues.Center,
                "Right" => JustificationValues.Right,
                "Both" => JustificationValues.Both,
                _ => JustificationValues.Left
            };
        }


        /// <summary>
        /// Adds a table to the document
        /// </summary>
        public void AddTable(List<string> headers, List<List<string>> rows)
        {
            if (headers == null || headers.Count == 0)
                return;

            // Keep table structure together if it's preceded by a heading
            if (_enablePagination && _lastElementWasHeadingWithKeepNext && _lastParagraph != null)
            {
                var paraProps = _lastParagraph.ParagraphProperties;
                if (paraProps != null && paraProps.KeepNext == null)
                {
                    paraProps.KeepNext = new KeepNext();
                }
            }

            var table = new Table();

            // Table properties with borders and width
            var tableStyle = _profile.TableStyle;
            var tableProperties = new TableProperties(
                CreateTableBorders(tableStyle.Borders),
                new TableWidth
                {
                    Width = tableStyle.WidthValue.ToString(),
                    Type = GetTableWidthType(tableStyle.WidthType)
                }
            );

            table.AppendChild(tableProperties);

            // Header row
            var headerRow = new TableRow();
            if (_enablePagination)
            {
                // CantSplit keeps each row whole on one page instead of breaking it across pages.
                var rowProperties = new TableRowProperties(new CantSplit());
                headerRow.AppendChild(rowProperties);
            }
            foreach (var header in headers)
            {
                var cell = new TableCell();

                // Header cell properties
                var cellProperties = new TableCellProperties(
                    new Shading
                    {
                        Val = ShadingPatternValues.Clear,
                        Fill = tableStyle.Header.BackgroundColor
                    }
                );
                cell.AppendChild(cellProperties);

                var paragraph = new Paragraph(
                    new ParagraphProperties(new Justification { Val = GetJustification(tableStyle.Header.Alignment) })
                );
                // Add bold and color to header text
                var runs = ParseInlineFormatting(header ?? string.Empty);
                foreach (var run in runs)
                {
                    // Header runs are restyled here: bold is added only when inline formatting did
                    // not already set it, and a configured text color replaces any existing color.
                    var runProperties = run.RunProperties ?? new RunProperties();

                    // Add bold if header should be bold
                    if (runProperties.Bold == null && tableStyle.Header.TextBold)
                    {
                        runProperties.Bold = new Bold();
                    }

                    // Add header text color
                    if (!string.IsNullOrWhiteSpace(tableStyle.Header.TextColor))
                    {
                        runProperties.Color = new DW.Color { Val = tableStyle.Header.TextColor };
                    }

                    run.RunProperties = runProperties;
                    paragraph.AppendChild(run);
                }
                cell.AppendChild(paragraph);

                headerRow.AppendChild(cell);
            }
            table.AppendChild(headerRow);

            // Data rows
            if (rows != null)
            {
                for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
                {
                    var row = rows[rowIndex];
                    var dataRow = new TableRow();
                    if (_enablePagination)
                    {
                        var rowProperties = new TableRowProperties(new CantSplit());
                        dataRow.AppendChild(rowProperties);
                    }

                    // Each row gets as many cells as it has values; rows of different lengths are
                    // written as they are.
                    foreach (var cellValue in row)
                    {
                        var cell = new TableCell();

                        // Determine cell background color (alternating rows or normal)
                        string backgroundColor = tableStyle.Cell.BackgroundColor;
                        // rowIndex counts data rows from 0, so the second, fourth and later data
                        // rows get the alternate color.
                        if (tableStyle.AlternatingRows && rowIndex % 2 == 1 && !string.IsNullOrWhiteSpace(tableStyle.AlternateRowColor))
                        {
                            backgroundColor = tableStyle.AlternateRowColor;
                        }

                        // Cell properties with background color
                        var cellProperties = new TableCellProperties(
                            new Shading
                            {
                                Val = ShadingPatternValues.Clear,
                                Fill = backgroundColor
                            }
                        );
                        cell.AppendChild(cellProperties);

                        var paragraph = new Paragraph(
                            new ParagraphProperties(new Justification { Val = GetJustification(tableStyle.Cell.Alignment) })
                        );
                        var runs = ParseInlineFormatting(cellValue ?? string.Empty);
                        foreach (var run in runs)
                        {
                            paragraph.AppendChild(run);
                        }
                        cell.AppendChild(paragraph);

                        dataRow.AppendChild(cell);
                    }

                    table.AppendChild(dataRow);
                }
            }

            _body.AppendChild(table);

            // Add empty paragraph after table for spacing
            AddEmptyParagraph();

            // Reset pagination state after table
            _lastElementWasHeadingWithKeepNext = false;
            _lastParagraph = null;
        }

        /// <summary>
        /// Adds an image to the document with figure captions and size profiles
        /// </summary>
        /// <param name="imageData">Image bytes</param>
        /// <param name="altText">Alt text and caption</param>
        /// <param name="sizeProfile">Size profile (normal or hero)</param>
        public void AddImage(byte[] imageData, string altText = "", ImageSizeProfile sizeProfile = ImageSizeProfile.Normal)
        {
            if (imageData == null || imageData.Length == 0)
            {
                throw new ArgumentException("Image data cannot be empty", nameof(imageData));
            }

            try
            {
                // Failures from any step are wrapped in InvalidOperationException keeping the
                // original as the inner exception.
                Console.WriteLine($"[DocxExporter] AddImage called with {imageData.Length} bytes");

                var mainPart = _document.MainDocumentPart;
                if (mainPart == null)
                {
                    throw new InvalidOperationException("Main document part is null");
                }

                // Determine image type
                var imagePartType = GetImagePartType(imageData);
                Console.WriteLine($"[DocxExporter] Image type: {imagePartType}");

                // Add image part to document
                var imagePart = mainPart.AddImagePart(imagePartType);
                // FeedData copies the bytes into the package part, so the memory stream can be
                // disposed right after.
                using (var imgStream = new MemoryStream(imageData))
                {
                    imagePart.FeedData(imgStream);
                }
                Console.WriteLine($"[DocxExporter] Image part created and fed");

                var relationshipId = mainPart.GetIdOfPart(imagePart);
                Console.WriteLine($"[DocxExporter] Relationship ID: {relationshipId}");

                // Calculate image dimensions with actual dimension preservation
                var (cx, cy) = CalculateImageSize(imageData, sizeProfile);
                Console.WriteLine($"[DocxExporter] Image size: {cx}x{cy} EMUs");

                // Create image drawing element
                var drawing = CreateImageElement(relationshipId, altText, cx, cy);

                // Create and configure the paragraph to center the image with spacing
                var paragraph = new Paragraph();
                var paragraphProperties = CreateImageParagraphProperties(sizeProfile);
                paragraph.AppendChild(paragraphProperties);
                paragraph.AppendChild(new Run(drawing));

                _body.AppendChild(paragraph);
                Console.WriteLine($"[DocxExporter] Image paragraph added to body");

                // Reset pagination state after image
                _lastElementWasHeadingWithKeepNext = false;
                _lastParagraph = null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DocxExporter] ERROR: {ex.Message}");
                throw new InvalidOperationException($"Failed to add image: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Adds an SVG image as a native SVG image part.
        /// </summary>
        /// <param name="svgData">SVG image bytes</param>
        /// <param name="altText">Alt text and caption</param>
        /// <param name="sizeProfile">Size profile (normal or hero)</param>
        public void AddSvgImage(byte[] svgData, string altText = "", ImageSizeProfile sizeProfile = ImageSizeProfile.Normal)
        {
            if (svgData == null || svgData.Length == 0)
            {
                throw new ArgumentException("SVG data cannot be empty", nameof(svgData));
            }

            var mainPart = _document.MainDocumentPart ?? throw new InvalidOperationException("Main document part is null");
            
            // Add as SVG part directly - better quality and size preservation
            var imagePart = mainPart.AddImagePart("image/svg+xml");
            using (var svgStream = new MemoryStream(svgData))
            {
                imagePart.FeedData(svgStream);
            }

            var relationshipId = mainPart.GetIdOfPart(imagePart);

            // Calculate SVG-specific dimensions (preserving aspect ratio and semantic size)
            var (cx, cy) = CalculateSvgSize(svgData, sizeProfile);

            // Create image drawing element
            var drawing = CreateImageElement(relationshipId, altText, cx, cy);

            // Create and configure the paragraph to center the image with spacing
            var paragraph = new Paragraph();
            var paragraphProperties = CreateImageParagraphProperties(sizeProfile);
            paragraph.AppendChild(paragraphProperties);
            paragraph.AppendChild(new Run(drawing));

            _body.AppendChild(paragraph);
        }

        /// <summary>
        /// Adds an image from file path
        /// </summary>
        public void AddImageFromFile(string imagePath, string altText = "", ImageSizeProfile sizeProfile = ImageSizeProfile.Normal)
        {
            if (string.IsNullOrWhiteSpace(imagePath))
            {
                throw new ArgumentException("Image path cannot be empty", nameof(imagePath));
            }

            if (!File.Exists(imagePath))
            {
                throw new FileNotFoundException($"Image file not found: {imagePath}");
            }

            var imageData = File.ReadAllBytes(imagePath);
            var ext = Path.GetExtension(imagePath) ?? string.Empty;

            // The extension alone decides the route; SVG content under another extension goes down
            // the raster path.
            if (ext.Equals(".svg", StringComparison.OrdinalIgnoreCase))
            {
                AddSvgImage(imageData, altText, sizeProfile);
            }
            else
            {
                // WebP images are converted to PNG via SkiaSharp, since Word cannot
                // decode WebP image parts.
                if (ext.Equals(".webp", StringComparison.OrdinalIgnoreCase))
                {
                    // Only WebP is converted; other formats are embedded as their own bytes.
                    imageData = ConvertRasterToPngBytes(imageData)
                        ?? throw new InvalidOperationException($"Failed to decode WebP image: {imagePath}");
                }

                AddImage(imageData, altText, sizeProfile);
            }
        }

        /// <summary>
        /// Decodes any SkiaSharp-supported raster (WebP, GIF, BMP, PNG, JPEG) into PNG bytes.
        /// Returns null if <paramref name="imageData"/> can't be decoded at all.
        /// </summary>
        private static byte[]? ConvertRasterToPngBytes(byte[] imageData)
        {
            if (imageData == null || imageData.Length == 0)
            {
                return null;
            }

            try
            {
                using var skBitmap = SkiaSharp.SKBitmap.Decode(imageData);
                if (skBitmap == null)
                {
                    return null;
                }

                using var image = SkiaSharp.SKImage.FromBitmap(skBitmap);
                if (image == null)
                {
                    return null;
                }

                // Quality 100 is passed, although PNG encoding is lossless and has no quality
                // setting.
                using var encoded = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                return encoded?.ToArray();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Adds a figure caption (typically used with images)
        /// </summary>
        /// <param name="captionText">Caption text</param>
        public void AddFigureCaption(string captionText)
        {
            _styleManager.CreateFigureCaption(_body, captionText);
        }

        /// <summary>
        /// Adds an ordered or unordered list
        /// </summary>
        public void AddList(List<string> items, bool isOrdered = false)
        {
            if (items == null || items.Count == 0)
                return;

            for (int i = 0; i < items.Count; i++)
            {
                var paragraph = new Paragraph();
                var paragraphProperties = CreateListParagraphProperties(isOrdered, 0);

                // Keep list items together
                if (_enablePagination)
                {
                    // Keep if immediately after a heading
                    if (i == 0 && _lastElementWasHeadingWithKeepNext)
                    {
                        // The first item ties itself to the heading; KeepNext set again below
                        // replaces this one, so the first paragraph holds a single KeepNext.
                        paragraphProperties.KeepNext = new KeepNext();
                    }
                    // Keep lines of each list item together
                    paragraphProperties.KeepLines = new KeepLines();
                    // Keep all items together (unless last)
                    if (i < items.Count - 1)
                    {
                        // Every item but the last keeps with the next, so the list stays on one
                        // page when it fits.
                        paragraphProperties.KeepNext = new KeepNext();
                    }
                }

                paragraph.AppendChild(paragraphProperties);

                // Add list marker as text to avoid missing numbering definitions
                var marker = isOrdered
                    ? $"{ListStyleFormatter.FormatOrderedMarker(i + 1, _profile.ListStyle.OrderedList)} "
                    : $"{ListStyleFormatter.NormalizeBulletCharacter(_profile.ListStyle.UnorderedList.BulletCharacter)} ";
                paragraph.AppendChild(new Run(new Text(marker)));

                // Add list content with inline formatting
                var runs = ParseInlineFormatting(items[i]);
                foreach (var run in runs)
                {
                    paragraph.AppendChild(run);
                }

                _body.AppendChild(paragraph);
            }

            // Reset pagination state after list
            _lastElementWasHeadingWithKeepNext = false;
            _lastParagraph = null;
        }

        /// <summary>
        /// Adds nested list items (supports up to 9 levels of nesting)
        /// </summary>
        public void AddNestedList(List<ListItem> items)
        {
            if (items == null || items.Count == 0)
                return;

            // The counters map list level to the running item number at that level, so sibling
            // ordered items number 1, 2, 3.
            var itemCounter = new Dictionary<int, int>();
            RenderListItems(items, itemCounter);

            // Reset pagination state after list
            _lastElementWasHeadingWithKeepNext = false;
            _lastParagraph = null;
        }

        private void RenderListItems(List<ListItem> items, Dictionary<int, int> itemCounter)
        {
            for (int itemIndex = 0; itemIndex < items.Count; itemIndex++)
            {
                var item = items[itemIndex];

                // Update item counter for ordered lists
                if (!itemCounter.ContainsKey(item.Level))
                    itemCounter[item.Level] = 0;
                // The counter also advances for unordered items, so an ordered item after bullets
                // at the same level continues their count.
                itemCounter[item.Level]++;

                var paragraph = new Paragraph();
                var paragraphProperties = CreateListParagraphProperties(item.IsOrdered, item.Level);

                // Keep nested list items together
                if (_enablePagination)
                {
                    // Keep first item at level 0 after heading
                    if (item.Level == 0 && itemIndex == 0 && _lastElementWasHeadingWithKeepNext)
                    {
                        paragraphProperties.KeepNext = new KeepNext();
                    }
                    // Keep lines of each list item together
                    paragraphProperties.KeepLines = new KeepLines();
                    // Keep all items together unless last at its level and no children
                    if (itemIndex < items.Count - 1 || item.Children.Count > 0)
                    {
                        paragraphProperties.KeepNext = new KeepNext();
                    }
                }

                paragraph.AppendChild(paragraphProperties);

                // Add list marker as text to avoid missing numbering definitions
                var marker = item.IsOrdered
                    ? $"{ListStyleFormatter.FormatOrderedMarker(itemCounter[item.Level], _profile.ListStyle.OrderedList)} "
                    : $"{ListStyleFormatter.NormalizeBulletCharacter(_profile.ListStyle.UnorderedList.BulletCharacter)} ";
                paragraph.AppendChild(new Run(new Text(marker)));

                // Add list content with inline formatting
                var runs = ParseInlineFormatting(item.Content);
                foreach (var run in runs)
                {
                    paragraph.AppendChild(run);
                }

                _body.AppendChild(paragraph);

                // Render children (nested list items)
                if (item.Children.Count > 0)
                {
                    // Reset counter for next level
                    ResetNestedCounters(itemCounter, item.Level + 1);
                    // Recursion follows the depth of the item tree; nesting depth is limited only
                    // by the stack.
                    RenderListItems(item.Children, itemCounter);
                    ResetNestedCounters(itemCounter, item.Level + 1);
                }
            }
        }

        private ParagraphProperties CreateListParagraphProperties(bool isOrdered, int level)
        {
            int indent;
            int hanging;
            if (isOrdered)
            {
                // Indentation grows with level in twips, and the hanging indent pulls the marker
                // left of the text.
                indent = ListStyleFormatter.GetOrderedIndent(_profile.ListStyle.OrderedList, level);
                hanging = _profile.ListStyle.OrderedList.HangingIndent;
            }
            else
            {
                indent = ListStyleFormatter.GetUnorderedIndent(_profile.ListStyle.UnorderedList, level);
                hanging = _profile.ListStyle.UnorderedList.HangingIndent;
            }

            return new ParagraphProperties(
                new ParagraphStyleId() { Val = _styleManager.GetStyleIdForParagraph() },
                new Indentation { Left = indent.ToString(), Hanging = hanging.ToString() });
        }

        private static void ResetNestedCounters(Dictionary<int, int> itemCounter, int minimumLevel)
        {
            // Keys are copied to a list first because the dictionary cannot be changed while it is
            // enumerated.
            foreach (var key in itemCounter.Keys.Where(level => level >= minimumLevel).ToList())
            {
                itemCounter.Remove(key);
            }
        }

        /// <summary>
        /// Saves the document
        /// </summary>
        public void Save()
        {
            Console.WriteLine($"[DocxExporter] Save() called");
            // Section properties are ensured before saving so the page layout is written with the
            // body.
            EnsureTrailingSectionProperties();

            // Save main document part
            if (_document.MainDocumentPart != null)
            {
                Console.WriteLine($"[DocxExporter] Saving MainDocumentPart...");
                // The main part is saved first so the body tree is written to the package before
                // the package itself is saved.
                _document.MainDocumentPart.Document!.Save();
            }

            // Save the complete WordprocessingDocument package
            Console.WriteLine($"[DocxExporter] Saving WordprocessingDocument...");
            _document.Save();
            Console.WriteLine($"[DocxExporter] Save() completed");
        }

        #region Private Methods

        private List<Run> ParseInlineFormatting(string text)
        {
            var runs = new List<Run>();

            // Patterns for inline formatting
            const string pattern = @"(\*\*(?<bold>.+?)\*\*)|(\*(?<italic>[^*]+?)\*)|(`(?<code>.+?)`)|(~~(?<strike>.+?)~~)|(\[(?<linkText>[^\]]+)\]\([^)]+\))";

            // Alternatives are tried left to right at each position, so "**x**" becomes bold
            // before the single-asterisk italic rule can match.
            var matches = Regex.Matches(text, pattern, RegexOptions.Singleline);
            int lastIndex = 0;

            foreach (Match match in matches)
            {
                // Add text before match
                if (match.Index > lastIndex)
                {
                    var normalText = text.Substring(lastIndex, match.Index - lastIndex);
                    if (!string.IsNullOrEmpty(normalText))
                    {
                        // Preserve stops Word from trimming leading or trailing spaces between
                        // styled runs.
                        runs.Add(new Run(new Text(normalText) { Space = SpaceProcessingModeValues.Preserve }));
                    }
                }

                // Apply formatting based on match type
                if (match.Groups["bold"].Success)
                {
                    var boldRun = new Run();
                    if (_profile.InlineStyles.Bold.Enabled)
                    {
                        boldRun.RunProperties = new RunProperties(new Bold());
                    }
                    boldRun.AppendChild(new Text(match.Groups["bold"].Value) { Space = SpaceProcessingModeValues.Preserve });
                    runs.Add(boldRun);
                }
                else if (match.Groups["linkText"].Success)
                {
                    // Hyperlink: display the text with link styling (color + underline from profile)
                    var linkStyle = _profile.InlineStyles.Hyperlink;
                    var linkProps = new RunProperties();
                    if (linkStyle.Enabled)
                    {
                        if (!string.IsNullOrWhiteSpace(linkStyle.Color))
                            linkProps.AppendChild(new DW.Color { Val = linkStyle.Color });
                        if (linkStyle.Underline)
                            linkProps.AppendChild(new DW.Underline { Val = UnderlineValues.Single });
                    }
                    var linkRun = new Run(linkProps,
                        new Text(match.Groups["linkText"].Value) { Space = SpaceProcessingModeValues.Preserve });
                    runs.Add(linkRun);
                }
                else if (match.Groups["italic"].Success)
                {
                    var italicRun = new Run();
                    if (_profile.InlineStyles.Italic.Enabled)
                    {
                        italicRun.RunProperties = new RunProperties(new Italic());
                    }
                    italicRun.AppendChild(new Text(match.Groups["italic"].Value) { Space = SpaceProcessingModeValues.Preserve });
                    runs.Add(italicRun);
                }
                else if (match.Groups["code"].Success)
                {
                    var codeStyle = _profile.InlineStyles.InlineCode;
                    var codeRun = new Run();
                    var codeProperties = new RunProperties();
                    if (codeStyle.Enabled)
                    {
                        codeProperties.AppendChild(new RunFonts { Ascii = codeStyle.FontFamily, HighAnsi = codeStyle.FontFamily });
                        codeProperties.AppendChild(new FontSize { Val = codeStyle.FontSize.ToString() });
                        if (!string.IsNullOrWhiteSpace(codeStyle.BackgroundColor))
                        {
                            codeProperties.AppendChild(new Shading { Val = ShadingPatternValues.Clear, Fill = codeStyle.BackgroundColor });
                        }
                        if (!string.IsNullOrWhiteSpace(codeStyle.TextColor))
                        {
                            codeProperties.AppendChild(new DW.Color { Val = codeStyle.TextColor });
                        }
                    }

                    // The properties element is appended even when inline code styling is
                    // disabled, which leaves it empty.
                    codeRun.AppendChild(codeProperties);
                    codeRun.AppendChild(new Text(match.Groups["code"].Value) { Space = SpaceProcessingModeValues.Preserve });
                    runs.Add(codeRun);
                }
                else if (match.Groups["strike"].Success)
                {
                    var strikeRun = new Run();
                    // Both the style switch and its Strike flag must be set; otherwise the text
                    // keeps only its content without the tildes.
                    if (_profile.InlineStyles.Strikethrough.Enabled && _profile.InlineStyles.Strikethrough.Strike)
                    {
                        strikeRun.RunProperties = new RunProperties(new DW.Strike());
                    }
                    strikeRun.AppendChild(new Text(match.Groups["strike"].Value) { Space = SpaceProcessingModeValues.Preserve });
                    runs.Add(strikeRun);
                }

                // Text between matches is emitted as plain runs, so the output keeps the original
                // text order.
                lastIndex = match.Index + match.Length;
            }

            // Add remaining text
            if (lastIndex < text.Length)
            {
                var remainingText = text.Substring(lastIndex);
                if (!string.IsNullOrEmpty(remainingText))
                {
                    runs.Add(new Run(new Text(remainingText) { Space = SpaceProcessingModeValues.Preserve }));
                }
            }

            // If no formatting found, add simple text
            if (runs.Count == 0)
            {
                // Only reached for empty input, since any non-empty text produces at least one run
                // above.
                runs.Add(new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve }));
            }

            return runs;
        }
        /// <summary>
        /// Gets the image part type based on image data
        /// </summary>
        private PartTypeInfo GetImagePartType(byte[] imageData)
        {
            // Check for PNG signature
            if (imageData.Length >= 8 && imageData[0] == 0x89 && imageData[1] == 0x50 && imageData[2] == 0x4E && imageData[3] == 0x47)
                return ImagePartType.Png;

            // Check for JPEG signature
            if (imageData.Length >= 2 && imageData[0] == 0xFF && imageData[1] == 0xD8)
                return ImagePartType.Jpeg;

            // Check for GIF signature
            if (imageData.Length >= 6 && imageData[0] == 0x47 && imageData[1] == 0x49 && imageData[2] == 0x46)
                return ImagePartType.Gif;

            // Check for BMP signature
            if (imageData.Length >= 2 && imageData[0] == 0x42 && imageData[1] == 0x4D)
                return ImagePartType.Bmp;

            // Default to PNG
            return ImagePartType.Png;
        }

        /// <summary>
        /// Calculates image size in EMU with actual dimension preservation
        /// Preserves aspect ratio and caps to page margins per size profile
        /// </summary>
        private (long cx, long cy) CalculateImageSize(byte[] imageData, ImageSizeProfile profile)
        {
            var targetCx = CalculateTargetEmuFromPage(profile).cx;

            try
            {
                using var stream = new MemoryStream(imageData);
                using var codec = SkiaSharp.SKCodec.Create(stream);
                if (codec != null)
                {
                    var width = codec.Info.Width;
                    var height = codec.Info.Height;

                    if (width > 0 && height > 0)
                    {
                        // Preserve aspect ratio
                        var ratio = (double)height / width;
                        // Height follows the source aspect ratio at the page-derived width, e.g. a
                        // 1200x900 image at 6 inches wide (5486400 EMU) gives cy = 5486400 * 0.75
                        // = 4114800 EMU.
                        var cy = (long)(targetCx * ratio);
                        
                        // Limit the scale relative to the image's 300 DPI size and the heading font size
                        try 
                        {
                            var heading1 = _profile.GetParagraphStyle("Heading1");
                            if (heading1 != null && heading1.FontSize > 0)
                            {
                                // FontSize is stored in half-points, so halving it gives points; a
                                // value of 32 means a 16 pt heading.
                                double headingPoints = heading1.FontSize / 2.0;
                                // The native width is taken at 300 DPI, so a 1200 px wide image
                                // counts as 4 inches.
                                double nativeWidthInches = width / 300.0;
                                // Scale is the target width in inches over the native width; 6
                                // inches for a 4 inch native width gives 1.5.
                                double currentScale = (double)targetCx / EmusPerInch / nativeWidthInches;
                                // With a 16 pt heading this gives 16 * 300 / 864 = 5.56, so with
                                // that font size the 1.0 cap below is what binds.
                                double headingScale = headingPoints * 300.0 / 864.0;
                                double maxScale = 1.0;
                                // The smallest of the page-fit scale, the heading-derived scale
                                // and 1.0 wins, so an image is never drawn larger than its 300 DPI
                                // size.
                                double allowedScale = Math.Min(currentScale, Math.Min(headingScale, maxScale));

                                // The image only ever shrinks; when the page-fit scale is already
                                // the smallest, the size stays as computed.
                                if (allowedScale < currentScale && allowedScale > 0)
                                {
                                    double scaleDown = allowedScale / currentScale;
                                    // Width and height are scaled by the same factor so the aspect
                                    // ratio holds; 1.5 reduced to 1.0 multiplies both by 0.667.
                                    targetCx = (long)(targetCx * scaleDown);
                                    cy = (long)(cy * scaleDown);
                                }
                            }
                        }
                        catch { /* Fallback to default sizing if style not found */ }

                        return (targetCx, cy);
                    }
                }
            }
            catch
            {
                // Fallback to 4:3 if decoding fails
            }

            // Codec failure or a zero dimension falls back to a 4:3 box at the target width.
            var fallbackCy = (long)(targetCx * 0.75);
            return (targetCx, fallbackCy);
        }

        private (long cx, long cy) CalculateTargetEmuFromPage(ImageSizeProfile profile)
        {
            var pageWidthTwips = _profile.PageLayout.PageWidth;
            var marginLeft = _profile.PageLayout.MarginLeft;
            var marginRight = _profile.PageLayout.MarginRight;

            // Page width and margins are in twips (1440 per inch); a 12240 wide page with 1440
            // margins leaves 9360 twips, i.e. 6.5 inches.
            double availTwips = pageWidthTwips - marginLeft - marginRight;
            double availInches = availTwips / 1440.0;
            double targetPercent = _profile.ImageSizes.Normal.WidthPercent;
            
            if (profile == ImageSizeProfile.Hero) targetPercent = _profile.ImageSizes.Hero.WidthPercent;
            else if (profile == ImageSizeProfile.Full) targetPercent = 1.0;

            var config = GetImageStyle(profile);
            // The width is at least 0.1 inch and at most the style's MaxWidthInches; Full uses the
            // Normal style's cap because GetImageStyle maps everything but Hero to Normal.
            long cx = (long)(Math.Min(Math.Max(0.1, availInches * targetPercent), config.MaxWidthInches) * EmusPerInch);
            // The 4:3 height here is only used by callers that have no real aspect ratio.
            long cy = (long)(cx * 0.75);

            return (cx, cy);
        }

        /// <summary>
        /// Creates paragraph properties for centering images with spacing
        /// </summary>
        private ParagraphProperties CreateImageParagraphProperties(ImageSizeProfile profile)
        {
            var style = GetImageStyle(profile);
            var paragraphProperties = new ParagraphProperties(
                new Justification { Val = GetJustification(style.Alignment) }
            );

            // Add spacing before and after
            if (style.SpaceBefore != null || style.SpaceAfter != null)
            {
                paragraphProperties.AppendChild(new SpacingBetweenLines
                {
                    Before = style.SpaceBefore?.ToString(),
                    After = style.SpaceAfter?.ToString()
                });
            }

            return paragraphProperties;
        }

        /// <summary>
        /// Gets image style configuration for profile
        /// </summary>
        private ImageSizeProfileDefinition.ImageSizeConfig GetImageStyle(ImageSizeProfile profile)
        {
            // Full and Normal share the Normal configuration for alignment, spacing and maximum
            // width.
            return profile == ImageSizeProfile.Hero
                ? _profile.ImageSizes.Hero
                : _profile.ImageSizes.Normal;
        }

        /// <summary>
        /// Calculates EMU size for SVG, preserving its native aspect ratio.
        /// Reads viewBox from SVG to compute aspect ratio. Targets a page fraction
        /// (65% of available width by default) and caps the height, keeping the aspect ratio.
        /// </summary>
        private (long cx, long cy) CalculateSvgSize(byte[] svgData, ImageSizeProfile profile)
        {
            // Hard height cap in inches
            const double MaxHeightInches = 7.5;

            try
            {
                var svgContent = Encoding.UTF8.GetString(svgData);
                
                // Parse viewBox for intrinsic dimensions
                var viewBoxMatch = Regex.Match(svgContent, @"viewBox\s*=\s*[\x22\x27]([\d.\s]+)[\x22\x27]", RegexOptions.IgnoreCase);
                var classMatch = Regex.Match(svgContent, @"class\s*=\s*[\x22\x27]([^\x22\x27]*)[\x22\x27]", RegexOptions.IgnoreCase);
                
                // Defaulting to standard chart ratio if attributes are missing
                double aspectRatio = 0.75; // Height/Width
                string chartClass = classMatch.Success ? classMatch.Groups[1].Value.ToLower() : "";
                
                if (viewBoxMatch.Success)
                {
                    var parts = viewBoxMatch.Groups[1].Value.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    // viewBox is "min-x min-y width height", so the third and fourth numbers give
                    // the size; a zero width is skipped to avoid dividing by zero.
                    if (parts.Length >= 4 && 
                        double.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var vb_width) && 
                        double.TryParse(parts[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var vb_height) &&
                        vb_width > 0)
                    {
                        aspectRatio = vb_height / vb_width;
                    }
                }

                var pageWidthTwips = _profile.PageLayout.PageWidth;
                var marginLeft = _profile.PageLayout.MarginLeft;
                var marginRight = _profile.PageLayout.MarginRight;

                double availTwips = pageWidthTwips - marginLeft - marginRight;
                double availInches = availTwips / 1440.0;

                // Fraction-of-page heuristic
                double targetPercent = 0.65;
                // Rules are checked in order: a pie or doughnut class wins over the aspect-ratio
                // rules, and both win over the size profile.
                if (chartClass.Contains("pie") || chartClass.Contains("doughnut"))
                {
                    targetPercent = 0.50;
                }
                else if (aspectRatio < 0.4)
                {
                    targetPercent = 0.85; // Flat bar chart
                }
                else if (aspectRatio > 1.5)
                {
                    targetPercent = 0.50; // Tall vertical chart
                }
                else if (profile == ImageSizeProfile.Hero)
                {
                    targetPercent = 0.75;
                }
                else if (profile == ImageSizeProfile.Full)
                {
                    targetPercent = 0.95;
                }

                // Compute width, then cap the height and shrink the width to keep the aspect ratio.
                long cx = (long)(Math.Max(0.1, availInches * targetPercent) * EmusPerInch);
                long cy = (long)(cx * aspectRatio);

                long maxCy = (long)(MaxHeightInches * EmusPerInch);
                // A tall SVG is clamped to 7.5 inches high and its width is reduced to match; at a
                // ratio of 2.0 a 3.25 inch width would give 6.5 inches, under the cap.
                if (cy > maxCy)
                {
                    cy = maxCy;
                    // aspectRatio is always positive here, because the default is 0.75 and a
                    // parsed value needs a positive width.
                    cx = (long)(cy / aspectRatio);
                }

                return (cx, cy);
            }
            catch
            {
                // Fallback to page-based sizing if SVG parsing fails
                return CalculateTargetEmuFromPage(profile);
            }
        }

        /// <summary>
        /// Creates the image drawing element with proper relationship ID
        /// </summary>
        private DW.Drawing CreateImageElement(string relationshipId, string altText, long widthEmus, long heightEmus)
        {
            return new DW.Drawing(
                new Inline(
                    new Extent() { Cx = widthEmus, Cy = heightEmus },
                    new EffectExtent()
                    {
                        LeftEdge = 0L,
                        TopEdge = 0L,
                        RightEdge = 0L,
                        BottomEdge = 0L
                    },
                    new DocProperties()
                    {
                        Id = GenerateUniqueId(),
                        Name = "Picture",
                        Description = altText
                    },
                    new Drawing.Wordprocessing.NonVisualGraphicFrameDrawingProperties(
                        new Drawing.GraphicFrameLocks() { NoChangeAspect = true }),
                    new Drawing.Graphic(
                        new Drawing.GraphicData(
                            new Drawing.Pictures.Picture(
                                new Drawing.Pictures.NonVisualPictureProperties(
                                    new Drawing.Pictures.NonVisualDrawingProperties() { Id = 0U, Name = $"Image.png" },
                                    new Drawing.Pictures.NonVisualPictureDrawingProperties()),
                                new Drawing.Pictures.BlipFill(
                                    new Drawing.Blip() { Embed = relationshipId },
                                    new Drawing.Stretch(
                                        new Drawing.FillRectangle() { })),
                                new Drawing.Pictures.ShapeProperties(
                                    new Drawing.Transform2D(
                                        new Drawing.Offset() { X = 0L, Y = 0L },
                                        new Drawing.Extents() { Cx = widthEmus, Cy = heightEmus }),
                                    new Drawing.PresetGeometry(
                                        new Drawing.AdjustValueList()
                                    )
                                    { Preset = Drawing.ShapeTypeValues.Rectangle }))
                            )
                        { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }
                    )
                )
                {
                    DistanceFromTop = 0U,
                    DistanceFromBottom = 0U,
                    DistanceFromLeft = 0U,
                    DistanceFromRight = 0U
                }
            );
        }

        /// <summary>
        /// Adds an empty paragraph for spacing
        /// </summary>
        private void AddEmptyParagraph()
        {
            var paragraph = new Paragraph();
            _body.AppendChild(paragraph);
        }

        /// <summary>
        /// Generates a unique ID for document elements
        /// </summary>
        private uint GenerateUniqueId()
        {
            // Not atomic; exporters running at the same time on several threads may hand out the
            // same ID.
            return _uniqueIdCounter++;
        }

        /// <summary>
        /// Dispose pattern implementation
        /// </summary>
        public void Dispose()
        {
            // Dispose saves again even after Save, so the file always ends up written; a second
            // Dispose does nothing.
            if (!_disposed)
            {
                Console.WriteLine($"[DocxExporter] Dispose() called");
                EnsureTrailingSectionProperties();
                if (_document != null)
                {
                    // Save all parts first
                    if (_document.MainDocumentPart != null)
                    {
                        Console.WriteLine($"[DocxExporter] Disposing: Saving MainDocumentPart...");
                        _document.MainDocumentPart.Document!.Save();
                    }

                    Console.WriteLine($"[DocxExporter] Disposing: Saving and disposing WordprocessingDocument...");
                    _document.Save();
                    // The document is disposed before the owned file stream, so the package is
                    // flushed before the file closes.
                    _document.Dispose();
                }

                _ownedStream?.Dispose();
                Console.WriteLine($"[DocxExporter] Dispose() completed");
                _disposed = true;
            }
        }

        #endregion

        /// <summary>
        /// FontSize is in half-points, so "16" means 8 pt text for headers and footers.
        /// </summary>
        internal static RunProperties GetMutedRunProperties()
        {
            return new RunProperties(
                new RunFonts
                {
                    Ascii = "Calibri",
                    HighAnsi = "Calibri"
                },
                new FontSize
                {
                    Val = "16"
                },
                new DW.Color
                {
                    Val = "595959"
                });
        }
    }
}
