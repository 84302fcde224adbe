/*
 * Holds the application-wide UI culture. Setting CurrentCulture applies it to the current thread,
 * to the defaults for threads that set no culture of their own and to the generated Strings
 * resources, then raises CultureChanged so views can reload text. Languages come from a fixed list
 * of seven entries, and each entry's ToString (flag plus name) is the text GetLanguageCode
 * matches. SetCulture falls back to English for unknown codes.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;

using BelbeTo.UI.WPF.Resources;

namespace BelbeTo.UI.WPF.Services;
public static class LocalizationManager
{
    private static CultureInfo _currentCulture = CultureInfo.CurrentUICulture;

    public static CultureInfo CurrentCulture
    {
        get => _currentCulture;
        set
        {
            // Compares by culture name, so assigning an equal culture does nothing and raises no
            // event; null falls through and selects CurrentUICulture.
            if (_currentCulture?.Name == value?.Name)
            {
                return;
            }

            _currentCulture = value ?? CultureInfo.CurrentUICulture;
            Thread.CurrentThread.CurrentCulture = _currentCulture;
            Thread.CurrentThread.CurrentUICulture = _currentCulture;
            // The default cultures make threads that have not set their own culture, including
            // pool threads, use the same language.
            CultureInfo.DefaultThreadCurrentCulture = _currentCulture;
            CultureInfo.DefaultThreadCurrentUICulture = _currentCulture;

            // Update the generated resource wrapper
            Strings.Culture = _currentCulture;

            // Reads one resource under the new culture before listeners are notified; the value is
            // discarded.
            _ = Strings.DropZoneTitle;
            // Raised with a null sender on the thread that set the culture.
            CultureChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    public static event EventHandler? CultureChanged;

    public static List<LanguageInfo> GetAvailableLanguages()
    {
        return
        [
            new LanguageInfo("en", "English", "🇺🇸"),
            new LanguageInfo("de", "Deutsch", "🇩🇪"),
            new LanguageInfo("fr", "Français", "🇫🇷"),
            new LanguageInfo("es", "Español", "🇪🇸"),
            new LanguageInfo("ja", "日本語", "🇯🇵"),
            new LanguageInfo("pt", "Português", "🇵🇹"),
            new LanguageInfo("zh", "中文", "🇨🇳")
        ];
    }

    /// <summary>
    /// Gets the language code from a display name (e.g., "Deutsch" -> "de")
    /// </summary>
    public static string? GetLanguageCode(string displayName)
    {
        // Matches the full ToString text, which is the flag emoji, a space and then the display
        // name; returns null when nothing matches.
        var language = GetAvailableLanguages().FirstOrDefault(l => l.ToString() == displayName);
        return language?.Code;
    }

    /// <summary>
    /// Gets the display name from a language code (e.g., "de" -> "Deutsch")
    /// </summary>
    public static string? GetLanguageDisplayName(string code)
    {
        var language = GetAvailableLanguages().FirstOrDefault(l => l.Code == code);
        return language?.DisplayName;
    }

    public static void SetCulture(string languageCode)
    {
        try
        {
            // Unknown codes throw CultureNotFoundException and fall back to English; a null code
            // throws ArgumentNullException, which is not caught.
            CurrentCulture = new CultureInfo(languageCode);
        }
        catch (CultureNotFoundException)
        {
            CurrentCulture = new CultureInfo("en");
        }
    }
}

/// <summary>
/// Code, name and flag are stored as given, and ToString joins the flag and name into the label
/// that GetLanguageCode matches.
/// </summary>
public class LanguageInfo
{
    public string Code { get; set; }
    public string DisplayName { get; set; }
    public string Flag { get; set; }

    public LanguageInfo(string code, string displayName, string flag)
    {
        Code = code;
        DisplayName = displayName;
        Flag = flag;
    }

    public override string ToString()
    {
        return $"{Flag} {DisplayName}";
    }
}
