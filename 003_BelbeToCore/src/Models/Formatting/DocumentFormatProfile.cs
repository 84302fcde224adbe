/*
 * A mutable formatting profile that groups paragraph styles keyed by style id with inline, table,
 * list, image, page, diagram and chart settings. Property initializers give every fresh instance
 * working defaults, so a preset only needs to set what it changes. Paragraph styles are looked up
 * case-insensitively by scanning the keys, but stored under the exact StyleId. Validate gathers
 * errors and warnings from the page, image and list settings and from the diagram style set and
 * chart assignments, without throwing. Static factories build six presets. Four of them (Business,
 * Marketing, Technical, Executive Summary) follow one pattern: set metadata, rebuild each
 * paragraph style with a font and color, then recolor the table header.
 */
using System.Diagnostics.CodeAnalysis;

namespace BelbeTo.Core.Models.Formatting
{
    /// <summary>
    /// Comprehensive document formatting profile covering all style aspects
    /// </summary>
    public class DocumentFormatProfile
    {
        /// <summary>
        /// New instances start as "Untitled" at version "1.0".
        /// </summary>
        public string Name { get; set; } = "Untitled";
        public string? Description { get; set; }
        public string Version { get; set; } = "1.0";
        public string? Author { get; set; }
        /// <summary>
        /// Both timestamps are set to UTC when the object is constructed. Among the methods shown,
        /// only SetParagraphStyle refreshes ModifiedDate afterwards.
        /// </summary>
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
        public DateTime ModifiedDate { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Optional category this profile belongs to (e.g. Business, Marketing, Technical, Executive).
        /// </summary>
        public string? Category { get; set; }

        /// <summary>Descriptive tags for this profile.</summary>
        public List<string> Tags { get; set; } = new List<string>();

        /// <summary>
        /// When <c>true</c>, heading paragraphs are numbered multilevel (e.g. 1, 1.1, 1.1.1).
        /// </summary>
        public bool UseMultilevelHeadingNumbering { get; set; }

        /// <summary>
        /// Ordered list of preferred diagram type IDs for this profile (e.g. flowchart,
        /// sequence, class).
        /// </summary>
        public List<string>? PreferredDiagramTypes { get; set; }

        /// <summary>
        /// Optional company branding defaults for this profile.
        /// </summary>
        public BrandingDefinition? Branding { get; set; }

        // Paragraph styles (Normal, Headings, CodeBlock, etc.)
        public Dictionary<string, ParagraphStyleDefinition> ParagraphStyles { get; set; }
            = new Dictionary<string, ParagraphStyleDefinition>();

        // Inline text formatting
        public InlineStyleDefinition InlineStyles { get; set; } = InlineStyleDefinition.CreateDefault();

        // Table formatting
        public TableStyleDefinition TableStyle { get; set; } = TableStyleDefinition.CreateDefault();

        // List formatting
        public ListStyleDefinition ListStyle { get; set; } = ListStyleDefinition.CreateDefault();

        // Image sizing profiles
        public ImageSizeProfileDefinition ImageSizes { get; set; } = ImageSizeProfileDefinition.CreateDefault();

        // Page setup (size, margins, columns, header/footer)
        public PageLayoutDefinition PageLayout { get; set; } = PageLayoutDefinition.CreateLetter();

        // Diagram/Gantt styling
        public DiagramStyleSet DiagramStyles { get; set; } = DiagramStyleSet.CreateDefault();

        // Chart/Gantt style assignments
        public ChartStyleAssignmentDefinition ChartStyleAssignments { get; set; } = ChartStyleAssignmentDefinition.CreateDefault();

        /// <summary>
        /// Named context profile for diagram suggestions/generation.
        /// </summary>
        public string? AiDiagramContextProfileName { get; set; } = "General";

        /// <summary>Fetch a specific paragraph style by name.</summary>
        public ParagraphStyleDefinition? GetParagraphStyle(string styleId)
        {
            // A null or whitespace id returns null instead of throwing.
            if (string.IsNullOrWhiteSpace(styleId)) return null;

            // The dictionary uses the default case-sensitive comparer, so keys are scanned
            // linearly with a case-insensitive compare. If two keys differ only in case, the first
            // one in enumeration order wins.
            var key = ParagraphStyles.Keys
                .FirstOrDefault(k => string.Equals(k, styleId, StringComparison.OrdinalIgnoreCase));
            if (key == null) return null;
            return ParagraphStyles[key];
        }

        /// <summary>Replace or add a paragraph style and refresh modification timestamp.</summary>
        public void SetParagraphStyle(ParagraphStyleDefinition style)
        {
            // A null style throws. The key is StyleId exactly as given, so setting "normal" next
            // to an existing "Normal" adds a second entry rather than replacing it.
            if (style == null) throw new ArgumentNullException(nameof(style));
            ParagraphStyles[style.StyleId] = style;
            ModifiedDate = DateTime.UtcNow;
        }

        /// <summary>Validate profile completeness and basic formatting correctness.</summary>
        public ValidationResult Validate()
        {
            // Problems are collected into the result rather than thrown, so one call reports every
            // failing check.
            var result = new ValidationResult();

            // These six ids are checked case-insensitively, one error per missing id. The Minimal
            // preset contains exactly this set.
            var requiredStyles = new[] { "Normal", "Heading1", "Heading2", "Heading3", "CodeBlock", "Caption" };
            foreach (var styleId in requiredStyles)
            {
                if (!ParagraphStyles.Keys.Any(k => string.Equals(k, styleId, StringComparison.OrdinalIgnoreCase)))
                {
                    result.AddError($"Required paragraph style missing: {styleId}");
                }
            }

            // Validate diagram styles
            var diagramErrors = DiagramStyles.Validate();
            // Everything the diagram style set reports is added as an error: duplicate or empty
            // names, and scale, font size or label length out of range.
            result.AddErrors(diagramErrors);

            // Validate chart style assignments
            var chartErrors = ChartStyleAssignments.Validate(DiagramStyles);
            // The chart assignment check receives the diagram style set, so its result depends on
            // which diagram styles the profile holds.
            result.AddErrors(chartErrors);

            // The margin checks below still run when a dimension is invalid. For example, width 0
            // with zero margins also fails the horizontal check, because 0 + 0 >= 0.
            if (PageLayout.PageWidth <= 0 || PageLayout.PageHeight <= 0)
            {
                result.AddError("Invalid page dimensions");
            }

            // The comparison is >=, so the margins must leave a positive content width. With width
            // 100, left 40 and right 60 the check fails.
            if (PageLayout.MarginLeft + PageLayout.MarginRight >= PageLayout.PageWidth)
            {
                result.AddError("Horizontal margins exceed page width");
            }

            if (PageLayout.MarginTop + PageLayout.MarginBottom >= PageLayout.PageHeight)
            {
                result.AddError("Vertical margins exceed page height");
            }

            // WidthPercent is treated as a fraction in (0, 1]. A value of 1 passes, while 0 or 1.5
            // adds a warning rather than an error.
            if (ImageSizes.Hero.WidthPercent <= 0 || ImageSizes.Hero.WidthPercent > 1)
            {
                result.AddWarning($"Hero image width percent out of range: {ImageSizes.Hero.WidthPercent}");
            }

            if (ImageSizes.Normal.WidthPercent <= 0 || ImageSizes.Normal.WidthPercent > 1)
            {
                result.AddWarning($"Normal image width percent out of range: {ImageSizes.Normal.WidthPercent}");
            }

            // Whether an ordered number format is accepted is decided by
            // ListStyleFormatter.IsSupportedOrderedFormat.
            if (!Services.ListStyleFormatter.IsSupportedOrderedFormat(ListStyle.OrderedList.NumberFormat))
            {
                result.AddError($"Unsupported ordered list number format: {ListStyle.OrderedList.NumberFormat}");
            }

            // Any one negative value among the four produces a single error, not one error per
            // field.
            if (ListStyle.OrderedList.IndentLevel1 < 0 ||
                ListStyle.OrderedList.IndentLevel2 < 0 ||
                ListStyle.OrderedList.IndentLevel3 < 0 ||
                ListStyle.OrderedList.HangingIndent < 0)
            {
                result.AddError("Ordered list indentation values cannot be negative.");
            }

            // A whitespace-only bullet counts as empty.
            if (string.IsNullOrWhiteSpace(ListStyle.UnorderedList.BulletCharacter))
            {
                result.AddError("Unordered list bullet character cannot be empty.");
            }

            if (ListStyle.UnorderedList.IndentLevel1 < 0 ||
                ListStyle.UnorderedList.IndentLevel2 < 0 ||
                ListStyle.UnorderedList.IndentLevel3 < 0 ||
                ListStyle.UnorderedList.HangingIndent < 0)
            {
                result.AddError("Unordered list indentation values cannot be negative.");
            }

            return result;
        }

        /// <summary>Create a "Standard" profile matching historical defaults.</summary>
        public static DocumentFormatProfile CreateStandard()
        {
            // The ParagraphStyles block is a collection initializer. It adds 15 entries, including
            // all six required ids, to the dictionary the property initializer already created.
            // The other settings are assigned explicitly with the same factory defaults the
            // initializers would give.
            return new DocumentFormatProfile
            {
                Name = "Standard",
                Description = "Default format matching BelbeTo.net v1.0 behavior",
                Version = "1.0",
                Author = "BelbeTo.net",
                CreatedDate = DateTime.UtcNow,
                ModifiedDate = DateTime.UtcNow,

                // Paragraph styles
                ParagraphStyles =
                {
                    ["Normal"] = ParagraphStyleDefinition.CreateNormal(),
                    ["Heading1"] = ParagraphStyleDefinition.CreateHeading(1),
                    ["Heading2"] = ParagraphStyleDefinition.CreateHeading(2),
                    ["Heading3"] = ParagraphStyleDefinition.CreateHeading(3),
                    ["Heading4"] = ParagraphStyleDefinition.CreateHeading(4),
                    ["Heading5"] = ParagraphStyleDefinition.CreateHeading(5),
                    ["Heading6"] = ParagraphStyleDefinition.CreateHeading(6),
                    ["CodeBlock"] = ParagraphStyleDefinition.CreateCodeBlock(),
                    ["Caption"] = ParagraphStyleDefinition.CreateCaption(),
                    ["TableText"] = ParagraphStyleDefinition.CreateTableText(),
                    ["TOCHeading"] = ParagraphStyleDefinition.CreateTocHeading(),
                    ["TOC1"] = ParagraphStyleDefinition.CreateTocEntry(1),
                    ["TOC2"] = ParagraphStyleDefinition.CreateTocEntry(2),
                    ["TOC3"] = ParagraphStyleDefinition.CreateTocEntry(3),
                    ["Hyperlink"] = ParagraphStyleDefinition.CreateHyperlink()
                },

                // Inline styles
                InlineStyles = InlineStyleDefinition.CreateDefault(),

                // Table style
                TableStyle = TableStyleDefinition.CreateDefault(),

                // List style
                ListStyle = ListStyleDefinition.CreateDefault(),

                // Image sizes
                ImageSizes = ImageSizeProfileDefinition.CreateDefault(),

                // Page layout
                PageLayout = PageLayoutDefinition.CreateLetter(),

                // Diagram/Gantt styles
                DiagramStyles = DiagramStyleSet.CreateDefault(),

                // Chart/Gantt style assignments
                ChartStyleAssignments = ChartStyleAssignmentDefinition.CreateDefault(),

                AiDiagramContextProfileName = "General"
            };
        }

        /// <summary>Create a minimal profile optimized for clean, simple output.</summary>
        public static DocumentFormatProfile CreateMinimal()
        {
            // Only the six required paragraph styles are added, and only TableStyle replaces a
            // default. Inline, list, image, page, diagram and chart settings come from the
            // property initializers, and Category and Tags stay unset.
            return new DocumentFormatProfile
            {
                Name = "Minimal",
                Description = "Clean, minimalist formatting with reduced visual clutter",
                Version = "1.0",
                Author = "BelbeTo.net",
                CreatedDate = DateTime.UtcNow,
                ModifiedDate = DateTime.UtcNow,

                // Simpler paragraph styles
                ParagraphStyles =
                {
                    ["Normal"] = ParagraphStyleDefinition.CreateNormal(),
                    ["Heading1"] = ParagraphStyleDefinition.CreateHeading(1),
                    ["Heading2"] = ParagraphStyleDefinition.CreateHeading(2),
                    ["Heading3"] = ParagraphStyleDefinition.CreateHeading(3),
                    ["CodeBlock"] = ParagraphStyleDefinition.CreateCodeBlock(),
                    ["Caption"] = ParagraphStyleDefinition.CreateCaption()
                },

                // Minimal table borders
                TableStyle = TableStyleDefinition.CreateMinimal()
            };
        }

        /// <summary>
        /// Create a "Business" style: formal corporate report look. Navy (#1F4E79) headings on
        /// Calibri and unnumbered headings.
        /// </summary>
        public static DocumentFormatProfile CreateBusiness()
        {
            // Metadata is set in the initializer, and paragraph styles are then written one key at
            // a time through the indexer.
            var profile = new DocumentFormatProfile
            {
                Name = "Business",
                Description = "Formal corporate report styling: navy headings on Calibri with a clean, unnumbered structure",
                Version = "1.0",
                Author = "BelbeTo.net",
                Category = "Business",
                Tags = new List<string> { "business", "corporate", "report" },
                CreatedDate = DateTime.UtcNow,
                ModifiedDate = DateTime.UtcNow,

                // Headings are intentionally bare titles for a clean look
                UseMultilevelHeadingNumbering = false
            };

            // Paragraph styles: start from the defaults and recolor/refont
            profile.ParagraphStyles["Normal"] = ParagraphStyleDefinition.CreateNormal();

            // Each heading level gets a fresh CreateHeading instance, so the font and color
            // changes never reach a shared object. Levels 4 to 6 keep the sizes CreateHeading
            // gives them.
            for (int level = 1; level <= 6; level++)
            {
                var heading = ParagraphStyleDefinition.CreateHeading(level);
                heading.FontFamily = "Calibri";
                heading.Color = "1F4E79";
                profile.ParagraphStyles[$"Heading{level}"] = heading;
            }

            // These indexer reads rely on the exact keys just written by the loop; a key that had
            // not been written would throw KeyNotFoundException.
            profile.ParagraphStyles["Heading1"].FontSize = 32;
            profile.ParagraphStyles["Heading2"].FontSize = 28;
            profile.ParagraphStyles["Heading3"].FontSize = 24;

            profile.ParagraphStyles["CodeBlock"] = ParagraphStyleDefinition.CreateCodeBlock();
            profile.ParagraphStyles["Caption"] = ParagraphStyleDefinition.CreateCaption();

            // Only the font is changed; the remaining TableText values come from CreateTableText.
            var tableText = ParagraphStyleDefinition.CreateTableText();
            tableText.FontFamily = "Calibri";
            profile.ParagraphStyles["TableText"] = tableText;

            // The TOC heading takes the same size and color as Heading1.
            var tocHeading = ParagraphStyleDefinition.CreateTocHeading();
            tocHeading.FontFamily = "Calibri";
            tocHeading.FontSize = 32;
            tocHeading.Color = "1F4E79";
            profile.ParagraphStyles["TOCHeading"] = tocHeading;

            // Only TOC1 to TOC3 are created.
            for (int level = 1; level <= 3; level++)
            {
                var tocEntry = ParagraphStyleDefinition.CreateTocEntry(level);
                tocEntry.FontFamily = "Calibri";
                profile.ParagraphStyles[$"TOC{level}"] = tocEntry;
            }

            var hyperlink = ParagraphStyleDefinition.CreateHyperlink();
            hyperlink.FontFamily = "Calibri";
            hyperlink.Color = "1F4E79";
            profile.ParagraphStyles["Hyperlink"] = hyperlink;

            // These assignments replace the instances the property initializers created with new
            // default instances.
            profile.InlineStyles = InlineStyleDefinition.CreateDefault();

            // List style: defaults
            profile.ListStyle = ListStyleDefinition.CreateDefault();

            // Image sizing: defaults
            profile.ImageSizes = ImageSizeProfileDefinition.CreateDefault();

            // Page setup: US Letter
            profile.PageLayout = PageLayoutDefinition.CreateLetter();

            // Diagram styles + chart style assignments: defaults
            profile.DiagramStyles = DiagramStyleSet.CreateDefault();
            // The diagram styles and chart assignments stay at their defaults, so Validate checks
            // the same diagram set as in the Standard preset.
            profile.ChartStyleAssignments = ChartStyleAssignmentDefinition.CreateDefault();

            // Table header: navy fill, white bold text
            profile.TableStyle = TableStyleDefinition.CreateDefault();
            // TableStyle is reassigned first, so the header changes apply to that new instance.
            // Colors are hex strings without a leading '#'.
            profile.TableStyle.Header.BackgroundColor = "1F4E79";
            profile.TableStyle.Header.TextColor = "FFFFFF";
            profile.TableStyle.Header.TextBold = true;

            return profile;
        }

        /// <summary>
        /// Create a "Marketing" style: bold, energetic look for marketing collateral. Large
        /// orange (#E85D28) headings on Segoe UI.
        /// </summary>
        public static DocumentFormatProfile CreateMarketing()
        {
            // Same build order as Business, but Normal and Caption are refonted as well.
            var profile = new DocumentFormatProfile
            {
                Name = "Marketing",
                Description = "Bold, energetic styling for marketing collateral: large Segoe UI headings in vibrant orange",
                Version = "1.0",
                Author = "BelbeTo.net",
                Category = "Marketing",
                Tags = new List<string> { "marketing", "brochure", "campaign" },
                CreatedDate = DateTime.UtcNow,
                ModifiedDate = DateTime.UtcNow,

                // Headings are bare titles; numbering undercuts the energetic look
                UseMultilevelHeadingNumbering = false
            };

            // Paragraph styles: start from the defaults, refont Normal
            var normal = ParagraphStyleDefinition.CreateNormal();
            // Only the font family of Normal changes; size and spacing stay as CreateNormal sets
            // them.
            normal.FontFamily = "Segoe UI";
            profile.ParagraphStyles["Normal"] = normal;

            // Fresh heading per level, as in Business, with the Marketing font and color.
            for (int level = 1; level <= 6; level++)
            {
                var heading = ParagraphStyleDefinition.CreateHeading(level);
                heading.FontFamily = "Segoe UI";
                heading.Color = "E85D28";
                profile.ParagraphStyles[$"Heading{level}"] = heading;
            }

            // Sizes for levels 1 to 3 are set after the loop and replace the CreateHeading values.
            profile.ParagraphStyles["Heading1"].FontSize = 40;
            profile.ParagraphStyles["Heading2"].FontSize = 32;
            profile.ParagraphStyles["Heading3"].FontSize = 26;
            // Heading3 is the only heading set to italic in any preset shown.
            profile.ParagraphStyles["Heading3"].Italic = true;

            profile.ParagraphStyles["CodeBlock"] = ParagraphStyleDefinition.CreateCodeBlock();

            // Unlike Business, the caption gets the profile font here.
            var caption = ParagraphStyleDefinition.CreateCaption();
            caption.FontFamily = "Segoe UI";
            profile.ParagraphStyles["Caption"] = caption;

            var tableText = ParagraphStyleDefinition.CreateTableText();
            tableText.FontFamily = "Segoe UI";
            profile.ParagraphStyles["TableText"] = tableText;

            // The TOC heading matches Heading1 in size and color.
            var tocHeading = ParagraphStyleDefinition.CreateTocHeading();
            tocHeading.FontFamily = "Segoe UI";
            tocHeading.FontSize = 40;
            tocHeading.Color = "E85D28";
            profile.ParagraphStyles["TOCHeading"] = tocHeading;

            // TOC1 to TOC3 take the body font.
            for (int level = 1; level <= 3; level++)
            {
                var tocEntry = ParagraphStyleDefinition.CreateTocEntry(level);
                tocEntry.FontFamily = "Segoe UI";
                profile.ParagraphStyles[$"TOC{level}"] = tocEntry;
            }

            // Hyperlinks use the heading color.
            var hyperlink = ParagraphStyleDefinition.CreateHyperlink();
            hyperlink.FontFamily = "Segoe UI";
            hyperlink.Color = "E85D28";
            profile.ParagraphStyles["Hyperlink"] = hyperlink;

            profile.InlineStyles = InlineStyleDefinition.CreateDefault();

            // List style: defaults
            profile.ListStyle = ListStyleDefinition.CreateDefault();

            // Image sizing: defaults
            profile.ImageSizes = ImageSizeProfileDefinition.CreateDefault();

            // Page setup: US Letter
            profile.PageLayout = PageLayoutDefinition.CreateLetter();

            // Diagram styles + chart style assignments: defaults
            profile.DiagramStyles = DiagramStyleSet.CreateDefault();
            profile.ChartStyleAssignments = ChartStyleAssignmentDefinition.CreateDefault();

            // Table header: orange fill, white bold centered text
            profile.TableStyle = TableStyleDefinition.CreateDefault();
            // Among the presets shown, only Marketing sets the header alignment, here to centered.
            profile.TableStyle.Header.BackgroundColor = "E85D28";
            profile.TableStyle.Header.TextColor = "FFFFFF";
            profile.TableStyle.Header.TextBold = true;
            profile.TableStyle.Header.Alignment = "Center";

            return profile;
        }

        /// <summary>
        /// Create a "Technical Documentation" style: reference-style documentation with numbered
        /// headings, tight spacing, and a neutral slate palette.
        /// </summary>
        public static DocumentFormatProfile CreateTechnical()
        {
            // Same build order as Marketing. Only this preset turns on multilevel heading
            // numbering.
            var profile = new DocumentFormatProfile
            {
                Name = "Technical Documentation",
                Description = "Reference-style technical documentation with numbered headings and tight, Arial-based spacing",
                Version = "1.0",
                Author = "BelbeTo.net",
                Category = "Technical",
                Tags = new List<string> { "technical", "documentation", "reference", "manual" },
                CreatedDate = DateTime.UtcNow,
                ModifiedDate = DateTime.UtcNow,

                // Multilevel numbering (1, 1.1, 1.1.1) is the point of technical docs
                UseMultilevelHeadingNumbering = true
            };

            // Paragraph styles: start from the defaults, refont Normal
            var normal = ParagraphStyleDefinition.CreateNormal();
            // Normal keeps its CreateNormal size and spacing and changes only its font.
            normal.FontFamily = "Arial";
            profile.ParagraphStyles["Normal"] = normal;

            for (int level = 1; level <= 6; level++)
            {
                // Every level gets SpaceAfter 80 in addition to the font and color change.
                var heading = ParagraphStyleDefinition.CreateHeading(level);
                heading.FontFamily = "Arial";
                heading.Color = "37474F";
                heading.SpaceAfter = 80;
                profile.ParagraphStyles[$"Heading{level}"] = heading;
            }

            // Levels 1 to 3 get explicit sizes; levels 4 to 6 keep their defaults.
            profile.ParagraphStyles["Heading1"].FontSize = 28;
            profile.ParagraphStyles["Heading2"].FontSize = 24;
            profile.ParagraphStyles["Heading3"].FontSize = 22;

            profile.ParagraphStyles["CodeBlock"] = ParagraphStyleDefinition.CreateCodeBlock();

            // Caption, table text and TOC entries all use the same font as Normal.
            var caption = ParagraphStyleDefinition.CreateCaption();
            caption.FontFamily = "Arial";
            profile.ParagraphStyles["Caption"] = caption;

            var tableText = ParagraphStyleDefinition.CreateTableText();
            tableText.FontFamily = "Arial";
            profile.ParagraphStyles["TableText"] = tableText;

            // The TOC heading matches Heading1.
            var tocHeading = ParagraphStyleDefinition.CreateTocHeading();
            tocHeading.FontFamily = "Arial";
            tocHeading.FontSize = 28;
            tocHeading.Color = "37474F";
            profile.ParagraphStyles["TOCHeading"] = tocHeading;

            for (int level = 1; level <= 3; level++)
            {
                var tocEntry = ParagraphStyleDefinition.CreateTocEntry(level);
                tocEntry.FontFamily = "Arial";
                profile.ParagraphStyles[$"TOC{level}"] = tocEntry;
            }

            // Hyperlinks use the heading color.
            var hyperlink = ParagraphStyleDefinition.CreateHyperlink();
            hyperlink.FontFamily = "Arial";
            hyperlink.Color = "37474F";
            profile.ParagraphStyles["Hyperlink"] = hyperlink;

            profile.InlineStyles = InlineStyleDefinition.CreateDefault();

            // List style: defaults
            profile.ListStyle = ListStyleDefinition.CreateDefault();

            // Image sizing: defaults
            profile.ImageSizes = ImageSizeProfileDefinition.CreateDefault();

            // Page setup: US Letter
            profile.PageLayout = PageLayoutDefinition.CreateLetter();

            // Diagram styles + chart style assignments: defaults
            profile.DiagramStyles = DiagramStyleSet.CreateDefault();
            profile.ChartStyleAssignments = ChartStyleAssignmentDefinition.CreateDefault();

            // Table header: slate fill, white bold text
            profile.TableStyle = TableStyleDefinition.CreateDefault();
            // The header fill uses the same color as the headings.
            profile.TableStyle.Header.BackgroundColor = "37474F";
            profile.TableStyle.Header.TextColor = "FFFFFF";
            profile.TableStyle.Header.TextBold = true;

            return profile;
        }

        /// <summary>
        /// Create an "Executive Summary" style: understated serif styling suited to
        /// executive summaries and board-level documents.
        /// </summary>
        public static DocumentFormatProfile CreateExecutiveSummary()
        {
            // Same build order as the other presets, except that Normal is built directly instead
            // of through CreateNormal.
            var profile = new DocumentFormatProfile
            {
                Name = "Executive Summary",
                Description = "Understated, serif styling for executive summaries and board-level documents",
                Version = "1.0",
                Author = "BelbeTo.net",
                Category = "Executive",
                Tags = new List<string> { "executive", "summary", "board", "leadership" },
                CreatedDate = DateTime.UtcNow,
                ModifiedDate = DateTime.UtcNow,

                // Executive briefs use clean, unnumbered headings
                UseMultilevelHeadingNumbering = false
            };

            // Paragraph styles: build Normal fresh
            profile.ParagraphStyles["Normal"] = new ParagraphStyleDefinition
            {
                StyleId = "Normal",
                StyleName = "Normal",
                FontFamily = "Cambria",
                FontSize = 24,
                Alignment = "Left",
                SpaceAfter = 160,
                LineSpacing = 360,
                LineSpacingRule = "Auto"
            };

            // Every heading level gets SpaceBefore 320 and SpaceAfter 160 along with its font and
            // color.
            for (int level = 1; level <= 6; level++)
            {
                var heading = ParagraphStyleDefinition.CreateHeading(level);
                heading.FontFamily = "Cambria";
                heading.Color = "1A1A1A";
                heading.SpaceBefore = 320;
                heading.SpaceAfter = 160;
                profile.ParagraphStyles[$"Heading{level}"] = heading;
            }

            // Heading3 ends up at 24, the same size given to Normal above.
            profile.ParagraphStyles["Heading1"].FontSize = 32;
            profile.ParagraphStyles["Heading2"].FontSize = 28;
            profile.ParagraphStyles["Heading3"].FontSize = 24;

            profile.ParagraphStyles["CodeBlock"] = ParagraphStyleDefinition.CreateCodeBlock();

            // Caption uses the body font.
            var caption = ParagraphStyleDefinition.CreateCaption();
            caption.FontFamily = "Cambria";
            profile.ParagraphStyles["Caption"] = caption;

            var tableText = ParagraphStyleDefinition.CreateTableText();
            tableText.FontFamily = "Cambria";
            // Table text is the one place here where a size is set alongside a font, giving 22
            // against the body size of 24.
            tableText.FontSize = 22;
            profile.ParagraphStyles["TableText"] = tableText;

            // The TOC heading matches Heading1 at 32.
            var tocHeading = ParagraphStyleDefinition.CreateTocHeading();
            tocHeading.FontFamily = "Cambria";
            tocHeading.FontSize = 32;
            tocHeading.Color = "1A1A1A";
            profile.ParagraphStyles["TOCHeading"] = tocHeading;

            // TOC1 to TOC3 use the body font.
            for (int level = 1; level <= 3; level++)
            {
                var tocEntry = ParagraphStyleDefinition.CreateTocEntry(level);
                tocEntry.FontFamily = "Cambria";
                profile.ParagraphStyles[$"TOC{level}"] = tocEntry;
            }

            // Hyperlinks use the heading color.
            var hyperlink = ParagraphStyleDefinition.CreateHyperlink();
            hyperlink.FontFamily = "Cambria";
            hyperlink.Color = "1A1A1A";
            profile.ParagraphStyles["Hyperlink"] = hyperlink;

            profile.InlineStyles = InlineStyleDefinition.CreateDefault();

            // List style: defaults
            profile.ListStyle = ListStyleDefinition.CreateDefault();

            // Image sizing: defaults
            profile.ImageSizes = ImageSizeProfileDefinition.CreateDefault();

            // Page setup: US Letter
            profile.PageLayout = PageLayoutDefinition.CreateLetter();

            // Diagram styles + chart style assignments: defaults
            profile.DiagramStyles = DiagramStyleSet.CreateDefault();
            profile.ChartStyleAssignments = ChartStyleAssignmentDefinition.CreateDefault();

            // Table header: near-black fill, white bold text
            profile.TableStyle = TableStyleDefinition.CreateDefault();
            // Unlike the other presets, the header fill differs from the heading color.
            profile.TableStyle.Header.BackgroundColor = "2B2B2B";
            profile.TableStyle.Header.TextColor = "FFFFFF";
            profile.TableStyle.Header.TextBold = true;

            return profile;
        }
    }

}
