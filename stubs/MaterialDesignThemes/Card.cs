// Stand-in for MaterialDesignThemes.Wpf: Card, a content control drawn as a rounded panel on the
// theme's card background.
using System.Windows;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf;

public class Card : ContentControl
{
    static Card()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
        border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        TemplateProperty.OverrideMetadata(typeof(Card), new FrameworkPropertyMetadata(new ControlTemplate(typeof(Card)) { VisualTree = border }));
    }

    public Card()
    {
        SetResourceReference(BackgroundProperty, "MaterialDesignCardBackground");
    }
}
