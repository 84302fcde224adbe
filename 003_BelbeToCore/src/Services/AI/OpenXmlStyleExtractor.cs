/*
 * Reads a .docx file without modifying it and gathers its formatting into one StyleFacts object:
 * document defaults, style definitions with a count of how often the body uses each, theme
 * colours, the first section properties found, the look of the first table, default bullet and
 * numbered list formats, and header and footer traits. Extract checks the path, opens the package
 * once and passes the same WordprocessingDocument to each private extractor in turn. The
 * extractors only read that document and share no other state. Colours from styles, tables and the
 * theme all go through NormalizeColor, so they come out in one form. Parse failures inside any
 * extractor reach the caller as an InvalidOperationException that wraps the original error.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using BelbeTo.Core.Models.AI;
using A = DocumentFormat.OpenXml.Drawing;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace BelbeTo.Core.Services.AI
{
    /// <summary>
    /// Extracts style information from Word documents using OpenXML
    /// </summary>
    public class OpenXmlStyleExtractor
    {
        /// <summary>
        /// Extract complete style information from a Word document
        /// </summary>
        public StyleFacts Extract(string docxFilePath)
        {
            // A null, empty or whitespace-only path is rejected with ArgumentNullException, so
            // callers see one exception type for all blank input.
            if (string.IsNullOrWhiteSpace(docxFilePath))
            {
                throw new ArgumentNullException(nameof(docxFilePath));
            }

            // Both guards sit outside the try block, so their exceptions reach the caller as they
            // are.
            if (!File.Exists(docxFilePath))
            {
                throw new FileNotFoundException($"Document not found: {docxFilePath}");
            }

            var facts = new StyleFacts
            {
                DocumentFileName = Path.GetFileName(docxFilePath)
            };

            try
            {
                // Opened with isEditable false, so the file is read but never written. The using
                // declaration disposes the package when Extract returns or throws, after all
                // extractors have run.
                using var document = WordprocessingDocument.Open(docxFilePath, false);
                var mainDocumentPart = document.MainDocumentPart;

                if (mainDocumentPart == null)
                {
                    // This exception is thrown inside the try and is not excluded by the filter,
                    // so the caller receives it wrapped in the outer InvalidOperationException,
                    // whose message repeats this text.
                    throw new InvalidOperationException("Document has no main document part");
                }

                // Extract all style information
                facts.Defaults = ExtractDocumentDefaults(document);
                // Each extractor re-reads the parts it needs from the same open document, and none
                // uses another's result, so the order of these assignments does not change the
                // outcome; an exception in one stops the rest.
                facts.Styles = ExtractStyleDefinitions(document);
                // Theme, table, list and header/footer results can be null when the document lacks
                // the relevant part, while defaults, styles and layout always return an object.
                facts.Theme = ExtractThemeColors(document);
                facts.Layout = ExtractPageLayout(document);
                facts.TableStyle = ExtractTableStyle(document);
                facts.ListStyle = ExtractListStyle(document);
                facts.HeaderFooter = ExtractHeaderFooterInfo(document);

                return facts;
            }
            catch (Exception ex) when (ex is not ArgumentNullException and not FileNotFoundException)
            {
                // Any other failure, such as a FormatException from int.Parse on a non-numeric
                // attribute or an error reading the package, is wrapped here with the original
                // kept as InnerException.
                throw new InvalidOperationException($"Failed to extract styles from document: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Extract document defaults from styles.xml docDefaults
        /// </summary>
        private DocumentDefaults ExtractDocumentDefaults(WordprocessingDocument document)
        {
            // Starts from the model's own defaults; each value below is overwritten only when
            // docDefaults supplies it.
            var defaults = new DocumentDefaults();

            var stylesPart = document.MainDocumentPart?.StyleDefinitionsPart;
            var styles = stylesPart?.Styles;

            if (styles?.DocDefaults != null)
            {
                var runPropsDefault = styles.DocDefaults.RunPropertiesDefault?.RunPropertiesBaseStyle;
                if (runPropsDefault != null)
                {
                    // Font family
                    var asciiFont = runPropsDefault.RunFonts?.Ascii?.Value;
                    // Only the explicit ascii font name is read. A default font given only through
                    // a theme font reference leaves DefaultFontFamily unchanged.
                    if (!string.IsNullOrEmpty(asciiFont))
                    {
                        defaults.DefaultFontFamily = asciiFont;
                    }

                    // Font size
                    var fontSize = runPropsDefault.FontSize?.Val?.Value;
                    if (fontSize != null)
                    {
                        // w:sz is in half-points, so "22" is stored as 22 and means 11 pt. A
                        // non-integer string throws FormatException, which Extract wraps.
                        defaults.DefaultFontSizeHalfPoints = int.Parse(fontSize);
                    }
                }

                var paraPropsDefault = styles.DocDefaults.ParagraphPropertiesDefault?.ParagraphPropertiesBaseStyle;
                if (paraPropsDefault != null)
                {
                    // Line spacing
                    var lineSpacing = paraPropsDefault.SpacingBetweenLines?.Line?.Value;
                    if (lineSpacing != null)
                    {
                        // w:line is stored raw. With the usual auto line rule it counts 240ths of
                        // a line, so "276" means 1.15 lines; the lineRule attribute itself is not
                        // read.
                        defaults.DefaultLineSpacing = int.Parse(lineSpacing);
                    }
                }
            }

            return defaults;
        }

        /// <summary>
        /// Extract style definitions from styles.xml
        /// </summary>
        private Dictionary<string, StyleDefinition> ExtractStyleDefinitions(WordprocessingDocument document)
        {
            // Returned empty, not null, when the document has no styles part.
            var styleDefinitions = new Dictionary<string, StyleDefinition>();
            var stylesPart = document.MainDocumentPart?.StyleDefinitionsPart;
            var styles = stylesPart?.Styles;

            if (styles == null)
            {
                return styleDefinitions;
            }

            // Track usage count
            var usageCounts = CountStyleUsage(document);

            // Usage is counted once for the whole body before this loop, and each style then gets
            // its count by lookup. Styles that are never referenced, including table and numbering
            // styles, get 0.
            foreach (var style in styles.Elements<Style>())
            {
                var styleId = style.StyleId?.Value;
                // Styles without an id are skipped because the id is the dictionary key and the
                // only link from body content to the style.
                if (string.IsNullOrEmpty(styleId))
                {
                    continue;
                }

                // StyleName falls back to the id when no name is given, and StyleType is the
                // lowercase serialized type such as "paragraph" or "character". BasedOn keeps only
                // the parent id, so inherited properties are not merged into this definition.
                var styleDef = new StyleDefinition
                {
                    StyleId = styleId,
                    StyleName = style.StyleName?.Val?.Value ?? styleId,
                    StyleType = style.Type?.InnerText.ToLowerInvariant(),
                    BasedOn = style.BasedOn?.Val?.Value,
                    UsageCount = usageCounts.GetValueOrDefault(styleId, 0)
                };

                // Extract run properties from this style
                var runProps = style.StyleRunProperties;
                if (runProps != null)
                {
                    styleDef.FontFamily = runProps.RunFonts?.Ascii?.Value;

                    if (runProps.FontSize?.Val?.Value != null)
                    {
                        // Half-points, as in the document defaults: "28" means 14 pt.
                        styleDef.FontSizeHalfPoints = int.Parse(runProps.FontSize.Val.Value);
                    }

                    // A bare <w:b/> means on, so bold is true when the element exists and either
                    // has no val or val is true; <w:b w:val="0"/> gives false. Italic follows the
                    // same rule.
                    styleDef.Bold = runProps.Bold != null && (runProps.Bold.Val == null || runProps.Bold.Val.Value);
                    styleDef.Italic = runProps.Italic != null && (runProps.Italic.Val == null || runProps.Italic.Val.Value);
                    // Underline records only that a u element is present; its val (single, double
                    // and so on) is not examined.
                    styleDef.Underline = runProps.Underline != null;

                    var color = runProps.Color?.Val?.Value;
                    // "auto" leaves the colour to the renderer, so it is kept out of Color; a
                    // value such as "1f3864" becomes "#1F3864".
                    if (!string.IsNullOrEmpty(color) && color != "auto")
                    {
                        styleDef.Color = NormalizeColor(color);
                    }
                }

                // Extract paragraph properties from this style
                var paraProps = style.StyleParagraphProperties;
                if (paraProps != null)
                {
                    var spacing = paraProps.SpacingBetweenLines;
                    if (spacing != null)
                    {
                        // Before and after are in twentieths of a point, so Before "240" is 12 pt
                        // of space. Each is set only if present, otherwise the model's value
                        // stays.
                        if (spacing.Before?.Value != null)
                        {
                            styleDef.SpaceBefore = int.Parse(spacing.Before.Value);
                        }
                        if (spacing.After?.Value != null)
                        {
                            styleDef.SpaceAfter = int.Parse(spacing.After.Value);
                        }
                        if (spacing.Line?.Value != null)
                        {
                            styleDef.LineSpacing = int.Parse(spacing.Line.Value);
                        }
                    }

                    // Justification is stored as its lowercase XML value, for example "center" or
                    // "both".
                    var alignment = paraProps.Justification?.Val?.InnerText.ToLowerInvariant();
                    if (!string.IsNullOrEmpty(alignment))
                    {
                        styleDef.Alignment = alignment;
                    }

                    var indent = paraProps.Indentation;
                    if (indent != null)
                    {
                        // Indents are in twips, 1440 per inch, so Left "720" is half an inch.
                        // FirstLine and Hanging are kept separately.
                        if (indent.Left?.Value != null)
                        {
                            styleDef.IndentLeft = int.Parse(indent.Left.Value);
                        }
                        if (indent.Right?.Value != null)
                        {
                            styleDef.IndentRight = int.Parse(indent.Right.Value);
                        }
                        if (indent.FirstLine?.Value != null)
                        {
                            styleDef.IndentFirstLine = int.Parse(indent.FirstLine.Value);
                        }
                        if (indent.Hanging?.Value != null)
                        {
                            styleDef.IndentHanging = int.Parse(indent.Hanging.Value);
                        }
                    }

                    // Shading (highlight) — the paragraph shade fill colour. Used to detect styles like 'Code' that use a Grey-25% background
                    var shading = paraProps.Shading;
                    // Only the fill attribute is read; the pattern and pattern colour are ignored.
                    // A fill of "auto" means no shading and is skipped, while "d9d9d9" becomes
                    // "#D9D9D9".
                    if (shading != null && shading.Fill?.Value != null)
                    {
                        var fill = shading.Fill.Value;
                        if (fill != "auto")
                        {
                            styleDef.ShadingColor = NormalizeColor(fill);
                        }
                    }
                }

                // Indexer assignment, so a duplicate style id replaces the earlier entry instead
                // of throwing as Add would.
                styleDefinitions[styleId] = styleDef;
            }

            return styleDefinitions;
        }

        /// <summary>
        /// Count how many times each style is used in the document
        /// </summary>
        private Dictionary<string, int> CountStyleUsage(WordprocessingDocument document)
        {
            // Paragraph and run style counts share this one dictionary, so an id used both ways
            // gets the sum of both.
            var usageCounts = new Dictionary<string, int>();
            var body = document.MainDocumentPart?.Document?.Body;

            // Only the main body is scanned; headers, footers, footnotes and comments do not add
            // to the counts.
            if (body == null)
            {
                return usageCounts;
            }

            // Count paragraph styles
            foreach (var para in body.Descendants<Paragraph>())
            {
                // Descendants also reaches paragraphs inside tables and other containers, so they
                // are counted too. A paragraph with no pStyle is not counted at all.
                var styleId = para.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
                if (!string.IsNullOrEmpty(styleId))
                {
                    // TryGetValue leaves count at 0 for a new key, so the first occurrence stores
                    // 1 and, for example, the third paragraph using "Heading1" stores 3.
                    usageCounts.TryGetValue(styleId, out var count);
                    usageCounts[styleId] = count + 1;
                }
            }

            // Count run styles
            foreach (var run in body.Descendants<Run>())
            {
                // Character styles come from each run's rStyle; runs without one are not counted.
                var styleId = run.RunProperties?.RunStyle?.Val?.Value;
                if (!string.IsNullOrEmpty(styleId))
                {
                    usageCounts.TryGetValue(styleId, out var count);
                    usageCounts[styleId] = count + 1;
                }
            }

            return usageCounts;
        }

        /// <summary>
        /// Extract theme colors from theme.xml
        /// </summary>
        private ThemeColors ExtractThemeColors(WordprocessingDocument document)
        {
            // Returns null rather than an empty object when there is no theme part or no colour
            // scheme.
            var themePart = document.MainDocumentPart?.ThemePart;
            if (themePart?.Theme == null)
            {
                return null;
            }

            var colorScheme = themePart.Theme.ThemeElements?.ColorScheme;
            if (colorScheme == null)
            {
                return null;
            }

            // Only the six accents and the two hyperlink colours are read; the dark and light
            // slots of the scheme are not included.
            return new ThemeColors
            {
                Accent1 = ExtractThemeColor(colorScheme.Accent1Color),
                Accent2 = ExtractThemeColor(colorScheme.Accent2Color),
                Accent3 = ExtractThemeColor(colorScheme.Accent3Color),
                Accent4 = ExtractThemeColor(colorScheme.Accent4Color),
                Accent5 = ExtractThemeColor(colorScheme.Accent5Color),
                Accent6 = ExtractThemeColor(colorScheme.Accent6Color),
                Hyperlink = ExtractThemeColor(colorScheme.Hyperlink),
                FollowedHyperlink = ExtractThemeColor(colorScheme.FollowedHyperlinkColor)
            };
        }

        /// <summary>
        /// Extract RGB color from DrawingML color element
        /// </summary>
        private string ExtractThemeColor(A.Color2Type colorElement)
        {
            if (colorElement == null)
            {
                return null;
            }

            // Only an srgbClr child yields a value. A colour given in another form, such as a
            // system colour, returns null.
            var rgbColor = colorElement.RgbColorModelHex;
            if (rgbColor?.Val?.Value != null)
            {
                return NormalizeColor(rgbColor.Val.Value);
            }

            return null;
        }

        /// <summary>
        /// Extract page layout from section properties
        /// </summary>
        private PageLayout ExtractPageLayout(WordprocessingDocument document)
        {
            var layout = new PageLayout();

            // Takes the first sectPr in document order. In a multi-section document that is the
            // first section's properties, held inside a paragraph, while the body-level sectPr
            // comes later. A single-section document has only the body-level one.
            var sectionProps = document.MainDocumentPart?.Document?.Body?.Descendants<SectionProperties>().FirstOrDefault();
            if (sectionProps == null)
            {
                // With no section properties the layout keeps whatever values the model starts
                // with.
                return layout;
            }

            // Page size
            var pageSize = sectionProps.GetFirstChild<PageSize>();
            if (pageSize != null)
            {
                if (pageSize.Width != null)
                {
                    // Page size attributes are unsigned twips cast to int; US Letter is 12240 by
                    // 15840, which is 8.5 by 11 inches.
                    layout.PageWidthTwips = (int)pageSize.Width.Value;
                }
                if (pageSize.Height != null)
                {
                    layout.PageHeightTwips = (int)pageSize.Height.Value;
                }
                if (pageSize.Orient != null)
                {
                    // Orient is present only when set, and its lowercase value is "portrait" or
                    // "landscape". Width and height are not swapped or checked against it.
                    layout.Orientation = pageSize.Orient.InnerText.ToLowerInvariant();
                }
            }

            // Margins
            var pageMargin = sectionProps.GetFirstChild<PageMargin>();
            if (pageMargin != null)
            {
                if (pageMargin.Top != null)
                {
                    // Top and bottom are signed in the schema and are copied directly, while left
                    // and right are unsigned and need the cast.
                    layout.MarginTopTwips = pageMargin.Top.Value;
                }
                if (pageMargin.Bottom != null)
                {
                    layout.MarginBottomTwips = pageMargin.Bottom.Value;
                }
                if (pageMargin.Left != null)
                {
                    layout.MarginLeftTwips = (int)pageMargin.Left.Value;
                }
                if (pageMargin.Right != null)
                {
                    layout.MarginRightTwips = (int)pageMargin.Right.Value;
                }
            }

            return layout;
        }

        /// <summary>
        /// Extract table styling information
        /// </summary>
        private TableStyleInfo ExtractTableStyle(WordprocessingDocument document)
        {
            // Only the first table in the body, in document order, is sampled, and other tables do
            // not affect the result. Returns null when the body has no table.
            var table = document.MainDocumentPart?.Document?.Body?.Descendants<Table>().FirstOrDefault();
            if (table == null)
            {
                return null;
            }

            var styleInfo = new TableStyleInfo();

            // Table borders
            var tableProps = table.GetFirstChild<TableProperties>();
            if (tableProps != null)
            {
                var borders = tableProps.TableBorders;
                if (borders != null)
                {
                    // The top border alone supplies style, size and colour. val is the border
                    // style such as "single", and sz is in eighths of a point, so 4 means 0.5 pt.
                    var topBorder = borders.TopBorder;
                    if (topBorder != null)
                    {
                        styleInfo.BorderStyle = topBorder.Val?.InnerText.ToLowerInvariant();
                        if (topBorder.Size?.Value != null)
                        {
                            styleInfo.BorderSizeEighthPoints = (int)topBorder.Size.Value;
                        }
                        if (topBorder.Color?.Value != null)
                        {
                            styleInfo.BorderColor = NormalizeColor(topBorder.Color.Value);
                        }
                    }
                }

                // Cell paddings
                var cellMar = tableProps.TableCellMarginDefault;
                if (cellMar != null)
                {
                    // Cell padding takes only the default left cell margin width, in twips; the
                    // other three sides are not read.
                    var leftMargin = cellMar.TableCellLeftMargin?.Width?.Value;
                    if (leftMargin.HasValue)
                    {
                        styleInfo.CellPaddingTwips = leftMargin.Value;
                    }
                }
            }

            // Header row styling (first row)
            var firstRow = table.Descendants<TableRow>().FirstOrDefault();
            // The first row's first cell is treated as the header cell, whether or not the row is
            // marked as a repeating header row.
            if (firstRow != null)
            {
                var firstCell = firstRow.Descendants<TableCell>().FirstOrDefault();
                if (firstCell != null)
                {
                    // Shading
                    var cellProps = firstCell.TableCellProperties;
                    if (cellProps != null)
                    {
                        var shading = cellProps.Shading;
                        // Header background comes from the cell's own shading fill; shading
                        // defined by a table style is not resolved.
                        if (shading != null && shading.Fill?.Value != null)
                        {
                            styleInfo.HeaderBackgroundColor = NormalizeColor(shading.Fill.Value);
                        }
                    }

                    // Check if header is bold (first paragraph, first run)
                    var paragraph = firstCell.Descendants<Paragraph>().FirstOrDefault();
                    if (paragraph != null)
                    {
                        var run = paragraph.Descendants<Run>().FirstOrDefault();
                        if (run?.RunProperties != null)
                        {
                            // Here bold is just the presence of the b element on the first run,
                            // unlike the val-aware check used for styles. Text colour likewise
                            // comes only from that run's direct formatting.
                            styleInfo.HeaderBold = run.RunProperties.Bold != null;
                            
                            var headerColor = run.RunProperties.Color?.Val?.Value;
                            if (!string.IsNullOrEmpty(headerColor) && headerColor != "auto")
                            {
                                styleInfo.HeaderTextColor = NormalizeColor(headerColor);
                            }
                        }

                        var paraProps = paragraph.ParagraphProperties;
                        var alignment = paraProps?.Justification?.Val?.InnerText.ToLowerInvariant();
                        if (!string.IsNullOrEmpty(alignment))
                        {
                            styleInfo.HeaderAlignment = alignment;
                        }
                    }
                }
            }

            // Data cell styling (second row if exists)
            var secondRow = table.Descendants<TableRow>().Skip(1).FirstOrDefault();
            // The second row in document order stands for all data rows, and a one-row table
            // leaves the data-cell fields unset. Descendants yields rows of nested tables in order
            // too, so if the first row holds a nested table, the row found here may belong to it.
            if (secondRow != null)
            {
                var dataCell = secondRow.Descendants<TableCell>().FirstOrDefault();
                if (dataCell != null)
                {
                    var cellProps = dataCell.TableCellProperties;
                    if (cellProps != null)
                    {
                        var shading = cellProps.Shading;
                        if (shading != null && shading.Fill?.Value != null)
                        {
                            styleInfo.CellBackgroundColor = NormalizeColor(shading.Fill.Value);
                        }
                    }

                    var paragraph = dataCell.Descendants<Paragraph>().FirstOrDefault();
                    if (paragraph != null)
                    {
                        var paraProps = paragraph.ParagraphProperties;
                        var alignment = paraProps?.Justification?.Val?.InnerText.ToLowerInvariant();
                        if (!string.IsNullOrEmpty(alignment))
                        {
                            styleInfo.CellAlignment = alignment;
                        }
                    }
                }
            }

            return styleInfo;
        }

        /// <summary>
        /// Returns true if the value is a *supported* ordered-list number format (the fallback must handle these).
        /// 'ordinal' and 'cardinalText'/'ordinalText' must NOT be eligible fallback candidates — emitting numPr for them would render as '1.' instead of reproducing the template.
        /// </summary>
        private static bool IsSupportedOrderedNumberFormat(W.NumberFormatValues? numberFormat)
        {
            // Compared against a nullable, so a level with no numFmt gives false and is never
            // taken as the ordered format.
            return numberFormat == W.NumberFormatValues.Decimal
                || numberFormat == W.NumberFormatValues.LowerLetter
                || numberFormat == W.NumberFormatValues.UpperLetter
                || numberFormat == W.NumberFormatValues.LowerRoman
                || numberFormat == W.NumberFormatValues.UpperRoman;
        }

        /// <summary>
        /// Extract list styling information
        /// </summary>
        private ListStyleInfo ExtractListStyle(WordprocessingDocument document)
        {
            // Without a numbering part the document has no list definitions, and null is returned.
            var numberingPart = document.MainDocumentPart?.NumberingDefinitionsPart;
            if (numberingPart == null)
            {
                return null;
            }

            var listStyle = new ListStyleInfo();

            // Caption/figure/table numbering definitions use decimal lists too, but they must never be picked as the body-list format. Exclude any abstract numbering used by a caption paragraph style, and require an actual bullet character on the unordered fallback.
            var captionAbstractNumIds = GetCaptionAbstractNumIds(document, numberingPart);

            // Extract unordered list default (look for bullet character)
            // Exclude caption abstract numbering and only consider genuine bullet character lists.
            var unorderedDef = numberingPart.Numbering?.Descendants<AbstractNum>()
                .FirstOrDefault(an => !captionAbstractNumIds.Contains(an.AbstractNumberId?.Value ?? -1)
                    && an.Descendants<Level>().Any(l => l.NumberingFormat?.Val?.Value == NumberFormatValues.Bullet));

            // unorderedDef is the first abstract definition, in document order, that is not used
            // by a caption style and has at least one level formatted as a bullet. An abstract
            // with no id is tested as -1, so it is kept unless -1 was collected as a caption id.
            if (unorderedDef != null)
            {
                // level0 is the first lvl element of the chosen definition, not necessarily the
                // level that passed the bullet test, so its text and indents may come from a
                // non-bullet level.
                var level0 = unorderedDef.Descendants<Level>().FirstOrDefault();
                if (level0 != null)
                {
                    // For a bullet level, lvlText holds the bullet character itself, for example
                    // "•".
                    var bulletChar = level0.LevelText?.Val?.Value;
                    if (!string.IsNullOrEmpty(bulletChar))
                    {
                        listStyle.UnorderedBulletCharacter = bulletChar;
                    }

                    // Indents come from the level's own pPr. Left "720" with Hanging "360" puts
                    // the text half an inch in and the bullet a quarter inch in.
                    var indent = level0.PreviousParagraphProperties?.Indentation;
                    if (indent != null)
                    {
                        if (indent.Left?.Value != null)
                        {
                            listStyle.UnorderedIndentTwips = int.Parse(indent.Left.Value);
                        }
                        if (indent.Hanging?.Value != null)
                        {
                            listStyle.UnorderedHangingIndentTwips = int.Parse(indent.Hanging.Value);
                        }
                    }
                }
            }

            // Extract ordered list default (look for number format)
            // Prefer a body ordered abstract numbering, not caption/figure/table numbering.
            var orderedDef = numberingPart.Numbering?.Descendants<AbstractNum>()
                .FirstOrDefault(an => !captionAbstractNumIds.Contains(an.AbstractNumberId?.Value ?? -1)
                    && an.Descendants<Level>().Any(l => IsSupportedOrderedNumberFormat(l.NumberingFormat?.Val?.Value)));

            // orderedDef is chosen the same way but needs a level formatted as decimal, letters or
            // roman numerals. A definition that mixes bullet and numbered levels can be picked for
            // both defaults.
            if (orderedDef != null)
            {
                var level0 = orderedDef.Descendants<Level>().FirstOrDefault();
                if (level0 != null)
                {
                    // The format is stored as its lowercase XML value, such as "decimal" or
                    // "lowerroman", and is taken from the first level even if a later level was
                    // the one that matched.
                    var numberFormat = level0.NumberingFormat?.Val?.InnerText;
                    if (!string.IsNullOrEmpty(numberFormat))
                    {
                        listStyle.OrderedNumberFormat = numberFormat.ToLowerInvariant();
                    }

                    // Extract suffix after the number (e.g., ".")
                    var levelText = level0.LevelText?.Val?.Value;
                    if (!string.IsNullOrEmpty(levelText))
                    {
                        // Usually format is "%1." - extract the part after %1
                        var match = System.Text.RegularExpressions.Regex.Match(levelText, @"%[1-9]");
                        // %[1-9] finds the first level placeholder. For "%1." the match is at
                        // index 0 with length 2, so the suffix is "."; for "(%1)" it is ")". With
                        // no placeholder the whole text is used, and text that ends at the
                        // placeholder, like "%1", gives an empty suffix that is not stored.
                        var suffix = match.Success ? levelText[(match.Index + match.Length)..] : levelText;
                        if (!string.IsNullOrEmpty(suffix))
                        {
                            listStyle.OrderedNumberSuffix = suffix;
                        }
                    }

                    // Same indent handling as for the bullet level: twips from the level's pPr,
                    // parsed with int.Parse.
                    var indent = level0.PreviousParagraphProperties?.Indentation;
                    if (indent != null)
                    {
                        if (indent.Left?.Value != null)
                        {
                            listStyle.OrderedIndentTwips = int.Parse(indent.Left.Value);
                        }
                        if (indent.Hanging?.Value != null)
                        {
                            listStyle.OrderedHangingIndentTwips = int.Parse(indent.Hanging.Value);
                        }
                    }
                }
            }

            return listStyle;
        }

        /// <summary>
        /// Get the abstractNumId values used by caption paragraph styles, caption list numbering is excluded before selecting a body ordered list format.
        /// </summary>
        private static HashSet<int> GetCaptionAbstractNumIds(WordprocessingDocument document, NumberingDefinitionsPart numberingPart)
        {
            // An empty set excludes nothing. Callers get it when styles or numbering are missing,
            // or when no caption style carries numbering.
            var result = new HashSet<int>();
            var styles = document.MainDocumentPart?.StyleDefinitionsPart?.Styles;
            if (styles == null || numberingPart.Numbering == null)
            {
                return result;
            }

            // Find caption style numbering ids (paragraph styles whose id or name contains 'Caption', e.g. Figure/Table captions that carry their own numbering such as '1.2').
            var captionNumIds = styles.Elements<Style>()
                .Where(s => (s.StyleId?.Value?.Contains("Caption", StringComparison.OrdinalIgnoreCase) == true)
                    || (s.StyleName?.Val?.Value?.Contains("Caption", StringComparison.OrdinalIgnoreCase) == true))
                .Select(s => s.StyleParagraphProperties?.NumberingProperties?.NumberingId?.Val?.Value)
                .Where(id => id.HasValue)
                .Select(id => id!.Value)
                .ToHashSet();

            // captionNumIds holds the numIds referenced from the pPr of styles whose id or name
            // contains "Caption" in any letter case. Numbering applied directly to caption
            // paragraphs rather than through the style is not seen.
            if (captionNumIds.Count == 0)
            {
                return result;
            }

            // Styles refer to num instances, not abstract definitions, so each w:num whose numId
            // is a caption id is followed to its abstractNumId. For example, a Caption style with
            // numId 5, whose w:num points to abstractNumId 2, adds 2.
            foreach (var instance in numberingPart.Numbering.Elements<NumberingInstance>())
            {
                if (instance.NumberID?.Value is int numId && captionNumIds.Contains(numId))
                {
                    if (instance.AbstractNumId?.Val?.Value is int abstractId)
                    {
                        result.Add(abstractId);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Extract header/footer information
        /// </summary>
        private HeaderFooterInfo ExtractHeaderFooterInfo(WordprocessingDocument document)
        {
            // Returns null only when the main part is missing, which Extract already rules out
            // before calling.
            var mainPart = document.MainDocumentPart;
            if (mainPart == null)
            {
                return null;
            }

            // True when the package has at least one header or footer part related to the main
            // part.
            var hfInfo = new HeaderFooterInfo
            {
                HasHeader = mainPart.HeaderParts.Any(),
                HasFooter = mainPart.FooterParts.Any()
            };

            // Check header content
            var headerPart = mainPart.HeaderParts.FirstOrDefault();
            // Only the first header part in the collection is inspected. It is not chosen by
            // header type, so when first-page or even-page headers exist it may not be the default
            // one.
            if (headerPart?.Header != null)
            {
                var headerPara = headerPart.Header.Descendants<Paragraph>().FirstOrDefault();
                // Page-number detection runs only when the header has at least one paragraph. It
                // searches the whole header for a simple field instruction or a complex field code
                // containing "PAGE", a case-sensitive substring test that a NUMPAGES field also
                // satisfies.
                if (headerPara != null)
                {
                    // Alignment comes from the first paragraph's direct justification only;
                    // alignment from a paragraph style is not resolved.
                    var alignment = headerPara.ParagraphProperties?.Justification?.Val?.InnerText.ToLowerInvariant();
                    if (!string.IsNullOrEmpty(alignment))
                    {
                        hfInfo.HeaderAlignment = alignment;
                    }

                    // Check for page number field
                    hfInfo.HeaderContainsPageNumber = headerPart.Header.Descendants<SimpleField>()
                        .Any(sf => sf.Instruction?.Value?.Contains("PAGE") == true)
                        || headerPart.Header.Descendants<FieldCode>().Any(fc => fc.Text?.Contains("PAGE") == true);
                }
            }

            // Check footer content
            var footerPart = mainPart.FooterParts.FirstOrDefault();
            if (footerPart?.Footer != null)
            {
                // The footer is handled like the header: first footer part, the first paragraph's
                // direct alignment, and the same "PAGE" substring test over the whole footer.
                var footerPara = footerPart.Footer.Descendants<Paragraph>().FirstOrDefault();
                if (footerPara != null)
                {
                    var alignment = footerPara.ParagraphProperties?.Justification?.Val?.InnerText.ToLowerInvariant();
                    if (!string.IsNullOrEmpty(alignment))
                    {
                        hfInfo.FooterAlignment = alignment;
                    }

                    hfInfo.FooterContainsPageNumber = footerPart.Footer.Descendants<SimpleField>()
                        .Any(sf => sf.Instruction?.Value?.Contains("PAGE") == true)
                        || footerPart.Footer.Descendants<FieldCode>().Any(fc => fc.Text?.Contains("PAGE") == true);
                }
            }

            return hfInfo;
        }

        /// <summary>
        /// Normalize color to uppercase with # prefix
        /// </summary>
        private string NormalizeColor(string color)
        {
            // Null and empty are returned unchanged, so callers may pass optional values straight
            // through.
            if (string.IsNullOrEmpty(color))
            {
                return color;
            }

            // Trimmed and upper-cased first, so " 1f4e79" and "#1f4e79" both end as "#1F4E79".
            color = color.Trim().ToUpperInvariant();
            
            // Remove # if present
            if (color.StartsWith("#"))
            {
                // Only one leading # is removed.
                color = color.Substring(1);
            }

            // Six characters get the # prefix
            if (color.Length == 6)
            {
                // A six-character value, the usual RGB hex form, gains the # prefix.
                return "#" + color;
            }

            // Any other length comes back upper-cased without #, so "auto" becomes "AUTO" and an
            // eight-character value stays bare.
            return color; // Return as-is otherwise
        }
    }
}
