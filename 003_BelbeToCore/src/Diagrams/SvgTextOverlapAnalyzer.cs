using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using SkiaSharp;

namespace BelbeTo.Core.Diagrams;

public sealed record SvgTextOverlapResult(int OverlapPairs);

/// <summary>
/// Counts pairs of text labels in an SVG whose boxes overlap. Boxes are estimated from each text
/// element's position (with the translate() of its groups), font size, anchor and line count,
/// using half an em per character, so the count is a layout hint rather than an exact measure.
/// </summary>
public static class SvgTextOverlapAnalyzer
{
    private static readonly Regex Translate = new Regex(@"translate\(\s*([-+\d.eE]+)(?:[\s,]+([-+\d.eE]+))?", RegexOptions.Compiled);

    public static SvgTextOverlapResult Analyze(string svgPath) => new SvgTextOverlapResult(CountOverlaps(svgPath, 0f));

    /// <summary>
    /// Pairs of text boxes less than minGap apart (in SVG units), or overlapping when minGap is 0.
    /// An unreadable file counts as no overlap.
    /// </summary>
    internal static int CountOverlaps(string svgPath, float minGap)
    {
        List<SKRect> boxes;
        try
        {
            boxes = XDocument.Load(svgPath).Descendants().Where(e => e.Name.LocalName == "text")
                .Select(EstimateBox).Where(b => !b.IsEmpty).ToList();
        }
        catch
        {
            return 0;
        }

        int pairs = 0;
        for (int i = 0; i < boxes.Count; i++)
        {
            for (int j = i + 1; j < boxes.Count; j++)
            {
                var a = boxes[i];
                a.Inflate(minGap / 2f, minGap / 2f);
                var b = boxes[j];
                b.Inflate(minGap / 2f, minGap / 2f);
                if (a.IntersectsWith(b))
                    pairs++;
            }
        }

        return pairs;
    }

    private static SKRect EstimateBox(XElement text)
    {
        var rows = text.Elements().Where(e => e.Name.LocalName == "tspan" && (e.Attribute("dy") != null || e.Attribute("x") != null))
            .Select(e => e.Value).ToList();
        if (rows.Count == 0)
            rows.Add(text.Value);
        int longest = rows.Max(r => r.Trim().Length);
        if (longest == 0)
            return SKRect.Empty;

        float fontSize = Number(Inherited(text, "font-size")) ?? 16f;
        float x = Number(text.Attribute("x")?.Value) ?? 0f, y = Number(text.Attribute("y")?.Value) ?? 0f;
        foreach (var group in text.AncestorsAndSelf())
        {
            var match = Translate.Match(group.Attribute("transform")?.Value ?? string.Empty);
            if (match.Success)
            {
                x += Number(match.Groups[1].Value) ?? 0f;
                y += Number(match.Groups[2].Value) ?? 0f;
            }
        }

        float width = longest * fontSize * 0.5f, height = rows.Count * fontSize * 1.1f;
        string anchor = Inherited(text, "text-anchor") ?? "start";
        float left = anchor == "middle" ? x - width / 2 : anchor == "end" ? x - width : x;
        string baseline = Inherited(text, "dominant-baseline") ?? string.Empty;
        float top = baseline is "central" or "middle" ? y - height / 2 : y - fontSize;
        return new SKRect(left, top, left + width, top + height);
    }

    /// <summary>
    /// A presentation attribute or inline style property from the element or its nearest ancestor.
    /// </summary>
    private static string? Inherited(XElement element, string name)
    {
        foreach (var e in element.AncestorsAndSelf())
        {
            var style = Regex.Match(e.Attribute("style")?.Value ?? string.Empty, Regex.Escape(name) + @"\s*:\s*([^;]+)");
            if (style.Success)
                return style.Groups[1].Value.Trim();
            if (e.Attribute(name) is { } attribute)
                return attribute.Value.Trim();
        }

        return null;
    }

    /// <summary>
    /// A plain or px number such as "14" or "14px"; null for anything else (em, %, blank).
    /// </summary>
    private static float? Number(string? value)
    {
        var match = Regex.Match(value ?? string.Empty, @"^\s*([-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?)(?:px)?\s*$");
        return match.Success ? float.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : null;
    }
}
