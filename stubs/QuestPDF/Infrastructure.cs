// Stand-in for the QuestPDF library, written from its callers in BelbeTo.Core/Export; it draws through SkiaSharp.
// Public settings and infrastructure types with only the members those callers use.
namespace QuestPDF
{
    public static class Settings
    {
        public static QuestPDF.Infrastructure.LicenseType? License { get; set; }
        public static bool EnableDebugging { get; set; }
        // When set, text with a character that no installed font can draw fails generation.
        public static bool CheckIfAllTextGlyphsAreAvailable { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community }

    public enum Unit { Point, Inch }

    /// <summary>A slot in the layout tree that fluent calls fill with one child element.</summary>
    public interface IContainer { }

    public interface IDocumentContainer
    {
        void Page(Action<QuestPDF.Fluent.PageDescriptor> handler);
    }

    /// <summary>Text style values; unset values come from the page default, then built-in defaults.</summary>
    public sealed record TextStyle
    {
        internal string? Family { get; init; }
        internal float? Size { get; init; }
        internal string? Color { get; init; }
        internal bool? Bold { get; init; }
        internal bool? Italic { get; init; }
        internal bool? Underline { get; init; }
        internal bool? Strike { get; init; }

        public static TextStyle Default { get; } = new();
    }
}

namespace QuestPDF.Helpers
{
    public static class Colors
    {
        public const string White = "#FFFFFF";
        public const string Black = "#000000";
    }
}
