/*
 * Turns an open WordprocessingML package into page sections of PDF blocks plus a heading list for
 * tables of contents, and lays blocks out in QuestPDF columns. Read loads styles, resolves the
 * default paragraph style, then walks the body once in order, closing a section at each
 * section-properties element and reading that section's headers and footers as it closes.
 * ReadParagraph turns each paragraph into a TOC field, an image or runs with a list marker, and
 * tables become rows of such paragraphs. Numbering counters and the heading list are shared state
 * that grows in reading order. RenderBlocks groups boxed paragraphs and keep-with-next chains at
 * render time.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;
using BelbeTo.Core.Services;

namespace BelbeTo.Core.Export;

/// <summary>
/// Reads the supported WordprocessingML subset into section-aware PDF blocks.
/// Styles, numbering and fields are resolved while reading so rendering only
/// has to emit QuestPDF content.
/// </summary>
internal sealed class DocxPdfLayout
{
    /// <summary>
    /// The package itself is kept for its core package properties and its custom properties part,
    /// which DOCPROPERTY fields read.
    /// </summary>
    private readonly WordprocessingDocument _document;
    private readonly MainDocumentPart _mainPart;
    /// <summary>
    /// Style ids with no value are skipped, and lookups ignore case, so "heading1" finds a style
    /// stored as "Heading1".
    /// </summary>
    private readonly Dictionary<string, Style> _styles;
    private readonly string? _defaultParagraphStyleId;
    /// <summary>
    /// Keyed by numbering instance id and zero-based level, each entry holds the last number handed
    /// out. It lives for the whole read, so numbering runs on across sections, tables and headers
    /// in reading order.
    /// </summary>
    private readonly Dictionary<(int NumberId, int Level), int> _numberingCounters = new();
    /// <summary>
    /// Captures the quoted picture after a \@ switch; for DATE \@ "yyyy-MM-dd" the group is
    /// yyyy-MM-dd.
    /// </summary>
    private static readonly Regex DateFormatSwitchPattern = new(@"\\@\s*""([^""]+)""", RegexOptions.Compiled);
    /// <summary>
    /// Captures the property name with or without quotes, but only its leading letters, digits and
    /// underscores: DOCPROPERTY "Title" gives Title, and a quoted name containing a space keeps
    /// only the part before the space.
    /// </summary>
    private static readonly Regex DocPropertyNamePattern = new(@"DOCPROPERTY\s+""?([A-Za-z0-9_]+)""?", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private DocxPdfLayout(WordprocessingDocument document)
    {
        _document = document;
        // The package is assumed to have a main document part; all reading below goes through it.
        _mainPart = document.MainDocumentPart!;
        _styles = _mainPart.StyleDefinitionsPart?.Styles?.Elements<Style>()
            .Where(style => !string.IsNullOrWhiteSpace(style.StyleId?.Value))
            .ToDictionary(style => style.StyleId!.Value!, StringComparer.OrdinalIgnoreCase)
            ?? new Dictionary<string, Style>(StringComparer.OrdinalIgnoreCase);
        // The first paragraph style flagged as default, or null when none is, in which case
        // unstyled paragraphs resolve to ResolvedPdfStyle.Default.
        _defaultParagraphStyleId = _styles.Values
            .FirstOrDefault(style => style.Type?.Value == StyleValues.Paragraph && style.Default?.Value == true)?.StyleId?.Value;
    }

    public ResolvedPdfStyle DefaultStyle { get; private set; } = ResolvedPdfStyle.Default;
    public List<DocxPdfSection> Sections { get; } = new();
    /// <summary>
    /// Filled in reading order by ReadParagraph; a TOC block is handed this list.
    /// </summary>
    public List<PdfTocEntry> Headings { get; } = new();

    /// <summary>
    /// The constructor loads styles, DefaultStyle is resolved from the default paragraph style with
    /// no direct properties, and then the whole body is read into Sections and Headings.
    /// </summary>
    public static DocxPdfLayout Read(WordprocessingDocument document)
    {
        var layout = new DocxPdfLayout(document);
        layout.DefaultStyle = layout.ResolveParagraphStyle(null, null);
        layout.ReadSections();
        return layout;
    }

    /// <summary>
    /// Walks the blocks with one shared index; the inner loops move that index past every block
    /// they absorb, so each block is rendered exactly once, alone, inside a shared box or inside a
    /// keep-together group.
    /// </summary>
    public static void RenderBlocks(ColumnDescriptor column, IReadOnlyList<PdfBlock> blocks)
    {
        for (var index = 0; index < blocks.Count; index++)
        {
            // Box grouping is tested first, so a boxed paragraph never starts a keep-with-next
            // group even when it carries that flag.
            if (blocks[index] is PdfParagraphBlock { BoxStyle: { } boxStyle } firstParagraph)
            {
                var group = new List<PdfParagraphBlock> { firstParagraph };
                // Only directly consecutive paragraphs with equal box styles join; any other block
                // or a different box ends the group, and the next boxed paragraph starts a new
                // one.
                while (index + 1 < blocks.Count
                    && blocks[index + 1] is PdfParagraphBlock next
                    && next.BoxStyle is { } nextBox
                    && nextBox.Equals(boxStyle))
                {
                    index++;
                    group.Add(next);
                }
                RenderBoxedParagraphGroup(column, group, boxStyle);
                continue;
            }

            if (!blocks[index].RequiresKeepWithNext)
            {
                blocks[index].Render(column);
                continue;
            }

            // A chain takes every following block up to and including the first one without the
            // flag: for A(keep), B(keep), C, D the group is A, B, C and D is rendered alone. A
            // chain that reaches the end of the list stops there.
            var groupedBlocks = new List<PdfBlock> { blocks[index] };
            while (index + 1 < blocks.Count)
            {
                index++;
                var block = blocks[index];
                groupedBlocks.Add(block);
                if (!block.RequiresKeepWithNext)
                {
                    break;
                }
            }

            // QuestPDF moves the whole group to the next page when less than 48 points remain at
            // this position.
            column.Item().EnsureSpace(48).Column(groupColumn =>
            {
                foreach (var block in groupedBlocks)
                {
                    block.Render(groupColumn);
                }
            });
        }
    }

    /// <summary>
    /// Draws one background and one border around the whole run of paragraphs with 6 points of
    /// padding; each paragraph renders with applyOwnBox false so the box is not drawn again per
    /// paragraph.
    /// </summary>
    private static void RenderBoxedParagraphGroup(
        ColumnDescriptor column,
        List<PdfParagraphBlock> group,
        PdfParagraphBoxStyle boxStyle)
    {
        var container = column.Item();
        // Background and border are each optional; a box style with neither still gets the
        // padding.
        if (!string.IsNullOrWhiteSpace(boxStyle.BackgroundColor))
        {
            container = container.Background(boxStyle.BackgroundColor!);
        }

        if (boxStyle.HasBorder)
        {
            container = container.BorderColor(boxStyle.BorderColor)
                .Border(boxStyle.BorderWidthPoints);
        }

        container.Padding(6).Column(innerColumn =>
        {
            foreach (var paragraph in group)
            {
                paragraph.Render(innerColumn, applyOwnBox: false);
            }
        });
    }

    /// <summary>
    /// Top-level body elements are read in order into a running block list, which is handed to a
    /// new section and replaced each time section properties appear.
    /// </summary>
    private void ReadSections()
    {
        var body = _mainPart.Document?.Body;
        // A document without a body still yields one section with no blocks.
        if (body is null)
        {
            Sections.Add(BuildSection(null));
            return;
        }

        var blocks = new List<PdfBlock>();
        // Carries a pending page break forward to the next block that is actually emitted.
        var startsNewPage = false;

        foreach (var element in body.Elements())
        {
            switch (element)
            {
                case Paragraph paragraph:
                    // A paragraph holding only a page break produces no block and just marks the
                    // next one; several such paragraphs in a row still give one page start,
                    // because the flag is only set again.
                    if (IsPageBreakOnlyParagraph(paragraph))
                    {
                        startsNewPage = true;
                        break;
                    }

                    blocks.Add(ReadParagraph(paragraph, startsNewPage));
                    // A break inside a paragraph that also has content is treated as coming after
                    // it, so the following block starts the new page.
                    startsNewPage = ContainsPageBreak(paragraph);

                    // Section properties inside a paragraph's properties end the section after
                    // that paragraph, so the paragraph belongs to the section it closes.
                    if (paragraph.ParagraphProperties?.GetFirstChild<SectionProperties>() is { } paragraphSectionProperties)
                    {
                        Sections.Add(BuildSection(paragraphSectionProperties, blocks));
                        blocks = new List<PdfBlock>();
                        startsNewPage = false;
                    }

                    break;

                case Table table:
                    blocks.Add(ReadTable(table, startsNewPage));
                    startsNewPage = false;
                    break;

                // The body's own section properties close a section with the blocks gathered since
                // the previous break.
                case SectionProperties sectionProperties:
                    Sections.Add(BuildSection(sectionProperties, blocks));
                    blocks = new List<PdfBlock>();
                    startsNewPage = false;
                    break;
            }
        }

        // Blocks after the last section properties get a section with default page settings, and a
        // body that produced no section gets one empty section, so Sections is never left empty.
        if (blocks.Count > 0 || Sections.Count == 0)
        {
            Sections.Add(BuildSection(null, blocks));
        }
    }

    /// <summary>
    /// With null section properties the section keeps DocxPdfSection's own defaults for size,
    /// margins, headers and footers.
    /// </summary>
    private DocxPdfSection BuildSection(SectionProperties? sectionProperties, List<PdfBlock>? blocks = null)
    {
        var section = new DocxPdfSection();
        if (blocks is not null)
        {
            section.Blocks.AddRange(blocks);
        }

        var pageSize = sectionProperties?.GetFirstChild<PageSize>();
        var margins = sectionProperties?.GetFirstChild<PageMargin>();

        // Width and height are only overwritten when they parse; 12240 twips becomes 612 points.
        if (ParseTwipsMeasure(pageSize?.Width) is { } width)
        {
            section.PageWidthPoints = TwipsToPoints(width);
        }
        if (ParseTwipsMeasure(pageSize?.Height) is { } height)
        {
            section.PageHeightPoints = TwipsToPoints(height);
        }

        if (margins is not null)
        {
            // Once a pgMar element exists, each side it leaves out falls back to 1440 twips, which
            // is 72 points.
            section.MarginTopPoints = TwipsToPoints(ParseTwipsMeasure(margins.Top) ?? 1440);
            section.MarginBottomPoints = TwipsToPoints(ParseTwipsMeasure(margins.Bottom) ?? 1440);
            section.MarginLeftPoints = TwipsToPoints(ParseTwipsMeasure(margins.Left) ?? 1440);
            section.MarginRightPoints = TwipsToPoints(ParseTwipsMeasure(margins.Right) ?? 1440);
        }

        // Only the element's presence is checked; its w:val is not read.
        section.TitlePageDifferent = sectionProperties?.GetFirstChild<TitlePage>() is not null;

        if (sectionProperties is not null)
        {
            foreach (var headerReference in sectionProperties.Elements<HeaderReference>())
            {
                var header = ReadHeaderPart(headerReference.Id?.Value);
                if (header is null)
                {
                    continue;
                }

                // Only "first" references fill the first-page slot; every other type, even-page
                // ones included, goes to the default slot, and a later reference of the same kind
                // replaces an earlier one.
                if (headerReference.Type?.Value == HeaderFooterValues.First)
                {
                    section.FirstPageHeader = header;
                }
                else
                {
                    section.DefaultHeader = header;
                }
            }

            foreach (var footerReference in sectionProperties.Elements<FooterReference>())
            {
                var footer = ReadFooterPart(footerReference.Id?.Value);
                if (footer is null)
                {
                    continue;
                }

                if (footerReference.Type?.Value == HeaderFooterValues.First)
                {
                    section.FirstPageFooter = footer;
                }
                else
                {
                    section.DefaultFooter = footer;
                }
            }
        }

        return section;
    }

    /// <summary>
    /// A plain integer is taken as twips; a decimal with a unit suffix is converted and rounded, so
    /// "12pt" gives 240 and "2.5cm" gives 2.5 × 1440 / 2.54 ≈ 1417.3, rounded to 1417. Blank input,
    /// an unknown unit or an unparsable number yields null.
    /// </summary>
    private static int? ParseTwipsMeasure(OpenXmlSimpleType? value)
    {
        var raw = value?.InnerText;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        if (int.TryParse(raw, out var twips))
        {
            return twips;
        }

        var match = Regex.Match(raw, @"^(-?[0-9]*\.?[0-9]+)\s*(mm|cm|in|pt|pc|pi)$", RegexOptions.IgnoreCase);
        if (!match.Success || !double.TryParse(
            match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
        {
            return null;
        }

        var unitSizeInTwips = match.Groups[2].Value.ToLowerInvariant() switch
        {
            "in" => 1440d,
            "pt" => 20d,    // 1 point = 20 twips
            "pc" or "pi" => 240d,
            "cm" => 1440d / 2.54d,
            "mm" => 1440d / 25.4d,
            _ => 1d
        };

        return (int)Math.Round(number * unitSizeInTwips);
    }

    /// <summary>
    /// Returns null when the id is empty, the relationship is not a header part or the part has no
    /// header root.
    /// </summary>
    private List<PdfBlock>? ReadHeaderPart(string? relationshipId)
    {
        if (string.IsNullOrEmpty(relationshipId)
            || _mainPart.GetPartById(relationshipId) is not HeaderPart part
            || part.Header is null)
        {
            return null;
        }

        return ReadHeaderFooterBlocks(part.Header);
    }

    /// <summary>
    /// Returns null on the same conditions as ReadHeaderPart, for footer relationships.
    /// </summary>
    private List<PdfBlock>? ReadFooterPart(string? relationshipId)
    {
        if (string.IsNullOrEmpty(relationshipId)
            || _mainPart.GetPartById(relationshipId) is not FooterPart part
            || part.Footer is null)
        {
            return null;
        }

        return ReadHeaderFooterBlocks(part.Footer);
    }

    /// <summary>
    /// Only top-level paragraphs and tables are read; page breaks here are not tracked and no
    /// page-break-before is passed.
    /// </summary>
    private List<PdfBlock> ReadHeaderFooterBlocks(OpenXmlElement headerOrFooter)
    {
        var blocks = new List<PdfBlock>();
        foreach (var element in headerOrFooter.Elements())
        {
            switch (element)
            {
                case Paragraph paragraph:
                    blocks.Add(ReadParagraph(paragraph, false));
                    break;
                case Table table:
                    blocks.Add(ReadTable(table, false));
                    break;
            }
        }
        return blocks;
    }

    /// <summary>
    /// Checks run in a fixed order: a TOC simple field wins, then the first DrawingML picture, then
    /// the first VML image, and only then text runs with a list marker. An image paragraph
    /// therefore drops its text, gets no marker and does not advance numbering counters.
    /// </summary>
    private PdfBlock ReadParagraph(Paragraph paragraph, bool pageBreakBefore)
    {
        var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
        // Any style id starting with "Heading" marks the block as a heading, even when no level
        // can be parsed from it.
        var isHeading = !string.IsNullOrWhiteSpace(styleId)
            && styleId.StartsWith("Heading", StringComparison.OrdinalIgnoreCase);
        var style = ResolveParagraphStyle(paragraph, paragraph.ParagraphProperties);
        var pagination = ResolvePagination(paragraph, pageBreakBefore);

        // Only simple fields that are direct children are checked; a TOC built from complex field
        // characters is read as ordinary runs.
        var tocField = paragraph.Elements<SimpleField>()
            .FirstOrDefault(field => (field.Instruction?.Value ?? string.Empty).TrimStart()
                .StartsWith("TOC", StringComparison.OrdinalIgnoreCase));
        if (tocField is not null)
        {
            return ReadTableOfContentsField(tocField, style, pagination);
        }

        var blip = paragraph.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().FirstOrDefault();
        if (blip is not null)
        {
            return ReadImage(paragraph, blip, style, pagination);
        }

        var vmlImage = paragraph.Descendants<DocumentFormat.OpenXml.Vml.ImageData>().FirstOrDefault();
        if (vmlImage is not null)
        {
            return ReadVmlImage(paragraph, vmlImage, style, pagination);
        }

        var runs = ReadRunsWithResolvedFieldValues(paragraph, style);
        // Numbering is resolved only for text paragraphs, which is the only place list counters
        // advance.
        var marker = ResolveNumbering(paragraph);

        string? bookmarkName = null;
        // Only headings whose level parses get a TOC entry and bookmark; the name uses the entry
        // count at that moment, so the first is pw_heading_0 and the next pw_heading_1, unique
        // across body, table cells and headers.
        if (isHeading && TryParseHeadingLevel(styleId!, out var level))
        {
            bookmarkName = $"pw_heading_{Headings.Count}";
            Headings.Add(new PdfTocEntry(paragraph.InnerText, level, bookmarkName));
        }

        return new PdfParagraphBlock(runs, style, marker, pagination, isHeading, bookmarkName);
    }

    /// <summary>
    /// Takes the digits after "Heading": "Heading2" gives 2, while "Heading10", "Heading0" and
    /// "HeadingTitle" return false.
    /// </summary>
    private static bool TryParseHeadingLevel(string styleId, out int level)
    {
        level = 0;
        if (!styleId.StartsWith("Heading", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return int.TryParse(styleId["Heading".Length..], out level) && level is >= 1 and <= 9;
    }

    /// <summary>
    /// Depth comes from the upper bound of a \o "a-b" switch, so \o "1-3" gives 3; without a
    /// single-digit switch it stays 3.
    /// </summary>
    private PdfBlock ReadTableOfContentsField(
        SimpleField field,
        ResolvedPdfStyle style,
        PdfPagination pagination)
    {
        var depth = 3;
        var switchesMatch = Regex.Match(
            field.Instruction?.Value ?? string.Empty,
            @"\\o\s*""(\d)-(\d)""");
        if (switchesMatch.Success && int.TryParse(switchesMatch.Groups[2].Value, out var parsedDepth))
        {
            depth = parsedDepth;
        }

        var levelStyles = new Dictionary<int, ResolvedPdfStyle>();
        // One style per level from TOC1 up to the depth, and at least level 1 when the switch
        // gives 0. A level whose TOC style resolves to ResolvedPdfStyle.Default, as an unknown id
        // does, uses the field paragraph's own style.
        for (var level = 1; level <= Math.Max(depth, 1); level++)
        {
            var resolved = ResolveStyleProperties($"TOC{level}");
            levelStyles[level] = resolved != ResolvedPdfStyle.Default ? resolved : style;
        }

        return new PdfTocBlock(Headings, depth, levelStyles, pagination);
    }

    /// <summary>
    /// Reads every run-level child of a paragraph and replaces simple and
    /// complex field codes with their values — page numbers, dates, document
    /// properties — instead of emitting the raw instruction text as paragraph
    /// text.
    /// </summary>
    private List<PdfRun> ReadRunsWithResolvedFieldValues(OpenXmlElement paragraph, ResolvedPdfStyle style)
    {
        var runs = new List<PdfRun>();
        // inComplexField is true between Begin and Separate while instruction text is gathered;
        // inResult is true from Separate to End of a resolved field and hides its cached result
        // runs.
        var inComplexField = false;
        var inResult = false;
        var instruction = new StringBuilder();
        RunProperties? instructionProperties = null;

        foreach (var child in paragraph.ChildElements)
        {
            // Children other than fields, hyperlinks and runs, such as bookmarks, add nothing.
            switch (child)
            {
                case SimpleField simpleField:
                {
                    // The field's first run supplies its formatting; a field without runs uses the
                    // paragraph style.
                    var run = simpleField.Descendants<Run>().FirstOrDefault();
                    var runStyle = ResolveRunStyle(style, run?.RunProperties);
                    var resolved = ResolveFieldValue(simpleField.Instruction?.Value, runStyle);
                    // An unsupported field keeps the result text Word stored for it.
                    resolved ??= string.IsNullOrEmpty(simpleField.InnerText)
                        ? null
                        : new PdfRun(simpleField.InnerText, runStyle, PdfFieldValueSource.Literal);
                    if (resolved is not null)
                    {
                        runs.Add(resolved);
                    }
                    break;
                }
                // A hyperlink's runs are read the same way as the paragraph's own runs.
                case Hyperlink hyperlink when !inResult:
                    runs.AddRange(ReadRunsWithResolvedFieldValues(hyperlink, style));
                    break;
                // Only the first field character of a run is examined; this case precedes the
                // other run cases so field-character runs always drive the state.
                case Run run when run.Elements<FieldChar>().FirstOrDefault() is { } fieldChar:
                    if (fieldChar.FieldCharType?.Value == FieldCharValues.Begin)
                    {
                        inComplexField = true;
                        inResult = false;
                        instruction.Clear();
                        // The Begin run's formatting is kept to style the resolved value later.
                        instructionProperties = run.RunProperties;
                    }
                    else if (fieldChar.FieldCharType?.Value == FieldCharValues.Separate)
                    {
                        inComplexField = false;
                        // The gathered instruction, such as " PAGE \* MERGEFORMAT ", is resolved
                        // here; a field that reaches End without a Separate resolves and emits
                        // nothing.
                        var resolved = ResolveFieldValue(instruction.ToString(), ResolveRunStyle(style, instructionProperties));
                        // An unsupported field resolves to null and keeps the result text Word
                        // stored for it.
                        inResult = resolved is not null;
                        if (resolved is not null)
                        {
                            runs.Add(resolved);
                        }
                    }
                    else if (fieldChar.FieldCharType?.Value == FieldCharValues.End)
                    {
                        inComplexField = false;
                        inResult = false;
                    }
                    break;
                // Runs between Begin and Separate contribute only their instruction text.
                case Run run when inComplexField:
                {
                    var code = run.Elements<FieldCode>().FirstOrDefault();
                    if (code is not null)
                    {
                        instruction.Append(code.Text);
                    }
                    break;
                }
                // Runs in the cached result part of a resolved field are skipped, so the value
                // resolved at Separate replaces the stale text Word stored there.
                case Run run when !inResult:
                {
                    // The run's inner text becomes one literal run; runs without text add nothing.
                    var text = run.InnerText;
                    if (!string.IsNullOrEmpty(text))
                    {
                        runs.Add(new PdfRun(text, ResolveRunStyle(style, run.RunProperties), PdfFieldValueSource.Literal));
                    }
                    break;
                }
            }
        }

        return runs;
    }

    /// <summary>
    /// Matches on the first word without case, so " page \* MERGEFORMAT" is treated as PAGE; blank
    /// instructions return null.
    /// </summary>
    private PdfRun? ResolveFieldValue(string? instruction, ResolvedPdfStyle style)
    {
        if (string.IsNullOrWhiteSpace(instruction))
        {
            return null;
        }

        var trimmed = instruction.Trim();
        var firstWord = trimmed.Split(new[] { ' ', '\t' })[0].ToUpperInvariant();

        switch (firstWord)
        {
            // PAGE and NUMPAGES yield an empty-text run marked only by its value source, since no
            // page number is known while reading.
            case "PAGE":
                return new PdfRun(string.Empty, style, PdfFieldValueSource.CurrentPageNumber);
            case "NUMPAGES":
                return new PdfRun(string.Empty, style, PdfFieldValueSource.TotalPageCount);
            // All four date fields are formatted from the current local time, not from any stored
            // date.
            case "DATE":
            case "SAVEDATE":
            case "PRINTDATE":
            case "CREATEDATE":
                return new PdfRun(FormatFieldDate(trimmed), style, PdfFieldValueSource.Literal);
            case "DOCPROPERTY":
                // A missing property still returns an empty run rather than null, so the field's
                // cached result text is dropped.
                return new PdfRun(ResolveDocProperty(trimmed) ?? string.Empty, style, PdfFieldValueSource.Literal);
            default:
                // Unsupported fields return null, and then keep the result text cached for them.
                return null;
        }
    }

    /// <summary>
    /// Uses the picture from a \@ switch or M/d/yyyy with the current culture; a picture .NET
    /// rejects with FormatException falls back to M/d/yyyy.
    /// </summary>
    private static string FormatFieldDate(string instruction)
    {
        var match = DateFormatSwitchPattern.Match(instruction);
        var format = match.Success ? match.Groups[1].Value : "M/d/yyyy";
        try
        {
            return DateTime.Now.ToString(format);
        }
        catch (FormatException)
        {
            return DateTime.Now.ToString("M/d/yyyy");
        }
    }

    /// <summary>
    /// Resolves <c>DOCPROPERTY "Name"</c> against the package's core
    /// properties for title, author and subject, or against the custom file
    /// properties part for any other name.
    /// </summary>
    private string? ResolveDocProperty(string instruction)
    {
        // No matching name returns null, which ResolveFieldValue turns into an empty run.
        var match = DocPropertyNamePattern.Match(instruction);
        if (!match.Success)
        {
            return null;
        }

        var propertyName = match.Groups[1].Value;
        // Built-in names match without case; "author" and "creator" both read the creator
        // property.
        string? value = propertyName.ToLowerInvariant() switch
        {
            "title" => _document.PackageProperties.Title,
            "author" or "creator" => _document.PackageProperties.Creator,
            "subject" => _document.PackageProperties.Subject,
            _ => ResolveCustomDocProperty(propertyName)
        };

        // An empty value is reported as null, the same as a missing one.
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// Finds a custom property by name without case and returns its text, or null when the part,
    /// its root or the name is absent.
    /// </summary>
    private string? ResolveCustomDocProperty(string propertyName)
    {
        var properties = _document.CustomFilePropertiesPart?.Properties;
        var property = properties?.Elements<DocumentFormat.OpenXml.CustomProperties.CustomDocumentProperty>()
            .FirstOrDefault(p => string.Equals(p.Name?.Value, propertyName, StringComparison.OrdinalIgnoreCase));
        return property?.InnerText;
    }

    private PdfBlock ReadImage(
        Paragraph paragraph,
        DocumentFormat.OpenXml.Drawing.Blip blip,
        ResolvedPdfStyle style,
        PdfPagination pagination)
    {
        // An empty embed id or a relationship that is not an image part gives an empty paragraph
        // block that keeps style and pagination, so page breaks still apply.
        var imageRelationshipId = blip.Embed?.Value;
        if (string.IsNullOrWhiteSpace(imageRelationshipId))
        {
            return new PdfParagraphBlock(new List<PdfRun>(), style, null, pagination, false, null);
        }
        // Relationship ids are local to a part, so a picture in a header or footer is looked up
        // through that part; the main part is the fallback when no owner is found.
        var owningPart = FindOwningPart(paragraph) ?? _mainPart;
        if (owningPart.GetPartById(imageRelationshipId) is not ImagePart imagePart)
        {
            return new PdfParagraphBlock(new List<PdfRun>(), style, null, pagination, false, null);
        }

        using var source = imagePart.GetStream();
        using var buffer = new MemoryStream();
        source.CopyTo(buffer);

        var extent = paragraph.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent>().FirstOrDefault();
        // Size comes from the first wp:extent in EMUs at 12700 per point: cx 5943600 gives 468
        // points. Without an extent the size is 468 by 270 points.
        var width = (extent?.Cx?.Value ?? 468L * 12_700L) / 12_700f;
        var height = (extent?.Cy?.Value ?? 270L * 12_700L) / 12_700f;

        return new PdfImageBlock(
            RasterizeIfSvg(buffer.ToArray(), imagePart.ContentType),
            width,
            height,
            style,
            pagination);
    }

    /// <summary>
    /// Embedded SVG images are converted to PNG before they are handed to the
    /// PDF. All other image bytes are returned untouched.
    /// </summary>
    private static byte[] RasterizeIfSvg(byte[] imageBytes, string contentType)
    {
        // Content type is compared without case; only image/svg+xml is converted.
        if (!string.Equals(contentType, "image/svg+xml", StringComparison.OrdinalIgnoreCase))
        {
            return imageBytes;
        }

        var png = SvgToPngConverter.ConvertSvgDataToPng(imageBytes, 300, 3000, 3000);
        // When conversion gives null the warning is logged and the original SVG bytes are returned
        // as they are.
        if (png is null)
        {
            LoggerFactory.Instance.Warn("[PDF_EXPORT] Failed to rasterize an embedded SVG image; it will be omitted from the PDF.");
            return imageBytes;
        }

        return png;
    }

    private PdfBlock ReadVmlImage(
        Paragraph paragraph,
        DocumentFormat.OpenXml.Vml.ImageData imageData,
        ResolvedPdfStyle style,
        PdfPagination pagination)
    {
        // Same flow as ReadImage, but the relationship comes from v:imagedata and the size from
        // its parent shape's style.
        var imageRelationshipId = imageData.RelationshipId?.Value;
        if (string.IsNullOrWhiteSpace(imageRelationshipId))
        {
            return new PdfParagraphBlock(new List<PdfRun>(), style, null, pagination, false, null);
        }

        var owningPart = FindOwningPart(paragraph) ?? _mainPart;
        if (owningPart.GetPartById(imageRelationshipId) is not ImagePart imagePart)
        {
            return new PdfParagraphBlock(new List<PdfRun>(), style, null, pagination, false, null);
        }

        using var source = imagePart.GetStream();
        using var buffer = new MemoryStream();
        source.CopyTo(buffer);

        // Only a v:shape that is the direct parent supplies a size; otherwise, or without usable
        // values, 468 by 270 points is used.
        var (width, height) = ResolveVmlShapeSizePoints((imageData.Parent as DocumentFormat.OpenXml.Vml.Shape)) ?? (468f, 270f);

        return new PdfImageBlock(
            RasterizeIfSvg(buffer.ToArray(), imagePart.ContentType),
            width,
            height,
            style,
            pagination);
    }

    /// <summary>
    /// "width:150pt;height:75.5pt" gives (150, 75.5); both values must be in pt, and any other unit
    /// or a missing one returns null.
    /// </summary>
    private static (float Width, float Height)? ResolveVmlShapeSizePoints(DocumentFormat.OpenXml.Vml.Shape? shape)
    {
        var styleValue = shape?.Style?.Value;
        if (string.IsNullOrWhiteSpace(styleValue))
        {
            return null;
        }

        var widthMatch = Regex.Match(styleValue, @"width:\s*([0-9.]+)pt", RegexOptions.IgnoreCase);
        var heightMatch = Regex.Match(styleValue, @"height:\s*([0-9.]+)pt", RegexOptions.IgnoreCase);
        if (widthMatch.Success && heightMatch.Success
            && float.TryParse(widthMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var width)
            && float.TryParse(heightMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var height))
        {
            return (width, height);
        }

        return null;
    }

    /// <summary>
    /// Climbs to the element's root: a header or footer root maps to its part and a document root
    /// to the main part, while a detached element or any other root gives null.
    /// </summary>
    private OpenXmlPart? FindOwningPart(OpenXmlElement element)
    {
        var partRoot = element.Ancestors().LastOrDefault() ?? element;
        return partRoot switch
        {
            Header header => header.HeaderPart,
            Footer footer => footer.FooterPart,
            DocumentFormat.OpenXml.Wordprocessing.Document => _mainPart,
            _ => null
        };
    }

    /// <summary>
    /// Each cell keeps only its direct paragraphs and its fill colour; nested tables and other cell
    /// content are not read. Borders come only from the table's own tblBorders.
    /// </summary>
    private PdfBlock ReadTable(Table table, bool pageBreakBefore)
    {
        var borders = ResolveTableBorders(table.GetFirstChild<TableProperties>()?.GetFirstChild<TableBorders>());
        var rows = table.Elements<TableRow>()
            .Select(row => new PdfTableRow(row.Elements<TableCell>().Select(cell =>
            {
                // A w:shd@w:fill value of "auto" means "use the renderer's
                // default" and has no defined color value.
                var fill = cell.TableCellProperties?.Shading?.Fill?.Value;
                // Other fills get one leading '#': "D9E2F3" becomes "#D9E2F3", and "#D9E2F3" stays
                // as is.
                var backgroundColor = string.IsNullOrWhiteSpace(fill) || fill == "auto"
                    ? null
                    : $"#{fill.TrimStart('#')}";
                // Cell paragraphs go through ReadParagraph, so headings in cells join Headings and
                // list items advance counters; they never get a page break before.
                var content = cell.Elements<Paragraph>().Select(paragraph => ReadParagraph(paragraph, false)).ToList();
                return new PdfTableCell(content, backgroundColor);
            }).ToList()))
            .ToList();

        return new PdfTableBlock(rows, borders, pageBreakBefore);
    }

    private static PdfTableBorderStyle ResolveTableBorders(TableBorders? borders)
    {
        if (borders is null)
        {
            // Without tblBorders every edge, outside and inside, is drawn black at 0.5 points.
            return new PdfTableBorderStyle("#000000", 0.5f, true, true, true, true, true, true);
        }

        // One colour and width serve all edges, taken from the first of top, bottom, left and
        // right that exists. With no top and a bottom of sz 12 colour FF0000, every edge uses
        // #FF0000 at 1.5 points, and the top is hidden because it is absent.
        var specified = new BorderType?[]
        {
            borders.TopBorder,
            borders.BottomBorder,
            borders.LeftBorder,
            borders.RightBorder
        }.FirstOrDefault(b => b is not null);

        return new PdfTableBorderStyle(
            ColorPdfHex(specified),
            WidthPoints(specified),
            IsVisible(borders.TopBorder),
            IsVisible(borders.BottomBorder),
            IsVisible(borders.LeftBorder),
            IsVisible(borders.RightBorder),
            IsVisible(borders.InsideHorizontalBorder),
            IsVisible(borders.InsideVerticalBorder));
    }

    /// <summary>
    /// A border is drawn only when it has a val that is neither nil nor none; a missing border or
    /// val is hidden.
    /// </summary>
    internal static bool IsVisible(BorderType? border)
    {
        return border?.Val?.Value is not null && border.Val.Value != BorderValues.Nil && border.Val.Value != BorderValues.None;
    }

    /// <summary>
    /// sz is in eighths of a point, so 4 gives 0.5 and 12 gives 1.5; no size gives 0.5.
    /// </summary>
    internal static float WidthPoints(BorderType? border)
    {
        return border?.Size?.Value is { } eighthsOfAPoint
            ? eighthsOfAPoint / 8f
            : 0.5f;
    }

    /// <summary>
    /// auto or blank colours become black; others get one leading '#'.
    /// </summary>
    internal static string ColorPdfHex(BorderType? border)
    {
        var value = border?.Color?.Value;
        return string.IsNullOrWhiteSpace(value) || value == "auto"
            ? "#000000"
            : $"#{value.TrimStart('#')}";
    }

    /// <summary>
    /// With null properties, as Read passes, the result is the default paragraph style's chain
    /// alone.
    /// </summary>
    private ResolvedPdfStyle ResolveParagraphStyle(Paragraph? paragraph, ParagraphProperties? directProperties)
    {
        // A paragraph without a style id takes the document's default paragraph style.
        var styleId = directProperties?.ParagraphStyleId?.Val?.Value ?? _defaultParagraphStyleId;
        return ResolveStyleProperties(styleId).ApplyParagraphProperties(directProperties);
    }

    /// <summary>
    /// Direct run properties are laid over the paragraph's resolved style.
    /// </summary>
    private ResolvedPdfStyle ResolveRunStyle(ResolvedPdfStyle paragraphStyle, RunProperties? runProperties)
    {
        return paragraphStyle.ApplyRunProperties(runProperties);
    }

    private ResolvedPdfStyle ResolveStyleProperties(string? styleId)
    {
        return ResolveStyleProperties(styleId, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The base style is resolved first and this style's run and paragraph properties applied
    /// after, so derived settings override inherited ones: Heading1 based on Normal gives Default,
    /// then Normal, then Heading1. In A based on B based on A, the second visit to A returns
    /// Default, ending the loop.
    /// </summary>
    private ResolvedPdfStyle ResolveStyleProperties(string? styleId, HashSet<string> visitedStyleIds)
    {
        if (string.IsNullOrWhiteSpace(styleId)
            || !_styles.TryGetValue(styleId, out var style)
            || !visitedStyleIds.Add(styleId))
        {
            return ResolvedPdfStyle.Default;
        }

        return ResolveStyleProperties(style.BasedOn?.Val?.Value, visitedStyleIds)
            .ApplyRunProperties(style.StyleRunProperties)
            .ApplyParagraphProperties(style.StyleParagraphProperties);
    }

    /// <summary>
    /// Follows numId to its num instance, then its abstract definition, then the level matching
    /// ilvl, which defaults to 0. A break anywhere in that chain returns null and leaves counters
    /// untouched.
    /// </summary>
    private PdfListMarker? ResolveNumbering(Paragraph paragraph)
    {
        var numbering = paragraph.ParagraphProperties?.NumberingProperties;
        var numberId = numbering?.NumberingId?.Val?.Value;
        var level = numbering?.NumberingLevelReference?.Val?.Value ?? 0;
        if (numberId is null)
        {
            return null;
        }

        var numberingPart = _mainPart.NumberingDefinitionsPart?.Numbering;
        var instance = numberingPart?.Elements<NumberingInstance>().FirstOrDefault(item => item.NumberID?.Value == numberId.Value);
        var abstractId = instance?.AbstractNumId?.Val?.Value;
        var definition = numberingPart?.Elements<AbstractNum>().FirstOrDefault(item => item.AbstractNumberId?.Value == abstractId);
        var levelDefinition = definition?.Elements<Level>().FirstOrDefault(item => item.LevelIndex?.Value == level);
        if (levelDefinition is null)
        {
            return null;
        }

        var isBullet = levelDefinition.NumberingFormat?.Val?.Value == NumberFormatValues.Bullet;
        var text = levelDefinition.LevelText?.Val?.Value ?? string.Empty;
        var key = (numberId.Value, level);
        // Counters are kept per numbering instance and level, and a deeper level starts again
        // when its parent advances.
        var ordinal = _numberingCounters.TryGetValue(key, out var current) ? current + 1 : 1;
        _numberingCounters[key] = ordinal;
        // For levels 0, 0, 1, 1, 0, 1 in one list the counters go (0)=1, (0)=2, (1)=1, (1)=2, then
        // (0)=3 removes level 1, so the last item restarts level 1 at 1. Keys use instance ids, so
        // two instances sharing an abstract definition count separately.
        foreach (var deeper in _numberingCounters.Keys.Where(item => item.NumberId == numberId.Value && item.Level > level).ToList())
        {
            _numberingCounters.Remove(deeper);
        }

        // Level text placeholders are one-based: level N is written as "%N+1". Each placeholder
        // takes its own level's count and format, so "%1.%2" under the second item gives "2.1".
        var markerText = isBullet
            ? text
            : Regex.Replace(text, "%([1-9])", placeholder =>
            {
                // '1' maps to level 0; a level with no counter yet counts as 1, and its format
                // comes from that level's definition.
                var placeholderLevel = placeholder.Groups[1].Value[0] - '1';
                return ListStyleFormatter.FormatOrderedNumber(
                    _numberingCounters.GetValueOrDefault((numberId.Value, placeholderLevel), 1),
                    definition!.Elements<Level>().FirstOrDefault(item => item.LevelIndex?.Value == placeholderLevel)?.NumberingFormat?.Val?.InnerText);
            });

        // Indents come from the level's own paragraph properties in twips; missing values default
        // to 720 and 360 twips, that is 36 and 18 points.
        return new PdfListMarker(
            markerText,
            level,
            ParseTwips(levelDefinition.PreviousParagraphProperties?.Indentation?.Left?.Value, 720),
            ParseTwips(levelDefinition.PreviousParagraphProperties?.Indentation?.Hanging?.Value, 360));
    }

    /// <summary>
    /// Twenty twips make a point, so 1440 twips is 72 points.
    /// </summary>
    private static float TwipsToPoints(uint twips) => twips / 20f;
    private static float TwipsToPoints(int twips) => twips / 20f;

    /// <summary>
    /// A value that does not parse uses the fallback, also converted from twips.
    /// </summary>
    private static float ParseTwips(string? twips, int fallback)
    {
        return float.TryParse(twips, out var value) ? value / 20f : fallback / 20f;
    }

    /// <summary>
    /// Looks for a page-type break anywhere below the paragraph, inside hyperlinks too; line and
    /// column breaks don't count.
    /// </summary>
    private static bool ContainsPageBreak(Paragraph paragraph)
    {
        return paragraph.Descendants<Break>().Any(item => item.Type?.Value == BreakValues.Page);
    }

    /// <summary>
    /// A break element has no text, so a paragraph whose runs hold nothing but the break qualifies;
    /// any text, picture or simple field disqualifies it.
    /// </summary>
    private static bool IsPageBreakOnlyParagraph(Paragraph paragraph)
    {
        return ContainsPageBreak(paragraph)
            && !paragraph.Elements<SimpleField>().Any()
            && !paragraph.Descendants<Run>().Any(run => !string.IsNullOrEmpty(run.InnerText)
                || run.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().Any()
                || run.Descendants<DocumentFormat.OpenXml.Vml.ImageData>().Any());
    }

    /// <summary>
    /// Each flag is set by its element's presence alone; the w:val on pageBreakBefore, keepLines or
    /// keepNext is not read. A break carried from ReadSections also sets page-break-before.
    /// </summary>
    private static PdfPagination ResolvePagination(Paragraph paragraph, bool pageBreakBefore)
    {
        var properties = paragraph.ParagraphProperties;
        return new PdfPagination(
            pageBreakBefore || properties?.PageBreakBefore is not null,
            properties?.KeepLines is not null,
            properties?.KeepNext is not null);
    }
}
