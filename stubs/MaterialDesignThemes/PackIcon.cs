// Stand-in for MaterialDesignThemes.Wpf: PackIcon, drawn as a plain document glyph in its
// Foreground whatever icon Kind is named (the stand-in ships no icon set).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

public class PackIcon : Control
{
    private static readonly Geometry Glyph = Geometry.Parse("M6,2 H14 L20,8 V22 H6 Z M14,2 V8 H20");

    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(string), typeof(PackIcon));

    /// <summary>The icon's name, as the view models give it.</summary>
    public string? Kind
    {
        get => (string?)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    static PackIcon()
    {
        WidthProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(24.0));
        HeightProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(24.0));
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var scale = Math.Min(ActualWidth, ActualHeight) / 24.0;
        if (scale <= 0) return;
        drawingContext.PushTransform(new ScaleTransform(scale, scale));
        drawingContext.DrawGeometry(null, new Pen(Foreground, 1.5), Glyph);
        drawingContext.Pop();
    }
}
