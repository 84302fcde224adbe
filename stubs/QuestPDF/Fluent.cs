// Stand-in for the QuestPDF library, written from its callers in BelbeTo.Core/Export; it draws through SkiaSharp.
// The fluent API builds the layout tree of Elements.cs; GeneratePdf lays it out twice (page numbers
// first, then drawing) and writes the pages through SkiaSharp's PDF backend.
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;
using E = QuestPDF.Elements;

namespace QuestPDF.Fluent;

public sealed class Document
{
    private readonly List<PageDescriptor> _pages;

    private Document(List<PageDescriptor> pages) => _pages = pages;

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var container = new DocumentContainer();
        handler(container);
        return new Document(container.Pages);
    }

    public void GeneratePdf(string filePath)
    {
        if (Settings.License is null)
            throw new InvalidOperationException("QuestPDF.Settings.License must be set before a document is generated.");

        // The first pass draws nowhere; it counts the pages and finds where sections begin, so the
        // second pass can print total page counts and section page numbers.
        var ctx = new RenderContext();
        using (var blank = new SKNoDrawCanvas(1, 1))
            ctx.TotalPages = Render(ctx, (_, _) => blank, () => { });

        using var stream = File.Create(filePath);
        using var pdf = SKDocument.CreatePdf(stream);
        Render(ctx, pdf.BeginPage, pdf.EndPage);
        pdf.Close();
    }

    private int Render(RenderContext ctx, Func<float, float, SKCanvas> beginPage, Action endPage)
    {
        ctx.PageNumber = 0;
        foreach (var page in _pages)
            page.Reset();
        foreach (var page in _pages)
            page.Render(ctx, beginPage, endPage);
        return ctx.PageNumber;
    }

    private sealed class DocumentContainer : IDocumentContainer
    {
        public readonly List<PageDescriptor> Pages = new();

        public void Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            Pages.Add(page);
        }
    }
}

/// <summary>One page set: content flows over as many pages of this size as it needs.</summary>
public sealed class PageDescriptor
{
    private float _width = 595.4f, _height = 841.9f;
    private float _left, _right, _top, _bottom;
    private string _color = Colors.White;
    private TextStyle _style = TextStyle.Default;
    private readonly Container _header = new(), _content = new(), _footer = new();

    internal PageDescriptor() { }

    public void Size(float width, float height) => (_width, _height) = (width, height);
    public void MarginLeft(float value) => _left = value;
    public void MarginRight(float value) => _right = value;
    public void MarginTop(float value) => _top = value;
    public void MarginBottom(float value) => _bottom = value;
    public void PageColor(string color) => _color = color;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => _style = handler(TextStyle.Default);
    public IContainer Header() => _header;
    public IContainer Content() => _content;
    public IContainer Footer() => _footer;

    internal void Reset()
    {
        _header.Reset(true);
        _content.Reset(true);
        _footer.Reset(true);
    }

    internal void Render(RenderContext ctx, Func<float, float, SKCanvas> beginPage, Action endPage)
    {
        ctx.DefaultStyle = _style;
        var width = _width - _left - _right;
        var height = _height - _top - _bottom;
        do
        {
            if (++ctx.PageNumber > 10_000)
                throw new InvalidOperationException("The layout does not end: more than 10000 pages.");

            // Header and footer are laid out anew on every page; once-only parts keep their state.
            _header.Reset(false);
            _footer.Reset(false);
            var header = _header.Measure(ctx, width, height);
            var footer = _footer.Measure(ctx, width, height - header.Height);
            var body = height - header.Height - footer.Height;
            if (header.IsWrap || footer.IsWrap || _content.Measure(ctx, width, body).IsWrap)
                throw new InvalidOperationException($"Content on page {ctx.PageNumber} does not fit in the page area.");

            var canvas = ctx.Canvas = beginPage(_width, _height);
            using (var paint = Element.Fill(_color))
                canvas.DrawRect(0, 0, _width, _height, paint);
            _header.Draw(ctx, SKRect.Create(_left, _top, width, header.Height));
            _content.Draw(ctx, SKRect.Create(_left, _top + header.Height, width, body));
            _footer.Draw(ctx, SKRect.Create(_left, _top + height - footer.Height, width, footer.Height));
            endPage();
        }
        while (!_content.Done);
    }
}

public sealed class ColumnDescriptor
{
    internal readonly E.Column Column = new();

    internal ColumnDescriptor() { }

    public IContainer Item()
    {
        var item = new Container();
        Column.Items.Add(item);
        return item;
    }
}

public sealed class RowDescriptor
{
    internal readonly E.Row Row = new();

    internal RowDescriptor() { }

    public IContainer RelativeItem() => Add(null);

    public IContainer ConstantItem(float width) => Add(width);

    private Container Add(float? width)
    {
        var item = new Container();
        Row.Items.Add((item, width));
        return item;
    }
}

public sealed class TextDescriptor
{
    internal readonly E.Text Text = new();

    internal TextDescriptor() { }

    public TextSpanDescriptor Span(string? text) => Add(new TextSpan { Text = text ?? string.Empty });

    public TextSpanDescriptor CurrentPageNumber() => Add(new TextSpan { Dynamic = ctx => ctx.PageNumber.ToString() });

    public TextSpanDescriptor TotalPages() => Add(new TextSpan { Dynamic = ctx => ctx.TotalPages.ToString() });

    public TextSpanDescriptor BeginPageNumberOfSection(string sectionName) => Add(new TextSpan
    {
        Dynamic = ctx => ctx.SectionPages.TryGetValue(sectionName, out var page) ? page.ToString() : "0"
    });

    private TextSpanDescriptor Add(TextSpan span)
    {
        Text.Spans.Add(span);
        return new TextSpanDescriptor(span);
    }
}

public sealed class TextSpanDescriptor
{
    private readonly TextSpan _span;

    internal TextSpanDescriptor(TextSpan span) => _span = span;

    private TextSpanDescriptor Set(Func<TextStyle, TextStyle> change)
    {
        _span.Style = change(_span.Style);
        return this;
    }

    public TextSpanDescriptor FontSize(float value) => Set(style => style with { Size = value });
    public TextSpanDescriptor FontFamily(string value) => Set(style => style with { Family = value });
    public TextSpanDescriptor FontColor(string value) => Set(style => style with { Color = value });
    public TextSpanDescriptor Bold() => Set(style => style with { Bold = true });
    public TextSpanDescriptor Italic() => Set(style => style with { Italic = true });
    public TextSpanDescriptor Underline() => Set(style => style with { Underline = true });
    public TextSpanDescriptor Strikethrough() => Set(style => style with { Strike = true });
}

public sealed class ImageDescriptor
{
    private readonly E.Image _image;

    internal ImageDescriptor(E.Image image) => _image = image;

    // The decoded image is always embedded as it is; nothing is resampled before drawing.
    public ImageDescriptor UseOriginalImage() => this;

    public ImageDescriptor FitArea()
    {
        _image.FitArea = true;
        return this;
    }
}

public static class TextStyleExtensions
{
    public static TextStyle FontFamily(this TextStyle style, string value) => style with { Family = value };
    public static TextStyle FontSize(this TextStyle style, float value) => style with { Size = value };
}

public static class ContainerExtensions
{
    private static T Add<T>(this IContainer container, T element) where T : Element
    {
        ((Container)container).Child = element;
        return element;
    }

    private static float Points(float value, Unit unit) => unit == Unit.Inch ? value * 72 : value;

    public static IContainer Padding(this IContainer c, float value) => c.Add(new E.Padding(value, value, value, value));
    public static IContainer PaddingTop(this IContainer c, float value) => c.Add(new E.Padding(0, value, 0, 0));
    public static IContainer PaddingBottom(this IContainer c, float value) => c.Add(new E.Padding(0, 0, 0, value));
    public static IContainer PaddingLeft(this IContainer c, float value) => c.Add(new E.Padding(value, 0, 0, 0));
    public static IContainer PaddingRight(this IContainer c, float value) => c.Add(new E.Padding(0, 0, value, 0));
    public static IContainer PaddingVertical(this IContainer c, float value) => c.Add(new E.Padding(0, value, 0, value));

    public static IContainer MaxWidth(this IContainer c, float value, Unit unit = Unit.Point) =>
        c.Add(new Constrained(Points(value, unit), float.PositiveInfinity));
    public static IContainer MaxHeight(this IContainer c, float value, Unit unit = Unit.Point) =>
        c.Add(new Constrained(float.PositiveInfinity, Points(value, unit)));

    public static IContainer Background(this IContainer c, string color) => c.Add(new E.Background(color));

    // BorderColor and the widths chained after it configure the same border element.
    private static IContainer Border(IContainer c, Action<E.Border> set)
    {
        var border = c is E.Border { Child: null } existing ? existing : c.Add(new E.Border());
        set(border);
        return border;
    }

    public static IContainer BorderColor(this IContainer c, string color) => Border(c, b => b.Color = color);
    public static IContainer Border(this IContainer c, float value) => Border(c, b => b.Top = b.Bottom = b.Left = b.Right = value);
    public static IContainer BorderTop(this IContainer c, float value) => Border(c, b => b.Top = value);
    public static IContainer BorderBottom(this IContainer c, float value) => Border(c, b => b.Bottom = value);
    public static IContainer BorderLeft(this IContainer c, float value) => Border(c, b => b.Left = value);
    public static IContainer BorderRight(this IContainer c, float value) => Border(c, b => b.Right = value);

    public static IContainer AlignRight(this IContainer c) => c.Add(new Alignment(center: false));
    public static IContainer AlignCenter(this IContainer c) => c.Add(new Alignment(center: true));

    public static IContainer EnsureSpace(this IContainer c, float minHeight) => c.Add(new E.EnsureSpace(minHeight));
    public static IContainer ShowOnce(this IContainer c) => c.Add(new E.ShowOnce());
    public static IContainer SkipOnce(this IContainer c) => c.Add(new E.SkipOnce());
    public static void PageBreak(this IContainer c) => c.Add(new E.PageBreak());
    public static IContainer Section(this IContainer c, string sectionName) => c.Add(new E.Section(sectionName));
    public static IContainer SectionLink(this IContainer c, string sectionName) => c.Add(new E.SectionLink(sectionName));

    public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
    {
        var descriptor = new ColumnDescriptor();
        handler(descriptor);
        c.Add(descriptor.Column);
    }

    public static void Row(this IContainer c, Action<RowDescriptor> handler)
    {
        var descriptor = new RowDescriptor();
        handler(descriptor);
        c.Add(descriptor.Row);
    }

    public static void Text(this IContainer c, Action<TextDescriptor> content)
    {
        var descriptor = new TextDescriptor();
        content(descriptor);
        c.Add(descriptor.Text);
    }

    public static TextSpanDescriptor Text(this IContainer c, string? text)
    {
        var descriptor = new TextDescriptor();
        c.Add(descriptor.Text);
        return descriptor.Span(text);
    }

    /// <summary>Decodes the image at once, so unreadable data fails where the image is added.</summary>
    public static ImageDescriptor Image(this IContainer c, byte[] imageData)
    {
        var image = SKImage.FromEncodedData(imageData)
            ?? throw new ArgumentException("The image data cannot be decoded.", nameof(imageData));
        return new ImageDescriptor(c.Add(new E.Image(image)));
    }
}
