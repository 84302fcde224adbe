/*
 * Builds a reusable branding template from a Word document. Extract opens the source read-only and
 * looks for three things: a leading cover run, the first section that carries header/footer
 * references, and any Table of Contents building block. If none is found it returns an empty
 * result. Otherwise it creates an in-memory template package and copies the theme into it. It then
 * clones the cover blocks into the body and the header/footer parts into new parts, and ends the
 * body with a section-properties element that points at those new parts. Each cloned subtree goes
 * through the same steps: images are re-linked and deduplicated by SHA-256, referenced styles are
 * copied under PwBrand ids and rewritten, and placeholders are tokenized. One
 * BrandingCaptureContext carries the image map, manifests, placeholders and flags across all of
 * these passes.
 */
using BelbeTo.Core.Models.Formatting;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Security.Cryptography;
using System.Text;
using Blip = DocumentFormat.OpenXml.Drawing.Blip;
using ImageData = DocumentFormat.OpenXml.Vml.ImageData;

namespace BelbeTo.Core.Services.Branding;

/// <summary>
/// Extracts reusable document chrome branding from an existing Word document. Cover pages, running
/// headers/footers, branded table-of-contents styles (<c>TOCHeading</c>/<c>TOC1</c>..<c>TOC9</c>) and explicit
/// heading numbering are captured into a portable template package.
/// </summary>
public partial class BrandingExtractor
{
    /// <summary>
    /// Prefix put in front of every style id copied by RewriteStyleReferences. A source style
    /// "Title" becomes "PwBrandTitle" in the template.
    /// </summary>
    private const string BrandStylePrefix = "PwBrand";
    /// <summary>
    /// Multiplier for the bound on the basedOn resolution loop. The loop runs at most this value
    /// times the number of distinct referenced ids; with 3 referenced ids that is 30 dequeues.
    /// </summary>
    private const int MaxBasedOnChainDepth = 10;
    /// <summary>
    /// A paragraph with at least this many whitespace-separated words counts as body prose and ends
    /// the cover run.
    /// </summary>
    private const int ProseWordCountThreshold = 20;
    /// <summary>
    /// Upper word count for a short, bold paragraph that is treated as a body heading label rather
    /// than cover text.
    /// </summary>
    private const int UnstyledHeadingLabelMaxWords = 6;
    /// <summary>
    /// Cover detection stops collecting once this many top-level elements have been gathered, even
    /// if no break has been seen.
    /// </summary>
    private const int MaxCoverPageElements = 20;

    /// <summary>
    /// Style ids that end cover detection. Only Heading1 to Heading6 are listed, so Heading7 to
    /// Heading9 do not stop the run. The comparison ignores case.
    /// </summary>
    private static readonly HashSet<string> HeadingStopStyleIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "Heading1", "Heading2", "Heading3", "Heading4", "Heading5", "Heading6"
    };

    /// <summary>
    /// Captures branding from <paramref name="docxFilePath"/> into a self-contained template package. Never
    /// throws for "no chrome" — a document with no cover page, headers/footers, or table of contents yields an
    /// empty result. Throws <see cref="ArgumentNullException"/> for a blank path,
    /// <see cref="FileNotFoundException"/> for a missing file, and <see cref="InvalidOperationException"/> for any
    /// other unexpected failure.
    /// </summary>
    public BrandingCaptureResult Extract(string docxFilePath)
    {
        // Both argument checks run before the try block, so these exceptions reach the caller
        // unwrapped. Other failures are wrapped in InvalidOperationException.
        if (string.IsNullOrWhiteSpace(docxFilePath)) throw new ArgumentNullException(nameof(docxFilePath));
        if (!File.Exists(docxFilePath)) throw new FileNotFoundException($"Document not found: {docxFilePath}", docxFilePath);

        var sourceFileName = Path.GetFileName(docxFilePath);
        LoggerFactory.Instance.Debug($"[Branding] Extracting branding from '{sourceFileName}'.");

        try
        {
            // The source is opened read-only. Every element taken from it is deep-cloned before it
            // goes into the template, so the source tree is never modified.
            using var sourceDocument = WordprocessingDocument.Open(docxFilePath, isEditable: false);
            var sourceMainPart = sourceDocument.MainDocumentPart;
            // A package with no main part, document or body cannot hold chrome. It is logged and
            // treated the same as a document with nothing to capture.
            if (sourceMainPart?.Document?.Body == null)
            {
                LoggerFactory.Instance.Warn($"[Branding] '{sourceFileName}' has no main document body; skipping.");
                return BrandingCaptureResult.Empty(sourceFileName);
            }

            // This context object is shared by the cover, header/footer and placeholder passes.
            // Images seen in one pass are therefore reused in the next, and all placeholders land
            // in one list.
            var context = new BrandingCaptureContext(sourceDocument, sourceMainPart, sourceFileName);

            // --- Detection ---
            var coverBlocks = DetectCoverBlocks(sourceMainPart.Document.Body);

            // Only one section's header/footer references are used: the first section in document
            // order that has any.
            var (sectionHeaderRefs, sectionFooterRefs, sectionProperties) = FindDominantSection(sourceMainPart.Document.Body);
            var hasChrome = sectionHeaderRefs.Count > 0 || sectionFooterRefs.Count > 0;

            // A Table of Contents building block anywhere in the body, including inside nested
            // SDTs, makes the TOC styles and heading numbering eligible for capture.
            var hasTableOfContents = HasTableOfContentsBuildingBlock(sourceMainPart.Document.Body);

            if (coverBlocks.Count == 0 && !hasChrome && !hasTableOfContents)
            {
                LoggerFactory.Instance.Debug($"[Branding] No cover page, header/footer chrome, or table of contents detected in '{sourceFileName}'.");
                return BrandingCaptureResult.Empty(sourceFileName);
            }

            var definition = new BrandingDefinition { SourceDocumentFileName = sourceFileName };

            // The stream is declared outside the inner using block so it is still alive after the
            // package is disposed. Its bytes are read at the return statement.
            using var templateStream = new MemoryStream();
            // With autoSave set, disposing the package at the end of this block flushes all parts
            // into templateStream. ToArray is only called after the block closes, so it sees the
            // complete package.
            using (var templateDocument = WordprocessingDocument.Create(templateStream, WordprocessingDocumentType.Document, autoSave: true))
            {
                var templateMainPart = templateDocument.AddMainDocumentPart();
                templateMainPart.Document = new DocumentFormat.OpenXml.Wordprocessing.Document(new Body());

                // The theme is copied first so that theme colours and fonts used by the copied
                // styles resolve in the template.
                CopyThemeIfPresent(sourceMainPart, templateMainPart);

                // The cover must be captured before headers/footers. Cover blocks are appended to
                // the body first, and the section-properties element from CaptureHeaderFooter is
                // appended afterwards, which keeps it as the body's last child.
                if (coverBlocks.Count > 0)
                {
                    definition.CoverPage = CaptureCoverPage(context, templateMainPart, coverBlocks);
                    definition.HasCoverPage = true;
                }

                if (sectionHeaderRefs.Count > 0 || sectionFooterRefs.Count > 0)
                {
                    definition.HeaderFooter = CaptureHeaderFooter(context, templateMainPart, sectionHeaderRefs, sectionFooterRefs, sectionProperties);
                    definition.HasHeadersFooters = true;
                }

                // TOC styles and heading numbering are only captured when a TOC building block was
                // detected. A document with numbered headings but no TOC yields no heading
                // numbering.
                if (hasTableOfContents)
                {
                    CaptureTableOfContentsAndHeadingNumbering(context, templateMainPart, definition);
                }

                // The context's list object itself is assigned to the definition, so it already
                // holds every placeholder added by the tokenizing passes above.
                definition.Placeholders = context.Placeholders;
                templateMainPart.Document.Save();
            }

            // The cover and header/footer flags in the context are only read here, for this
            // summary log.
            LoggerFactory.Instance.Info($"[Branding] Captured branding from '{sourceFileName}': cover={context.CoverCaptured}, headerFooter={context.HeaderFooterCaptured}, tocStyle={definition.HasTableOfContentsStyle}, headingNumbering={definition.HasHeadingNumbering}, images={context.ImagesBySha256.Count}, placeholders={context.Placeholders.Count}.");

            // This runs after the inner using block has disposed the template document. The byte
            // array therefore contains the saved package rather than a partly written stream.
            return new BrandingCaptureResult
            {
                SourceDocumentFileName = sourceFileName,
                Definition = definition,
                TemplateBytes = templateStream.ToArray()
            };
        }
        catch (Exception ex) when (ex is not ArgumentNullException and not FileNotFoundException)
        {
            LoggerFactory.Instance.Error($"[Branding] Failed to extract branding from '{sourceFileName}'.", ex);
            throw new InvalidOperationException($"Failed to extract branding from '{sourceFileName}': {ex.Message}", ex);
        }
    }

    // --- Detection ------------------------------------------------------------------------------------------

    /// <summary>
    /// Finds the caller-drawn cover page: a leading <c>SdtBlock</c> from a Cover Pages gallery, or a small run of
    /// leading title-ish paragraphs/tables ending at a page break or a heading-styled paragraph.
    /// </summary>
    private static List<OpenXmlElement> DetectCoverBlocks(Body body)
    {
        // A gallery-based cover wins outright. The first top-level SDT whose docPartGallery value
        // is "Cover Pages" (case-insensitive) is returned alone, and no heuristic scan is done.
        var coverPageSdt = body.Elements<SdtBlock>().FirstOrDefault(sdt =>
            string.Equals(sdt.SdtProperties?.Descendants<DocPartGallery>().FirstOrDefault()?.Val?.Value, "Cover Pages", StringComparison.OrdinalIgnoreCase));
        if (coverPageSdt != null)
        {
            return [coverPageSdt];
        }

        // Title-ish run-at-top detection.
        var collected = new List<OpenXmlElement>();
        // The heuristic run is only kept if one of these flags is set. Otherwise an ordinary
        // opening paragraph of a plain document would be mistaken for a cover.
        var foundSubstantive = false;   // a Title-styled paragraph or an image — confirms the run is cover content
        var foundFrontMatter = false;   // a revision/version table — also plausible cover chrome

        // Only direct children of the body are scanned, in document order. Example: a Title-styled
        // paragraph, a subtitle, an image paragraph, then a paragraph with a page break returns
        // all four. The breaking paragraph is included, and foundSubstantive is true from the
        // Title style.
        foreach (var element in body.Elements())
        {
            // Any SDT block, including one that opens the document, stops the scan. If it is the
            // first element, nothing is collected and the result is empty.
            if (element is SdtBlock) break; // never capture body content wrapped in an SDT block
            if (collected.Count >= MaxCoverPageElements) break;

            if (element is Paragraph paragraph)
            {
                var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
                // This check runs before the break check, so a Heading1 paragraph that also
                // contains a page break is excluded from the cover.
                if (!string.IsNullOrEmpty(styleId) && HeadingStopStyleIds.Contains(styleId)) break; // a real heading ends the run without joining it

                // An explicit page or section break ends the cover; the breaking paragraph itself is included.
                if (ContainsExplicitPageOrSectionBreak(paragraph))
                {
                    // Unlike the other stop conditions, the paragraph carrying the page or section
                    // break is kept. Its section properties are part of the cover layout.
                    collected.Add(paragraph);
                    break;
                }

                // A page break recorded at the document's last rendering also ends the run.
                if (paragraph.Descendants<LastRenderedPageBreak>().Any()) break;

                // Requiring collected.Count > 0 means the first paragraph is never rejected as
                // prose, however long it is. Example: a Title paragraph, then "Introduction" in
                // bold, then a 25-word paragraph. "Introduction" is dropped as a body label,
                // leaving only the Title paragraph.
                if (collected.Count > 0 && LooksLikeBodyProseParagraph(paragraph))
                {
                    // Body prose ends the run; an unstyled heading label right before it belongs to the body, not the cover.
                    var previousCapturedParagraph = collected[^1] as Paragraph;
                    if (previousCapturedParagraph != null && LooksLikeUnstyledHeadingLabel(previousCapturedParagraph))
                    {
                        collected.RemoveAt(collected.Count - 1);
                    }
                    break;
                }

                // Any style id containing "Title", such as "Title" or "Subtitle", marks the run as
                // real cover content.
                if (!string.IsNullOrEmpty(styleId) && styleId.Contains("Title", StringComparison.OrdinalIgnoreCase))
                {
                    foundSubstantive = true;
                }
                // Both DrawingML blips and legacy VML image data count as images.
                if (paragraph.Descendants<Blip>().Any() || paragraph.Descendants<ImageData>().Any())
                {
                    foundSubstantive = true;
                }

                collected.Add(paragraph);
            }
            else if (element is Table table)
            {
                // A front-matter table sets its own flag, but tables are collected whether or not
                // they match.
                if (LooksLikeFrontMatterTable(table)) foundFrontMatter = true;
                collected.Add(table);
            }
            else if (element is SectionProperties)
            {
                // A body-level section-properties element is the body's trailing element, so the
                // scan ends there.
                break;
            }
        }

        // Without a Title-style paragraph, an image or a front-matter table, the collected
        // elements are discarded. A document that opens with plain paragraphs therefore has no
        // heuristic cover.
        if (!(foundSubstantive || foundFrontMatter))
        {
            return [];
        }

        return collected;
    }

    /// <summary>True if any <c>&lt;w:br w:type="page"/&gt;</c> appears in the paragraph, or it carries a section break.</summary>
    private static bool ContainsExplicitPageOrSectionBreak(Paragraph paragraph)
    {
        // Only page and section breaks count; column and text-wrapping breaks do not end the cover.
        return paragraph.ParagraphProperties?.SectionProperties != null || paragraph.Descendants<Break>().Any(b =>
            b.Type != null && b.Type.Value == BreakValues.Page);
    }

    /// <summary>
    /// Splitting with a null separator splits on any whitespace, and empty entries are dropped.
    /// "Project  Status\tReport" counts as 3 words, and null or blank text counts as 0.
    /// </summary>
    private static int CountWords(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        return text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
    }

    private static bool LooksLikeBodyProseParagraph(Paragraph paragraph)
    {
        // The word count comes from the paragraph's combined run text, so formatting and run
        // boundaries do not affect it.
        return CountWords(paragraph.InnerText) >= ProseWordCountThreshold;
    }

    /// <summary>
    /// Unstyled body-heading LABEL shape: short (≤ 6 words), no terminal sentence punctuation (a prose sentence
    /// is prose, not a label), and at least one directly bold run. Direct bold formatting keeps this as a body
    /// heading even though no real <c>Heading*</c> style is applied.
    /// </summary>
    private static bool LooksLikeUnstyledHeadingLabel(Paragraph paragraph)
    {
        // The text is trimmed first, so trailing spaces don't hide terminal punctuation and a
        // whitespace-only paragraph is rejected.
        var text = paragraph.InnerText?.Trim();
        if (string.IsNullOrEmpty(text)) return false;

        var words = CountWords(text);
        if (words == 0 || words > UnstyledHeadingLabelMaxWords) return false;
        // A trailing period, comma or semicolon marks sentence-like text. "Background:" or "Scope"
        // can still qualify as a label.
        if (text.EndsWith('.') || text.EndsWith(',') || text.EndsWith(';')) return false;

        // A bold element with no val attribute means bold is on, and an explicit false does not
        // count. Only direct run formatting is checked, not bold that comes from a style.
        return paragraph.Descendants<Run>().Any(run =>
            run.RunProperties?.Bold != null && (run.RunProperties.Bold.Val == null || run.RunProperties.Bold.Val.Value));
    }

    private static bool LooksLikeFrontMatterTable(Table table)
    {
        // Only the first row's text is tested, by substring and ignoring case. A header row
        // reading "Changes" matches through "Change".
        var firstRow = table.Descendants<TableRow>().FirstOrDefault();
        var text = firstRow?.InnerText ?? string.Empty;
        return text.Contains("Version", StringComparison.OrdinalIgnoreCase)
               || text.Contains("Revision", StringComparison.OrdinalIgnoreCase)
               || text.Contains("Change", StringComparison.OrdinalIgnoreCase)
               || text.Contains("History", StringComparison.OrdinalIgnoreCase)
               || text.Contains("Distribution", StringComparison.OrdinalIgnoreCase);
    }

    // --- Cover page capture --------------------------------------------------------------------------------

    private CoverPageCapture CaptureCoverPage(BrandingCaptureContext context, MainDocumentPart templateMainPart, List<OpenXmlElement> coverBlocks)
    {
        // The gallery case is recognised by shape alone: exactly one block that is an SDT, which
        // only the gallery branch of DetectCoverBlocks returns.
        var isBuildingBlockGallery = coverBlocks.Count == 1 && coverBlocks[0] is SdtBlock;
        var breakType = "page";

        var clonedBlocks = new List<OpenXmlElement>();
        foreach (var block in coverBlocks)
        {
            // Each block is deep-cloned so image ids and style ids can be rewritten without
            // touching the read-only source tree.
            var clone = block.CloneNode(true);
            // Cover images are resolved through the source main part and attached to the template
            // main part. No extra relationship is added, because the owner part is the main part
            // itself.
            RewireImages(context, context.SourceMainPart, templateMainPart, templateMainPart, clone);
            // Header/footer references in a cloned section break point at source parts the template lacks.
            foreach (var sectionReference in clone.Descendants<SectionProperties>()
                         .SelectMany(s => s.Elements<HeaderReference>().Cast<OpenXmlElement>().Concat(s.Elements<FooterReference>())).ToList())
            {
                // The references are collected into a list before removal so the tree is not
                // changed while its descendants are being enumerated.
                sectionReference.Remove();
            }
            clonedBlocks.Add(clone);
        }
        // Styles are rewritten across all cloned blocks in one call, so a style shared by several
        // blocks is copied once.
        RewriteStyleReferences(context, context.SourceMainPart, templateMainPart, clonedBlocks);
        // Tokenizing runs after style rewriting, on the clones that are about to be appended.
        TokenizeCapturedContent(context, clonedBlocks);

        foreach (var clonedBlock in clonedBlocks)
        {
            // Blocks are appended in their source order. They come before the section-properties
            // element that CaptureHeaderFooter adds later.
            templateMainPart.Document.Body!.AppendChild(clonedBlock);
        }

        // The fingerprint covers the original source blocks plus the hashes of all images
        // registered in the context at this point. Because the cover is captured first, those are
        // the cover's images.
        var fingerprint = ComputeFingerprint(coverBlocks, context.ImagesBySha256.Keys);
        context.CoverCaptured = true;

        return new CoverPageCapture
        {
            IsBuildingBlockGallery = isBuildingBlockGallery,
            Fingerprint = fingerprint,
            BlockCount = coverBlocks.Count,
            BreakType = breakType,
            Images = context.CoverImageManifest
        };
    }

    // --- Table-of-contents + explicit heading-numbering capture -------------------------------------------

    private static bool HasTableOfContentsBuildingBlock(Body body)
    {
        // Unlike cover detection, this searches all descendants, so a TOC building block nested
        // inside another SDT is also found.
        return body.Descendants<SdtBlock>().Any(sdt =>
            string.Equals(sdt.SdtProperties?.Descendants<DocPartGallery>().FirstOrDefault()?.Val?.Value, "Table of Contents", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Captures the document's <c>TOCHeading</c>/<c>TOC1</c>..<c>TOC9</c> styles and its <c>Heading1</c>..<c>Heading9</c>
    /// explicit <c>w:numbering</c> chain (<c>w:numPr</c> → <c>w:num</c> → <c>w:abstractNum</c>) so the template
    /// reproduces branded TOC styling and letter/number hierarchies without relying on field evaluation.
    /// </summary>
    private void CaptureTableOfContentsAndHeadingNumbering(BrandingCaptureContext context, MainDocumentPart templateMainPart, BrandingDefinition definition)
    {
        // Without a styles part there is neither TOC styling nor a heading style to lead to
        // numbering, so both captures are skipped.
        var sourceStyles = context.Source.MainDocumentPart?.StyleDefinitionsPart?.Styles;
        if (sourceStyles == null) return;

        definition.HasTableOfContentsStyle = CaptureTableOfContentsStyles(sourceStyles, templateMainPart);

        var sourceNumbering = context.Source.MainDocumentPart?.NumberingDefinitionsPart?.Numbering;
        var headingNumbering = FindHeadingNumbering(sourceStyles, sourceNumbering);
        if (headingNumbering == null) return;

        // The template package starts with no numbering part, so one is created here on first use.
        var templateNumberingPart = templateMainPart.NumberingDefinitionsPart ?? templateMainPart.AddNewPart<NumberingDefinitionsPart>();
        templateNumberingPart.Numbering ??= new Numbering();

        // The abstract definition is appended before the numbering instance. The w:numbering
        // schema places abstractNum elements before num elements. The source ids are kept
        // unchanged.
        templateNumberingPart.Numbering.AppendChild(headingNumbering.Value.abstractNum.CloneNode(true));
        templateNumberingPart.Numbering.AppendChild(headingNumbering.Value.numbering.CloneNode(true));
        templateNumberingPart.Numbering.Save();
        definition.HasHeadingNumbering = true;
    }

    /// <summary>
    /// Deep-copies <c>TOCHeading</c>/<c>TOC1</c>..<c>TOC9</c> and the <c>Hyperlink</c> style from the source
    /// <c>w:styles.xml</c> into the template. Existing template styles with the same id are preserved.
    /// Returns whether anything was copied.
    /// </summary>
    private static bool CaptureTableOfContentsStyles(Styles sourceStyles, MainDocumentPart templateMainPart)
    {
        // Ids are copied under their original names, not PwBrand names. The order of this array is
        // the order they are appended.
        var tocIds = new[] { "TOCHeading", "TOC1", "TOC2", "TOC3", "TOC4", "TOC5", "TOC6", "TOC7", "TOC8", "TOC9", "Hyperlink" };
        // Duplicate style ids that differ only in case would make ToDictionary throw. Extract then
        // reports that as an InvalidOperationException.
        var wanted = sourceStyles.Elements<Style>()
            .Where(s => !string.IsNullOrEmpty(s.StyleId?.Value))
            .ToDictionary(s => s.StyleId!.Value!, s => s, StringComparer.OrdinalIgnoreCase);

        var templateStyles = templateMainPart.StyleDefinitionsPart ?? templateMainPart.AddNewPart<StyleDefinitionsPart>();
        templateStyles.Styles ??= new Styles();

        var copiedAny = false;
        foreach (var id in tocIds)
        {
            if (!wanted.TryGetValue(id, out var style)) continue;
            // A style already in the template with the same id, compared ignoring case, is kept
            // and the source copy is skipped.
            if (templateStyles.Styles.Elements<Style>().Any(s => string.Equals(s.StyleId?.Value, id, StringComparison.OrdinalIgnoreCase))) continue;

            // The style is deep-cloned as-is. Its basedOn target is not followed or copied here.
            templateStyles.Styles.AppendChild(style.CloneNode(true));
            copiedAny = true;
        }

        if (copiedAny)
        {
            templateStyles.Styles.Save();
        }

        return copiedAny;
    }

    /// <summary>
    /// Finds the source document's heading numbering chain by walking <c>Heading1</c>→<c>Heading9</c> and
    /// returning the first whose <c>w:numPr</c> resolves to a real numbering instance with a real abstract level
    /// chain. Returns null if no heading numbering is defined at all.
    /// </summary>
    private static (int numId, NumberingInstance numbering, AbstractNum abstractNum)? FindHeadingNumbering(Styles sourceStyles, Numbering? sourceNumbering)
    {
        if (sourceNumbering == null) return null;

        // Levels are tried from Heading1 upwards. Example: Heading1 has no numPr and Heading2 has
        // numId 5, whose num element points to abstractNumId 2, which exists; the result is (5,
        // that num, abstractNum 2). If num 5 or abstractNum 2 were missing, Heading3 would be
        // tried next.
        for (var level = 1; level <= 9; level++)
        {
            var headingStyle = sourceStyles.Elements<Style>().FirstOrDefault(s =>
                string.Equals(s.StyleId?.Value, $"Heading{level}", StringComparison.OrdinalIgnoreCase));

            // Only numPr set directly in the heading style's own paragraph properties is read;
            // numbering inherited through basedOn is not.
            var numId = headingStyle?.StyleParagraphProperties?.GetFirstChild<NumberingProperties>()?.NumberingId?.Val?.Value;
            if (numId == null) continue;

            var numbering = sourceNumbering.Elements<NumberingInstance>().FirstOrDefault(n =>
                n.NumberID?.Value is { } id && id == numId);

            var abstractId = numbering?.GetFirstChild<AbstractNumId>()?.Val?.Value;
            var abstractNum = abstractId != null
                ? sourceNumbering.Elements<AbstractNum>().FirstOrDefault(a => a.AbstractNumberId?.Value is { } aid && aid == abstractId)
                : null;

            if (numbering != null && abstractNum != null)
            {
                return (numId.Value, numbering, abstractNum);
            }
        }

        return null;
    }

    // --- Header/footer capture -----------------------------------------------------------------------------

    private static (List<HeaderReference> headers, List<FooterReference> footers, SectionProperties? section) FindDominantSection(Body body)
    {
        // Descendants yields section-properties elements in document order: those inside
        // paragraphs first, then the body's final one last.
        var sections = body.Descendants<SectionProperties>().ToList();
        if (sections.Count == 0)
        {
            return ([], [], null);
        }

        // Example: a body where only the final section has header references returns that section.
        // If the first paragraph-level section has a footer reference, that section is returned
        // instead.
        foreach (var section in sections)
        {
            var headers = section.Elements<HeaderReference>().ToList();
            var footers = section.Elements<FooterReference>().ToList();
            if (headers.Count > 0 || footers.Count > 0)
            {
                return (headers, footers, section);
            }
        }

        // With no references anywhere, the first section is still returned. Extract then sees no
        // chrome from this source.
        return ([], [], sections[0]);
    }

    private HeaderFooterCapture CaptureHeaderFooter(BrandingCaptureContext context, MainDocumentPart templateMainPart, List<HeaderReference> headerRefs, List<FooterReference> footerRefs, SectionProperties? sectionProperties)
    {
        // The title-page flag comes from the chosen section. The even/odd flag is document-wide
        // and comes from the settings part.
        var capture = new HeaderFooterCapture
        {
            TitlePageDifferent = sectionProperties?.GetFirstChild<TitlePage>() != null,
            EvenOddDifferent = context.Source.MainDocumentPart?.DocumentSettingsPart?.Settings?.Elements<EvenAndOddHeaders>().Any() == true
        };

        var pageMargin = sectionProperties?.GetFirstChild<PageMargin>();
        if (pageMargin != null)
        {
            // 720 twips is half an inch (1440 twips per inch). It is used when the margin element
            // exists but omits the header or footer distance.
            capture.HeaderDistanceTwips = (int)(pageMargin.Header?.Value ?? 720u);
            capture.FooterDistanceTwips = (int)(pageMargin.Footer?.Value ?? 720u);
        }

        var newHeaderRefs = new List<HeaderReference>();
        var newFooterRefs = new List<FooterReference>();

        foreach (var headerRef in headerRefs)
        {
            // Header relationship ids belong to the source main part, so they are resolved there.
            // A missing id, or one pointing at a non-header part, skips that reference entirely.
            var sourcePart = ResolvePart<HeaderPart>(context.SourceMainPart, headerRef.Id?.Value);
            if (sourcePart?.Header == null) continue;

            // Presence is marked only after the part has resolved, so a reference with no content
            // does not set a flag.
            MarkPresence(capture, headerRef.Type?.Value, isHeader: true);

            var newPart = templateMainPart.AddNewPart<HeaderPart>();
            var clone = (DocumentFormat.OpenXml.Wordprocessing.Header)sourcePart.Header.CloneNode(true);
            // Header images are related to the header part, so they are resolved against the
            // source header part and re-linked through the new template header part.
            RewireImages(context, sourcePart, templateMainPart, newPart, clone);
            // The clone is attached to the new part before styles are rewritten and it is saved.
            // The later steps edit the same element object that the part now owns.
            newPart.Header = clone;
            RewriteStyleReferences(context, sourcePart, templateMainPart, new List<OpenXmlElement> { clone });
            TokenizeCapturedContent(context, new List<OpenXmlElement> { clone });
            newPart.Header.Save();

            // A missing type is written as Default, matching WordprocessingML's default for a
            // reference without a type.
            newHeaderRefs.Add(new HeaderReference
            {
                Type = headerRef.Type?.Value ?? HeaderFooterValues.Default,
                Id = templateMainPart.GetIdOfPart(newPart)
            });
        }

        foreach (var footerRef in footerRefs)
        {
            // Footers go through the same steps as headers, resolving against the source main part
            // and their own footer part.
            var sourcePart = ResolvePart<FooterPart>(context.SourceMainPart, footerRef.Id?.Value);
            if (sourcePart?.Footer == null) continue;

            MarkPresence(capture, footerRef.Type?.Value, isHeader: false);

            var newPart = templateMainPart.AddNewPart<FooterPart>();
            var clone = (DocumentFormat.OpenXml.Wordprocessing.Footer)sourcePart.Footer.CloneNode(true);
            RewireImages(context, sourcePart, templateMainPart, newPart, clone);
            newPart.Footer = clone;
            RewriteStyleReferences(context, sourcePart, templateMainPart, new List<OpenXmlElement> { clone });
            TokenizeCapturedContent(context, new List<OpenXmlElement> { clone });
            newPart.Footer.Save();

            newFooterRefs.Add(new FooterReference
            {
                Type = footerRef.Type?.Value ?? HeaderFooterValues.Default,
                Id = templateMainPart.GetIdOfPart(newPart)
            });
        }

        // Build the template skeleton's final sectPr with the captured references.
        var templateSectionProperties = new SectionProperties();
        // All header references are appended before footer references, and titlePg comes last.
        foreach (var headerReference in newHeaderRefs)
        {
            templateSectionProperties.AppendChild(headerReference.CloneNode(true));
        }
        foreach (var footerReference in newFooterRefs)
        {
            templateSectionProperties.AppendChild(footerReference.CloneNode(true));
        }
        if (capture.TitlePageDifferent)
        {
            templateSectionProperties.AppendChild(new TitlePage());
        }
        // This is appended after any cover blocks, so it stays the body's last child and acts as
        // the template's final section properties.
        templateMainPart.Document.Body!.AppendChild(templateSectionProperties);

        // The fingerprint hashes the source reference elements themselves with their r:id removed.
        // It also includes every image hash registered so far, which covers cover images too when
        // a cover was captured first.
        capture.Fingerprint = ComputeFingerprint(headerRefs.Cast<OpenXmlElement>().Concat(footerRefs), context.ImagesBySha256.Keys);
        capture.Images = context.HeaderFooterImageManifest;
        context.HeaderFooterCaptured = true;

        return capture;
    }

    private static T? ResolvePart<T>(MainDocumentPart mainPart, string? relationshipId) where T : OpenXmlPart
        => !string.IsNullOrEmpty(relationshipId) && mainPart.TryGetPartById(relationshipId, out var part) ? part as T : null;

    private static void MarkPresence(HeaderFooterCapture capture, HeaderFooterValues? type, bool isHeader)
    {
        // A null type or any value other than First or Even is recorded as the default header or
        // footer.
        if (type == HeaderFooterValues.First)
        {
            if (isHeader) capture.HasFirstPageHeader = true; else capture.HasFirstPageFooter = true;
        }
        else if (type == HeaderFooterValues.Even)
        {
            if (isHeader) capture.HasEvenPageHeader = true; else capture.HasEvenPageFooter = true;
        }
        else
        {
            if (isHeader) capture.HasDefaultHeader = true; else capture.HasDefaultFooter = true;
        }
    }

    // --- Part wiring, style rewrite, image dedup -----------------------------------------------------------

    private void RewireImages(BrandingCaptureContext context, OpenXmlPart sourceOwnerPart, MainDocumentPart templateMainPart, OpenXmlPart templateOwnerPart, OpenXmlElement clonedContent)
    {
        // The root element decides which manifest an image is listed in: a header or footer root
        // uses the header/footer manifest, and anything else uses the cover manifest.
        var isHeaderFooter = clonedContent is DocumentFormat.OpenXml.Wordprocessing.Header || clonedContent is DocumentFormat.OpenXml.Wordprocessing.Footer;

        foreach (var blip in clonedContent.Descendants<Blip>().ToList())
        {
            var embedId = blip.Embed?.Value;
            if (string.IsNullOrEmpty(embedId)) continue;

            // Relationship ids in the clone are still the source ids, so they are looked up on the
            // part that owned the source content. Targets that are not images are skipped.
            if (sourceOwnerPart.GetPartById(embedId) is not ImagePart sourceImagePart) continue;

            var (templateImageRelId, manifestEntry) = context.GetOrAddImage(sourceImagePart, templateMainPart, templateOwnerPart);
            // The clone's reference is switched to the relationship id that the template owner
            // part uses for the shared image.
            blip.Embed = templateImageRelId;

            var manifest = isHeaderFooter ? context.HeaderFooterImageManifest : context.CoverImageManifest;
            // The manifest holds each image hash once, even when the same picture appears several
            // times in the same chrome.
            if (!manifest.Any(m => m.Sha256 == manifestEntry.Sha256))
            {
                manifest.Add(manifestEntry);
            }
        }

        // Legacy VML images (rare in a modern template, but handle defensively).
        foreach (var imageData in clonedContent.Descendants<ImageData>().ToList())
        {
            var relId = imageData.RelationshipId?.Value;
            if (string.IsNullOrEmpty(relId)) continue;

            if (sourceOwnerPart.GetPartById(relId) is not ImagePart sourceImagePart) continue;

            var (templateImageRelId, manifestEntry) = context.GetOrAddImage(sourceImagePart, templateMainPart, templateOwnerPart);
            imageData.RelationshipId = templateImageRelId;

            var manifest = isHeaderFooter ? context.HeaderFooterImageManifest : context.CoverImageManifest;
            if (!manifest.Any(m => m.Sha256 == manifestEntry.Sha256))
            {
                manifest.Add(manifestEntry);
            }
        }
    }

    /// <summary>
    /// Copies the source theme part into the template, if one exists.
    /// </summary>
    private static void CopyThemeIfPresent(MainDocumentPart sourceMainPart, MainDocumentPart templateMainPart)
    {
        // When the source has no theme part, the template has none either.
        if (sourceMainPart.ThemePart == null) return;

        var templateThemePart = templateMainPart.AddNewPart<ThemePart>();
        // The theme is deep-cloned so the template owns its own copy of the DrawingML tree.
        templateThemePart.Theme = (DocumentFormat.OpenXml.Drawing.Theme)sourceMainPart.ThemePart.Theme.CloneNode(true);
        templateThemePart.Theme.Save();
    }

    /// <summary>
    /// Walks the cloned subtree's referenced style ids, copies each referenced style (plus its
    /// <c>w:basedOn</c> chain, bounded by <see cref="MaxBasedOnChainDepth"/>) into the template's own
    /// <c>w:styles.xml</c> under a <c>PwBrand*</c> id, then rewrites every
    /// <c>w:pStyle</c>/<c>w:rStyle</c>/<c>w:tblStyle</c> <c>w:val</c> in the cloned subtree to match.
    /// </summary>
    private void RewriteStyleReferences(BrandingCaptureContext context, OpenXmlPart sourcePart, MainDocumentPart templateMainPart, List<OpenXmlElement> clonedRoots)
    {
        // Styles always come from the source main part's styles, even when the cloned content came
        // from a header or footer part.
        var sourceStyles = context.Source.MainDocumentPart?.StyleDefinitionsPart?.Styles;
        if (sourceStyles == null) return;

        // 1. Collect every referenced style id across the cloned subtree.
        var referencedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in clonedRoots)
        {
            foreach (var pStyle in root.Descendants<ParagraphStyleId>())
            {
                if (!string.IsNullOrEmpty(pStyle.Val?.Value)) referencedIds.Add(pStyle.Val.Value!);
            }
            foreach (var rStyle in root.Descendants<RunStyle>())
            {
                if (!string.IsNullOrEmpty(rStyle.Val?.Value)) referencedIds.Add(rStyle.Val.Value!);
            }
            foreach (var tblStyle in root.Descendants<TableStyle>())
            {
                if (!string.IsNullOrEmpty(tblStyle.Val?.Value)) referencedIds.Add(tblStyle.Val.Value!);
            }
        }

        // With no pStyle, rStyle or tblStyle anywhere in the clones, no styles part is created.
        if (referencedIds.Count == 0) return;

        // 2. Resolve each referenced style plus its basedOn chain against the source styles part.
        var sourceStylesById = sourceStyles.Elements<Style>()
            .Where(s => !string.IsNullOrEmpty(s.StyleId?.Value))
            .ToDictionary(s => s.StyleId!.Value!, s => s, StringComparer.OrdinalIgnoreCase);
        var resolved = new Dictionary<string, Style>(StringComparer.OrdinalIgnoreCase);
        // The queue walks referenced ids and then their basedOn parents breadth-first. Example: a
        // cover that references "Subtitle", which is based on "Normal", resolves both.
        var idsToResolve = new Queue<string>(referencedIds);
        var safety = 0;
        while (idsToResolve.Count > 0 && safety < MaxBasedOnChainDepth * Math.Max(1, referencedIds.Count))
        {
            safety++;
            var id = idsToResolve.Dequeue();
            // An id that was already resolved is skipped. Because of this, a basedOn cycle
            // terminates instead of looping.
            if (resolved.ContainsKey(id)) continue;

            // Ids missing from the source styles part are not resolved, and references to them
            // stay unchanged.
            if (!sourceStylesById.TryGetValue(id, out var sourceStyle)) continue;

            resolved[id] = sourceStyle;

            var basedOnId = sourceStyle.BasedOn?.Val?.Value;
            if (!string.IsNullOrEmpty(basedOnId) && !resolved.ContainsKey(basedOnId))
            {
                idsToResolve.Enqueue(basedOnId);
            }
        }

        // A referenced style id with no matching entry in the source styles part is left as-is.

        if (resolved.Count == 0) return; // nothing needed the template styles part — skip it entirely

        // 3. Clone into the template under PwBrand* ids.
        var idMap = resolved.Keys.ToDictionary(id => id, id => context.GetOrCreateBrandStyleName(id), StringComparer.OrdinalIgnoreCase);

        var templateStyles = templateMainPart.StyleDefinitionsPart ?? templateMainPart.AddNewPart<StyleDefinitionsPart>();
        templateStyles.Styles ??= new Styles();

        foreach (var (originalId, sourceStyle) in resolved)
        {
            var newId = idMap[originalId];
            // A style already added to the template under the same new id, for example by an
            // earlier pass, is not added twice.
            if (templateStyles.Styles.Elements<Style>().Any(s => s.StyleId?.Value == newId)) continue;

            var clone = (Style)sourceStyle.CloneNode(true);
            clone.StyleId = newId;
            // The display name is set to the new id as well.
            if (clone.StyleName != null) clone.StyleName.Val = newId;

            var basedOnId = clone.BasedOn?.Val?.Value;
            // A parent that was resolved is pointed at its PwBrand copy. A parent that was not
            // resolved is removed, so the copy never refers to a style the template lacks.
            if (!string.IsNullOrEmpty(basedOnId) && idMap.TryGetValue(basedOnId, out var newBasedOnId))
            {
                clone.BasedOn!.Val = newBasedOnId;
            }
            else if (clone.BasedOn != null)
            {
                clone.BasedOn.Remove();
            }

            templateStyles.Styles.AppendChild(clone);
        }

        // Saved once, after every resolved style has been appended.
        templateStyles.Styles.Save();

        // 4. Rewrite references in the cloned subtree.
        foreach (var root in clonedRoots)
        {
            foreach (var pStyle in root.Descendants<ParagraphStyleId>())
            {
                if (pStyle.Val?.Value != null && idMap.TryGetValue(pStyle.Val.Value, out var newId)) pStyle.Val = newId;
            }
            foreach (var rStyle in root.Descendants<RunStyle>())
            {
                if (rStyle.Val?.Value != null && idMap.TryGetValue(rStyle.Val.Value, out var newId)) rStyle.Val = newId;
            }
            foreach (var tblStyle in root.Descendants<TableStyle>())
            {
                if (tblStyle.Val?.Value != null && idMap.TryGetValue(tblStyle.Val.Value, out var newId)) tblStyle.Val = newId;
            }
        }
    }

    /// <summary>
    /// Walks every cloned paragraph (cover or header/footer) and tokenizes detected placeholders in place.
    /// </summary>
    private void TokenizeCapturedContent(BrandingCaptureContext context, List<OpenXmlElement> clonedRoots)
    {
        var tokenizer = new PlaceholderTokenizer(context);
        foreach (var root in clonedRoots)
        {
            // The paragraphs are snapshotted first so that the tokenizer's in-place edits do not
            // disturb the enumeration.
            foreach (var paragraph in root.Descendants<Paragraph>().ToList())
            {
                tokenizer.TokenizeParagraph(paragraph);
            }
        }
    }

    // --- Fingerprinting ------------------------------------------------------------------------------------

    private static string ComputeFingerprint(IEnumerable<OpenXmlElement> elements, IEnumerable<string> imageHashes)
    {
        using var sha = SHA256.Create();
        var builder = new StringBuilder();
        // Each element's outer XML is appended in the given order, so the order of the elements
        // affects the fingerprint.
        foreach (var element in elements)
        {
            builder.Append(NormalizeXmlForFingerprint(element.OuterXml));
        }
        // The image hashes are sorted ordinally, so the order in which images were registered does
        // not change the result.
        foreach (var hash in imageHashes.OrderBy(h => h, StringComparer.Ordinal))
        {
            builder.Append('|').Append(hash);
        }

        var bytes = Encoding.UTF8.GetBytes(builder.ToString());
        // The result is the 64-character uppercase hex form of the SHA-256 digest.
        return Convert.ToHexString(sha.ComputeHash(bytes));
    }

    private static string NormalizeXmlForFingerprint(string xml)
    {
        // Strip relationship IDs (r:embed/r:id) so re-ordering relationships doesn't change the fingerprint.
        return System.Text.RegularExpressions.Regex.Replace(xml, @"r:(id|embed)=""[^""]*""", string.Empty);
    }

    /// <summary>
    /// Mutable state shared by one Extract call. It holds the source handles, the capture flags,
    /// the image map keyed by content hash, the per-area image manifests and the placeholder list.
    /// </summary>
    internal sealed class BrandingCaptureContext
    {
        private readonly Dictionary<string, int> _brandStyleSequence = new(StringComparer.OrdinalIgnoreCase);

        public BrandingCaptureContext(WordprocessingDocument source, MainDocumentPart sourceMainPart, string sourceFileName)
        {
            Source = source;
            SourceMainPart = sourceMainPart;
            SourceFileName = sourceFileName;
        }

        public WordprocessingDocument Source { get; }
        public MainDocumentPart SourceMainPart { get; }
        public string SourceFileName { get; }

        public bool CoverCaptured { get; set; }
        public bool HeaderFooterCaptured { get; set; }

        /// <summary>
        /// The keys are uppercase hex SHA-256 strings of the image bytes. Each value is the single
        /// template image part created for those bytes under the template main part.
        /// </summary>
        public Dictionary<string, ImagePart> ImagesBySha256 { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<BrandingImageManifestEntry> CoverImageManifest { get; } = [];
        public List<BrandingImageManifestEntry> HeaderFooterImageManifest { get; } = [];
        public List<PlaceholderDefinition> Placeholders { get; } = [];

        public (string relationshipId, BrandingImageManifestEntry entry) GetOrAddImage(ImagePart sourceImagePart, MainDocumentPart templateMainPart, OpenXmlPart templateOwnerPart)
        {
            // The source image is read fully into memory. The same bytes are used to compute the
            // hash and, for a new image, to feed the new part.
            using var stream = sourceImagePart.GetStream(FileMode.Open, FileAccess.Read);
            using var sha = SHA256.Create();
            var memStream = new MemoryStream();
            stream.CopyTo(memStream);
            memStream.Position = 0;
            var hash = Convert.ToHexString(sha.ComputeHash(memStream.ToArray()));

            // Identical bytes always map to one template image part. A logo used on the cover, in
            // a header and in a footer is stored once.
            if (!ImagesBySha256.TryGetValue(hash, out var templateImagePart))
            {
                memStream.Position = 0;
                // New image parts are always created under the template main part, which gives the
                // main part a relationship to them.
                templateImagePart = templateMainPart.AddImagePart(sourceImagePart.ContentType);
                templateImagePart.FeedData(memStream);
                ImagesBySha256[hash] = templateImagePart;
            }

            // A header/footer part needs its own relationship to the shared image part.
            if (!ReferenceEquals(templateOwnerPart, templateMainPart) && !templateOwnerPart.Parts.Any(p => ReferenceEquals(p.OpenXmlPart, templateImagePart)))
            {
                templateOwnerPart.AddPart(templateImagePart);
            }

            // The id returned is the owner's own relationship id, which is the one valid inside
            // that owner's XML.
            var relationshipId = templateOwnerPart.GetIdOfPart(templateImagePart);
            var entry = new BrandingImageManifestEntry
            {
                FileName = Path.GetFileName(templateImagePart.Uri.ToString()),
                ContentType = sourceImagePart.ContentType,
                Sha256 = hash,
                DisplayWidthEmu = 0,
                DisplayHeightEmu = 0
            };

            return (relationshipId, entry);
        }

        /// <summary>
        /// The name is the prefix plus only the letters and digits of the original id. "Cover-Sub
        /// 1" becomes "PwBrandCoverSub1", so ids that differ only in punctuation or spacing get the
        /// same name.
        /// </summary>
        public string GetOrCreateBrandStyleName(string originalStyleId)
        {
            if (!_brandStyleSequence.TryGetValue(originalStyleId, out _))
            {
                _brandStyleSequence[originalStyleId] = _brandStyleSequence.Count;
            }
            var sanitized = new string(originalStyleId.Where(char.IsLetterOrDigit).ToArray());
            return $"{BrandStylePrefix}{sanitized}";
        }
    }
}
