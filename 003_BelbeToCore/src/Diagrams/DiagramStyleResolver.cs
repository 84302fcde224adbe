/*
 * Picks the style definition used to render a Mermaid diagram for one document profile.
 * ResolveStyle first tries the style name assigned to a detection category. It uses that only when
 * the profile has both assignments and styles and the name matches a style. Every other path maps
 * to a diagram kind and builds a default from a neutral template. That default gets fixed layout
 * settings and is then tinted with the profile's Heading1/Normal colour and font. The kind can
 * also be read from Mermaid code: the header token is tried first, then a substring scan.
 */
using BelbeTo.Core.Models.Formatting;

namespace BelbeTo.Core.Diagrams
{
    public class DiagramStyleResolver
    {
        private readonly DocumentFormatProfile _profile;

        public DiagramStyleResolver(DocumentFormatProfile profile)
        {
            // Required because every resolve path reads the profile, either for assignments or for
            // accent colours and fonts.
            _profile = profile ?? throw new ArgumentNullException(nameof(profile));
        }

        public DiagramStyleDefinition ResolveStyle(DetectionCategory category)
        {
            // Assignments are consulted only when both collections are non-empty; otherwise
            // resolution falls straight through to the kind-based default.
            if (_profile.ChartStyleAssignments != null
                && _profile.ChartStyleAssignments.Assignments.Count > 0
                && _profile.DiagramStyles != null
                && _profile.DiagramStyles.Styles.Count > 0)
            {
                string? assignedName = _profile.ChartStyleAssignments.GetStyleName(category);
                if (!string.IsNullOrWhiteSpace(assignedName))
                {
                    // An assigned name with no matching style does not fail; it falls through to
                    // the default for the category's kind.
                    DiagramStyleDefinition? assignedStyle = _profile.DiagramStyles.GetByName(assignedName);
                    if (assignedStyle != null)
                    {
                        return assignedStyle;
                    }
                }
            }

            DiagramKind kind = KindFromCategory(category);
            return ResolveStyleForKind(kind);
        }

        /// <summary>
        /// Resolves style by detecting the Mermaid diagram type directly from the code.
        /// Overrides assignments if the Mermaid type is clear (for correct colors regardless of detector category).
        /// </summary>
        public DiagramStyleDefinition ResolveStyleForMermaidCode(string mermaidCode)
        {
            // Skips category assignments entirely, so the colours follow the actual Mermaid type
            // in the code.
            DiagramKind kind = DetectKindFromMermaidCode(mermaidCode);
            return ResolveStyleForKind(kind);
        }

        public DiagramStyleDefinition ResolveStyleForKind(DiagramKind kind)
        {
            // Passes the instance profile, so Word accent and fonts are applied; the static
            // CreatePrettyDefault passes null instead.
            return CreatePrettyDefaultFromTemplate(kind, _profile);
        }

        public string? GetAssignedStyleName(DetectionCategory category)
        {
            // Returns null when there are no assignments, and otherwise whatever the lookup yields
            // for the category.
            if (_profile.ChartStyleAssignments == null || _profile.ChartStyleAssignments.Assignments.Count == 0)
                return null;

            return _profile.ChartStyleAssignments.GetStyleName(category);
        }

        /// <summary>
        /// Detects the Mermaid diagram type directly from the code (without LLM/detector).
        /// </summary>
        public static DiagramKind DetectKindFromMermaidCode(string? mermaidCode)
        {
            // Null, empty or whitespace code is treated as a flowchart.
            if (string.IsNullOrWhiteSpace(mermaidCode))
                return DiagramKind.Flowchart;

            string? headerToken = ExtractHeaderToken(mermaidCode);
            // The header token decides first; the substring scan below runs only when the catalog
            // cannot parse it.
            if (MermaidDiagramCatalog.TryParseKind(MermaidDiagramCatalog.NormalizeToken(headerToken), out DiagramKind catalogKind))
            {
                return catalogKind;
            }

            // Each test is a plain substring match anywhere in the code, so the first hit in this
            // order wins: code containing both "gantt" and "pie" yields Gantt.
            string lower = mermaidCode.ToLowerInvariant();

            if (lower.Contains("sequencediagram"))
                return DiagramKind.Sequence;
            if (lower.Contains("classdiagram"))
                return DiagramKind.Class;
            if (lower.Contains("statediagram"))
                return DiagramKind.State;
            if (lower.Contains("erdiagram"))
                return DiagramKind.ER;
            if (lower.Contains("gantt"))
                return DiagramKind.Gantt;
            if (lower.Contains("pie"))
                return DiagramKind.Pie;
            if (lower.Contains("mindmap"))
                return DiagramKind.Mindmap;
            if (lower.Contains("timeline"))
                return DiagramKind.Timeline;
            if (lower.Contains("journey"))
                return DiagramKind.UserJourney;
            if (lower.Contains("quadrant"))
                return DiagramKind.QuadrantChart;
            if (lower.Contains("gitgraph"))
                return DiagramKind.GitGraph;
            if (lower.Contains("requirement"))
                return DiagramKind.Requirement;

            return DiagramKind.Flowchart;
        }

        private static string ExtractHeaderToken(string mermaidCode)
        {
            // Splitting on both '\r' and '\n' with RemoveEmptyEntries drops the empty pieces that
            // CRLF endings and blank lines produce.
            string[] lines = mermaidCode.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string rawLine in lines)
            {
                string line = rawLine.Trim();
                // Skips Mermaid comment and directive lines ("%%...") and "init:" lines so they
                // are not mistaken for the diagram header.
                if (line.Length == 0 || line.StartsWith("%%", StringComparison.Ordinal) ||
                    line.StartsWith("%%{", StringComparison.Ordinal) ||
                    line.StartsWith("init:", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Returns only the first word of the header line, e.g. "graph TD" gives "graph".
                return line.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries)[0];
            }

            // If every line was skipped, the header is assumed to be a flowchart.
            return "flowchart";
        }

        private static DiagramKind KindFromCategory(DetectionCategory category)
        {
            // Only Class, Sequence, State and Timeline get their own kind; every other category,
            // known or not, renders as a flowchart.
            return category switch
            {
                DetectionCategory.ClassRelationship => DiagramKind.Class,
                DetectionCategory.CallSequence => DiagramKind.Sequence,
                DetectionCategory.StateMachine => DiagramKind.State,
                DetectionCategory.WorkflowSteps => DiagramKind.Flowchart,
                DetectionCategory.DataFlow => DiagramKind.Flowchart,
                DetectionCategory.Timeline => DiagramKind.Timeline,
                DetectionCategory.Architecture => DiagramKind.Flowchart,
                DetectionCategory.DirectoryTree => DiagramKind.Flowchart,
                _ => DiagramKind.Flowchart
            };
        }

        /// <summary>
        /// Creates a printable "pretty" default style for a diagram type (neutral, no per-kind brand; document accent from Word when profile given).
        /// </summary>
        public static DiagramStyleDefinition CreatePrettyDefault(DiagramKind kind)
        {
            // With a null profile no Word accent is applied, so the neutral theme variables
            // remain.
            return CreatePrettyDefaultFromTemplate(kind, null);
        }

        /// <summary>
        /// Creates a pretty default style and, if profile is present, applies Word accent and fonts.
        /// </summary>
        public static DiagramStyleDefinition CreatePrettyDefaultFromTemplate(DiagramKind kind, DocumentFormatProfile? profile)
        {
            // Only Sequence, Class and State have their own templates; every other kind starts
            // from the flow template and is relabelled with its kind below.
            DiagramStyleDefinition style = kind switch
            {
                DiagramKind.Sequence => DiagramStyleDefinition.CreateNeutralSequence(),
                DiagramKind.Class => DiagramStyleDefinition.CreateNeutralClass(),
                DiagramKind.State => DiagramStyleDefinition.CreateNeutralState(),
                DiagramKind.Flowchart => DiagramStyleDefinition.CreateNeutralFlow(),
                _ => DiagramStyleDefinition.CreateNeutralFlow()
            };

            // These overrides apply to every kind after the template, so template values for these
            // properties do not survive.
            style.Name = $"Pretty-{kind}";
            style.DiagramKind = kind;
            style.Description = $"Default pretty style for {kind} from document template Word accent";
            style.BackgroundColor = "#ffffff";
            style.WrapLabels = true;
            style.Scale = 2.5f;
            style.FontSize = 14;

            // The config and its Flowchart section are created if absent, so the nested
            // assignments below cannot hit null.
            style.MermaidConfig ??= MermaidConfigDefinition.CreateDefault();
            style.MermaidConfig.Theme = MermaidTheme.Base;
            style.MermaidConfig.WrapLabels = true;
            style.MermaidConfig.Flowchart ??= new MermaidConfigDefinition.FlowchartConfig();
            style.MermaidConfig.Flowchart.Curve = "basis";
            style.MermaidConfig.Flowchart.Padding = 24;
            style.MermaidConfig.Flowchart.UseMaxWidth = false;
            style.MermaidConfig.Flowchart.NodeSpacing = 55;
            style.MermaidConfig.Flowchart.RankSpacing = 65;

            // The theme variables are replaced wholesale with the neutral set before the accent is
            // laid over them.
            style.ThemeVariables = MermaidThemeVariablesDefinition.CreateNeutral();
            ApplyWordAccentAndFont(style, profile);

            return style;
        }

        /// <summary>
        /// Applies Word document accent (Heading1/Normal color and fonts) to diagram theme variables for consistent typography.
        /// </summary>
        private static void ApplyWordAccentAndFont(DiagramStyleDefinition style, DocumentFormatProfile? profile)
        {
            if (profile == null)
                return;

            // Heading falls back to Normal, and body falls back to heading, so a profile with only
            // one of the two styles uses it for both roles.
            ParagraphStyleDefinition? heading = profile.GetParagraphStyle("Heading1") ?? profile.GetParagraphStyle("Normal");
            ParagraphStyleDefinition? body = profile.GetParagraphStyle("Normal") ?? heading;
            // With neither style present, the neutral theme variables stay untouched.
            if (heading == null && body == null)
                return;

            // Colour is taken from the heading, then the body, then a fixed default; unparseable
            // colours count as missing.
            string? accentColor = NormalizeHexColor(heading?.Color)
                ?? NormalizeHexColor(body?.Color)
                ?? "#2E5090";
            string fontFamily = !string.IsNullOrWhiteSpace(body?.FontFamily)
                ? body.FontFamily!
                : !string.IsNullOrWhiteSpace(heading?.FontFamily) ? heading.FontFamily! : "Calibri";
            // The body size is halved and clamped to 12–18: 28 gives 14, 22 gives 11 raised to 12,
            // and 40 gives 20 capped at 18. A missing or non-positive size keeps the 14 set
            // earlier.
            if (body?.FontSize > 0)
                style.FontSize = Math.Max(12, Math.Min(18, body.FontSize / 2));

            style.ThemeVariables ??= MermaidThemeVariablesDefinition.CreateNeutral();
            // Fill colours are the accent lightened by different amounts, while borders, lines,
            // links and task colours use the accent unchanged.
            style.ThemeVariables.PrimaryColor = LightenHex(accentColor, 0.82f);
            style.ThemeVariables.PrimaryBorderColor = accentColor;
            style.ThemeVariables.SecondaryColor = LightenHex(accentColor, 0.88f);
            style.ThemeVariables.TertiaryColor = LightenHex(accentColor, 0.92f);
            style.ThemeVariables.LineColor = accentColor;
            style.ThemeVariables.Background = "#ffffff";
            style.ThemeVariables.ClusterBkg = LightenHex(accentColor, 0.94f);
            style.ThemeVariables.ClusterBorder = accentColor;
            style.ThemeVariables.DefaultLinkColor = accentColor;
            style.ThemeVariables.TextColor = "#111111";
            style.ThemeVariables.FontFamily = fontFamily;
            // Written as a CSS pixel string, e.g. "14px".
            style.ThemeVariables.FontSize = style.FontSize + "px";
            style.ThemeVariables.ActorBorder = accentColor;
            style.ThemeVariables.ActorBkg = LightenHex(accentColor, 0.90f);
            style.ThemeVariables.TaskBkgColor = accentColor;
            style.ThemeVariables.TaskBorderColor = accentColor;
        }

        private static string? NormalizeHexColor(string? color)
        {
            // Blank input returns null so callers fall through to their next candidate.
            if (string.IsNullOrWhiteSpace(color))
                return null;
            // Accepts values with or without a leading '#', and surrounding whitespace is ignored.
            string s = color.Trim().TrimStart('#');
            // Six hex digits are uppercased, e.g. "2e5090" becomes "#2E5090"; any other length
            // except eight returns null.
            if (s.Length == 6 && s.All(Uri.IsHexDigit))
                return "#" + s.ToUpperInvariant();
            // For example, "FF2E5090" becomes "#2E5090".
            if (s.Length == 8 && s.All(Uri.IsHexDigit))
                return "#" + s.Substring(2, 6).ToUpperInvariant(); // ARGB -> RGB
            return null;
        }

        /// <summary>Lightens a hex color toward white. amountTowardWhite 0.0 = original, 1.0 = pure white.</summary>
        private static string LightenHex(string hex, float amountTowardWhite)
        {
            // Invalid input falls back to the default, so the substrings below always read a
            // seven-character "#RRGGBB".
            string h = NormalizeHexColor(hex) ?? "#2E5090";
            int r = Convert.ToInt32(h.Substring(1, 2), 16);
            int g = Convert.ToInt32(h.Substring(3, 2), 16);
            int b = Convert.ToInt32(h.Substring(5, 2), 16);
            // Each channel moves toward 255 by the clamped fraction and is truncated by the int
            // cast. For example, "#2E5090" at 0.82 gives r = 46+209*0.82 = 217, g = 80+175*0.82 =
            // 223 and b = 144+111*0.82 = 235, so "#D9DFEB".
            float t = Math.Clamp(amountTowardWhite, 0f, 1f);
            r = (int)(r + (255 - r) * t);
            g = (int)(g + (255 - g) * t);
            b = (int)(b + (255 - b) * t);
            return $"#{r:X2}{g:X2}{b:X2}";
        }
    }
}
