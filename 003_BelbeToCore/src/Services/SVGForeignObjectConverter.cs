using System;
using System.IO;
using System.Xml.Linq;
using System.Linq;
using System.Globalization;
using System.Text.RegularExpressions;

namespace BelbeTo.Core.Services;

/// <summary>
/// Converts foreignObject elements in SVG files to native SVG text elements
/// This ensures text renders in Skia.Svg converters like SvgToPngConverter
/// </summary>
public static class SvgForeignObjectConverter
{
    /// <summary>
    /// Processes an SVG file and converts any foreignObject elements to native text
    /// </summary>
    /// <param name="svgPath">Path to the SVG file to process</param>
    /// <returns>True if processing was successful, false otherwise</returns>
    public static bool ProcessSvgFile(string svgPath)
    {
        try
        {
            Console.WriteLine($"[SVG Processor] Processing {Path.GetFileName(svgPath)}");
            
            // The file is rewritten only when conversion changed the text, so a file with no
            // foreignObject, or one that failed to parse, keeps its original bytes and timestamp.
            var svgContent = File.ReadAllText(svgPath);
            var modifiedContent = ConvertForeignObjectsToText(svgContent);
            
            if (modifiedContent != svgContent)
            {
                File.WriteAllText(svgPath, modifiedContent);
                Console.WriteLine($"[SVG Processor] ✓ Converted foreignObject elements to native text");
                return true;
            }
            
            Console.WriteLine($"[SVG Processor] No foreignObject elements found");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SVG Processor] Error: {ex.Message}");
            return false;
        }
    }
    
    /// <summary>
    /// Converts foreignObject elements to native SVG text elements
    /// </summary>
    private static string ConvertForeignObjectsToText(string svgContent)
    {
        try
        {
            var doc = XDocument.Parse(svgContent);
            // Elements are looked up in the root's default namespace, so a file that declares the
            // SVG namespace under a prefix instead finds no foreignObject and is returned
            // unchanged.
            var svgNs = doc.Root?.GetDefaultNamespace() ?? XNamespace.None;
            
            // Find all foreignObject elements
            var foreignObjects = doc.Descendants(svgNs + "foreignObject").ToList();
            
            if (foreignObjects.Count == 0)
            {
                return svgContent;
            }
            
            Console.WriteLine($"[SVG Processor] Found {foreignObjects.Count} foreignObject elements");
            
            // The list is materialised before the loop because ReplaceWith edits the tree, and
            // enumerating Descendants lazily while replacing would be invalidated.
            foreach (var foreignObject in foreignObjects)
            {
                var textElement = ConvertForeignObjectToText(foreignObject, svgNs);
                // A null result leaves the foreignObject in place, so empty or failed boxes still
                // reach the renderer unchanged.
                if (textElement != null)
                {
                    foreignObject.ReplaceWith(textElement);
                }
            }
            
            // Serialising through XDocument reformats the whole file and drops any XML
            // declaration, so once one element is converted the output will differ from the input
            // beyond the replaced elements.
            return doc.ToString();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SVG Processor] XML processing error: {ex.Message}");
            return svgContent;
        }
    }
    
    /// <summary>
    /// Converts a single foreignObject element to a native SVG text element
    /// </summary>
    private static XElement? ConvertForeignObjectToText(XElement foreignObject, XNamespace ns)
    {
        try
        {
            // Extract coordinates and dimensions
            var xAttr = foreignObject.Attribute("x")?.Value;
            var yAttr = foreignObject.Attribute("y")?.Value;
            var width = foreignObject.Attribute("width")?.Value ?? "100";
            var height = foreignObject.Attribute("height")?.Value ?? "20";

            // Aggregate ancestor transforms (translate) so text aligns with its box
            var (txOffset, tyOffset) = GetAggregateTranslate(foreignObject);
            // Explicit x/y are used only when both are present; with either missing, the box
            // centre is taken from width and height alone.
            var hasExplicitXY = !string.IsNullOrWhiteSpace(xAttr) && !string.IsNullOrWhiteSpace(yAttr);
            // These fallbacks to the summed ancestor translation only matter when hasExplicitXY is
            // true, and then they are never chosen, so the translation never reaches the output
            // position.
            var xStr = string.IsNullOrWhiteSpace(xAttr) ? txOffset.ToString() : xAttr!;
            var yStr = string.IsNullOrWhiteSpace(yAttr) ? tyOffset.ToString() : yAttr!;

            // Extract text content from HTML
            var textContent = ExtractTextFromHtml(foreignObject);
            
            // Fallback: If HTML extraction fails, try direct text content
            if (string.IsNullOrWhiteSpace(textContent))
            {
                textContent = foreignObject.Value?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(textContent))
                {
                    Console.WriteLine($"[SVG Processor] Warning: Empty text content in foreignObject - skipping");
                    return null;
                }
                
                Console.WriteLine($"[SVG Processor] Using fallback text extraction: '{textContent.Substring(0, Math.Min(50, textContent.Length))}...'");
            }
            
            // Calculate center position for text placement (prefer explicit x/y; fallback to width/height center + transform)
            var widthVal = double.TryParse(width, NumberStyles.Float, CultureInfo.InvariantCulture, out var w) ? w : 100;
            var heightVal = double.TryParse(height, NumberStyles.Float, CultureInfo.InvariantCulture, out var h) ? h : 20;
            double centerX;
            double centerY;
            if (hasExplicitXY)
            {
                var xNum = double.TryParse(xStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var cx) ? cx : 0;
                var yNum = double.TryParse(yStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var cy) ? cy : 0;
                centerX = xNum + widthVal / 2;
                centerY = yNum + heightVal / 2;
            }
            else
            {
                // With no x/y the centre is relative to the local origin; the new text element
                // replaces the foreignObject in the same parent, so ancestor transforms still
                // apply to it. For width 200 and height 40 the centre is (100, 20).
                centerX = widthVal / 2;
                centerY = heightVal / 2;
            }
            
            // Extract font properties from style or use defaults
            var fontSize = ExtractStyleValue(foreignObject, "font-size", "12px");
            var fontFamily = ExtractStyleValue(foreignObject, "font-family", "Arial, sans-serif");
            var fontWeight = ExtractStyleValue(foreignObject, "font-weight", "normal");


            // Convert font size to numeric for calculations
            var fontSizeValue = 12.0; // default
            // Only the leading number is taken, so "1.5em" becomes 1.5 and is treated as user
            // units for line height and wrapping, while the original string is still written to
            // font-size.
            var fontSizeMatch = Regex.Match(fontSize, @"([\d.]+)");
            if (fontSizeMatch.Success)
            {
                // A failed parse sets fontSizeValue to 0, not 12; EstimateMaxCharsPerLine resets
                // that case, but lineHeight below would then be 0 and every line would stack on
                // one baseline.
                double.TryParse(fontSizeMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out fontSizeValue);
            }
            
            // Estimate max chars per line conservatively to avoid overflow when rasterizing
            var maxCharsPerLine = EstimateMaxCharsPerLine(widthVal, fontSizeValue, textContent);
            var wrapped = WrapText(textContent, maxCharsPerLine);
            var lines = wrapped.Split('\n').Where(l => l != null).ToArray();
            // Split never returns an empty array, so this only guards against a future change to
            // the split.
            if (lines.Length == 0) lines = [textContent];
            
            var lineHeight = fontSizeValue * 1.2; // 120% line height (tighter)
            var totalTextHeight = lines.Length * lineHeight;
            
            // Center multi-line text vertically
            var firstLineY = centerY - (totalTextHeight / 2) + (lineHeight / 2);
            
            // Create text element with tspans for each line
            var textElement = new XElement(ns + "text",
                new XAttribute("x", centerX.ToString("F2", CultureInfo.InvariantCulture)),
                new XAttribute("y", firstLineY.ToString("F2", CultureInfo.InvariantCulture)),
                new XAttribute("text-anchor", "middle"),
                new XAttribute("dominant-baseline", "central"),
                new XAttribute("fill", "#111111"),
                new XAttribute("font-size", fontSize),
                new XAttribute("font-family", fontFamily),
                new XAttribute("font-weight", fontWeight)
            );
            
            // Add tspans for multi-line text
            for (int i = 0; i < lines.Length; i++)
            {
                var tspan = new XElement(ns + "tspan",
                    new XAttribute("x", centerX.ToString("F2", CultureInfo.InvariantCulture)),
                    new XAttribute("dy", i == 0 ? "0" : lineHeight.ToString("F2", CultureInfo.InvariantCulture)),
                    lines[i]
                );
                textElement.Add(tspan);
            }
            
            return textElement;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SVG Processor] Error converting foreignObject: {ex.Message}");
            return null;
        }
    }
    
    /// <summary>
    /// Extracts text content from HTML inside foreignObject
    /// Handles HTML elements and line breaks (<br/>)
    /// </summary>
    private static string ExtractTextFromHtml(XElement foreignObject)
    {
        try
        {
            // HTML namespace
            var htmlNs = XNamespace.Get("http://www.w3.org/1999/xhtml");
            
            // First, try specific paragraph elements
            var paragraphs = foreignObject.Descendants(htmlNs + "p").ToList();
            // Search order is XHTML p, span, div, then the same tags in any namespace, then raw
            // text; the first tag kind giving non-blank text wins, so spans inside a matched p are
            // not read twice.
            if (paragraphs.Any())
            {
                // Handle <p> elements and <br/> tags
                var allText = string.Join(" ", paragraphs.Select(p => GetTextWithLineBreaks(p)));
                if (!string.IsNullOrWhiteSpace(allText))
                {
                    return allText.Trim();
                }
            }
            
            // Try spans
            var spans = foreignObject.Descendants(htmlNs + "span").ToList();
            if (spans.Any())
            {
                var allText = string.Join(" ", spans.Select(s => GetTextWithLineBreaks(s)));
                if (!string.IsNullOrWhiteSpace(allText))
                {
                    return allText.Trim();
                }
            }
            
            // Try divs
            var divs = foreignObject.Descendants(htmlNs + "div")
                .Where(d => !d.Ancestors().TakeWhile(a => a != foreignObject).Any(a => a.Name == htmlNs + "div"))
                .ToList();
            if (divs.Any())
            {
                var allText = string.Join(" ", divs.Select(d => GetTextWithLineBreaks(d)));
                if (!string.IsNullOrWhiteSpace(allText))
                {
                    return allText.Trim();
                }
            }
            
            // Fallback: get all descendant text without namespace checks
            var allParagraphs = foreignObject.Descendants().Where(e => e.Name.LocalName == "p").ToList();
            if (allParagraphs.Any())
            {
                var allText = string.Join(" ", allParagraphs.Select(p => GetTextWithLineBreaksAnyNs(p)));
                if (!string.IsNullOrWhiteSpace(allText))
                {
                    return allText.Trim();
                }
            }
            
            // Try span and div without namespace
            var allSpans = foreignObject.Descendants().Where(e => e.Name.LocalName == "span").ToList();
            if (allSpans.Any())
            {
                var allText = string.Join(" ", allSpans.Select(s => GetTextWithLineBreaksAnyNs(s)));
                if (!string.IsNullOrWhiteSpace(allText))
                {
                    return allText.Trim();
                }
            }
            
            var allDivs = foreignObject.Descendants()
                .Where(e => e.Name.LocalName == "div" && !e.Ancestors().TakeWhile(a => a != foreignObject).Any(a => a.Name.LocalName == "div"))
                .ToList();
            if (allDivs.Any())
            {
                var allText = string.Join(" ", allDivs.Select(d => GetTextWithLineBreaksAnyNs(d)));
                if (!string.IsNullOrWhiteSpace(allText))
                {
                    return allText.Trim();
                }
            }
            
            // Ultimate fallback: get all text content and tidy up whitespace
            var result = foreignObject.Value.Trim();
            if (!string.IsNullOrWhiteSpace(result))
            {
                // Normalize multiple spaces to single spaces
                result = Regex.Replace(result, @" +", " ");
                // Trim lines but preserve intentional line breaks
                result = Regex.Replace(result, @"\n\s*\n", "\n");
                return result;
            }
            
            return string.Empty;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SVG Processor] Error extracting text: {ex.Message}");
            // Falls back to raw text without whitespace tidying, so the caller still has something
            // to show.
            return foreignObject.Value.Trim();
        }
    }
    
    /// <summary>
    /// Recursively extracts text from an element, converting <br/> to newlines
    /// </summary>
    private static string GetTextWithLineBreaks(XElement element)
    {
        var htmlNs = XNamespace.Get("http://www.w3.org/1999/xhtml");
        var text = "";
        
        foreach (var node in element.Nodes())
        {
            if (node is XText textNode)
            {
                text += textNode.Value;
            }
            else if (node is XElement childElement)
            {
                // Check for <br/> element (with or without namespace)
                if (childElement.Name.LocalName.Equals("br", StringComparison.OrdinalIgnoreCase))
                {
                    text += "\n";
                }
                else
                {
                    // Recursively get text from child elements
                    text += GetTextWithLineBreaks(childElement);
                }
            }
        }
        
        return text;
    }

    private static string GetTextWithLineBreaksAnyNs(XElement element)
    {
        string text = "";
        foreach (var node in element.Nodes())
        {
            if (node is XText textNode)
            {
                text += textNode.Value;
            }
            else if (node is XElement childElement)
            {
                if (childElement.Name.LocalName.Equals("br", StringComparison.OrdinalIgnoreCase))
                {
                    text += "\n";
                }
                else
                {
                    text += GetTextWithLineBreaksAnyNs(childElement);
                }
            }
        }
        return text;
    }

    /// <summary>
    /// Sums only translation parts from the element and every ancestor, including the root; scale,
    /// rotate and the linear part of a matrix are ignored.
    /// </summary>
    private static (double tx, double ty) GetAggregateTranslate(XElement element)
    {
        double totalTx = 0.0;
        double totalTy = 0.0;
        try
        {
            XElement? current = element;
            while (current != null)
            {
                var tr = current.Attribute("transform")?.Value;
                if (!string.IsNullOrWhiteSpace(tr))
                {
                    var (txPart, tyPart) = ParseTransform(tr);
                    totalTx += txPart;
                    totalTy += tyPart;
                }
                current = current.Parent;
            }
        }
        catch { }
        return (totalTx, totalTy);
    }

    /// <summary>
    /// Only the first translate or matrix found is read, and a translate is preferred over a matrix
    /// in the same string. A single-argument translate(10) gives (10, 0) since the empty second
    /// group fails to parse.
    /// </summary>
    private static (double tx, double ty) ParseTransform(string transform)
    {
        try
        {
            // translate(tx[,ty])
            var m = Regex.Match(transform, @"translate\s*\(\s*([-\d\.]+)\s*(?:,\s*([-\d\.]+))?\s*\)", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                var tx = double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var tx0) ? tx0 : 0.0;
                var ty = double.TryParse(m.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var ty0) ? ty0 : 0.0;
                return (tx, ty);
            }
            // matrix(a,b,c,d,e,f) -> translation e,f
            m = Regex.Match(transform, @"matrix\s*\(\s*[-\d\.]+\s*,\s*[-\d\.]+\s*,\s*[-\d\.]+\s*,\s*[-\d\.]+\s*,\s*([-\d\.]+)\s*,\s*([-\d\.]+)\s*\)", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                var tx = double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var tx0) ? tx0 : 0.0;
                var ty = double.TryParse(m.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var ty0) ? ty0 : 0.0;
                return (tx, ty);
            }
        }
        catch { }
        return (0.0, 0.0);
    }
    
    /// <summary>
    /// Extracts a style property value from element or its children
    /// </summary>
    private static string ExtractStyleValue(XElement element, string propertyName, string defaultValue)
    {
        try
        {
            // Look for style in the element itself or its children
            var elementsWithStyle = element.Descendants()
                .Where(e => e.Attribute("style") != null)
                .ToList();
                
            foreach (var el in elementsWithStyle)
            {
                var style = el.Attribute("style")?.Value ?? "";
                // The property name is placed into the pattern unescaped and unanchored, so asking
                // for font-size would also match a longer name ending in it, such as a custom
                // property with that suffix.
                var pattern = $@"{propertyName}\s*:\s*([^;]+)";
                var match = Regex.Match(style, pattern, RegexOptions.IgnoreCase);
                
                if (match.Success)
                {
                    return match.Groups[1].Value.Trim();
                }
            }
            
            return defaultValue;
        }
        catch
        {
            return defaultValue;
        }
    }

    /// <summary>
    /// Estimates an appropriate maximum number of characters per line to avoid text overflow
    /// </summary>
    private static int EstimateMaxCharsPerLine(double widthVal, double fontSizeValue, string textContent)
    {
        if (fontSizeValue <= 0) fontSizeValue = 12d;

        // Approximate average character advance as ~0.55 * font-size (adjusted for Arial)
        // Keep a small safety margin by using 95% of width
        var estimatedByWidth = (int)Math.Floor(Math.Max(8, widthVal) * 0.95 / (fontSizeValue * 0.55));
        if (estimatedByWidth < 1) estimatedByWidth = 1;

        // Consider existing line breaks / long tokens in the content
        var content = (textContent ?? string.Empty).Replace("\r", " ").Trim();
        if (string.IsNullOrEmpty(content))
        {
            return Math.Max(estimatedByWidth, 12);
        }

        if (content.IndexOf('\n') >= 0)
        {
            // If text contains explicit newlines, estimate by the longest explicit line
            var longestLine = content.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                                      .Select(s => s.Trim().Length)
                                      .DefaultIfEmpty(content.Length)
                                      .Max();
            // The limit is never below the longest explicit line, so a width estimate never splits
            // a line the author already broke by hand.
            return Math.Max(estimatedByWidth, Math.Max(longestLine, 8));
        }

        // If text looks like a single long token (minimal spaces), avoid forcing tiny width
        if (content.IndexOf(' ') < 0)
        {
            // A token with no spaces gets a limit of its full length, so WrapSingleLine keeps it
            // on one line and its chunking path is reached only from the newline route.
            return Math.Max(estimatedByWidth, content.Length);
        }

        // For normal sentences, allow long words to be placed on its own line
        // If a word is longer than the estimated max, it will be placed fully on one line
        var longestWord = content.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                                  .Select(w => w.Length)
                                  .DefaultIfEmpty(content.Length)
                                  .Max();
        // Raising the limit to the longest word means a box can be wider than its estimate; the
        // floor of 8 keeps very narrow boxes readable.
        return Math.Max(estimatedByWidth, Math.Max(longestWord, 8));
    }

    /// <summary>
    /// Simple width-based text wrapping that preserves existing line breaks
    /// </summary>
    private static string WrapText(string text, int maxCharsPerLine)
    {
        if (string.IsNullOrWhiteSpace(text)) return text;
        if (text.IndexOf('\n') >= 0)
        {
            var lines = text.Split('\n');
            var result = new System.Collections.Generic.List<string>();
            foreach (var line in lines)
            {
                var wrapped = WrapSingleLine(line, maxCharsPerLine);
                // Empty source lines are kept as empty entries so blank lines from consecutive br
                // tags survive as empty tspans.
                if (string.IsNullOrEmpty(wrapped)) result.Add(string.Empty);
                else result.AddRange(wrapped.Split('\n'));
            }
            return string.Join("\n", result);
        }

        return WrapSingleLine(text, maxCharsPerLine);
    }

    private static string WrapSingleLine(string text, int maxCharsPerLine)
    {
        if (string.IsNullOrWhiteSpace(text)) return text ?? string.Empty;
        text = text.Trim();
        if (maxCharsPerLine <= 0) return text;

        // Special case: no spaces (single long token like URL) - break by character count
        if (text.IndexOf(' ') < 0)
        {
            // Tokens up to 28 characters are never split, even when the limit is smaller.
            if (text.Length <= Math.Max(maxCharsPerLine, 28))
                return text;

            var effective = Math.Max(maxCharsPerLine, 16);
            var chunks = new System.Collections.Generic.List<string>();
            int position = 0;
            while (position < text.Length)
            {
                int take = Math.Min(effective, text.Length - position);
                chunks.Add(text.Substring(position, take));
                // Advancing by effective, not take, is fine because take only shrinks on the last
                // chunk. A 40-character token with limit 10 breaks into chunks of 16, 16 and 8.
                position += effective;
            }
            return string.Join("\n", chunks);
        }

        // Normal sentence: preserve whole words
        var lines = new System.Collections.Generic.List<string>();
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var current = string.Empty;
        foreach (var word in words)
        {
            // A word longer than the limit is placed alone on its own line unbroken rather than
            // split mid-word.
            if (word.Length > maxCharsPerLine)
            {
                if (!string.IsNullOrEmpty(current))
                {
                    lines.Add(current);
                    current = string.Empty;
                }
                lines.Add(word);
                continue;
            }

            var next = string.IsNullOrEmpty(current) ? word : current + " " + word;
            // The current-not-empty check lets a first word exactly at the limit start a line.
            if (next.Length > maxCharsPerLine && !string.IsNullOrEmpty(current))
            {
                lines.Add(current);
                current = word;
            }
            else
            {
                current = next;
            }
        }
        if (!string.IsNullOrEmpty(current)) lines.Add(current);
        return lines.Count > 0 ? string.Join("\n", lines) : text;
    }
}
