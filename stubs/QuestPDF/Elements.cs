// Stand-in for the QuestPDF library, written from its callers in BelbeTo.Core/Export; it draws through SkiaSharp.
// The layout tree: every element measures itself against the space left on the page and draws
// what fits. Elements keep their progress, so content that does not fit continues on the next page.
using System.Text;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements;

internal enum SpaceKind { Wrap, Partial, Full }

/// <summary>Wrap: nothing fits here; Partial: a part fits and the rest goes to the next page.</summary>
internal readonly record struct SpacePlan(SpaceKind Kind, float Width, float Height)
{
    public static readonly SpacePlan Wrap = new(SpaceKind.Wrap, 0, 0);
    public static SpacePlan Full(float width, float height) => new(SpaceKind.Full, width, height);
    public static SpacePlan Partial(float width, float height) => new(SpaceKind.Partial, width, height);
    public bool IsWrap => Kind == SpaceKind.Wrap;
}

internal sealed class RenderContext
{
    public SKCanvas Canvas = null!;
    public int PageNumber;
    public int TotalPages;
    public TextStyle DefaultStyle = TextStyle.Default;
    // Filled by the first pass, read by page-number spans in the second.
    public readonly Dictionary<string, int> SectionPages = new();
}

internal abstract class Element
{
    public const float Epsilon = 0.01f;

    /// <summary>Set once the element has been drawn completely; a soft reset clears it.</summary>
    public bool Done;

    public SpacePlan Measure(RenderContext ctx, float width, float height) =>
        Done ? SpacePlan.Full(0, 0) : OnMeasure(ctx, width, height);

    public void Draw(RenderContext ctx, SKRect area)
    {
        if (!Done)
            Done = OnDraw(ctx, area);
    }

    protected abstract SpacePlan OnMeasure(RenderContext ctx, float width, float height);

    /// <summary>Draws what fits and returns true when nothing is left for later pages.</summary>
    protected abstract bool OnDraw(RenderContext ctx, SKRect area);

    /// <summary>Soft resets (header and footer before each page) keep once-only state; hard resets start a new pass.</summary>
    public virtual void Reset(bool hard) => Done = false;

    internal static SKPaint Fill(string color) => new() { Color = SKColor.Parse(color), IsAntialias = true };
}

internal sealed class Empty : Element
{
    protected override SpacePlan OnMeasure(RenderContext ctx, float width, float height) => SpacePlan.Full(0, 0);
    protected override bool OnDraw(RenderContext ctx, SKRect area) => true;
}

internal class Container : Element, IContainer
{
    public Element? Child;
    protected Element Inner => Child ??= new Empty();

    protected override SpacePlan OnMeasure(RenderContext ctx, float width, float height) => Inner.Measure(ctx, width, height);

    protected override bool OnDraw(RenderContext ctx, SKRect area)
    {
        Inner.Draw(ctx, area);
        return Inner.Done;
    }

    public override void Reset(bool hard)
    {
        base.Reset(hard);
        Child?.Reset(hard);
    }
}

internal sealed class Padding(float left, float top, float right, float bottom) : Container
{
    protected override SpacePlan OnMeasure(RenderContext ctx, float width, float height)
    {
        var innerWidth = width - left - right;
        var innerHeight = height - top - bottom;
        if (innerWidth < 0 || innerHeight < 0)
            return SpacePlan.Wrap;
        var plan = Inner.Measure(ctx, innerWidth, innerHeight);
        return plan.IsWrap ? plan : plan with { Width = plan.Width + left + right, Height = plan.Height + top + bottom };
    }

    protected override bool OnDraw(RenderContext ctx, SKRect area) =>
        base.OnDraw(ctx, new SKRect(area.Left + left, area.Top + top, area.Right - right, area.Bottom - bottom));
}

internal sealed class Background(string color) : Container
{
    protected override bool OnDraw(RenderContext ctx, SKRect area)
    {
        using var paint = Fill(color);
        ctx.Canvas.DrawRect(area, paint);
        return base.OnDraw(ctx, area);
    }
}

/// <summary>Lines are centred on the edges and drawn over the content, taking no layout space.</summary>
internal sealed class Border : Container
{
    public string Color = Colors.Black;
    public float Top, Bottom, Left, Right;

    protected override bool OnDraw(RenderContext ctx, SKRect area)
    {
        var done = base.OnDraw(ctx, area);
        using var paint = Fill(Color);
        var canvas = ctx.Canvas;
        if (Top > 0) canvas.DrawRect(new SKRect(area.Left - Left / 2, area.Top - Top / 2, area.Right + Right / 2, area.Top + Top / 2), paint);
        if (Bottom > 0) canvas.DrawRect(new SKRect(area.Left - Left / 2, area.Bottom - Bottom / 2, area.Right + Right / 2, area.Bottom + Bottom / 2), paint);
        if (Left > 0) canvas.DrawRect(new SKRect(area.Left - Left / 2, area.Top - Top / 2, area.Left + Left / 2, area.Bottom + Bottom / 2), paint);
        if (Right > 0) canvas.DrawRect(new SKRect(area.Right - Right / 2, area.Top - Top / 2, area.Right + Right / 2, area.Bottom + Bottom / 2), paint);
        return done;
    }
}

/// <summary>Places the child, measured at its own width, at the right or in the centre.</summary>
internal sealed class Alignment(bool center) : Container
{
    protected override bool OnDraw(RenderContext ctx, SKRect area)
    {
        var plan = Inner.Measure(ctx, area.Width, area.Height);
        if (plan.IsWrap)
            return false;
        var offset = area.Width - plan.Width;
        if (center)
            offset /= 2;
        return base.OnDraw(ctx, SKRect.Create(area.Left + offset, area.Top, plan.Width, plan.Height));
    }
}

internal sealed class Constrained(float maxWidth, float maxHeight) : Container
{
    protected override SpacePlan OnMeasure(RenderContext ctx, float width, float height) =>
        Inner.Measure(ctx, Math.Min(width, maxWidth), Math.Min(height, maxHeight));

    protected override bool OnDraw(RenderContext ctx, SKRect area) =>
        base.OnDraw(ctx, SKRect.Create(area.Left, area.Top, Math.Min(area.Width, maxWidth), Math.Min(area.Height, maxHeight)));
}

/// <summary>Moves the child to the next page when it does not fit whole and less than the given height is left here.</summary>
internal sealed class EnsureSpace(float minHeight) : Container
{
    protected override SpacePlan OnMeasure(RenderContext ctx, float width, float height)
    {
        var plan = Inner.Measure(ctx, width, height);
        return plan.Kind == SpaceKind.Partial && height < minHeight ? SpacePlan.Wrap : plan;
    }
}

/// <summary>Shows the child until it has been drawn completely once (only a new pass shows it again).</summary>
internal sealed class ShowOnce : Container
{
    private bool _shown;

    protected override SpacePlan OnMeasure(RenderContext ctx, float width, float height) =>
        _shown ? SpacePlan.Full(0, 0) : base.OnMeasure(ctx, width, height);

    protected override bool OnDraw(RenderContext ctx, SKRect area)
    {
        if (_shown)
            return true;
        _shown = base.OnDraw(ctx, area);
        return _shown;
    }

    public override void Reset(bool hard)
    {
        base.Reset(hard);
        if (hard)
            _shown = false;
    }
}

/// <summary>Hides the child the first time it is drawn.</summary>
internal sealed class SkipOnce : Container
{
    private bool _skipped;

    protected override SpacePlan OnMeasure(RenderContext ctx, float width, float height) =>
        _skipped ? base.OnMeasure(ctx, width, height) : SpacePlan.Full(0, 0);

    protected override bool OnDraw(RenderContext ctx, SKRect area)
    {
        if (_skipped)
            return base.OnDraw(ctx, area);
        _skipped = true;
        return true;
    }

    public override void Reset(bool hard)
    {
        base.Reset(hard);
        if (hard)
            _skipped = false;
    }
}

internal sealed class PageBreak : Element
{
    private bool _broken;

    protected override SpacePlan OnMeasure(RenderContext ctx, float width, float height) =>
        _broken ? SpacePlan.Full(0, 0) : SpacePlan.Partial(0, 0);

    protected override bool OnDraw(RenderContext ctx, SKRect area)
    {
        var wasBroken = _broken;
        _broken = true;
        return wasBroken;
    }

    public override void Reset(bool hard)
    {
        base.Reset(hard);
        _broken = false;
    }
}

/// <summary>Records the page where the section starts and leaves a named PDF destination there.</summary>
internal sealed class Section(string name) : Container
{
    private bool _marked;

    protected override bool OnDraw(RenderContext ctx, SKRect area)
    {
        if (!_marked)
        {
            _marked = true;
            ctx.SectionPages.TryAdd(name, ctx.PageNumber);
            ctx.Canvas.DrawNamedDestinationAnnotation(new SKPoint(area.Left, area.Top), name);
        }
        return base.OnDraw(ctx, area);
    }

    public override void Reset(bool hard)
    {
        base.Reset(hard);
        if (hard)
            _marked = false;
    }
}

internal sealed class SectionLink(string name) : Container
{
    protected override bool OnDraw(RenderContext ctx, SKRect area)
    {
        var done = base.OnDraw(ctx, area);
        ctx.Canvas.DrawLinkDestinationAnnotation(area, name);
        return done;
    }
}

/// <summary>Stacks items top to bottom; the first item that does not fit ends the page.</summary>
internal sealed class Column : Element
{
    public readonly List<Container> Items = new();
    private int _index;

    protected override SpacePlan OnMeasure(RenderContext ctx, float width, float height)
    {
        float used = 0, widest = 0;
        for (var i = _index; i < Items.Count; i++)
        {
            var plan = Items[i].Measure(ctx, width, height - used);
            if (plan.IsWrap)
                return i == _index ? SpacePlan.Wrap : SpacePlan.Partial(widest, used);
            used += plan.Height;
            widest = Math.Max(widest, plan.Width);
            if (plan.Kind == SpaceKind.Partial)
                return SpacePlan.Partial(widest, used);
        }
        return SpacePlan.Full(widest, used);
    }

    protected override bool OnDraw(RenderContext ctx, SKRect area)
    {
        float used = 0;
        for (; _index < Items.Count; _index++)
        {
            var item = Items[_index];
            var plan = item.Measure(ctx, area.Width, area.Height - used);
            if (plan.IsWrap)
                return false;
            item.Draw(ctx, new SKRect(area.Left, area.Top + used, area.Right, area.Top + used + plan.Height));
            used += plan.Height;
            if (!item.Done)
                return false;
        }
        return true;
    }

    public override void Reset(bool hard)
    {
        base.Reset(hard);
        _index = 0;
        Items.ForEach(item => item.Reset(hard));
    }
}

/// <summary>Side by side items: constant widths first, the rest shared by the relative items; all get the row's height.</summary>
internal sealed class Row : Element
{
    public readonly List<(Container Item, float? ConstantWidth)> Items = new();

    private float[] Widths(float width)
    {
        var fixedWidth = Items.Sum(item => item.ConstantWidth ?? 0);
        var relativeCount = Items.Count(item => item.ConstantWidth is null);
        var relativeWidth = relativeCount == 0 ? 0 : Math.Max(0, width - fixedWidth) / relativeCount;
        return Items.Select(item => item.ConstantWidth ?? relativeWidth).ToArray();
    }

    protected override SpacePlan OnMeasure(RenderContext ctx, float width, float height)
    {
        var widths = Widths(width);
        float tallest = 0;
        var partial = false;
        for (var i = 0; i < Items.Count; i++)
        {
            var plan = Items[i].Item.Measure(ctx, widths[i], height);
            if (plan.IsWrap)
                return SpacePlan.Wrap;
            tallest = Math.Max(tallest, plan.Height);
            partial |= plan.Kind == SpaceKind.Partial;
        }
        return new SpacePlan(partial ? SpaceKind.Partial : SpaceKind.Full, widths.Sum(), tallest);
    }

    protected override bool OnDraw(RenderContext ctx, SKRect area)
    {
        var widths = Widths(area.Width);
        var x = area.Left;
        var done = true;
        for (var i = 0; i < Items.Count; i++)
        {
            Items[i].Item.Draw(ctx, SKRect.Create(x, area.Top, widths[i], area.Height));
            x += widths[i];
            done &= Items[i].Item.Done;
        }
        return done;
    }

    public override void Reset(bool hard)
    {
        base.Reset(hard);
        Items.ForEach(item => item.Item.Reset(hard));
    }
}

/// <summary>Scales the decoded image to the available width (or, with FitArea, into the whole area), keeping its aspect ratio.</summary>
internal sealed class Image(SKImage image) : Element
{
    public bool FitArea;

    private SKSize Target(float width, float height)
    {
        var ratio = (float)image.Width / image.Height;
        return FitArea && width / height > ratio ? new SKSize(height * ratio, height) : new SKSize(width, width / ratio);
    }

    protected override SpacePlan OnMeasure(RenderContext ctx, float width, float height)
    {
        if (width <= 0 || height <= 0)
            return SpacePlan.Wrap;
        var size = Target(width, height);
        return size.Height > height + Epsilon
            ? SpacePlan.Wrap
            : SpacePlan.Full(size.Width, size.Height);
    }

    protected override bool OnDraw(RenderContext ctx, SKRect area)
    {
        var size = Target(area.Width, area.Height);
        ctx.Canvas.DrawImage(image, SKRect.Create(area.Left, area.Top, size.Width, size.Height),
            new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), null);
        return true;
    }
}

internal sealed class TextSpan
{
    public string Text = string.Empty;
    // Page numbers are known only while a page is laid out.
    public Func<RenderContext, string>? Dynamic;
    public TextStyle Style = TextStyle.Default;
}

/// <summary>Spans of styled text wrapped at spaces (long words at characters); lines that do not fit continue on the next page.</summary>
internal sealed class Text : Element
{
    public readonly List<TextSpan> Spans = new();
    private int _span, _char;

    private sealed record Piece(string Text, SKFont Font, Style Style, float X, float Width);

    private sealed class Line
    {
        public readonly List<Piece> Pieces = new();
        public float Width, Trimmed, Height, Ascent;
        public int EndSpan, EndChar;
        public bool Wrapped;

        public void Grow(SKFont font)
        {
            Height = Math.Max(Height, font.Spacing);
            Ascent = Math.Max(Ascent, -font.Metrics.Ascent);
        }
    }

    private List<Line> Layout(RenderContext ctx, float maxWidth)
    {
        var lines = new List<Line>();
        var line = new Line();
        for (int s = _span, c = _char; s < Spans.Count; s++, c = 0)
        {
            var span = Spans[s];
            var text = (span.Dynamic?.Invoke(ctx) ?? span.Text).Replace("\r", string.Empty).Replace('\t', ' ');
            var style = Fonts.Resolve(span.Style, ctx.DefaultStyle);
            c = Math.Min(c, text.Length);
            while (c < text.Length)
            {
                if (text[c] == '\n')
                {
                    line.Grow(Fonts.Font(Fonts.Face(style), style));
                    line.EndSpan = s;
                    line.EndChar = ++c;
                    lines.Add(line);
                    line = new Line();
                    continue;
                }

                // A word with its trailing spaces; only the word itself has to fit.
                var end = c;
                while (end < text.Length && text[end] != ' ' && text[end] != '\n') end++;
                var wordEnd = end;
                while (end < text.Length && text[end] == ' ') end++;
                if (line.Wrapped && line.Pieces.Count == 0 && wordEnd == c)
                {
                    c = end;
                    line.EndSpan = s;
                    line.EndChar = c;
                    continue;
                }

                var wordWidth = Fonts.Width(text[c..wordEnd], style);
                if (line.Width + wordWidth <= maxWidth + Epsilon)
                {
                    Add(line, text[c..end], style);
                    line.Trimmed = line.Width - Fonts.Width(text[wordEnd..end], style);
                    c = end;
                }
                else if (line.Pieces.Count > 0)
                {
                    lines.Add(line);
                    line = new Line { Wrapped = true };
                    continue;
                }
                else
                {
                    // The word alone is wider than the line: take as many characters as fit (at least one).
                    var count = 1;
                    while (c + count < wordEnd && Fonts.Width(text.Substring(c, count + 1), style) <= maxWidth + Epsilon) count++;
                    if (char.IsHighSurrogate(text[c + count - 1]) && c + count < text.Length) count++;
                    Add(line, text.Substring(c, count), style);
                    line.Trimmed = line.Width;
                    c += count;
                    line.EndSpan = s;
                    line.EndChar = c;
                    lines.Add(line);
                    line = new Line { Wrapped = true };
                    continue;
                }
                line.EndSpan = s;
                line.EndChar = c;
            }
        }
        if (line.Pieces.Count > 0)
            lines.Add(line);
        if (lines.Count > 0)
        {
            lines[^1].EndSpan = Spans.Count;
            lines[^1].EndChar = 0;
        }
        return lines;
    }

    private static void Add(Line line, string text, Style style)
    {
        foreach (var (part, font) in Fonts.Runs(text, style))
        {
            var width = font.MeasureText(part);
            line.Pieces.Add(new Piece(part, font, style, line.Width, width));
            line.Width += width;
            line.Grow(font);
        }
    }

    protected override SpacePlan OnMeasure(RenderContext ctx, float width, float height)
    {
        var lines = Layout(ctx, width);
        float used = 0, widest = 0;
        var count = 0;
        foreach (var line in lines)
        {
            if (used + line.Height > height + Epsilon)
                break;
            used += line.Height;
            widest = Math.Max(widest, line.Trimmed);
            count++;
        }
        if (count == lines.Count)
            return SpacePlan.Full(widest, used);
        return count == 0 ? SpacePlan.Wrap : SpacePlan.Partial(widest, used);
    }

    protected override bool OnDraw(RenderContext ctx, SKRect area)
    {
        float used = 0;
        foreach (var line in Layout(ctx, area.Width))
        {
            if (used + line.Height > area.Height + Epsilon)
                return false;
            var baseline = area.Top + used + line.Ascent;
            foreach (var piece in line.Pieces)
            {
                using var paint = new SKPaint { Color = piece.Style.Color, IsAntialias = true };
                var x = area.Left + piece.X;
                ctx.Canvas.DrawText(piece.Text, x, baseline, SKTextAlign.Left, piece.Font, paint);
                var metrics = piece.Font.Metrics;
                var thickness = metrics.UnderlineThickness > 0 ? metrics.UnderlineThickness.Value : piece.Font.Size / 15;
                if (piece.Style.Underline)
                    ctx.Canvas.DrawRect(x, baseline + (metrics.UnderlinePosition ?? thickness), piece.Width, thickness, paint);
                if (piece.Style.Strike)
                    ctx.Canvas.DrawRect(x, baseline + (metrics.StrikeoutPosition ?? -piece.Font.Size / 3), piece.Width, thickness, paint);
            }
            used += line.Height;
            _span = line.EndSpan;
            _char = line.EndChar;
        }
        return true;
    }

    public override void Reset(bool hard)
    {
        base.Reset(hard);
        _span = _char = 0;
    }
}

internal sealed record Style(string? Family, float Size, SKColor Color, bool Bold, bool Italic, bool Underline, bool Strike);

/// <summary>Finds installed typefaces for a style, and other installed fonts for characters the chosen one lacks.</summary>
internal static class Fonts
{
    private static readonly Dictionary<(string?, bool, bool), SKTypeface> Faces = new();
    private static readonly Dictionary<(int, bool, bool), SKTypeface?> Fallbacks = new();
    private static readonly Dictionary<(SKTypeface, float, bool, bool), SKFont> Cache = new();

    public static Style Resolve(TextStyle span, TextStyle page) => new(
        span.Family ?? page.Family,
        span.Size ?? page.Size ?? 12,
        SKColor.Parse(span.Color ?? page.Color ?? Colors.Black),
        span.Bold ?? page.Bold ?? false,
        span.Italic ?? page.Italic ?? false,
        span.Underline ?? page.Underline ?? false,
        span.Strike ?? page.Strike ?? false);

    private static SKFontStyle FontStyle(bool bold, bool italic) =>
        new(bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal,
            italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);

    public static SKTypeface Face(Style style)
    {
        lock (Faces)
        {
            var key = (style.Family, style.Bold, style.Italic);
            if (Faces.TryGetValue(key, out var face))
                return face;
            var manager = SKFontManager.Default;
            var fontStyle = FontStyle(style.Bold, style.Italic);
            face = style.Family is null ? null : manager.MatchFamily(style.Family, fontStyle);
            if (face is null)
            {
                // A family that is not installed gets an installed one of the same kind.
                var family = style.Family ?? string.Empty;
                var mono = family.Contains("Mono", StringComparison.OrdinalIgnoreCase)
                    || family.Contains("Courier", StringComparison.OrdinalIgnoreCase)
                    || family.Contains("Consolas", StringComparison.OrdinalIgnoreCase);
                var substitute = manager.FontFamilies.FirstOrDefault(name => mono
                    ? name.Contains("Mono", StringComparison.OrdinalIgnoreCase)
                    : name.Contains("Sans", StringComparison.OrdinalIgnoreCase) && !name.Contains("Mono", StringComparison.OrdinalIgnoreCase));
                face = (substitute is null ? null : manager.MatchFamily(substitute, fontStyle))
                    ?? SKTypeface.FromFamilyName(style.Family, fontStyle) ?? SKTypeface.Default;
            }
            return Faces[key] = face;
        }
    }

    public static SKFont Font(SKTypeface face, Style style)
    {
        lock (Cache)
        {
            var key = (face, style.Size, style.Bold, style.Italic);
            if (!Cache.TryGetValue(key, out var font))
            {
                // Faces without a bold or italic variant are emboldened or slanted.
                Cache[key] = font = new SKFont(face, style.Size)
                {
                    Subpixel = true,
                    Embolden = style.Bold && face.FontWeight < 600,
                    SkewX = style.Italic && face.FontSlant == SKFontStyleSlant.Upright ? -0.2f : 0
                };
            }
            return font;
        }
    }

    private static SKTypeface? Fallback(int codePoint, Style style)
    {
        lock (Fallbacks)
        {
            var key = (codePoint, style.Bold, style.Italic);
            if (!Fallbacks.TryGetValue(key, out var face))
            {
                var manager = SKFontManager.Default;
                var fontStyle = FontStyle(style.Bold, style.Italic);
                face = manager.FontFamilies
                    .Select(name => manager.MatchFamily(name, fontStyle))
                    .FirstOrDefault(candidate => candidate?.ContainsGlyph(codePoint) == true);
                Fallbacks[key] = face;
            }
            return face;
        }
    }

    /// <summary>Splits text into runs that one font can draw.</summary>
    public static IEnumerable<(string Text, SKFont Font)> Runs(string text, Style style)
    {
        var primary = Face(style);
        var runs = new List<(string, SKFont)>();
        var current = new StringBuilder();
        SKTypeface? currentFace = null;
        foreach (var rune in text.EnumerateRunes())
        {
            var face = primary;
            if (rune.Value >= 32 && !primary.ContainsGlyph(rune.Value))
            {
                face = Fallback(rune.Value, style) ?? primary;
                if (face == primary && Settings.CheckIfAllTextGlyphsAreAvailable)
                    throw new InvalidOperationException(
                        $"No installed font can draw the character U+{rune.Value:X4} (requested font '{style.Family ?? "default"}').");
            }
            if (currentFace != null && face != currentFace)
            {
                runs.Add((current.ToString(), Font(currentFace, style)));
                current.Clear();
            }
            currentFace = face;
            current.Append(rune.ToString());
        }
        if (currentFace != null)
            runs.Add((current.ToString(), Font(currentFace, style)));
        return runs;
    }

    public static float Width(string text, Style style) => Runs(text, style).Sum(run => run.Font.MeasureText(run.Text));
}
