// Stand-in for MaterialDesignThemes.Wpf: Theme, BaseTheme and PaletteHelper, switching the
// application's light/dark brushes in Application.Current.Resources.
using System.Windows;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

public enum BaseTheme
{
    Light,
    Dark
}

/// <summary>The colours of one base theme.</summary>
public class Theme
{
    internal Color Paper { get; private set; } = Color.FromRgb(0xFA, 0xFA, 0xFA);
    internal Color Body { get; private set; } = Color.FromRgb(0x00, 0x00, 0x00);
    internal Color Card { get; private set; } = Color.FromRgb(0xFF, 0xFF, 0xFF);

    public void SetBaseTheme(BaseTheme baseTheme)
    {
        var dark = baseTheme == BaseTheme.Dark;
        Paper = dark ? Color.FromRgb(0x30, 0x30, 0x30) : Color.FromRgb(0xFA, 0xFA, 0xFA);
        Body = dark ? Color.FromRgb(0xFF, 0xFF, 0xFF) : Color.FromRgb(0x00, 0x00, 0x00);
        Card = dark ? Color.FromRgb(0x42, 0x42, 0x42) : Color.FromRgb(0xFF, 0xFF, 0xFF);
    }

    internal static Theme FromResources(ResourceDictionary resources)
    {
        var theme = new Theme();
        if (resources["MaterialDesignPaper"] is SolidColorBrush paper
            && (0.299 * paper.Color.R + 0.587 * paper.Color.G + 0.114 * paper.Color.B) < 128)
        {
            theme.SetBaseTheme(BaseTheme.Dark);
        }
        return theme;
    }
}

/// <summary>Reads and writes the theme brushes held in the application's resources.</summary>
public class PaletteHelper
{
    public Theme GetTheme()
    {
        var resources = Application.Current?.Resources;
        return resources is null ? new Theme() : Theme.FromResources(resources);
    }

    public void SetTheme(Theme theme)
    {
        var resources = Application.Current?.Resources;
        if (resources is null) return;
        resources["MaterialDesignPaper"] = new SolidColorBrush(theme.Paper);
        resources["MaterialDesignBody"] = new SolidColorBrush(theme.Body);
        resources["MaterialDesignCardBackground"] = new SolidColorBrush(theme.Card);
    }
}
