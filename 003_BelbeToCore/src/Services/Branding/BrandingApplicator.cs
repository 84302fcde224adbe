/*
 * Copies branding from a template Word document, supplied as bytes, into an existing Word file on
 * disk. Depending on flags, it places the template's body content in front of the target's body as
 * a cover page, attaches the template's headers and footers to every target section, and copies
 * table-of-contents styles and heading numbering. It also writes title, author and custom
 * properties. Apply is the entry point: it opens the template read-only in memory and the target
 * for editing, then runs theme, cover, header/footer, style/numbering, metadata and settings steps
 * in that fixed order before saving. Cloned template content goes through RewireImages, which uses
 * one BrandingApplyContext per call so that identical images share a single target image part.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using BelbeTo.Core.Models;
using BelbeTo.Core.Models.Formatting;
using BelbeTo.Core.Conversion;

using A = DocumentFormat.OpenXml.Drawing;

namespace BelbeTo.Core.Services.Branding;

public sealed partial class BrandingApplicator
{
    /// <summary>
    /// FormatId written on each custom document property that SetCustomProperty creates.
    /// </summary>
    private const string CustomPropertyFormatId = "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}";
    /// <summary>
    /// Shared by the cover and header/footer steps to fill metadata into cloned template content
    /// before it is attached to the target.
    /// </summary>
    private readonly PlaceholderResolver _placeholderResolver = new();

    /// <summary>
    /// Argument errors are thrown before the try block, so they reach the caller unwrapped; every
    /// later failure is logged and rethrown as InvalidOperationException naming the file.
    /// </summary>
    public void Apply(
        string documentPath,
        BrandingDefinition definition,
        byte[] templateBytes,
        DocumentMetadata metadata,
        bool applyCoverPage,
        bool applyHeadersFooters)
    {
        if (string.IsNullOrWhiteSpace(documentPath))
        {
            throw new ArgumentException("Document path cannot be empty.", nameof(documentPath));
        }

        if (definition == null)
        {
            throw new ArgumentNullException(nameof(definition));
        }

        if (templateBytes == null || templateBytes.Length == 0)
        {
            throw new ArgumentException("Branding template bytes cannot be empty.", nameof(templateBytes));
        }

        // Cover and header/footer need both the caller's flag and the definition's capability. TOC
        // styles depend only on the definition, so they are applied even when both caller flags
        // are false.
        bool shouldApplyCover = applyCoverPage && definition.HasCoverPage;
        bool shouldApplyHeaderFooter = applyHeadersFooters && definition.HasHeadersFooters;
        bool shouldApplyTocStyles = definition.HasTableOfContentsStyle;

        // Returning here means the target file is never opened or rewritten when the definition
        // offers nothing to apply.
        if (!shouldApplyCover && !shouldApplyHeaderFooter && !shouldApplyTocStyles)
        {
            return;
        }

        string documentFileName = Path.GetFileName(documentPath);
        LoggerFactory.Instance.Debug($"[Branding] Applying branding to '{documentFileName}' (cover={shouldApplyCover}, headerFooter={shouldApplyHeaderFooter}, tocStyle={shouldApplyTocStyles}).");

        try
        {
            // The template is only read. A non-writable stream plus read-only open keeps every
            // later clone from altering the caller's byte array.
            using var templateStream = new MemoryStream(templateBytes, writable: false);
            using var templateDocument = WordprocessingDocument.Open(templateStream, false);

            var templateMainPart = templateDocument.MainDocumentPart
                ?? throw new InvalidOperationException("Branding template has no main document part.");

            var templateBody = templateMainPart.Document?.Body
                ?? throw new InvalidOperationException("Branding template has no document body.");

            // A missing main part, document or body is created here so that the cover and
            // header/footer steps can always assume a body to insert into.
            using var targetDocument = WordprocessingDocument.Open(documentPath, true);
            var targetMainPart = targetDocument.MainDocumentPart ?? targetDocument.AddMainDocumentPart();
            targetMainPart.Document ??= new Document();
            targetMainPart.Document.Body ??= new Body();
            var targetBody = targetMainPart.Document.Body;

            // Created per call, so image deduplication spans this document's cover, headers and
            // footers but never carries over to another Apply call.
            var imageContext = new BrandingApplyContext();
            // A null metadata argument becomes an empty instance, so placeholder resolution and
            // the title logic always get an object.
            var effectiveMetadata = metadata ?? new DocumentMetadata();

            // The theme is copied first so that theme fonts and colours referenced by copied
            // styles resolve in the target.
            CopyThemeIfMissing(templateMainPart, targetMainPart);

            if (shouldApplyCover)
            {
                ApplyCoverPage(
                    imageContext,
                    definition,
                    templateMainPart,
                    templateBody,
                    targetMainPart,
                    targetBody,
                    effectiveMetadata);
            }

            if (shouldApplyHeaderFooter)
            {
                ApplyHeaderFooter(
                    imageContext,
                    templateMainPart,
                    templateBody,
                    targetMainPart,
                    targetBody,
                    definition.HeaderFooter,
                    effectiveMetadata);
            }

            if (shouldApplyTocStyles)
            {
                CopyTableOfContentsStyles(templateMainPart, targetMainPart);
                if (definition.HasHeadingNumbering)
                {
                    ApplyHeadingNumbering(templateMainPart, targetMainPart);
                }
            }

            // Metadata is written even when only TOC styles were applied.
            ApplyDocumentMetadata(targetDocument, effectiveMetadata);
            // Even/odd header settings are requested only when headers were actually attached and
            // the capture asks for different even and odd pages.
            EnableFieldUpdateOnOpen(targetMainPart, shouldApplyHeaderFooter && (definition.HeaderFooter?.EvenOddDifferent ?? false));
            // Header, footer, style, numbering, settings and property parts are saved inside their
            // own steps; this saves only the main document XML.
            targetMainPart.Document.Save();
            LoggerFactory.Instance.Info($"[Branding] Branding applied to '{documentFileName}'.");
        }
        catch (Exception ex)
        {
            LoggerFactory.Instance.Error($"[Branding] Failed to apply branding to '{documentFileName}'.", ex);
            throw new InvalidOperationException($"Failed to apply branding to '{documentFileName}': {ex.Message}", ex);
        }
    }

    private void ApplyCoverPage(
        BrandingApplyContext context,
        BrandingDefinition definition,
        MainDocumentPart templateMainPart,
        Body templateBody,
        MainDocumentPart targetMainPart,
        Body targetBody,
        DocumentMetadata metadata)
    {
        // The template's body-level SectionProperties is left out so that the target keeps its own
        // page layout. Every other top-level element is deep-cloned and becomes cover content.
        var coverBlocks = templateBody.Elements()
            .Where(element => element is not SectionProperties)
            .Select(element => element.CloneNode(true))
            .ToList();

        if (coverBlocks.Count == 0)
        {
            return;
        }

        foreach (var coverBlock in coverBlocks)
        {
            // For cover content both owner parts are the main parts, so image relationship ids are
            // remapped from the template main part to the target main part.
            RewireImages(context, templateMainPart, templateMainPart, targetMainPart, targetMainPart, coverBlock);
            _placeholderResolver.ResolveInElement(coverBlock, metadata);
        }

        // Extracted DOCX cover pages are commonly static exemplar layouts: the emitted title is a
        // literal paragraph, not a {{DocumentTitle}} token. Reconcile those
        // literals with the front-matter / detected title for every branding mode.
        ReplaceUntokenizedTitleLiterals(coverBlocks, definition, metadata);

        // The styles are copied after the cover content is prepared, so that style ids used by the
        // cover exist in the target; target styles with the same id are kept.
        CopyBrandStyles(templateMainPart, targetMainPart);
        // The break makes the original document content start on a new page after the cover.
        EnsureTrailingPageBreak(coverBlocks);

        // The anchor is captured once before inserting. Inserting each block before the same
        // anchor keeps template order: with blocks A, B and original first child X, the body
        // becomes A X, then A B X.
        var firstContent = targetBody.FirstChild;
        foreach (var block in coverBlocks)
        {
            if (firstContent != null)
            {
                targetBody.InsertBefore(block, firstContent);
            }
            else
            {
                targetBody.AppendChild(block);
            }
        }
    }

    /// <summary>
    /// Rebrand static cover literals that still carry template / placeholder text instead of the
    /// document title token (or never intended to promote the real subject).
    /// </summary>
    private static void ReplaceUntokenizedTitleLiterals(
        List<OpenXmlElement> coverBlocks,
        BrandingDefinition definition,
        DocumentMetadata metadata)
    {
        string? resolvedTitle = metadata?.Title?.Trim();
        if (string.IsNullOrWhiteSpace(resolvedTitle))
        {
            return;
        }

        // Case-insensitive set, so literals differing only in case are collected once.
        var placeholderLiterals = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (definition.Placeholders != null)
        {
            foreach (var placeholder in definition.Placeholders)
            {
                if (placeholder == null)
                {
                    continue;
                }

                if (placeholder.Kind == PlaceholderKind.DocumentTitle &&
                    !string.IsNullOrWhiteSpace(placeholder.SourceLiteral))
                {
                    placeholderLiterals.Add(placeholder.SourceLiteral.Trim());
                }

                // Any token mentioning DocumentTitle is also treated as a literal to replace, for
                // example one left unresolved by the placeholder resolver.
                if (!string.IsNullOrWhiteSpace(placeholder.Token) &&
                    placeholder.Token.Contains("DocumentTitle", StringComparison.OrdinalIgnoreCase))
                {
                    placeholderLiterals.Add(placeholder.Token.Trim());
                }
            }
        }

        // The standard token is always included, even when the definition lists no placeholders.
        placeholderLiterals.Add("{{DocumentTitle}}");
        if (placeholderLiterals.Count == 0)
        {
            return;
        }

        // Literals shorter than 3 characters are dropped. Longest first means that with "Project
        // Alpha" and "Alpha" both listed, "Project Alpha" is replaced whole instead of leaving
        // "Project " in front of the title.
        var orderedLiterals = placeholderLiterals
            .Where(l => l.Length >= 3)
            .OrderByDescending(l => l.Length)
            .ToList();

        bool anyReplaced = false;

        foreach (var block in coverBlocks)
        {
            // Matching works per text node, so a literal split across several runs is not found by
            // this pass; the paragraph fallback below may still catch it.
            var textNodes = block.Descendants<Text>().ToList();
            foreach (var textNode in textNodes)
            {
                string current = textNode.Text;
                if (string.IsNullOrEmpty(current))
                {
                    continue;
                }

                string updated = current;
                foreach (var literal in orderedLiterals)
                {
                    if (updated.IndexOf(literal, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    updated = ReplaceIgnoreCase(updated, literal, resolvedTitle);
                }

                // An ordinal comparison, so a change that only alters letter case still counts as
                // a replacement.
                if (!string.Equals(updated, current, StringComparison.Ordinal))
                {
                    textNode.Text = updated;
                    anyReplaced = true;
                }
            }
        }

        // Fallback: non-placeholder title literals carried over from the source document.
        foreach (var block in coverBlocks)
        {
            // Paragraphs already set to the title by the first pass match resolvedTitle and are
            // skipped here. Each remaining qualifying paragraph is rewritten, not only the first.
            var paragraphs = block.Descendants<Paragraph>().ToList();
            foreach (var paragraph in paragraphs)
            {
                string? styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
                // Any style id containing "Title" qualifies, as does Heading1, compared
                // case-insensitively.
                bool titleLikeStyle = !string.IsNullOrEmpty(styleId) &&
                                      (styleId.Equals("Title", StringComparison.OrdinalIgnoreCase) ||
                                       styleId.Contains("Title", StringComparison.OrdinalIgnoreCase) ||
                                       styleId.Equals("Heading1", StringComparison.OrdinalIgnoreCase));

                string rawText = string.Concat(paragraph.Descendants<Text>().Select(t => t.Text)).Trim();
                // Text still holding "{{" is treated as an unresolved placeholder and left alone.
                if (string.IsNullOrWhiteSpace(rawText) ||
                    string.Equals(rawText, resolvedTitle, StringComparison.OrdinalIgnoreCase) ||
                    rawText.Contains("{{", StringComparison.Ordinal))
                {
                    continue;
                }

                // Only text between 3 and 160 characters counts as a possible headline; longer
                // text is assumed to be body copy.
                if (rawText.Length < 3 || rawText.Length > 160)
                {
                    continue;
                }

                // A Bold element with no Val means bold is on, so it counts the same as an
                // explicit true value.
                bool looksLikeHeadline = titleLikeStyle ||
                    paragraph.Descendants<Run>()
                        .Any(run => run.RunProperties?.Bold != null &&
                                    (run.RunProperties.Bold.Val == null || run.RunProperties.Bold.Val.Value));

                if (!looksLikeHeadline)
                {
                    continue;
                }

                var textNodes = paragraph.Descendants<Text>().ToList();
                if (textNodes.Count == 0)
                {
                    continue;
                }

                // The whole title goes into the first text node and the rest are blanked, so the
                // paragraph keeps the formatting of its first run.
                textNodes[0].Text = resolvedTitle;
                for (int i = 1; i < textNodes.Count; i++)
                {
                    textNodes[i].Text = string.Empty;
                }

                anyReplaced = true;
                LoggerFactory.Instance.Info($"[Branding] Replaced untokenized cover title '{rawText}' with '{resolvedTitle}'.");
            }
        }

        if (anyReplaced)
        {
            LoggerFactory.Instance.Info($"[Branding] Cover title resolved to '{resolvedTitle}'.");
        }
    }

    /// <summary>
    /// Replaces every case-insensitive occurrence. For example, input "Report {{documenttitle}} v2"
    /// with oldValue "{{DocumentTitle}}" and newValue "Q3 Plan" gives "Report Q3 Plan v2". Empty
    /// input or oldValue returns the input unchanged.
    /// </summary>
    private static string ReplaceIgnoreCase(string input, string oldValue, string newValue)
    {
        if (string.IsNullOrEmpty(input) || string.IsNullOrEmpty(oldValue))
        {
            return input;
        }

        var comparison = StringComparison.OrdinalIgnoreCase;
        int start = 0;
        while (true)
        {
            int index = input.IndexOf(oldValue, start, comparison);
            if (index < 0)
            {
                break;
            }

            input = input[..index] + newValue + input[(index + oldValue.Length)..];
            // The search resumes after the inserted text, so a newValue that contains oldValue is
            // not matched again and the loop ends.
            start = index + newValue.Length;
        }

        return input;
    }

    /// <summary>
    /// Appends a page break to the last cover paragraph unless that paragraph already holds one
    /// anywhere in its runs.
    /// </summary>
    private static void EnsureTrailingPageBreak(List<OpenXmlElement> coverBlocks)
    {
        if (coverBlocks.Count == 0)
        {
            return;
        }

        OpenXmlElement last = coverBlocks[^1];
        // For a content control, the break goes into its last inner paragraph. Other kinds of last
        // block, such as a table, fall through to the new paragraph below.
        Paragraph? lastParagraph = last switch
        {
            Paragraph paragraph => paragraph,
            SdtBlock sdtBlock => sdtBlock.Descendants<Paragraph>().LastOrDefault(),
            _ => null
        };

        if (lastParagraph != null)
        {
            var hasBreak = lastParagraph.Descendants<Break>().Any(b => b.Type != null && b.Type.Value == BreakValues.Page);
            if (hasBreak)
            {
                return;
            }

            lastParagraph.AppendChild(new Run(new Break { Type = BreakValues.Page }));
            return;
        }

        // Also reached when the last block is a content control with no paragraphs.
        coverBlocks.Add(new Paragraph(
            new Run(new Break { Type = BreakValues.Page })));
    }

    /// <summary>
    /// Only the first SectionProperties that is a direct child of the template body supplies the
    /// references. Each referenced header or footer is cloned into a new target part, and the
    /// resulting ids are attached to every section of the target.
    /// </summary>
    private void ApplyHeaderFooter(
        BrandingApplyContext context,
        MainDocumentPart templateMainPart,
        Body templateBody,
        MainDocumentPart targetMainPart,
        Body targetBody,
        HeaderFooterCapture? capture,
        DocumentMetadata metadata)
    {
        var templateSectionProperties = templateBody.Elements<SectionProperties>().FirstOrDefault();
        if (templateSectionProperties == null)
        {
            return;
        }

        var headerParts = new Dictionary<HeaderFooterValues, string>();
        foreach (var headerReference in templateSectionProperties.Elements<HeaderReference>())
        {
            var templateHeaderPart = ResolvePart<HeaderPart>(templateMainPart, headerReference.Id?.Value);
            if (templateHeaderPart?.Header == null)
            {
                continue;
            }

            // The clone is rewired and resolved before it is assigned. Its image ids are remapped
            // relative to the new header part, which becomes the owner of the images.
            var clonedHeader = (Header)templateHeaderPart.Header.CloneNode(true);
            var targetHeaderPart = targetMainPart.AddNewPart<HeaderPart>();
            RewireImages(context, templateMainPart, templateHeaderPart, targetMainPart, targetHeaderPart, clonedHeader);
            _placeholderResolver.ResolveInElement(clonedHeader, metadata);
            targetHeaderPart.Header = clonedHeader;
            targetHeaderPart.Header.Save();

            // A reference with no type is treated as Default. If two references share a type, the
            // later one's relationship id wins in the map, although both parts are added.
            var type = headerReference.Type?.Value ?? HeaderFooterValues.Default;
            headerParts[type] = targetMainPart.GetIdOfPart(targetHeaderPart);
        }

        var footerParts = new Dictionary<HeaderFooterValues, string>();
        foreach (var footerReference in templateSectionProperties.Elements<FooterReference>())
        {
            var templateFooterPart = ResolvePart<FooterPart>(templateMainPart, footerReference.Id?.Value);
            if (templateFooterPart?.Footer == null)
            {
                continue;
            }

            var clonedFooter = (Footer)templateFooterPart.Footer.CloneNode(true);
            var targetFooterPart = targetMainPart.AddNewPart<FooterPart>();
            RewireImages(context, templateMainPart, templateFooterPart, targetMainPart, targetFooterPart, clonedFooter);
            _placeholderResolver.ResolveInElement(clonedFooter, metadata);
            targetFooterPart.Footer = clonedFooter;
            targetFooterPart.Footer.Save();

            var type = footerReference.Type?.Value ?? HeaderFooterValues.Default;
            footerParts[type] = targetMainPart.GetIdOfPart(targetFooterPart);
        }

        // If no header or footer could be resolved, the target sections and styles are left
        // untouched.
        if (headerParts.Count == 0 && footerParts.Count == 0)
        {
            return;
        }

        CopyBrandStyles(templateMainPart, targetMainPart);

        // Descendants also finds section breaks stored inside paragraph properties, so each
        // section of a multi-section document gets the same references.
        var targetSectionPropertiesList = targetBody.Descendants<SectionProperties>().ToList();
        if (targetSectionPropertiesList.Count == 0)
        {
            // A document with no section properties gets one appended at the end of the body, so
            // that the references have somewhere to live.
            var sectionProperties = new SectionProperties();
            targetBody.AppendChild(sectionProperties);
            targetSectionPropertiesList.Add(sectionProperties);
        }

        foreach (var section in targetSectionPropertiesList)
        {
            ApplyHeaderFooterReferences(section, headerParts, footerParts);
            ApplyPageSetup(section, capture);
        }
    }

    /// <summary>
    /// Returns null when the id is empty, is not related to the main part, or points at a part of
    /// another type.
    /// </summary>
    private static T? ResolvePart<T>(MainDocumentPart mainPart, string? relationshipId) where T : OpenXmlPart
        => !string.IsNullOrEmpty(relationshipId) && mainPart.TryGetPartById(relationshipId, out var part) ? part as T : null;

    /// <summary>
    /// All existing header and footer references are removed first, so a section ends up with only
    /// the template's references.
    /// </summary>
    private static void ApplyHeaderFooterReferences(
        SectionProperties section,
        Dictionary<HeaderFooterValues, string> headerRelIds,
        Dictionary<HeaderFooterValues, string> footerRelIds)
    {
        foreach (var existing in section.Elements<HeaderReference>().Concat<OpenXmlElement>(section.Elements<FooterReference>()).ToList())
        {
            existing.Remove();
        }

        // Inserting at a running index from 0 puts headers before footers, each in Default, First,
        // Even order, and places all of them ahead of the section's other children as the
        // WordprocessingML schema expects.
        var orderedTypes = new[] { HeaderFooterValues.Default, HeaderFooterValues.First, HeaderFooterValues.Even };
        int insertIndex = 0;
        foreach (var t in orderedTypes)
        {
            if (!headerRelIds.TryGetValue(t, out var id))
            {
                continue;
            }

            section.InsertAt(new HeaderReference { Type = t, Id = id }, insertIndex++);
        }

        foreach (var t in orderedTypes)
        {
            if (!footerRelIds.TryGetValue(t, out var id))
            {
                continue;
            }

            section.InsertAt(new FooterReference { Type = t, Id = id }, insertIndex++);
        }
    }

    /// <summary>
    /// A null capture leaves margins and the title-page flag as they are.
    /// </summary>
    private static void ApplyPageSetup(SectionProperties section, HeaderFooterCapture? capture)
    {
        if (capture == null)
        {
            return;
        }

        var pageMargin = section.GetFirstChild<PageMargin>();
        if (pageMargin == null)
        {
            // With no margin element, each side defaults to 1440 twips (one inch). Header and
            // footer distances are clamped at 0, so a negative capture value becomes 0 instead of
            // wrapping when cast to uint.
            pageMargin = new PageMargin
            {
                Top = 1440,
                Bottom = 1440,
                Left = 1440U,
                Right = 1440U,
                Header = (uint)Math.Max(0, capture.HeaderDistanceTwips),
                Footer = (uint)Math.Max(0, capture.FooterDistanceTwips),
                Gutter = 0U
            };

            section.AppendChild(pageMargin);
        }
        else
        {
            // An existing margin keeps its four page margins; only the header and footer distances
            // change.
            pageMargin.Header = (uint)Math.Max(0, capture.HeaderDistanceTwips);
            pageMargin.Footer = (uint)Math.Max(0, capture.FooterDistanceTwips);
        }

        // A TitlePage is added when the capture asks for a different first page. An existing one
        // is left in place when the capture does not ask for it.
        var titlePage = section.GetFirstChild<TitlePage>();
        if (capture.TitlePageDifferent)
        {
            if (titlePage == null)
            {
                section.AppendChild(new TitlePage());
            }
        }
    }

    /// <summary>
    /// Blank values never overwrite existing properties. Title and author go to the core package
    /// properties; client, version and status go to custom properties.
    /// </summary>
    private static void ApplyDocumentMetadata(WordprocessingDocument target, DocumentMetadata metadata)
    {
        if (!string.IsNullOrWhiteSpace(metadata.Title))
        {
            target.PackageProperties.Title = metadata.Title;
        }

        if (!string.IsNullOrWhiteSpace(metadata.Author))
        {
            target.PackageProperties.Creator = metadata.Author;
        }

        var customProps = new[]
        {
            ("Client", metadata.Client),
            ("DocumentVersion", metadata.Version),
            ("DocumentStatus", metadata.Status)
        };

        // The custom properties part is created only when at least one custom value is present.
        if (customProps.Any(p => !string.IsNullOrWhiteSpace(p.Item2)))
        {
            var customPart = target.CustomFilePropertiesPart ?? target.AddCustomFilePropertiesPart();
            customPart.Properties ??= new DocumentFormat.OpenXml.CustomProperties.Properties();

            foreach ((string propertyName, string? value) in customProps)
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                SetCustomProperty(customPart.Properties, propertyName, value);
            }

            customPart.Properties.Save();
        }
    }

    /// <summary>
    /// Updates a property in place when a property of the same name exists (compared
    /// case-insensitively); otherwise it appends a new string property.
    /// </summary>
    private static void SetCustomProperty(DocumentFormat.OpenXml.CustomProperties.Properties properties, string name, string value)
    {
        var existing = properties
            .Elements<DocumentFormat.OpenXml.CustomProperties.CustomDocumentProperty>()
            .FirstOrDefault(p => string.Equals(p.Name?.Value, name, StringComparison.OrdinalIgnoreCase));

        if (existing != null)
        {
            existing.RemoveAllChildren();
            existing.AppendChild(new DocumentFormat.OpenXml.VariantTypes.VTLPWSTR { Text = value });
            return;
        }

        // The new id is the highest existing id plus 1. Ids 2, 3 and 5 give 6; no properties, or
        // ones without an id, count as 1, so the first new property gets 2.
        int maxId = properties
            .Elements<DocumentFormat.OpenXml.CustomProperties.CustomDocumentProperty>()
            .Select(p => p.PropertyId?.Value ?? 1)
            .DefaultIfEmpty(1)
            .Max();

        var custom = new DocumentFormat.OpenXml.CustomProperties.CustomDocumentProperty
        {
            FormatId = CustomPropertyFormatId,
            PropertyId = maxId + 1,
            Name = name
        };

        custom.AppendChild(new DocumentFormat.OpenXml.VariantTypes.VTLPWSTR { Text = value });
        properties.AppendChild(custom);
    }

    /// <summary>
    /// Removes any update-fields-on-open instruction from the settings. When asked, it adds the
    /// even-and-odd-headers flag once, at the front of the settings.
    /// </summary>
    private static void EnableFieldUpdateOnOpen(MainDocumentPart targetMainPart, bool evenOddDifferent)
    {
        var settings = targetMainPart.DocumentSettingsPart ?? targetMainPart.AddNewPart<DocumentSettingsPart>();
        settings.Settings ??= new Settings();

        var existingUpdate = settings.Settings.Elements<UpdateFieldsOnOpen>().ToList();
        foreach (var instruction in existingUpdate)
        {
            instruction.Remove();
        }

        if (evenOddDifferent)
        {
            var existingEvenOdd = settings.Settings.Elements<EvenAndOddHeaders>().FirstOrDefault();
            if (existingEvenOdd == null)
            {
                settings.Settings.PrependChild(new EvenAndOddHeaders());
            }
        }

        settings.Settings.Save();
    }

    /// <summary>
    /// Ids in cloned content still point at relationships of the template owner part. Each
    /// DrawingML blip and VML image id is swapped for an id of the same image under the target
    /// owner part.
    /// </summary>
    private static void RewireImages(
        BrandingApplyContext context,
        MainDocumentPart templateMainPart,
        OpenXmlPart templateOwnerPart,
        MainDocumentPart targetMainPart,
        OpenXmlPart targetOwnerPart,
        OpenXmlElement clonedContent)
    {
        foreach (var blip in clonedContent.Descendants<A.Blip>().ToList())
        {
            var relationshipId = blip.Embed?.Value;
            if (string.IsNullOrEmpty(relationshipId))
            {
                continue;
            }

            // Ids that resolve to anything other than an image part are left unchanged.
            if (templateOwnerPart.GetPartById(relationshipId) is not ImagePart sourceImagePart)
            {
                continue;
            }

            var newRelationshipId = context.GetOrAddTargetImage(sourceImagePart, targetMainPart, targetOwnerPart);
            blip.Embed = newRelationshipId;
        }

        foreach (var imageData in clonedContent.Descendants<DocumentFormat.OpenXml.Vml.ImageData>().ToList())
        {
            var relationshipId = imageData.RelationshipId?.Value;
            if (string.IsNullOrEmpty(relationshipId))
            {
                continue;
            }

            if (templateOwnerPart.GetPartById(relationshipId) is not ImagePart sourceImagePart)
            {
                continue;
            }

            var newRelationshipId = context.GetOrAddTargetImage(sourceImagePart, targetMainPart, targetOwnerPart);
            imageData.RelationshipId = newRelationshipId;
        }
    }

    /// <summary>
    /// An existing target theme is never replaced; a theme is copied only when the template has one
    /// and the target has none.
    /// </summary>
    private static void CopyThemeIfMissing(MainDocumentPart templateMainPart, MainDocumentPart targetMainPart)
    {
        if (templateMainPart.ThemePart == null || targetMainPart.ThemePart != null)
        {
            return;
        }

        var targetTheme = targetMainPart.AddNewPart<ThemePart>();
        targetTheme.Theme = (A.Theme)templateMainPart.ThemePart.Theme.CloneNode(true);
        targetTheme.Theme.Save();
    }

    /// <summary>
    /// Adds only template styles whose id the target lacks, comparing ids case-insensitively, so
    /// the target's own styles win. A second call from the header/footer step therefore adds no
    /// duplicates.
    /// </summary>
    private static void CopyBrandStyles(MainDocumentPart templateMainPart, MainDocumentPart targetMainPart)
    {
        var templateStyles = templateMainPart.StyleDefinitionsPart?.Styles;
        if (templateStyles == null)
        {
            return;
        }

        var targetStylePart = targetMainPart.StyleDefinitionsPart
            ?? targetMainPart.AddNewPart<StyleDefinitionsPart>();
        targetStylePart.Styles ??= new Styles();

        var existingIds = new HashSet<string>(
            targetStylePart.Styles.Elements<Style>()
                .Where(s => s.StyleId?.Value != null)
                .Select(s => s.StyleId!.Value!),
            StringComparer.OrdinalIgnoreCase);

        bool changed = false;
        foreach (var templateStyle in templateStyles.Elements<Style>())
        {
            var styleId = templateStyle.StyleId?.Value;
            if (string.IsNullOrEmpty(styleId) || existingIds.Contains(styleId))
            {
                continue;
            }

            targetStylePart.Styles.AppendChild(templateStyle.CloneNode(true));
            existingIds.Add(styleId);
            changed = true;
        }

        if (changed)
        {
            targetStylePart.Styles.Save();
        }
    }

    /// <summary>
    /// Unlike CopyBrandStyles, this overwrites: any target style with one of these ids is replaced
    /// by the template version.
    /// </summary>
    private static void CopyTableOfContentsStyles(MainDocumentPart templateMainPart, MainDocumentPart targetMainPart)
    {
        var templateStyles = templateMainPart.StyleDefinitionsPart?.Styles;
        if (templateStyles == null)
        {
            return;
        }

        string[] tocStyleIds = ["TOCHeading", "TOC1", "TOC2", "TOC3", "TOC4", "TOC5", "TOC6", "TOC7", "TOC8", "TOC9", "Hyperlink"];

        var targetStylePart = targetMainPart.StyleDefinitionsPart ?? targetMainPart.AddNewPart<StyleDefinitionsPart>();
        targetStylePart.Styles ??= new Styles();

        bool changed = false;
        foreach (var id in tocStyleIds)
        {
            var templateStyle = templateStyles.Elements<Style>().FirstOrDefault(s => string.Equals(s.StyleId?.Value, id, StringComparison.OrdinalIgnoreCase));
            if (templateStyle == null)
            {
                continue;
            }

            // Only the first target style with the id is removed before the template copy is
            // appended.
            var existing = targetStylePart.Styles.Elements<Style>().FirstOrDefault(s => string.Equals(s.StyleId?.Value, id, StringComparison.OrdinalIgnoreCase));
            existing?.Remove();

            targetStylePart.Styles.AppendChild(templateStyle.CloneNode(true));
            changed = true;
        }

        if (changed)
        {
            targetStylePart.Styles.Save();
        }
    }

    /// <summary>
    /// Copies the template's first abstract numbering and first numbering instance under fresh ids,
    /// then links target heading styles to those levels.
    /// </summary>
    private static void ApplyHeadingNumbering(MainDocumentPart templateMainPart, MainDocumentPart targetMainPart)
    {
        var templateAbstractNum = templateMainPart.NumberingDefinitionsPart?.Numbering
            ?.Elements<AbstractNum>().FirstOrDefault();
        var templateNumberingInstance = templateMainPart.NumberingDefinitionsPart?.Numbering
            ?.Elements<NumberingInstance>().FirstOrDefault();

        if (templateAbstractNum == null || templateNumberingInstance == null)
        {
            return;
        }

        var targetNumberingPart = targetMainPart.NumberingDefinitionsPart
            ?? targetMainPart.AddNewPart<NumberingDefinitionsPart>();
        targetNumberingPart.Numbering ??= new Numbering();

        var existingAbstractIds = targetNumberingPart.Numbering.Elements<AbstractNum>()
            .Select(a => a.AbstractNumberId?.Value ?? 0).ToList();
        // New ids come from the highest existing id plus 1. Abstract ids 0 and 3 give 4, and an
        // empty list gives 0. Instance ids 1 and 2 give 3, and an empty list gives 1.
        int newAbstractId = existingAbstractIds.Count > 0 ? existingAbstractIds.Max() + 1 : 0;

        var existingNumInstanceIds = targetNumberingPart.Numbering.Elements<NumberingInstance>()
            .Select(n => n.NumberID?.Value ?? 0).ToList();
        int newNumId = existingNumInstanceIds.Count > 0 ? existingNumInstanceIds.Max() + 1 : 1;

        var clonedAbstractNum = (AbstractNum)templateAbstractNum.CloneNode(true);
        clonedAbstractNum.AbstractNumberId = newAbstractId;

        var clonedInstance = (NumberingInstance)templateNumberingInstance.CloneNode(true);
        clonedInstance.NumberID = newNumId;
        // The cloned instance is pointed at the renumbered abstract definition; without this it
        // would still name the template's abstract id.
        var instAbstractNumId = clonedInstance.GetFirstChild<AbstractNumId>();
        if (instAbstractNumId != null)
        {
            instAbstractNumId.Val = newAbstractId;
        }

        DocumentStyleManager.InsertAbstractNum(targetNumberingPart.Numbering, clonedAbstractNum);
        targetNumberingPart.Numbering.AppendChild(clonedInstance);
        targetNumberingPart.Numbering.Save();

        // With no target styles, the numbering definitions are added but no heading is linked to
        // them.
        var targetStylePart = targetMainPart.StyleDefinitionsPart;
        var targetStyles = targetStylePart?.Styles;
        if (targetStyles == null)
        {
            return;
        }

        var orderedLevels = clonedAbstractNum.Elements<Level>()
            .Where(l => l.LevelIndex?.Value != null)
            .Select(l => l.LevelIndex!.Value)
            .OrderBy(v => v)
            .ToList();

        bool changed = false;
        foreach (var levelIndex in orderedLevels)
        {
            // Level index 0 maps to Heading1. Indexes that would give a heading above 9 are
            // skipped, as are heading styles the target does not define.
            int headingLevel = levelIndex + 1;
            if (headingLevel < 1 || headingLevel > 9)
            {
                continue;
            }

            var headingStyle = targetStyles.Elements<Style>()
                .FirstOrDefault(s => string.Equals(s.StyleId?.Value, $"Heading{headingLevel}", StringComparison.OrdinalIgnoreCase));
            if (headingStyle == null)
            {
                continue;
            }

            // Any numbering already on the heading style is replaced by the new level and instance
            // reference.
            headingStyle.StyleParagraphProperties ??= new StyleParagraphProperties();
            var existingNum = headingStyle.StyleParagraphProperties.GetFirstChild<NumberingProperties>();
            existingNum?.Remove();

            headingStyle.StyleParagraphProperties.AppendChild(new NumberingProperties(
                new NumberingLevelReference() { Val = levelIndex },
                new NumberingId() { Val = newNumId }));
            changed = true;
        }

        if (changed)
        {
            targetStyles.Save();
        }
    }

    /// <summary>
    /// Tracks image parts already added to the target, keyed by the SHA-256 of their bytes, for the
    /// length of one Apply call.
    /// </summary>
    private sealed class BrandingApplyContext
    {
        /// <summary>
        /// Hex digests are compared case-insensitively.
        /// </summary>
        private readonly Dictionary<string, ImagePart> _imagesBySha256 = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Hashes the source image bytes and reuses a target image part with the same digest, or
        /// creates one under the target main part. It then makes sure the owner part is related to
        /// that image and returns the owner's relationship id for it.
        /// </summary>
        public string GetOrAddTargetImage(ImagePart sourceImagePart, MainDocumentPart targetMainPart, OpenXmlPart targetOwnerPart)
        {
            using var sourceStream = sourceImagePart.GetStream(FileMode.Open, FileAccess.Read);
            using var sha256 = SHA256.Create();
            using var ms = new MemoryStream();
            sourceStream.CopyTo(ms);
            ms.Position = 0;
            string digest = Convert.ToHexString(sha256.ComputeHash(ms.ToArray()));

            if (!_imagesBySha256.TryGetValue(digest, out var targetImagePart))
            {
                // Rewinding makes FeedData copy the whole image from the start of the buffer.
                ms.Position = 0;
                targetImagePart = targetMainPart.AddImagePart(sourceImagePart.ContentType);
                targetImagePart.FeedData(ms);
                _imagesBySha256[digest] = targetImagePart;
            }

            // Header and footer owners are related to the shared image part separately, because a
            // relationship id only resolves within the part that owns it.
            if (!ReferenceEquals(targetOwnerPart, targetMainPart))
            {
                bool isRelated = targetOwnerPart.Parts.Any(p => ReferenceEquals(p.OpenXmlPart, targetImagePart));
                if (!isRelated)
                {
                    targetOwnerPart.AddPart(targetImagePart);
                }
            }

            return targetOwnerPart.GetIdOfPart(targetImagePart);
        }
    }
}
