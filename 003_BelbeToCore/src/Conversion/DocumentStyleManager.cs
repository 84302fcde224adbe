/*
 * Sets up Word paragraph styles, numbering definitions and page layout from a
 * DocumentFormatProfile using the Open XML SDK. InitializeStyles adds each managed paragraph style
 * that is not already in the document, then creates the figure caption list (instance 1) and, when
 * the profile asks for it, a multilevel heading list that Heading1 to Heading9 are linked to. The
 * GetStyleId methods return fixed IDs for the converter to put on paragraphs, and
 * CreateFigureCaption emits caption paragraphs that point at the figure list. ConfigurePageLayout
 * is a separate call that writes page size and margins into the body's section properties. Styles
 * already present are kept as they are, except that heading styles get their numbering link
 * rewritten.
 */
using DocumentFormat.OpenXml.Wordprocessing;
using BelbeTo.Core.Models.Formatting;

namespace BelbeTo.Core.Conversion;

/// <summary>
/// Manages paragraph styles, numbering and page layout for Word documents
/// </summary>
public class DocumentStyleManager
{
    // Style IDs
    private const string StyleHeading1 = "Heading1";
    private const string StyleHeading2 = "Heading2";
    private const string StyleHeading3 = "Heading3";
    private const string StyleHeading4 = "Heading4";
    private const string StyleHeading5 = "Heading5";
    private const string StyleHeading6 = "Heading6";
    private const string StyleHeading7 = "Heading7";
    private const string StyleHeading8 = "Heading8";
    private const string StyleHeading9 = "Heading9";
    /// <summary>
    /// Nine heading levels, Heading1 to Heading9. Loops here run levels 1 to 9 for styles and 0 to
    /// 8 for list levels, and the caption style uses this value as its outline level, one past the
    /// last heading level 8.
    /// </summary>
    private const int MaxHeadingLevel = 9;
    private const string StyleNormal = "Normal";
    private const string StyleCodeBlock = "CodeBlock";
    private const string StyleTableText = "TableText";
    private const string StyleCaption = "Caption";
    private const string StyleTocHeading = "TOCHeading";
    private const string StyleHyperlink = "Hyperlink";
    /// <summary>
    /// Numbering instance ID that figure captions reference at list level 0.
    /// InitializeFigureNumbering creates it with abstract definition 1 unless an instance with this
    /// ID is already present.
    /// </summary>
    private const int FigureNumberingId = 1;
    /// <summary>
    /// Preferred numbering instance ID for the multilevel heading list. EnsureHeadingNumbering
    /// picks another ID when this one is taken by a list that is not heading numbering.
    /// </summary>
    private const int HeadingNumberingId = 2;
    /// <summary>
    /// Supplies every style definition, the page layout and the heading numbering switch. It is
    /// fixed at construction and read by all the Add methods.
    /// </summary>
    private readonly DocumentFormatProfile _profile;

    public DocumentStyleManager(DocumentFormatProfile? profile = null)
    {
        // With no profile given, the standard profile from CreateStandard is used, so _profile is
        // never null afterwards.
        _profile = profile ?? DocumentFormatProfile.CreateStandard();
    }

    /// <summary>
    /// Initializes all styles for the document
    /// </summary>
    public void InitializeStyles(DocumentFormat.OpenXml.Packaging.MainDocumentPart mainPart)
    {
        if (mainPart == null) throw new ArgumentNullException(nameof(mainPart));

        // A package may lack a style definitions part or have one with no Styles root. Both cases
        // get an empty Styles element, so the Add methods below always have somewhere to append.
        var stylesPart = mainPart.StyleDefinitionsPart;
        if (stylesPart == null)
        {
            stylesPart = mainPart.AddNewPart<DocumentFormat.OpenXml.Packaging.StyleDefinitionsPart>();
            stylesPart.Styles = new Styles();
        }
        else if (stylesPart.Styles == null)
        {
            stylesPart.Styles = new Styles();
        }

        // Each Add method only appends styles whose IDs are not yet present, so existing styles
        // are kept and a second call adds nothing new.
        AddHeadingStyles(stylesPart.Styles);
        AddNormalStyle(stylesPart.Styles);
        AddCodeBlockStyle(stylesPart.Styles);
        AddTableTextStyle(stylesPart.Styles);
        AddCaptionStyle(stylesPart.Styles);
        AddTableOfContentsStyles(stylesPart.Styles);
        // Saved before the numbering steps, because EnsureHeadingNumbering edits the heading
        // styles added above and saves them again itself. It has to run after AddHeadingStyles, or
        // there are no heading styles to link.
        stylesPart.Styles.Save();

        // Figure numbering claims instance 1 and abstract definition 1 first. Heading numbering
        // then takes instance 2 unless that ID holds some other list.
        InitializeFigureNumbering(mainPart);
        EnsureHeadingNumbering(mainPart, stylesPart.Styles);
    }

    /// <summary>
    /// Gets the appropriate style ID for a heading level
    /// </summary>
    public string GetStyleIdForHeading(int level)
    {
        // Levels outside 1 to 9, such as 0, -1 or 10, fall back to Heading1 rather than throwing.
        return level switch
        {
            1 => StyleHeading1,
            2 => StyleHeading2,
            3 => StyleHeading3,
            4 => StyleHeading4,
            5 => StyleHeading5,
            6 => StyleHeading6,
            7 => StyleHeading7,
            8 => StyleHeading8,
            9 => StyleHeading9,
            _ => StyleHeading1
        };
    }

    /// <summary>
    /// Gets the appropriate style ID for a paragraph
    /// </summary>
    public string GetStyleIdForParagraph()
    {
        return StyleNormal;
    }

    /// <summary>
    /// Gets the appropriate style ID for a caption
    /// </summary>
    public string GetStyleIdForCaption()
    {
        return StyleCaption;
    }

    /// <summary>
    /// Gets the appropriate style ID for a code block
    /// </summary>
    public string GetStyleIdForCodeBlock()
    {
        return StyleCodeBlock;
    }

    /// <summary>
    /// Gets the appropriate style ID for a table text
    /// </summary>
    public string GetStyleIdForTableText()
    {
        return StyleTableText;
    }

    /// <summary>
    /// Gets the managed paragraph and run style IDs owned by this manager.
    /// </summary>
    public static IReadOnlyCollection<string> GetManagedStyleIds()
    {
        // A new case-insensitive set is built on every call, so a lookup of "heading1" matches. It
        // holds the eighteen IDs that InitializeStyles may create, including the TOC and hyperlink
        // IDs.
        return new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            StyleNormal,
            StyleHeading1,
            StyleHeading2,
            StyleHeading3,
            StyleHeading4,
            StyleHeading5,
            StyleHeading6,
            StyleHeading7,
            StyleHeading8,
            StyleHeading9,
            StyleCodeBlock,
            StyleCaption,
            StyleTableText,
            StyleTocHeading,
            "TOC1",
            "TOC2",
            "TOC3",
            StyleHyperlink
        };
    }

    /// <summary>
    /// Creates a figure caption paragraph
    /// </summary>
    public Paragraph CreateFigureCaption(Body body, string captionText)
    {
        if (body == null) throw new ArgumentNullException(nameof(body));

        var paragraph = new Paragraph();
        var pPr = new ParagraphProperties();
        // The caption style and the numbering reference below make the label come from list
        // instance 1, whose level text is "Figure %1 — ". So captionText holds only the words
        // after the number, and each new caption advances that counter.
        pPr.AppendChild(new ParagraphStyleId { Val = StyleCaption });
        
        // Add numbering for automatic figure numbering
        pPr.AppendChild(new NumberingProperties(
            new NumberingLevelReference { Val = 0 },
            new NumberingId { Val = FigureNumberingId }
        ));
        
        // Centering is set directly on the paragraph, so it applies on top of whatever alignment
        // the Caption style carries.
        pPr.AppendChild(new Justification { Val = JustificationValues.Center });
        paragraph.AppendChild(pPr);

        // With null or empty captionText the paragraph has no run and shows only the numbered
        // label.
        if (!string.IsNullOrEmpty(captionText))
        {
            var run = new Run();
            run.AppendChild(new Text(captionText));
            paragraph.AppendChild(run);
        }

        // Appended at the end of body and also returned, so callers can add more runs to it.
        body.AppendChild(paragraph);
        return paragraph;
    }

    #region Private Methods

    private void AddHeadingStyles(Styles styles)
    {
        for (int level = 1; level <= MaxHeadingLevel; level++)
        {
            var styleId = GetStyleIdForHeading(level);
            if (!StyleExists(styles, styleId))
            {
                // The profile definition wins. For levels 7 to 9 with no profile entry, a generic
                // one from CreateHeading is used, while levels 1 to 6 with no entry are left out.
                // EnsureHeadingNumbering later skips any heading style it cannot find.
                var styleDef = _profile.GetParagraphStyle(styleId) ?? (level > 6 ? ParagraphStyleDefinition.CreateHeading(level) : null);
                if (styleDef != null)
                {
                    // Outline level is zero-based, so Heading1 gets 0 and Heading9 gets 8.
                    var style = CreateStyleFromDefinition(styleDef, false, level - 1);
                    styles.AppendChild(style);
                }
            }
        }
    }

    /// <summary>
    /// Builds or reuses a nine-level decimal list and links each Heading1 to Heading9 style to it,
    /// so headings number as 1., 1.1., 1.1.1. and so on. Does nothing when the profile turns
    /// multilevel heading numbering off.
    /// </summary>
    private void EnsureHeadingNumbering(DocumentFormat.OpenXml.Packaging.MainDocumentPart mainPart, Styles styles)
    {
        if (!_profile.UseMultilevelHeadingNumbering)
        {
            return;
        }

        // Normally the part already exists from InitializeFigureNumbering, which runs first. The
        // fallbacks keep this method working when no numbering part is present.
        var numberingPart = mainPart.NumberingDefinitionsPart
            ?? mainPart.AddNewPart<DocumentFormat.OpenXml.Packaging.NumberingDefinitionsPart>();
        numberingPart.Numbering ??= new Numbering();

        // Numbering instance 2 is used for heading numbering. If an instance with that ID already
        // exists but holds another list, an existing heading numbering instance or a new free ID
        // is used instead. The heading styles are linked to the chosen ID below.
        var numbering = numberingPart.Numbering;
        var headingNumberingId = HeadingNumberingId;
        // True only when instance 2 exists but its abstract definition's last level text differs
        // from the heading pattern.
        if (numbering.Elements<NumberingInstance>().Any(n => n.NumberID?.Value == HeadingNumberingId && !IsHeadingNumbering(numbering, n)))
        {
            // Reuses the first instance that already looks like heading numbering, or else takes
            // one past the highest instance ID. Example: instances 1 and 2 hold other lists and
            // none matches, so the heading list gets ID 3. Max never sees an empty sequence here,
            // since this branch needs instance 2 to exist.
            headingNumberingId = numbering.Elements<NumberingInstance>().FirstOrDefault(n => IsHeadingNumbering(numbering, n))?.NumberID?.Value
                ?? numbering.Elements<NumberingInstance>().Max(n => n.NumberID?.Value ?? 0) + 1;
        }

        // When the chosen ID is already present, it is a heading list (instance 2 that passed the
        // check, or a reused one). In that case no new definition is built and only the style
        // links below are refreshed.
        if (!numbering.Elements<NumberingInstance>().Any(n => n.NumberID?.Value == headingNumberingId))
        {
            // Instance 2 pairs with abstract definition 2. Any other instance ID gets one past the
            // highest abstract ID, or 1 when there are none, because DefaultIfEmpty(0) keeps Max
            // from throwing on an empty list.
            var abstractNumberId = headingNumberingId == HeadingNumberingId
                ? 2
                : numbering.Elements<AbstractNum>().Select(a => a.AbstractNumberId?.Value ?? 0).DefaultIfEmpty(0).Max() + 1;
            var abstractNum = new AbstractNum { AbstractNumberId = abstractNumberId };
            for (var level = 0; level < MaxHeadingLevel; level++)
            {
                // List level 0 shows "%1.", and level 2 shows "%1.%2.%3.", so a third-level
                // heading reads like 2.1.4.
                var pattern = HeadingLevelText(level);
                var definitionLevel = new Level { LevelIndex = level };
                definitionLevel.AppendChild(new StartNumberingValue { Val = 1 });
                definitionLevel.AppendChild(new NumberingFormat { Val = NumberFormatValues.Decimal });
                definitionLevel.AppendChild(new LevelText { Val = pattern });
                definitionLevel.AppendChild(new LevelJustification { Val = LevelJustificationValues.Left });
                // Indents are in twentieths of a point. Level 0 is 360 left with a 360 hanging
                // indent, and level 2 is 1080 left, so each level steps in by 360.
                definitionLevel.AppendChild(new PreviousParagraphProperties(new Indentation { Left = ((level + 1) * 360).ToString(), Hanging = "360" }));
                abstractNum.AppendChild(definitionLevel);
            }

            // Inserted among the other abstract definitions rather than appended, because the
            // numbering schema requires all abstract definitions to come before the instances.
            InsertAbstractNum(numberingPart.Numbering, abstractNum);
            var instance = new NumberingInstance { NumberID = headingNumberingId };
            instance.AppendChild(new AbstractNumId { Val = abstractNumberId });
            // Appending the instance after all abstract definitions keeps that order.
            numberingPart.Numbering.AppendChild(instance);
            numberingPart.Numbering.Save();
        }

        // Styles are matched case-insensitively here, whereas StyleExists compares IDs exactly.
        for (var level = 1; level <= MaxHeadingLevel; level++)
        {
            var style = styles.Elements<Style>().FirstOrDefault(s =>
                string.Equals(s.StyleId?.Value, GetStyleIdForHeading(level), StringComparison.OrdinalIgnoreCase));
            if (style == null)
            {
                continue;
            }

            // Heading styles built without paragraph properties get an empty container to hold the
            // numbering link.
            style.StyleParagraphProperties ??= new StyleParagraphProperties();
            var existingNumbering = style.StyleParagraphProperties.GetFirstChild<NumberingProperties>();
            // Any earlier numbering link is replaced, so headings always point at the heading
            // numbering instance at level (heading level - 1).
            existingNumbering?.Remove();
            style.StyleParagraphProperties.AppendChild(new NumberingProperties(
                new NumberingLevelReference { Val = level - 1 },
                new NumberingId { Val = headingNumberingId }));
        }

        // Saves the styles again because the numbering links were added after InitializeStyles
        // saved them.
        styles.Save();
    }

    /// <summary>
    /// Recognizes a heading list by its last level only. The instance's abstract definition must
    /// have a level with index 8 whose text equals "%1.%2.%3.%4.%5.%6.%7.%8.%9.". A missing level
    /// or level text yields null, which never equals that pattern, so the result is false.
    /// </summary>
    private static bool IsHeadingNumbering(Numbering numbering, NumberingInstance instance)
    {
        var abstractId = instance.GetFirstChild<AbstractNumId>()?.Val?.Value;
        var lastLevelText = numbering.Elements<AbstractNum>()
            .FirstOrDefault(a => a.AbstractNumberId?.Value == abstractId)?
            .Elements<Level>().FirstOrDefault(l => l.LevelIndex?.Value == MaxHeadingLevel - 1)?
            .GetFirstChild<LevelText>()?.Val?.Value;
        return lastLevelText == HeadingLevelText(MaxHeadingLevel - 1);
    }

    /// <summary>
    /// Builds the level text for a zero-based level: level 0 gives "%1.", level 1 gives "%1.%2.",
    /// and level 8 joins all nine placeholders.
    /// </summary>
    private static string HeadingLevelText(int level) =>
        string.Join(".", Enumerable.Range(1, level + 1).Select(n => $"%{n}")) + ".";

    private void AddTableOfContentsStyles(Styles styles)
    {
        // Like the other styles, each TOC and hyperlink style is only added when absent and
        // defined by the profile. None of them gets an outline level.
        foreach (var styleId in new[] { StyleTocHeading, "TOC1", "TOC2", "TOC3", StyleHyperlink })
        {
            if (!StyleExists(styles, styleId))
            {
                var styleDef = _profile.GetParagraphStyle(styleId);
                if (styleDef != null)
                {
                    styles.AppendChild(CreateStyleFromDefinition(styleDef));
                }
            }
        }
    }

    private void AddNormalStyle(Styles styles)
    {
        // Normal is the only style created with the default flag, so paragraphs without an
        // explicit style use it.
        if (!StyleExists(styles, StyleNormal))
        {
            var styleDef = _profile.GetParagraphStyle(StyleNormal);
            if (styleDef != null)
            {
                var style = CreateStyleFromDefinition(styleDef, isDefault: true);
                styles.AppendChild(style);
            }
        }
    }

    private void AddCodeBlockStyle(Styles styles)
    {
        if (!StyleExists(styles, StyleCodeBlock))
        {
            var styleDef = _profile.GetParagraphStyle(StyleCodeBlock);
            if (styleDef != null)
            {
                var style = CreateStyleFromDefinition(styleDef);
                styles.AppendChild(style);
            }
        }
    }

    private void AddTableTextStyle(Styles styles)
    {
        if (!StyleExists(styles, StyleTableText))
        {
            var styleDef = _profile.GetParagraphStyle(StyleTableText);
            if (styleDef != null)
            {
                var style = CreateStyleFromDefinition(styleDef);
                styles.AppendChild(style);
            }
        }
    }

    private void AddCaptionStyle(Styles styles)
    {
        if (!StyleExists(styles, StyleCaption))
        {
            var styleDef = _profile.GetParagraphStyle(StyleCaption);
            if (styleDef != null)
            {
                // Outline level 9 is one past the last heading level 8, which keeps captions
                // outside the heading range.
                var style = CreateStyleFromDefinition(styleDef, false, MaxHeadingLevel);
                styles.AppendChild(style);
            }
        }
    }

    private void InitializeFigureNumbering(DocumentFormat.OpenXml.Packaging.MainDocumentPart mainPart)
    {
        // Gets or creates the numbering part and its root the same way InitializeStyles handles
        // the styles part.
        var numberingPart = mainPart.NumberingDefinitionsPart;
        if (numberingPart == null)
        {
            numberingPart = mainPart.AddNewPart<DocumentFormat.OpenXml.Packaging.NumberingDefinitionsPart>();
            numberingPart.Numbering = new Numbering();
        }
        else if (numberingPart.Numbering == null)
        {
            numberingPart.Numbering = new Numbering();
        }

        // Check if figure numbering already exists
        if (numberingPart.Numbering.Elements<NumberingInstance>()
            .Any(ni => ni.NumberID?.Value == FigureNumberingId))
        {
            // An existing instance 1 is kept whatever list it holds, and no second figure list is
            // added, so running this again changes nothing.
            return;
        }

        // Create abstract numbering for figures
        var abstractNum = new AbstractNum
        {
            AbstractNumberId = 1
        };

        var level0 = new Level
        {
            LevelIndex = 0
        };
        level0.AppendChild(new StartNumberingValue { Val = 1 });
        level0.AppendChild(new NumberingFormat { Val = NumberFormatValues.Decimal });
        // Each caption label shows "Figure ", the decimal counter and a dash, placed before the
        // caption text.
        level0.AppendChild(new LevelText { Val = "Figure %1 — " });
        level0.AppendChild(new LevelJustification { Val = LevelJustificationValues.Left });
        
        abstractNum.AppendChild(level0);

        InsertAbstractNum(numberingPart.Numbering, abstractNum);

        // Create numbering instance
        var numberingInstance = new NumberingInstance
        {
            NumberID = FigureNumberingId
        };
        // Points at abstract definition 1, created just above.
        numberingInstance.AppendChild(new AbstractNumId { Val = 1 });

        numberingPart.Numbering.AppendChild(numberingInstance);
        numberingPart.Numbering.Save();
    }

    /// <summary>
    /// Keeps all abstract definitions in one block ahead of the instances. The new one goes right
    /// after the last existing abstract definition, or becomes the first child when there is none.
    /// </summary>
    internal static void InsertAbstractNum(Numbering numbering, AbstractNum abstractNum)
    {
        var lastAbstractNum = numbering.Elements<AbstractNum>().LastOrDefault();
        if (lastAbstractNum != null)
        {
            numbering.InsertAfter(abstractNum, lastAbstractNum);
            return;
        }

        numbering.PrependChild(abstractNum);
    }

    /// <summary>
    /// Configures page layout based on the format profile
    /// </summary>
    public void ConfigurePageLayout(DocumentFormat.OpenXml.Packaging.MainDocumentPart mainPart)
    {
        // Returns silently when the document or its body is missing, and nothing is created in
        // that case.
        var document = mainPart.Document;
        if (document?.Body == null) return;

        // Profile values are written unchanged, so they must already be in twentieths of a point,
        // the unit the page size and margin elements use. For example, a width of 12240 and a
        // height of 15840 give a letter page.
        var pageLayout = _profile.PageLayout;
        var body = document.Body;

        // Get or create section properties
        var sectPr = body.Elements<SectionProperties>().FirstOrDefault();
        // Only the first section properties element that is a direct child of body is used.
        // Section breaks held inside paragraphs are left untouched.
        if (sectPr == null)
        {
            sectPr = new SectionProperties();
            body.AppendChild(sectPr);
        }
        else if (body.LastChild != sectPr)
        {
            // SectionProperties must come last in the body
            sectPr.Remove();
            body.AppendChild(sectPr);
        }

        // Configure page size
        var pageSize = sectPr.GetFirstChild<PageSize>();
        if (pageSize == null)
        {
            pageSize = new PageSize
            {
                Width = (uint)pageLayout.PageWidth,
                Height = (uint)pageLayout.PageHeight
            };
            sectPr.AppendChild(pageSize);
        }
        else
        {
            // An existing size is overwritten in place, so other attributes on it, such as
            // orientation, are kept.
            pageSize.Width = (uint)pageLayout.PageWidth;
            pageSize.Height = (uint)pageLayout.PageHeight;
        }

        // Configure margins
        var pageMargin = sectPr.GetFirstChild<PageMargin>();
        // Top and Bottom are assigned without a cast because those margin attributes are signed,
        // while Right, Left, Header and Footer are unsigned.
        if (pageMargin == null)
        {
            pageMargin = new PageMargin
            {
                Top = pageLayout.MarginTop,
                Right = (uint)pageLayout.MarginRight,
                Bottom = pageLayout.MarginBottom,
                Left = (uint)pageLayout.MarginLeft,
                Header = (uint)pageLayout.MarginHeader,
                Footer = (uint)pageLayout.MarginFooter,
                Gutter = 0
            };
            sectPr.AppendChild(pageMargin);
        }
        else
        {
            // Updating an existing margin leaves its gutter unchanged. Only a newly created margin
            // gets a gutter of 0.
            pageMargin.Top = pageLayout.MarginTop;
            pageMargin.Right = (uint)pageLayout.MarginRight;
            pageMargin.Bottom = pageLayout.MarginBottom;
            pageMargin.Left = (uint)pageLayout.MarginLeft;
            pageMargin.Header = (uint)pageLayout.MarginHeader;
            pageMargin.Footer = (uint)pageLayout.MarginFooter;
        }
    }

    private bool StyleExists(Styles styles, string styleId)
    {
        // Uses an exact, case-sensitive ID match, so a document style with the ID "heading1" would
        // not stop Heading1 from being added.
        return styles.Elements<Style>().Any(s => s.StyleId?.Value == styleId);
    }

    /// <summary>
    /// Turns a profile definition into a paragraph Style element, adding each optional piece only
    /// when it is set. The run and paragraph property containers are attached only if something was
    /// put into them.
    /// </summary>
    private Style CreateStyleFromDefinition(ParagraphStyleDefinition styleDef, bool isDefault = false, int? outlineLevel = null)
    {
        var style = new Style
        {
            Type = StyleValues.Paragraph,
            StyleId = styleDef.StyleId,
            CustomStyle = false,
            Default = isDefault
        };

        style.AppendChild(new StyleName { Val = styleDef.StyleName });

        if (!string.IsNullOrEmpty(styleDef.BasedOn))
        {
            style.AppendChild(new BasedOn { Val = styleDef.BasedOn });
        }

        if (!string.IsNullOrEmpty(styleDef.NextParagraphStyle))
        {
            style.AppendChild(new NextParagraphStyle { Val = styleDef.NextParagraphStyle });
        }

        // Run Properties
        var styleRunProps = new StyleRunProperties();
        bool hasRunProps = false;

        // The font is set for the ASCII and high-ANSI slots only. East Asian and complex-script
        // fonts are not set here.
        if (!string.IsNullOrEmpty(styleDef.FontFamily))
        {
            styleRunProps.AppendChild(new RunFonts
            {
                Ascii = styleDef.FontFamily,
                HighAnsi = styleDef.FontFamily
            });
            hasRunProps = true;
        }

        // The value goes straight into the size element, which Word reads in half-points, so 24
        // gives 12 pt. Zero or negative sizes are skipped.
        if (styleDef.FontSize > 0)
        {
            styleRunProps.AppendChild(new FontSize { Val = (styleDef.FontSize).ToString() });
            hasRunProps = true;
        }

        if (styleDef.Bold)
        {
            styleRunProps.AppendChild(new Bold());
            hasRunProps = true;
        }

        if (styleDef.Italic)
        {
            styleRunProps.AppendChild(new Italic());
            hasRunProps = true;
        }

        if (styleDef.Underline)
        {
            styleRunProps.AppendChild(new Underline { Val = UnderlineValues.Single });
            hasRunProps = true;
        }

        if (!string.IsNullOrEmpty(styleDef.Color))
        {
            styleRunProps.AppendChild(new Color { Val = styleDef.Color });
            hasRunProps = true;
        }

        if (hasRunProps)
        {
            style.AppendChild(styleRunProps);
        }

        // Paragraph Properties
        var styleParagraphProps = new StyleParagraphProperties();
        bool hasParagraphProps = false;

        // Only headings and captions pass an outline level. Other callers pass none, and no
        // outline element is written.
        if (outlineLevel.HasValue)
        {
            styleParagraphProps.AppendChild(new OutlineLevel { Val = outlineLevel.Value });
            hasParagraphProps = true;
        }

        // Exactly "Left" adds nothing, since left is the default. Other values are matched
        // case-insensitively, and unknown ones, such as "justify" or a lower-case "left", fall
        // through to an explicit left justification.
        if (!string.IsNullOrEmpty(styleDef.Alignment) && styleDef.Alignment != "Left")
        {
            var justifyValue = styleDef.Alignment.ToLower() switch
            {
                "center" => JustificationValues.Center,
                "right" => JustificationValues.Right,
                "both" => JustificationValues.Both,
                _ => JustificationValues.Left
            };
            styleParagraphProps.AppendChild(new Justification { Val = justifyValue });
            hasParagraphProps = true;
        }

        if (styleDef.SpaceBefore.HasValue || styleDef.SpaceAfter.HasValue || styleDef.LineSpacing.HasValue)
        {
            var spacing = new SpacingBetweenLines();
            if (styleDef.SpaceBefore.HasValue)
                spacing.Before = styleDef.SpaceBefore.Value.ToString();
            if (styleDef.SpaceAfter.HasValue)
                spacing.After = styleDef.SpaceAfter.Value.ToString();
            if (styleDef.LineSpacing.HasValue)
            {
                spacing.Line = styleDef.LineSpacing.Value.ToString();
                // A null rule, or anything other than "atleast" or "exactly" in any case, gives
                // Auto, where Line counts 240ths of a line, so 276 means 1.15 lines. The other two
                // rules read Line as twentieths of a point.
                spacing.LineRule = styleDef.LineSpacingRule?.ToLower() switch
                {
                    "atleast" => LineSpacingRuleValues.AtLeast,
                    "exactly" => LineSpacingRuleValues.Exact,
                    _ => LineSpacingRuleValues.Auto
                };
            }
            styleParagraphProps.AppendChild(spacing);
            hasParagraphProps = true;
        }

        // Only the indents that are set are written, each as a raw value in twentieths of a point.
        if (styleDef.IndentLeft.HasValue || styleDef.IndentRight.HasValue || styleDef.IndentFirstLine.HasValue)
        {
            var indent = new Indentation();
            if (styleDef.IndentLeft.HasValue)
                indent.Left = styleDef.IndentLeft.Value.ToString();
            if (styleDef.IndentRight.HasValue)
                indent.Right = styleDef.IndentRight.Value.ToString();
            if (styleDef.IndentFirstLine.HasValue)
                indent.FirstLine = styleDef.IndentFirstLine.Value.ToString();
            
            styleParagraphProps.AppendChild(indent);
            hasParagraphProps = true;
        }

        // Additional paragraph properties
        if (!string.IsNullOrEmpty(styleDef.ShadingColor))
        {
            // A clear pattern with a fill shows the fill color as a plain background behind the
            // paragraph.
            styleParagraphProps.AppendChild(new Shading
            {
                Val = ShadingPatternValues.Clear,
                Fill = styleDef.ShadingColor
            });
            hasParagraphProps = true;
        }

        // A side is drawn only when its string is non-empty, but the string's content is not
        // otherwise read. All sides share one single-line style with Border.Size, in eighths of a
        // point, and Border.Color. A Border with no sides set still adds an empty borders element.
        if (styleDef.Border != null)
        {
            var borders = new ParagraphBorders();
            if (!string.IsNullOrEmpty(styleDef.Border.Top))
                borders.AppendChild(new TopBorder { Val = BorderValues.Single, Size = (uint)styleDef.Border.Size, Color = styleDef.Border.Color });
            if (!string.IsNullOrEmpty(styleDef.Border.Bottom))
                borders.AppendChild(new BottomBorder { Val = BorderValues.Single, Size = (uint)styleDef.Border.Size, Color = styleDef.Border.Color });
            if (!string.IsNullOrEmpty(styleDef.Border.Left))
                borders.AppendChild(new LeftBorder { Val = BorderValues.Single, Size = (uint)styleDef.Border.Size, Color = styleDef.Border.Color });
            if (!string.IsNullOrEmpty(styleDef.Border.Right))
                borders.AppendChild(new RightBorder { Val = BorderValues.Single, Size = (uint)styleDef.Border.Size, Color = styleDef.Border.Color });
            
            styleParagraphProps.AppendChild(borders);
            hasParagraphProps = true;
        }

        if (hasParagraphProps)
        {
            style.AppendChild(styleParagraphProps);
        }

        return style;
    }

    #endregion
}
