/*
 * Turns extracted StyleFacts into a new DocumentFormatProfile in one static pass.
 * BuildFromStyleFacts copies the paragraph styles, fills in any missing basic styles through
 * EnsureBasicStyles and EnsureStyle, classifies the page size from the twip dimensions, and then
 * overlays list and table settings. ApplyListStyle and ApplyTableStyle only overwrite profile
 * fields for which the facts carry a value, so profile defaults survive gaps. Inline styles and
 * image sizes are always reset to their defaults, whatever was extracted.
 */
using BelbeTo.Core.Models;
using BelbeTo.Core.Models.AI;
using BelbeTo.Core.Models.Formatting;

namespace BelbeTo.Core.Services;

public class SimpleProfileBuilder
{
    public static DocumentFormatProfile BuildFromStyleFacts(StyleFacts styleFacts, string profileName)
    {
        var profile = new DocumentFormatProfile
        {
            Name = profileName,
            Description = $"Extracted from {styleFacts.DocumentFileName}",
            CreatedDate = DateTime.UtcNow,
            ModifiedDate = DateTime.UtcNow
        };

        // Convert extracted styles to profile styles
        foreach (var styleEntry in styleFacts.Styles)
        {
            var styleId = styleEntry.Key;
            var styleDef = styleEntry.Value;

            // The comparison is case-sensitive, so a type of "Paragraph", as well as character or
            // table styles, is skipped.
            if (styleDef.StyleType != "paragraph")
                continue;

            // Missing values fall back field by field: the name falls back to the id, and the font
            // size to 22 half-points (11 pt). Spacing, indents, colour and BasedOn stay null when
            // absent.
            var paragraphStyle = new ParagraphStyleDefinition
            {
                StyleId = styleId,
                StyleName = styleDef.StyleName ?? styleId,
                FontFamily = styleDef.FontFamily ?? "Calibri",
                FontSize = styleDef.FontSizeHalfPoints ?? 22,
                Bold = styleDef.Bold ?? false,
                Italic = styleDef.Italic ?? false,
                Underline = styleDef.Underline ?? false,
                Color = styleDef.Color,
                Alignment = styleDef.Alignment ?? "Left",
                SpaceBefore = styleDef.SpaceBefore,
                SpaceAfter = styleDef.SpaceAfter,
                LineSpacing = styleDef.LineSpacing,
                IndentLeft = styleDef.IndentLeft,
                IndentRight = styleDef.IndentRight,
                IndentFirstLine = styleDef.IndentFirstLine,
                ShadingColor = styleDef.ShadingColor,
                BasedOn = styleDef.BasedOn
            };

            // Keys are stored exactly as extracted, so ids that differ only in case both remain.
            profile.ParagraphStyles[styleId] = paragraphStyle;
        }

        // Ensure basic styles exist
        EnsureBasicStyles(profile);

        // Apply page layout
        if (styleFacts.Layout != null)
        {
            string pageSize = "Letter"; // Default
            // Twips are 1/1440 inch, so the fallbacks 12240 x 15840 are 8.5 x 11 in. A missing
            // dimension takes the Letter value, so width 11906 with no height gives 11906 x 15840,
            // which is Custom.
            var width = styleFacts.Layout.PageWidthTwips ?? 12240;
            var height = styleFacts.Layout.PageHeightTwips ?? 15840;

            // Matching is exact and order-sensitive. A landscape Letter page reported as 15840 x
            // 12240 matches none of these and becomes Custom.
            if (width == 12240 && height == 15840)
            {
                pageSize = "Letter";
            }
            else if (width == 11906 && height == 16838)
            {
                pageSize = "A4";
            }
            else if (width == 12240 && height == 20160)
            {
                pageSize = "Legal";
            }
            else
            {
                pageSize = "Custom";
            }

            // A null or unrecognised orientation maps to Portrait, and missing margins default to
            // 1440 twips (one inch). When Layout is null, PageLayout keeps whatever the new
            // profile was initialised with.
            profile.PageLayout = new PageLayoutDefinition
            {
                PageSize = pageSize,
                PageWidth = width,
                PageHeight = height,
                Orientation = (styleFacts.Layout.Orientation?.ToUpperInvariant()) switch
                {
                    "PORTRAIT" => "Portrait",
                    "LANDSCAPE" => "Landscape",
                    _ => "Portrait"
                },
                MarginTop = styleFacts.Layout.MarginTopTwips ?? 1440,
                MarginBottom = styleFacts.Layout.MarginBottomTwips ?? 1440,
                MarginLeft = styleFacts.Layout.MarginLeftTwips ?? 1440,
                MarginRight = styleFacts.Layout.MarginRightTwips ?? 1440
            };
        }

        if (styleFacts.ListStyle != null)
        {
            // The method mutates the profile's existing ListStyle object in place rather than
            // replacing it.
            ApplyListStyle(profile.ListStyle, styleFacts.ListStyle);
        }

        if (styleFacts.TableStyle != null)
        {
            ApplyTableStyle(profile.TableStyle, styleFacts.TableStyle);
        }

        // Apply default inline styles
        profile.InlineStyles = InlineStyleDefinition.CreateDefault();

        // Apply default image sizes
        profile.ImageSizes = ImageSizeProfileDefinition.CreateDefault();

        return profile;
    }

    /// <summary>
    /// Each field is copied only when present. A whitespace-only bullet is ignored, but the suffix
    /// check uses IsNullOrEmpty, so a suffix of a single space is accepted.
    /// </summary>
    private static void ApplyListStyle(ListStyleDefinition profileStyle, ListStyleInfo extractedStyle)
    {
        if (!string.IsNullOrWhiteSpace(extractedStyle.UnorderedBulletCharacter))
        {
            profileStyle.UnorderedList.BulletCharacter = ListStyleFormatter.NormalizeBulletCharacter(extractedStyle.UnorderedBulletCharacter);
        }

        if (extractedStyle.UnorderedIndentTwips.HasValue)
        {
            profileStyle.UnorderedList.IndentLevel1 = extractedStyle.UnorderedIndentTwips.Value;
        }

        if (extractedStyle.UnorderedHangingIndentTwips.HasValue)
        {
            profileStyle.UnorderedList.HangingIndent = extractedStyle.UnorderedHangingIndentTwips.Value;
        }

        if (ListStyleFormatter.IsSupportedOrderedFormat(extractedStyle.OrderedNumberFormat))
        {
            // An unsupported format leaves the profile's default NumberFormat in place.
            profileStyle.OrderedList.NumberFormat = extractedStyle.OrderedNumberFormat!;
        }

        if (!string.IsNullOrEmpty(extractedStyle.OrderedNumberSuffix))
        {
            profileStyle.OrderedList.NumberSuffix = extractedStyle.OrderedNumberSuffix;
        }

        if (extractedStyle.OrderedIndentTwips.HasValue)
        {
            profileStyle.OrderedList.IndentLevel1 = extractedStyle.OrderedIndentTwips.Value;
        }

        if (extractedStyle.OrderedHangingIndentTwips.HasValue)
        {
            profileStyle.OrderedList.HangingIndent = extractedStyle.OrderedHangingIndentTwips.Value;
        }
    }

    /// <summary>
    /// Style, colour and size values are copied verbatim without normalisation. Only the alignments
    /// pass through ToProfileAlignment, and blank strings or null numbers leave the defaults
    /// untouched.
    /// </summary>
    private static void ApplyTableStyle(TableStyleDefinition profileStyle, TableStyleInfo extractedStyle)
    {
        if (!string.IsNullOrWhiteSpace(extractedStyle.BorderStyle))
        {
            profileStyle.Borders.Style = extractedStyle.BorderStyle;
        }

        if (extractedStyle.BorderSizeEighthPoints.HasValue)
        {
            profileStyle.Borders.Size = extractedStyle.BorderSizeEighthPoints.Value;
        }

        if (!string.IsNullOrWhiteSpace(extractedStyle.BorderColor))
        {
            profileStyle.Borders.Color = extractedStyle.BorderColor;
        }

        if (!string.IsNullOrWhiteSpace(extractedStyle.HeaderBackgroundColor))
        {
            profileStyle.Header.BackgroundColor = extractedStyle.HeaderBackgroundColor;
        }

        if (extractedStyle.HeaderBold.HasValue)
        {
            profileStyle.Header.TextBold = extractedStyle.HeaderBold.Value;
        }

        if (!string.IsNullOrWhiteSpace(extractedStyle.HeaderTextColor))
        {
            profileStyle.Header.TextColor = extractedStyle.HeaderTextColor;
        }

        if (!string.IsNullOrWhiteSpace(extractedStyle.HeaderAlignment))
        {
            profileStyle.Header.Alignment = ToProfileAlignment(extractedStyle.HeaderAlignment);
        }

        if (!string.IsNullOrWhiteSpace(extractedStyle.CellBackgroundColor))
        {
            profileStyle.Cell.BackgroundColor = extractedStyle.CellBackgroundColor;
        }

        if (extractedStyle.CellPaddingTwips.HasValue)
        {
            profileStyle.Cell.Padding = extractedStyle.CellPaddingTwips.Value;
        }

        if (!string.IsNullOrWhiteSpace(extractedStyle.CellAlignment))
        {
            profileStyle.Cell.Alignment = ToProfileAlignment(extractedStyle.CellAlignment);
        }
    }

    /// <summary>
    /// Matching ignores case, so "CENTER" gives "Center". Anything other than center or right, such
    /// as "justify" or "both", collapses to "Left".
    /// </summary>
    private static string ToProfileAlignment(string alignment)
    {
        return alignment.ToLowerInvariant() switch
        {
            "center" => "Center",
            "right" => "Right",
            _ => "Left"
        };
    }

    /// <summary>
    /// Guarantees nine paragraph styles: Normal, Heading1 through Heading6, CodeBlock and Caption.
    /// </summary>
    private static void EnsureBasicStyles(DocumentFormatProfile profile)
    {
        // Ensure Normal style exists
        EnsureStyle(profile, "Normal", ParagraphStyleDefinition.CreateNormal);

        // Ensure Heading styles exist
        for (int i = 1; i <= 6; i++)
        {
            // Copying i into level gives each lambda its own heading number. EnsureStyle invokes
            // the factory within this same iteration.
            var level = i;
            EnsureStyle(profile, $"Heading{level}", () => ParagraphStyleDefinition.CreateHeading(level));
        }

        // Ensure CodeBlock style exists
        EnsureStyle(profile, "CodeBlock", ParagraphStyleDefinition.CreateCodeBlock);

        // Ensure Caption style exists
        EnsureStyle(profile, "Caption", ParagraphStyleDefinition.CreateCaption);
    }

    private static void EnsureStyle(DocumentFormatProfile profile, string styleId,
        Func<ParagraphStyleDefinition> factory)
    {
        // Check if style exists with different casing
        var existingKey = profile.ParagraphStyles.Keys.FirstOrDefault(k =>
            string.Equals(k, styleId, StringComparison.OrdinalIgnoreCase));

        if (existingKey != null)
            return; // Style already exists

        // The factory runs only when no match exists, so defaults are built just for missing
        // styles.
        profile.ParagraphStyles[styleId] = factory();
    }
}
