/*
 * Rewrites a Mermaid-exported SVG file in place so that labels stay readable on light surfaces.
 * EnsureHighContrast drives the pass in order. It turns hsl, white and black fills into hex in the
 * raw text, then parses the result and inserts or resets a marked white background rect. When ER
 * markers are present, it repaints entity and row cells to fixed light banding colors. Each text,
 * tspan and textPath element is then recolored by the first of three strategies that reports a
 * change, and each style element's CSS goes through regex rewrites. Colors are judged through
 * TryParseColor and RelativeLuminance, and the file is written back only when some step reported a
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace BelbeTo.Core.Services
{
    /// <summary>
    /// SVG contrast pass for Mermaid diagrams.
    ///
    /// Adds a flat white page background, aligns ER entity and attribute row fills to light
    /// banding colors, and recolors text (element fills and &lt;style&gt; rules) so labels keep
    /// enough contrast against the surface behind them.
    /// Threshold: dark surface if luminance &lt; 0.179.
    /// </summary>
    public static class SvgContrastEnhancer
    {
        /// <summary>
        /// Luminance is on the 0–1 scale of RelativeLuminance; about 0.179 is where white and black
        /// text give equal contrast, so mid-tones such as #BBBBBB (about 0.50) count as light.
        /// </summary>
        private const double DarkSurfaceLuminance = 0.179;

        /// <summary>
        /// Target colors for the passes below. DarkText (luminance about 0.006) is the dark label
        /// color and the replacement for named black fills. LightText is applied to text over dark
        /// surfaces. PageBackground fills the inserted background rect. LightSurface paints entity
        /// boxes and outer paths. LightSurfaceAlt paints even rows and is the fallback for hsl
        /// fills that cannot be parsed.
        /// </summary>
        private const string DarkText = "#111111";
        private const string LightText = "#FFFFFF";
        private const string PageBackground = "#FFFFFF";
        private const string LightSurface = "#E8F1FB";
        private const string LightSurfaceAlt = "#EDF2F7";

        /// <summary>
        /// Returns false when the path is blank or missing, the file is blank, the XML has no root,
        /// or any step throws; the exception message goes to the console. Otherwise it returns true
        /// whether or not anything was rewritten. The write is skipped when every step finds its
        /// target colors already in place.
        /// </summary>
        public static bool EnsureHighContrast(string svgPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(svgPath) || !System.IO.File.Exists(svgPath))
                    return false;

                string svg = System.IO.File.ReadAllText(svgPath);
                if (string.IsNullOrWhiteSpace(svg))
                    return false;

                // Mermaid often emits fill="hsl(...)" (SVG attribute) for attribute rows — not CSS.
                // Normalize to hex first so row contrast and odd/even banding pass can update it.
                svg = NormalizeSvgFillColorsToHex(svg);

                // A parse failure here lands in the catch block and returns false.
                // PreserveWhitespace keeps the original text layout, so that writing back with
                // DisableFormatting changes little beyond the edited attributes and style
                // contents.
                XDocument document = XDocument.Parse(svg, LoadOptions.PreserveWhitespace);
                XElement root = document.Root;
                if (root == null)
                    return false;

                // Taken from the root so the inserted background rect is created in the SVG
                // namespace; see EnsurePageBackground.
                XNamespace ns = root.GetDefaultNamespace();
                // Runs for every diagram type. On a first run it inserts the marker rect, so
                // changed is already true and the file will be written.
                bool changed = EnsurePageBackground(root, ns);

                // --- Prong 1: content rectangles ---
                // ER diagrams: align entity and attribute row fills to the light banding colors.
                bool isErDiagram = IsErDiagramSvg(root);
                // The ER cell repaint runs before the text pass, so FindNearestBackgroundFill sees
                // the repainted cell colors when it judges label contrast.
                if (isErDiagram && NormalizeErEntityCellContrast(root, ns))
                    changed = true;

                // --- Prong 2: text ---
                foreach (XElement textEl in root.Descendants()
                    .Where(e =>
                    {
                        // Local names are compared case-insensitively so the test works whatever
                        // namespace prefix the SVG uses. The list is materialized before any
                        // attribute is edited.
                        string n = e.Name.LocalName;
                        return n.Equals("text", System.StringComparison.OrdinalIgnoreCase)
                            || n.Equals("tspan", System.StringComparison.OrdinalIgnoreCase)
                            || n.Equals("textPath", System.StringComparison.OrdinalIgnoreCase);
                    })
                    .ToList())
                {
                    // The else-if chain stops at the first strategy that returns true.
                    // ForceErAttributeLabelColor returns false both when the element has no
                    // attribute-label ancestor and when the text is already dark, and in either
                    // case the general contrast pass gets a turn. FixWashedOutLabelColorOnly runs
                    // only when ApplyContrastAwareTextColor declined, either because no usable
                    // background was found or because the text already had the right polarity.
                    if (isErDiagram && ForceErAttributeLabelColor(textEl))
                        changed = true;
                    else if (ApplyContrastAwareTextColor(textEl))
                        changed = true;
                    else if (FixWashedOutLabelColorOnly(textEl))
                        changed = true;
                }

                // --- CSS deep-scan (colors buried under .entityBox / .attributeBox selectors
                // never appear as element attributes, so the element pass can't see them) ---
                foreach (XElement styleEl in root.Descendants()
                    .Where(e => e.Name.LocalName == "style")
                    .ToList())
                {
                    // Order matters. Washed-out greys are darkened first, then dark-fill blocks
                    // get white text. The ER override runs last, so its dark attribute text
                    // replaces a white color that ForceWhiteTextOnDarkCssFills added to an
                    // attribute box rule.
                    string before = styleEl.Value ?? string.Empty;
                    string after = DarkenWashedOutTextInCssOnly(before);
                    after = ForceWhiteTextOnDarkCssFills(after);
                    if (isErDiagram)
                        after = ForceErAttributeTextDarkInCss(after);

                    // The ordinal comparison marks the file changed only on a real textual
                    // difference. Assigning Value replaces the style element's content with a
                    // single text node.
                    if (!string.Equals(before, after, System.StringComparison.Ordinal))
                    {
                        styleEl.Value = after;
                        changed = true;
                    }
                }

                if (changed)
                {
                    // DisableFormatting writes the tree back without re-indenting, which matches
                    // the whitespace preserved at load.
                    System.IO.File.WriteAllText(svgPath, document.ToString(SaveOptions.DisableFormatting));
                    System.Console.WriteLine($"[SVG Contrast] Contrast pass applied ({(isErDiagram ? "ER" : "general")}): {System.IO.Path.GetFileName(svgPath)}");
                }

                // True means the file was processed, not that it was modified.
                return true;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[SVG Contrast] Error processing SVG: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The root's class attribute qualifies if it contains the letters er anywhere, in any
        /// case, as a plain substring test; erDiagram, for example, qualifies. Otherwise any
        /// descendant whose class mentions one of the attribute column markers or entityBox makes
        /// the SVG count as an ER diagram.
        /// </summary>
        private static bool IsErDiagramSvg(XElement svg)
        {
            string classAttr = (string?)svg.Attribute("class") ?? string.Empty;
            if (classAttr.Contains("er", System.StringComparison.OrdinalIgnoreCase))
                return true;

            return svg.Descendants().Any(e =>
            {
                string cls = (string?)e.Attribute("class") ?? string.Empty;
                return cls.Contains("attribute-type", System.StringComparison.OrdinalIgnoreCase)
                    || cls.Contains("attribute-name", System.StringComparison.OrdinalIgnoreCase)
                    || cls.Contains("attribute-keys", System.StringComparison.OrdinalIgnoreCase)
                    || cls.Contains("entityBox", System.StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Convert hsl(...) fill presentation attributes and the named colors white/black to hex
        /// so later passes can parse and compare them.
        /// </summary>
        private static string NormalizeSvgFillColorsToHex(string svg)
        {
            if (string.IsNullOrEmpty(svg))
                return svg;

            // The prefix group keeps fill=, fill:, the spacing and any opening quote as written.
            // The pattern therefore covers both presentation attributes and CSS declarations
            // inside style text. The hsl body runs to the first closing parenthesis. Example:
            // fill="hsl(240, 100%, 97%)" parses to (240, 240, 255) and becomes fill="#F0F0FF".
            svg = System.Text.RegularExpressions.Regex.Replace(
                svg,
                @"(?i)(\bfill\s*[=:]\s*[""']?)(hsla?\([^)]*\))",
                m =>
                {
                    string raw = m.Groups[2].Value;
                    if (TryParseColor(raw, out var rgb))
                        return $"{m.Groups[1].Value}#{rgb.r:X2}{rgb.g:X2}{rgb.b:X2}";
                    // Unparseable HSL: full lightness becomes white, anything else the alternate row tint.
                    if (raw.Contains("100%", System.StringComparison.Ordinal))
                        return $"{m.Groups[1].Value}#FFFFFF";
                    return $"{m.Groups[1].Value}{LightSurfaceAlt}";
                });

            // The \b after the name keeps longer names that begin the same way, such as
            // whitesmoke, from matching.
            svg = System.Text.RegularExpressions.Regex.Replace(
                svg,
                @"(?i)(\bfill\s*[=:]\s*[""']?)(white)\b",
                m => $"{m.Groups[1].Value}#FFFFFF");

            // Named black fills become DarkText rather than pure black.
            svg = System.Text.RegularExpressions.Regex.Replace(
                svg,
                @"(?i)(\bfill\s*[=:]\s*[""']?)(black)\b",
                m => $"{m.Groups[1].Value}{DarkText}");

            return svg;
        }

        /// <summary>
        /// Mermaid's ER exporter puts background fills on cell elements (.entityBox, .outer-path,
        /// .row-rect-odd/even, .attributeBoxOdd) instead of on the &lt;g class="row-rect-*"&gt;
        /// container — inline fill="hsl(...)" then overrides container JS/CSS striping. Align every
        /// shape under each row group to that group's final banding color.
        /// </summary>
        private static bool NormalizeErEntityCellContrast(XElement svg, XNamespace ns)
        {
            bool changed = false;

            // Pass 1 maps each g to a banding color by its class. row-rect-odd is tested before
            // row-rect-even. A group matching neither row class but mentioning outer-path or
            // entityBox gets LightSurface, and every other group is skipped.
            foreach (XElement g in svg.Descendants().Where(e => e.Name.LocalName == "g").ToList())
            {
                string cls = (string?)g.Attribute("class") ?? string.Empty;
                string? uniform = null;
                if (cls.Contains("row-rect-odd", System.StringComparison.OrdinalIgnoreCase))
                    uniform = "#FFFFFF";
                else if (cls.Contains("row-rect-even", System.StringComparison.OrdinalIgnoreCase))
                    uniform = LightSurfaceAlt;
                else if (cls.Contains("outer-path", System.StringComparison.OrdinalIgnoreCase)
                    || cls.Contains("entityBox", System.StringComparison.OrdinalIgnoreCase))
                    uniform = LightSurface;

                if (uniform == null)
                    continue;

                // Only direct path children of the group are recolored here; rect elements and
                // deeper descendants are not touched by this loop.
                foreach (XElement shape in g.Elements().Where(e => e.Name.LocalName == "path"))
                {
                    string? fill = GetEffectiveFill(shape);
                    if (IsNone(fill)
                        || string.Equals(fill, "none", System.StringComparison.OrdinalIgnoreCase))
                        continue;

                    // For row-rect and outer-path groups, the class clauses make this true for
                    // every fill, so their paths always take the banding color. For entityBox-only
                    // groups, only a missing, hsl, white, near-white or #f4f4f4 fill is replaced,
                    // and other fills survive.
                    bool needsOverride =
                        string.IsNullOrWhiteSpace(fill)
                        || fill.Contains("hsl", System.StringComparison.OrdinalIgnoreCase)
                        || string.Equals(fill, "white", System.StringComparison.OrdinalIgnoreCase)
                        || IsNearWhite(fill)
                        || string.Equals(fill, "#f4f4f4", System.StringComparison.OrdinalIgnoreCase)
                        || cls.Contains("row-rect", System.StringComparison.OrdinalIgnoreCase)
                        || cls.Contains("outer-path", System.StringComparison.OrdinalIgnoreCase);

                    // Skipping fills that already equal the target keeps a repeated run from
                    // reporting a change.
                    if (!needsOverride
                        || string.Equals(fill, uniform, System.StringComparison.OrdinalIgnoreCase))
                        continue;

                    // The fill attribute is set, and when a style attribute exists its fill
                    // declaration is upserted too. An inline style declaration outranks the
                    // presentation attribute when the SVG renders.
                    shape.SetAttributeValue("fill", uniform);
                    string? st = shape.Attribute("style")?.Value;
                    if (!string.IsNullOrEmpty(st))
                        shape.SetAttributeValue("style", UpsertCssProperty(st, "fill", uniform));
                    changed = true;
                }
            }

            // Pass 2 rewrites any path in the document whose fill attribute still holds hsl or the
            // word white. The new value is the parsed hex where parsing works and white otherwise.
            // Only the attribute is inspected here, not style.
            foreach (XElement shape in svg.Descendants()
                .Where(e => e.Name.LocalName == "path")
                .ToList())
            {
                string fill = shape.Attribute("fill")?.Value ?? string.Empty;
                if (fill.Contains("hsl", System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(fill, "white", System.StringComparison.OrdinalIgnoreCase))
                {
                    string replacement = "#FFFFFF";
                    if (TryParseColor(fill, out var rgb))
                        replacement = $"#{rgb.r:X2}{rgb.g:X2}{rgb.b:X2}";
                    shape.SetAttributeValue("fill", replacement);
                    changed = true;
                }
            }

            // Pass 3 edits CSS rules inside style elements. Each pattern's greedy [^}]* backtracks
            // to the last fill declaration in the matching block and replaces its value up to a
            // semicolon, brace or quote.
            foreach (XElement styleEl in svg.Descendants().Where(e => e.Name.LocalName == "style"))
            {
                string before = styleEl.Value ?? string.Empty;
                string after = before;
                after = Regex.Replace(
                    after,
                    @"(?i)(\.entityBox\s*\{[^}]*fill\s*:\s*)([^;}""']+)",
                    m => m.Groups[1].Value + LightSurface);
                // Because \s*\{ must follow right after the optional Odd, .attributeBoxEven cannot
                // match here. Odd and plain attribute boxes get white, and the next rule handles
                // even boxes; for example, .attributeBoxEven{fill:#f4f4f4} becomes fill:#EDF2F7.
                after = Regex.Replace(
                    after,
                    @"(?i)(\.attributeBox(?:Odd)?\s*\{[^}]*fill\s*:\s*)([^;}""']+)",
                    m => m.Groups[1].Value + "#FFFFFF");
                after = Regex.Replace(
                    after,
                    @"(?i)(\.attributeBoxEven\s*\{[^}]*fill\s*:\s*)([^;}""']+)",
                    m => m.Groups[1].Value + LightSurfaceAlt);
                if (!string.Equals(before, after, System.StringComparison.Ordinal))
                {
                    styleEl.Value = after;
                    changed = true;
                }
            }

            return changed;
        }
        /// <summary>
        /// Walks the ancestors, not the element itself, for a class naming an ER attribute column,
        /// or a label-and-name class outside attribute classes. Text under such an ancestor is
        /// forced to DarkText whatever the surface behind it. Returns false both when no such
        /// ancestor exists and when SetTextFill finds nothing to change.
        /// </summary>
        private static bool ForceErAttributeLabelColor(XElement textEl)
        {
            XElement? ancestor = textEl.Ancestors().FirstOrDefault(a =>
            {
                string cls = (string?)a.Attribute("class") ?? string.Empty;
                return cls.Contains("attribute-type", System.StringComparison.OrdinalIgnoreCase)
                    || cls.Contains("attribute-name", System.StringComparison.OrdinalIgnoreCase)
                    || cls.Contains("attribute-keys", System.StringComparison.OrdinalIgnoreCase)
                    || cls.Contains("attribute-comment", System.StringComparison.OrdinalIgnoreCase)
                    || cls.Contains("label name", System.StringComparison.OrdinalIgnoreCase)
                    || (cls.Contains("label", System.StringComparison.OrdinalIgnoreCase)
                        && cls.Contains("name", System.StringComparison.OrdinalIgnoreCase)
                        && !cls.Contains("attribute", System.StringComparison.OrdinalIgnoreCase));
            });

            if (ancestor == null)
                return false;

            return SetTextFill(textEl, DarkText);
        }

        /// <summary>
        /// The fill attribute is written only when it differs, ignoring case. The style fill is
        /// upserted only if a style attribute exists. For a text element, each direct tspan child
        /// goes through the same method recursively. Returns true only when some attribute value
        /// actually changed; for example, style font-size:12px gains ;fill:#111111 and counts as a
        /// change, and a second call returns false.
        /// </summary>
        private static bool SetTextFill(XElement textEl, string color)
        {
            bool changed = false;
            string? attr = textEl.Attribute("fill")?.Value;
            if (!string.Equals(attr, color, System.StringComparison.OrdinalIgnoreCase))
            {
                textEl.SetAttributeValue("fill", color);
                changed = true;
            }

            string? style = textEl.Attribute("style")?.Value;
            if (!string.IsNullOrEmpty(style))
            {
                string updated = UpsertCssProperty(style, "fill", color);
                if (!string.Equals(style, updated, System.StringComparison.Ordinal))
                {
                    textEl.SetAttributeValue("style", updated);
                    changed = true;
                }
            }

            if (textEl.Name.LocalName.Equals("text", System.StringComparison.OrdinalIgnoreCase))
            {
                foreach (XElement ts in textEl.Elements().Where(e => e.Name.LocalName.Equals("tspan", System.StringComparison.OrdinalIgnoreCase)))
                {
                    if (SetTextFill(ts, color))
                        changed = true;
                }
            }

            return changed;
        }

        /// <summary>
        /// The lookbehind (?&lt;![\w-]) keeps the attribute-box branch from stopping at names such
        /// as background-color. Example: .attributeBoxOdd{fill:#fff;color:#999} gets color:#111111
        /// with its fill untouched, while .attribute-name{fill:#999} gets fill:#111111.
        /// </summary>
        private static string ForceErAttributeTextDarkInCss(string css)
        {
            if (string.IsNullOrEmpty(css))
                return css;

            // The lazy match takes the first fill or color declaration in each matching rule (only
            // color in attribute box rules, whose fill is the row background); later declarations
            // in the same block are left alone.
            return Regex.Replace(
                css,
                @"(?i)((?:(?:\.attribute-type|\.attribute-name|\.attribute-keys|\.attribute-comment|\.entityLabel)[^{]*\{[^}]*?(?:fill|color)|\.attributeBox\w*[^{]*\{[^}]*?(?<![\w-])color)\s*:\s*)([^;}""']+)",
                m => m.Groups[1].Value + DarkText);
        }

        private static string? GetCssProperty(string style, string name)
        {
            if (string.IsNullOrWhiteSpace(style) || string.IsNullOrWhiteSpace(name))
                return null;

            Match match = Regex.Match(style, $@"(?i)\b{Regex.Escape(name)}\s*:\s*([^;]+)");
            return match.Success ? match.Groups[1].Value.Trim() : null;
        }

        private static string LightenDarkFillsInRawSvg(string svg)
        {
            // Replace dark hex fill colors with light equivalents, preserving hue.
            svg = Regex.Replace(
                svg,
                @"(?i)(\bfill\s*[=:]\s*[""']?)(#(?:[0-9a-f]{3}|[0-9a-f]{6}|[0-9a-f]{8}))\b",
                m =>
                {
                    string prefix = m.Groups[1].Value;
                    string hex = m.Groups[2].Value;
                    if (!IsDarkSurface(hex))
                        return m.Value;
                    return prefix + PickLightSurface(hex);
                });

            // Same for dark rgb()/rgba() fills.
            svg = Regex.Replace(
                svg,
                @"(?i)(\bfill\s*[=:]\s*[""']?)(rgba?\(\s*\d+\s*,\s*\d+\s*,\s*\d+(?:\s*,\s*[\d.]+)?\s*\))",
                m =>
                {
                    string prefix = m.Groups[1].Value;
                    string rgba = m.Groups[2].Value;
                    if (!IsDarkSurface(rgba))
                        return m.Value;
                    return prefix + PickLightSurface(rgba);
                });

            // Replace black / near-black named colors.
            svg = Regex.Replace(
                svg,
                @"(?i)(\bfill\s*[=:]\s*[""']?)(black|dimgray|dimgrey|gray|grey|darkgray|darkgrey|#333|#333333|#222|#222222|#444|#444444)\b",
                m => m.Groups[1].Value + LightSurface);

            // White color/fill declarations are left as they are.
            svg = Regex.Replace(
                svg,
                @"(?i)((?:color|fill)\s*:\s*)(#fff(?:fff)?|#ffffff|white)\b",
                m => m.Value);

            // Force dark text in label and text CSS rules.
            svg = Regex.Replace(
                svg,
                @"(?i)((?:\.entityLabel|\.nodeLabel|\.label|\.attributeBox|text|tspan|\.mind|\.section)[^{]*\{[^}]*?(?:fill|color)\s*:\s*)([^;}""]+)",
                m => m.Groups[1].Value + DarkText);

            return svg;
        }

        private static bool LooksLikeLabelContainer(string classNames)
        {
            if (string.IsNullOrWhiteSpace(classNames))
                return false;

            string lower = classNames.ToLowerInvariant();
            return lower.Contains("entity")
                || lower.Contains("attribute")
                || lower.Contains("node")
                || lower.Contains("label")
                || lower.Contains("section")
                || lower.Contains("task")
                || lower.Contains("actor")
                || lower.Contains("cluster")
                || lower.Contains("mind")
                || lower.Contains("timeline")
                || lower.Contains("box");
        }

        /// <summary>
        /// Picks LightText or DarkText from the luminance of the nearest background fill. The text
        /// is left alone if its own color already sits firmly on the right side: at least 0.75 over
        /// a dark surface, at most 0.35 over a light one. Returns false without edits when no
        /// background is found or the background is transparent, none or unparseable.
        /// </summary>
        private static bool ApplyContrastAwareTextColor(XElement textEl)
        {
            string? background = FindNearestBackgroundFill(textEl);
            if (string.IsNullOrWhiteSpace(background) || IsTransparent(background) || IsNone(background))
                return false;

            if (!TryParseColor(background, out _))
                return false;

            bool darkSurface = IsDarkSurface(background);
            // Example: a #333333 box has luminance about 0.033, below 0.179, so the target is
            // LightText. An #E8F1FB box is light, so the target is DarkText.
            string target = darkSurface ? LightText : DarkText;

            // If current text already has adequate contrast, leave it alone.
            string? currentFill = GetEffectiveFill(textEl);
            // Example over a light surface: #999999 text has luminance about 0.32 and is kept,
            // while #AAAAAA (about 0.40) is replaced by DarkText. Text with no parseable fill is
            // always recolored.
            if (!string.IsNullOrWhiteSpace(currentFill) && TryParseColor(currentFill, out var currentRgb))
            {
                double currentLum = RelativeLuminance(currentRgb);

                // If current text is already strongly in the right polarity, skip.
                if ((darkSurface && currentLum >= 0.75)
                 || (!darkSurface && currentLum <= 0.35))
                {
                    return false;
                }
            }

            // Unlike SetTextFill, this writes unconditionally and returns true. A second run over
            // the same background then sees the new color in the accepted range and declines.
            textEl.SetAttributeValue("fill", target);

            string? style = textEl.Attribute("style")?.Value;
            if (!string.IsNullOrEmpty(style))
                textEl.SetAttributeValue("style", UpsertCssProperty(style, "fill", target));

            // Direct tspan children get the same target, so fills set on inner tspans match the
            // parent's new color.
            if (textEl.Name.LocalName.Equals("text", System.StringComparison.OrdinalIgnoreCase))
            {
                foreach (XElement ts in textEl.Elements().Where(e => e.Name.LocalName.Equals("tspan", System.StringComparison.OrdinalIgnoreCase)))
                {
                    ts.SetAttributeValue("fill", target);
                    string? tsStyle = ts.Attribute("style")?.Value;
                    if (!string.IsNullOrEmpty(tsStyle))
                        ts.SetAttributeValue("style", UpsertCssProperty(tsStyle, "fill", target));
                }
            }

            return true;
        }

        /// <summary>
        /// Climbs at most eight ancestor levels. At each level it first scans the current node's
        /// earlier siblings, nearest first, for a shape with a usable fill, since a box drawn
        /// before a label sits under it. It then checks the parent itself if it is a shape, and
        /// then the first shapes of a row-like container. Returns null when nothing qualifies; in
        /// &lt;g&gt;&lt;rect fill="#333"/&gt;&lt;text/&gt;&lt;/g&gt;, #333 is found at depth 0.
        /// </summary>
        private static string? FindNearestBackgroundFill(XElement textEl)
        {
            XElement? node = textEl;
            for (int depth = 0; depth < 8 && node != null; depth++)
            {
                XElement? parent = node.Parent;
                if (parent == null)
                    break;

                // Check preceding siblings (the box comes BEFORE the text in document order).
                foreach (XElement sib in parent.Elements()
                    .TakeWhile(e => !ReferenceEquals(e, node))
                    .Reverse())
                {
                    if (IsShapeElement(sib))
                    {
                        string? f = GetEffectiveFill(sib);
                        // Skipping url(...) fills lets the scan continue to an earlier shape,
                        // instead of handing ApplyContrastAwareTextColor a value it cannot parse.
                        if (!string.IsNullOrWhiteSpace(f) && !IsTransparent(f) && !IsNone(f) && !f.StartsWith("url(", System.StringComparison.OrdinalIgnoreCase))
                            return f;
                    }
                }

                // Check the parent element itself.
                if (IsShapeElement(parent))
                {
                    string? f = GetEffectiveFill(parent);
                    if (!string.IsNullOrWhiteSpace(f) && !IsTransparent(f) && !IsNone(f))
                        return f;
                }

                // Handle attributeBox / entityBox / row containers.
                string cls = (string?)parent.Attribute("class") ?? string.Empty;
                if (cls.Contains("attributeBox", System.StringComparison.OrdinalIgnoreCase)
                    || cls.Contains("entityBox", System.StringComparison.OrdinalIgnoreCase)
                    || cls.Contains("row", System.StringComparison.OrdinalIgnoreCase))
                {
                    // The container must also mention Odd, key or type, case-insensitively. An
                    // entityBox or row class alone does not start the descendant search.
                    bool isRowContainer = cls.Contains("Odd", System.StringComparison.OrdinalIgnoreCase)
                        || cls.Contains("key", System.StringComparison.OrdinalIgnoreCase)
                        || cls.Contains("type", System.StringComparison.OrdinalIgnoreCase);

                    if (isRowContainer)
                    {
                        // Search the first shapes under this container for a background fill.
                        foreach (XElement sib in parent.Descendants().Where(IsShapeElement).Take(6))
                        {
                            string? f = GetEffectiveFill(sib);
                            if (!string.IsNullOrWhiteSpace(f) && !IsTransparent(f) && !IsNone(f))
                                return f;
                        }
                    }
                }

                // Moving up one level makes the next iteration search the parent's earlier
                // siblings.
                node = parent;
            }

            return null;
        }

        /// <summary>
        /// Pass 1 targets attribute, entity and row rules with a very dark fill. That means a
        /// six-digit hex whose first digit is 0 to 3, or one of #000, #111, #222, #333 and black.
        /// Group 3 carries the rest of the block through its closing brace, so the whole rule can
        /// be rebuilt.
        /// </summary>
        private static string ForceWhiteTextOnDarkCssFills(string css)
        {
            if (string.IsNullOrEmpty(css))
                return css;

            // Pass 1: attribute/entity/row rules with a near-black fill get white text color,
            // unless the block already declares white.
            var result = Regex.Replace(
                css,
                @"(?i)((?:\.attributeBox\w*|\.entityBox\w*|\.row[^{]*)\{[^}]*fill\s*:\s*)(#[0-3][0-9a-f]{5}|#000|#111|#222|#333|black)([^}]*})",
                m =>
                {
                    string block = m.Value;
                    // A block that already declares a white color or fill is returned unchanged.
                    if (Regex.IsMatch(block, @"(?i)(?:color|fill)\s*:\s*#fff"))
                        return block;

                    // With no literal color: in the block, a white color is inserted right after
                    // the fill value, so .attributeBoxOdd{fill:#222} becomes
                    // .attributeBoxOdd{fill:#222;color:#ffffff}. Otherwise every color declaration
                    // in the block is rewritten to white.
                    if (!block.Contains("color:", System.StringComparison.OrdinalIgnoreCase))
                        return m.Groups[1].Value + m.Groups[2].Value + ";color:#ffffff" + m.Groups[3].Value;
                    else
                        return Regex.Replace(block, @"(?i)color\s*:\s*[^;}]+", "color:#ffffff");
                });

            // Pass 2: dark text rules under attribute/entity selectors are left unchanged.
            result = Regex.Replace(
                result,
                @"(?i)((?:\.attributeBox\w*|g\.entityElements\s+text|\.entityLabel)[^{]*\{[^}]*?(?:fill|color)\s*:\s*)(#[0-3][0-9a-f]{5}|#111111|#222|#333)",
                m => m.Value);

            return result;
        }

        /// <summary>
        /// Looks only at the text's own fill. A parseable color with luminance above 0.35 and below
        /// 0.85 becomes DarkText, in the attribute and in any style fill; direct tspan children are
        /// not touched. Example: #DDDDDD (about 0.72) is darkened, while #EEEEEE (about 0.855) and
        /// #666666 (about 0.13) are kept.
        /// </summary>
        private static bool FixWashedOutLabelColorOnly(XElement textEl)
        {
            // Darken mid-grey text fills that wash out on light backgrounds.
            string? fill = GetEffectiveFill(textEl);
            if (string.IsNullOrWhiteSpace(fill) || IsTransparent(fill) || IsNone(fill))
                return false;

            if (!TryParseColor(fill, out var rgb))
                return false;

            double lum = RelativeLuminance(rgb);

            if (lum >= 0.85)
                return false;  // already near-white, nothing to do
            if (lum <= 0.35)
                return false;  // already dark, likely fine

            // It's a gray in the 35–85% luminance range; replace with dark text.
            textEl.SetAttributeValue("fill", DarkText);
            string? style = textEl.Attribute("style")?.Value;
            if (!string.IsNullOrEmpty(style))
                textEl.SetAttributeValue("style", UpsertCssProperty(style, "fill", DarkText));

            return true;
        }

        /// <summary>
        /// Each grey in the list gets one Regex.Replace over the whole CSS, which rewrites every
        /// matching rule in that pass. A rule matches when its selector begins, at the start of the
        /// text or after a brace, comma or whitespace, with one of the listed text or label
        /// selectors. The first fill or color declaration in its block, found by a lazy match, must
        /// also hold that exact grey.
        /// </summary>
        private static string DarkenWashedOutTextInCssOnly(string css)
        {
            if (string.IsNullOrEmpty(css))
                return css;

            // Washed-out greys that Mermaid emits for label text.
            string[] targets =
            {
                "#999", "#999999",
                "#aaa", "#aaaaaa",
                "#bbb", "#bbbbbb",
                "#ccc", "#cccccc",
                "#666", "#666666",
                "#777", "#777777",
                "#888", "#888888",
                "gray", "grey", "silver",
                "lightgray", "lightgrey"
            };

            string result = css;
            foreach (string t in targets)
            {
                // Doubled braces escape the interpolated verbatim string, so the pattern sees
                // [}{,\s], [^{], \{ and [^}]. The trailing \b makes #999 fail on #999999 because
                // another hex digit follows, which is why both short and long forms are listed.
                // Since the value must follow the colon directly, gray never matches inside
                // lightgray. Example: .nodeLabel{color:#999999} becomes color:#111111 on the
                // #999999 pass.
                result = Regex.Replace(
                    result,
                    $@"(?i)((?:^|[}}{{,\s])(?:text|tspan|\.label|\.nodeLabel|\.edgeLabel|\.messageText|\.actor|\.title|\.cluster-label|\.legend|\.entityLabel|g\.stateGroup\s+text)[^{{]*\{{[^}}]*?(?:fill|color)\s*:\s*){Regex.Escape(t)}\b",
                    m => m.Groups[1].Value + DarkText);
            }

            return result;
        }

        private static bool ForceDarkText(XElement textEl)
        {
            textEl.SetAttributeValue("fill", DarkText);

            if (textEl.Name.LocalName.Equals("text", System.StringComparison.OrdinalIgnoreCase))
            {
                foreach (XElement ts in textEl.Elements().Where(e => e.Name.LocalName.Equals("tspan", System.StringComparison.OrdinalIgnoreCase)))
                {
                    ts.SetAttributeValue("fill", DarkText);
                    string? tsStyle = ts.Attribute("style")?.Value;
                    if (!string.IsNullOrEmpty(tsStyle))
                        ts.SetAttributeValue("style", UpsertCssProperty(tsStyle, "fill", DarkText));
                }
            }

            string? style = textEl.Attribute("style")?.Value;
            if (!string.IsNullOrEmpty(style))
            {
                string updatedStyle = UpsertCssProperty(style, "fill", DarkText);
                // Clear stroke if present — Mermaid baked-in stroke can make dark text disappear.
                if (Regex.IsMatch(updatedStyle, @"(?i)\bstroke\s*:\s*[^;]+"))
                    updatedStyle = UpsertCssProperty(updatedStyle, "stroke", "none");
                textEl.SetAttributeValue("style", updatedStyle);
            }

            return true;
        }

        /// <summary>
        /// A local-name test for the five shape kinds that FindNearestBackgroundFill accepts as
        /// label backgrounds; line, polyline, image and use elements are not among them.
        /// </summary>
        private static bool IsShapeElement(XElement e)
        {
            string local = e.Name.LocalName;
            return local == "rect" || local == "polygon" || local == "path" || local == "circle" || local == "ellipse";
        }

        private static bool LightenShapeIfTooDark(XElement shape)
        {
            // Never touch the page background we painted.
            if (string.Equals((string?)shape.Attribute("data-mdw-bg"), "1", System.StringComparison.Ordinal))
                return false;

            string local = shape.Name.LocalName;
            if (local == "circle" || local == "ellipse")
            {
                // Tiny markers often intentionally dark; skip tiny circles.
                if (double.TryParse(shape.Attribute("r")?.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double r) && r < 6)
                    return false;
            }

            string? fill = GetEffectiveFill(shape);
            if (string.IsNullOrWhiteSpace(fill) || IsTransparent(fill) || IsNone(fill) || fill.StartsWith("url(", System.StringComparison.OrdinalIgnoreCase))
                return false;

            if (!IsDarkSurface(fill))
                return false;

            // Near-black circles and ellipses stay as they are.
            if (TryParseColor(fill, out var dark) && dark.r < 40 && dark.g < 40 && dark.b < 40 && (local == "circle" || local == "ellipse"))
                return false;

            string replacement = PickLightSurface(fill);
            shape.SetAttributeValue("fill", replacement);

            string? style = shape.Attribute("style")?.Value;
            if (!string.IsNullOrEmpty(style))
                shape.SetAttributeValue("style", UpsertCssProperty(style, "fill", replacement));

            return true;
        }

        private static string PickLightSurface(string original)
        {
            static byte Mix(byte v) => (byte)Math.Clamp((int)Math.Round(v * 0.25 + 191.25), 0, 255);

            if (TryParseColor(original, out var rgb))
            {
                byte r = Mix(rgb.r);
                byte g = Mix(rgb.g);
                byte b = Mix(rgb.b);
                return $"#{r:X2}{g:X2}{b:X2}";
            }

            return LightSurface;
        }

        /// <summary>Flat white canvas so dark rect lifts read on a consistent background.</summary>
        private static bool EnsurePageBackground(XElement svg, XNamespace ns)
        {
            // Only a direct child rect carrying data-mdw-bg="1" counts as the marker. This lets
            // repeated runs find the rect inserted earlier instead of adding another.
            XElement? existing = svg.Elements().FirstOrDefault(e =>
                e.Name.LocalName == "rect"
                && string.Equals((string?)e.Attribute("data-mdw-bg"), "1", System.StringComparison.Ordinal));

            if (existing != null)
            {
                // An existing background that is not near-white is reset to white.
                if (!IsNearWhite(existing.Attribute("fill")?.Value))
                {
                    existing.SetAttributeValue("fill", PageBackground);
                    return true;
                }

                return false;
            }

            // Built in the root's default namespace. An unqualified element would serialize with
            // xmlns="" under an SVG root and fall outside the SVG namespace.
            var bg = new XElement(
                ns + "rect",
                new XAttribute("x", "0"),
                new XAttribute("y", "0"),
                new XAttribute("width", "100%"),
                new XAttribute("height", "100%"),
                new XAttribute("fill", PageBackground),
                new XAttribute("data-mdw-bg", "1"));

            // AddFirst places the rect before every other child, and SVG paints in document order,
            // so it lies beneath the diagram content.
            svg.AddFirst(bg);
            return true;
        }

        private static string NormalizeStyleBlockCss(string css)
        {
            if (string.IsNullOrEmpty(css))
                return css;

            string[] grays =
            {
                "#999", "#999999", "#aaa", "#aaaaaa", "#bbb", "#bbbbbb", "#ccc", "#cccccc",
                "#666", "#666666", "#777", "#777777", "#888", "#888888",
                "gray", "grey", "silver", "lightgray", "lightgrey"
            };

            string result = css;
            foreach (string t in grays)
            {
                result = Regex.Replace(
                    result,
                    $@"(?i)((?:^|[}}{{,\s])(?:text|tspan|\.label|\.nodeLabel|\.edgeLabel|\.messageText|\.actor|\.title|\.cluster-label|\.legend|g\.stateGroup\s+text)[^{{]*\{{[^}}]*?(?:fill|color)\s*:\s*){Regex.Escape(t)}",
                    m => m.Groups[1].Value + DarkText);
            }

            // State diagram label text
            result = Regex.Replace(
                result,
                @"(?i)(g\.stateGroup\s+text\s*\{[^}]*fill\s*:\s*)(#[0-9a-f]{3,8})",
                m => m.Groups[1].Value + DarkText);

            // ER entityLabel / entityBox / attributeBox fills
            result = Regex.Replace(
                result,
                @"(?i)((?:\.er)?[^{}]*entityLabel[^{}]*\{[^}]*?(?:fill|color)\s*:\s*)(#[0-9a-f]{3,8}|[a-z]+)",
                m => m.Groups[1].Value + DarkText);

            result = Regex.Replace(
                result,
                @"(?i)((?:\.er)?[^{}]*entityBox[^{}]*\{[^}]*fill\s*:\s*)(#[0-9a-f]{3,8})",
                m => m.Groups[1].Value + LightSurface);

            result = Regex.Replace(
                result,
                @"(?i)((?:\.er)?[^{}]*attributeBox(?:Odd|Even)?[^{}]*\{[^}]*?(?:fill|color)\s*:\s*)(#[0-9a-f]{3,8}|[a-z]+)",
                m =>
                {
                    string block = m.Groups[1].Value;
                    if (block.Contains("color", System.StringComparison.OrdinalIgnoreCase)
                        && !block.Contains("fill", System.StringComparison.OrdinalIgnoreCase))
                        return block + DarkText;
                    if (block.Contains("fill", System.StringComparison.OrdinalIgnoreCase))
                        return block + LightSurfaceAlt;
                    return m.Value;
                });

            // Mind/timeline node fills dark grey → lightened version
            result = Regex.Replace(
                result,
                @"(?i)((?:\.mindmap|mindmap|timeline)[^{}]*\{[^}]*fill\s*:\s*)(#[0-9a-f]{3,8})",
                m => IsDarkSurface(m.Groups[2].Value)
                    ? m.Groups[1].Value + LightSurface
                    : m.Value);

            // Text rule color collapse
            result = Regex.Replace(
                result,
                @"(?i)((?:\.mindmap|mindmap|timeline|\.nodeLabel|\.label)[^{}]*\{[^}]*?(?:fill|color)\s*:\s*)(#[0-9a-f]{3,8}|[a-z]+)",
                m => m.Groups[1].Value + DarkText);

            // White text fills on text/tspan rules become dark, since the background is light.
            result = Regex.Replace(
                result,
                @"(?i)((?:text|tspan)[^{]*\{[^}]*fill\s*:\s*)(#fff(?:fff)?|#ffffff|white)",
                m => m.Groups[1].Value + DarkText);

            return result;
        }

        private static string? ResolveBackgroundColor(XElement textEl)
        {
            List<string> candidates = new List<string>();
            XElement? node = textEl;
            for (int depth = 0; depth < 10 && node != null; depth++)
            {
                XElement? parent = node.Parent;
                if (parent == null)
                    break;

                foreach (XElement? shape in EnumerateNearbyShapes(parent, textEl))
                {
                    string? fill = GetEffectiveFill(shape);
                    if (!string.IsNullOrWhiteSpace(fill) && !IsTransparent(fill) && !IsNone(fill) 
                        && !fill.StartsWith("url(", System.StringComparison.OrdinalIgnoreCase)
                        && !IsNearWhite(fill))
                    {
                        candidates.Add(fill);
                    }
                    else if (!string.IsNullOrWhiteSpace(fill) && !IsTransparent(fill) && !IsNone(fill)
                        && !fill.StartsWith("url(", System.StringComparison.OrdinalIgnoreCase))
                    {
                        // Near-white fills are candidates too: text over white needs to be dark.
                        candidates.Add(fill);
                    }
                }

                node = parent;
            }

            if (candidates.Count == 0)
                return "#FFFFFF";

            string? chosen = null;
            double minLum = 2.0;

            foreach (string c in candidates)
            {
                if (TryParseColor(c, out var rgb))
                {
                    double lum = RelativeLuminance(rgb);
                    if (lum < minLum)
                    {
                        minLum = lum;
                        chosen = c;
                    }
                }
            }

            return chosen ?? candidates[0];
        }

        private static IEnumerable<XElement> EnumerateNearbyShapes(XElement group, XElement textEl)
        {
            // Shapes that render before this label inside the same group.
            foreach (XElement child in group.Elements())
            {
                if (ReferenceEquals(child, textEl))
                    yield break;

                if (child.Name.LocalName == "g")
                {
                    // descend into the sibling branch that contains textEl
                    if (child.Descendants().Any(d => ReferenceEquals(d, textEl)))
                    {
                        foreach (XElement? nested in EnumerateNearbyShapes(child, textEl))
                            yield return nested;
                        continue;
                    }
                }

                string local = child.Name.LocalName;
                if (local == "rect" || local == "polygon" || local == "path" || local == "circle" || local == "ellipse")
                {
                    if (!string.Equals((string?)child.Attribute("data-mdw-bg"), "1", System.StringComparison.Ordinal))
                        yield return child;
                }
                else if (local == "g")
                {
                    // Mermaid often: <g class="stateGroup"><rect/><text/></g>
                    foreach (XElement nested in child.Elements().Where(e =>
                    {
                        string n = e.Name.LocalName;
                        return (n == "rect" || n == "polygon" || n == "path" || n == "circle" || n == "ellipse")
                            && !string.Equals((string?)e.Attribute("data-mdw-bg"), "1", System.StringComparison.Ordinal);
                    }))
                    {
                        yield return nested;
                    }
                }
            }

            foreach (XElement extra in group.Elements())
            {
                if (ReferenceEquals(extra, textEl))
                    continue;
                string local = extra.Name.LocalName;
                if ((local == "rect" || local == "polygon" || local == "path" || local == "circle" || local == "ellipse")
                    && !string.Equals((string?)extra.Attribute("data-mdw-bg"), "1", System.StringComparison.Ordinal))
                {
                    yield return extra;
                }
            }
        }

        /// <summary>
        /// The fill attribute wins when it holds a real value. A none or url(...) attribute value
        /// falls through to the first fill declaration in the style attribute. If that is also
        /// absent, none or a url reference, the raw attribute value is returned, or null when there
        /// is no attribute. Example: fill="none" style="fill:#333" yields #333.
        /// </summary>
        private static string? GetEffectiveFill(XElement el)
        {
            string? attr = el.Attribute("fill")?.Value?.Trim();
            if (!string.IsNullOrEmpty(attr) && !IsNone(attr) && !attr.StartsWith("url(", System.StringComparison.OrdinalIgnoreCase))
                return attr;

            string? style = el.Attribute("style")?.Value;
            if (!string.IsNullOrEmpty(style))
            {
                Match m = Regex.Match(style, @"(?i)\bfill\s*:\s*([^;]+)");
                if (m.Success)
                {
                    string f = m.Groups[1].Value.Trim();
                    if (!IsNone(f) && !f.StartsWith("url(", System.StringComparison.OrdinalIgnoreCase))
                        return f;
                }
            }

            return string.IsNullOrEmpty(attr) ? null : attr;
        }

        private static bool HasAdequateContrast(string foreground, string background)
        {
            if (!TryParseColor(foreground, out var fg) || !TryParseColor(background, out var bg))
                return false;

            return ContrastRatio(fg, bg) >= 4.5;
        }

        /// <summary>
        /// Anything TryParseColor rejects, such as url(...) or an unknown name, counts as not dark.
        /// Near the threshold, #757575 (about 0.178) is dark while #767676 (about 0.181) is light.
        /// </summary>
        private static bool IsDarkSurface(string color)
        {
            if (!TryParseColor(color, out var rgb))
                return false;
            return RelativeLuminance(rgb) < DarkSurfaceLuminance;
        }

        /// <summary>
        /// Requires luminance of at least 0.85, and null or unparseable input is not near-white.
        /// Example: #F4F4F4 (about 0.90) qualifies and #DDDDDD (about 0.72) does not.
        /// </summary>
        private static bool IsNearWhite(string? color)
        {
            if (!TryParseColor(color, out var rgb))
                return false;
            return RelativeLuminance(rgb) >= 0.85;
        }

        /// <summary>
        /// Null, blank, transparent, none, and rgba(0,0,0,0) written with integer zeros count as
        /// transparent; other rgba forms do not match the pattern.
        /// </summary>
        private static bool IsTransparent(string? color)
        {
            if (string.IsNullOrWhiteSpace(color))
                return true;
            string value = color.Trim();
            return value.Equals("transparent", System.StringComparison.OrdinalIgnoreCase)
                || value.Equals("none", System.StringComparison.OrdinalIgnoreCase)
                || Regex.IsMatch(value, @"(?i)^rgba?\(\s*0\s*,\s*0\s*,\s*0\s*,\s*0\s*\)$");
        }

        /// <summary>
        /// Null returns false here, whereas IsTransparent treats null as transparent.
        /// </summary>
        private static bool IsNone(string? color)
            => string.Equals(color?.Trim(), "none", System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// When the property is present, every declaration of it becomes name:value; and the result
        /// is trimmed. Otherwise the declaration is appended after trailing semicolons are removed.
        /// Examples: fill:#999;stroke:red becomes fill:#111111;stroke:red, font-size:12px; becomes
        /// font-size:12px;fill:#111111, and a blank style becomes fill:#111111.
        /// </summary>
        private static string UpsertCssProperty(string style, string name, string value)
        {
            string pattern = $@"(?i)\b{Regex.Escape(name)}\s*:\s*[^;]+;?";
            if (Regex.IsMatch(style, pattern))
                return Regex.Replace(style, pattern, $"{name}:{value};").Trim();

            string trimmed = style.Trim().TrimEnd(';');
            return string.IsNullOrEmpty(trimmed)
                ? $"{name}:{value}"
                : $"{trimmed};{name}:{value}";
        }

        private static double ContrastRatio((byte r, byte g, byte b) a, (byte r, byte g, byte b) b)
        {
            double lumA = RelativeLuminance(a);
            double lumB = RelativeLuminance(b);
            double lighter = Math.Max(lumA, lumB);
            double darker = Math.Min(lumA, lumB);
            return (lighter + 0.05) / (darker + 0.05);
        }

        /// <summary>
        /// Uses the WCAG relative luminance formula. Each channel is scaled to 0–1, divided by
        /// 12.92 up to 0.03928 and passed through the 2.4 power curve above that, then weighted
        /// 0.2126, 0.7152 and 0.0722. The result runs from 0 for black to 1 for white; for example,
        /// 0x33 scales to 0.2 and linearizes to about 0.033, so #333333 has luminance about 0.033.
        /// </summary>
        private static double RelativeLuminance((byte r, byte g, byte b) c)
        {
            static double Lin(byte v)
            {
                double x = v / 255.0;
                return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
            }

            return 0.2126 * Lin(c.r) + 0.7152 * Lin(c.g) + 0.0722 * Lin(c.b);
        }

        /// <summary>
        /// Accepts #rgb, #rrggbb and #rrggbbaa, with the alpha byte ignored. It also takes rgb(),
        /// rgba(), hsl() and hsla() by their first three components, and sixteen color names.
        /// Anything else, including blank input, returns false with rgb left at (0, 0, 0).
        /// </summary>
        private static bool TryParseColor(string? raw, out (byte r, byte g, byte b) rgb)
        {
            rgb = default;
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            string value = raw.Trim();

            if (value.StartsWith('#') && (value.Length == 4 || value.Length == 7 || value.Length == 9))
            {
                try
                {
                    // The short form repeats each digit, so #abc reads as (170, 187, 204).
                    if (value.Length == 4)
                    {
                        rgb = (
                            Convert.ToByte(new string(value[1], 2), 16),
                            Convert.ToByte(new string(value[2], 2), 16),
                            Convert.ToByte(new string(value[3], 2), 16));
                        return true;
                    }

                    rgb = (
                        Convert.ToByte(value.Substring(1, 2), 16),
                        Convert.ToByte(value.Substring(3, 2), 16),
                        Convert.ToByte(value.Substring(5, 2), 16));
                    return true;
                }
                catch
                {
                    // Non-hex digits make Convert.ToByte throw, and the exception turns into
                    // false.
                    return false;
                }
            }

            // Components may be fractional and are rounded, then clamped to 0–255. Percentage
            // components fail the pattern, because a comma must follow the number.
            Match rgba = Regex.Match(value, @"^rgba?\(\s*([0-9.]+)\s*,\s*([0-9.]+)\s*,\s*([0-9.]+)", RegexOptions.IgnoreCase);
            if (rgba.Success
                && double.TryParse(rgba.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double r)
                && double.TryParse(rgba.Groups[2].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double g)
                && double.TryParse(rgba.Groups[3].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double b))
            {
                rgb = ((byte)Math.Clamp((int)Math.Round(r), 0, 255),
                       (byte)Math.Clamp((int)Math.Round(g), 0, 255),
                       (byte)Math.Clamp((int)Math.Round(b), 0, 255));
                return true;
            }

            // Hue may be negative, while saturation and lightness must carry % and are passed to
            // HslToRgb as fractions.
            Match hsl = Regex.Match(value, @"^hsla?\(\s*(-?[0-9.]+)\s*,\s*([0-9.]+)%\s*,\s*([0-9.]+)%", RegexOptions.IgnoreCase);
            if (hsl.Success
                && double.TryParse(hsl.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double h)
                && double.TryParse(hsl.Groups[2].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double s)
                && double.TryParse(hsl.Groups[3].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double l))
            {
                rgb = HslToRgb(h, s / 100.0, l / 100.0);
                return true;
            }

            // Built on every call; lookup ignores case, so White and WHITE both match.
            var named = new Dictionary<string, (byte, byte, byte)>(StringComparer.OrdinalIgnoreCase)
            {
                ["black"] = (0, 0, 0),
                ["white"] = (255, 255, 255),
                ["gray"] = (128, 128, 128),
                ["grey"] = (128, 128, 128),
                ["lightgray"] = (211, 211, 211),
                ["lightgrey"] = (211, 211, 211),
                ["darkgray"] = (169, 169, 169),
                ["darkgrey"] = (169, 169, 169),
                ["silver"] = (192, 192, 192),
                ["navy"] = (0, 0, 128),
                ["purple"] = (128, 0, 128),
                ["maroon"] = (128, 0, 0),
                ["teal"] = (0, 128, 128),
                ["green"] = (0, 128, 0),
                ["blue"] = (0, 0, 255),
                ["red"] = (255, 0, 0)
            };

            if (named.TryGetValue(value, out var mapped))
            {
                rgb = mapped;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Hue is wrapped into 0–360, so -30 becomes 330, and saturation and lightness are clamped
        /// to 0–1. Near-zero saturation short-circuits to a gray of lightness times 255. Otherwise
        /// q and p bound the channel range, and each channel samples HueToRgb at the hue shifted by
        /// +1/3, 0 and −1/3 of a turn.
        /// </summary>
        private static (byte r, byte g, byte b) HslToRgb(double h, double s, double l)
        {
            // t is wrapped once into 0–1. Across the four ranges the value rises from p to q,
            // holds q, falls back to p, and then holds p.
            double HueToRgb(double p, double q, double t)
            {
                if (t < 0) t += 1;
                if (t > 1) t -= 1;
                if (t < 1.0 / 6) return p + (q - p) * 6 * t;
                if (t < 1.0 / 2) return q;
                if (t < 2.0 / 3) return p + (q - p) * (2.0 / 3 - t) * 6;
                return p;
            }

            h = ((h % 360) + 360) % 360;
            s = Math.Clamp(s, 0, 1);
            l = Math.Clamp(l, 0, 1);

            if (s <= 0.00001)
            {
                byte gray = (byte)Math.Clamp((int)Math.Round(l * 255), 0, 255);
                return (gray, gray, gray);
            }

            // Example hsl(240, 100%, 97%): q = 1.0, p = 0.94 and hk = 2/3. Red (t = 1.0) and green
            // (t = 2/3) land in the final p range and become 240, and blue (t = 1/3) holds q and
            // becomes 255, giving #F0F0FF.
            double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
            double p2 = 2 * l - q;
            double hk = h / 360.0;

            double r = HueToRgb(p2, q, hk + 1.0 / 3);
            double g = HueToRgb(p2, q, hk);
            double b = HueToRgb(p2, q, hk - 1.0 / 3);

            return ((byte)Math.Clamp((int)Math.Round(r * 255), 0, 255),
                    (byte)Math.Clamp((int)Math.Round(g * 255), 0, 255),
                    (byte)Math.Clamp((int)Math.Round(b * 255), 0, 255));
        }
    }
}
