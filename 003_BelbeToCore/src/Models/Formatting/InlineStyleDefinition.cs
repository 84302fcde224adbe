/*
 * Holds list and inline formatting settings for document generation. ListStyleDefinition gives
 * indents per nesting level for bullet and numbered lists, and InlineStyleDefinition gives one
 * config object each for bold, italic, inline code, hyperlinks and strikethrough. In both classes
 * the property initializers and the CreateDefault factory produce the same values, so callers can
 * use either path.
 */
namespace BelbeTo.Core.Models.Formatting;

/// <summary>
/// Bullet and numbered lists share the same indent ladder, 720 per level for three levels, with a
/// hanging indent of 360.
/// </summary>
public class ListStyleDefinition
{
    public UnorderedListConfig UnorderedList { get; set; } = new()
    {
        BulletCharacter = "•",
        IndentLevel1 = 720,
        IndentLevel2 = 1440,
        IndentLevel3 = 2160
    };

    public OrderedListConfig OrderedList { get; set; } = new()
    {
        NumberFormat = "Decimal",
        NumberSuffix = ".",
        IndentLevel1 = 720,
        IndentLevel2 = 1440,
        IndentLevel3 = 2160
    };

    /// <summary>
    /// Sets HangingIndent explicitly. The property initializers above omit it but still get 360
    /// from the nested class defaults, so both paths agree.
    /// </summary>
    public static ListStyleDefinition CreateDefault()
    {
        return new ListStyleDefinition
        {
            UnorderedList = new UnorderedListConfig
            {
                BulletCharacter = "•",
                IndentLevel1 = 720,
                IndentLevel2 = 1440,
                IndentLevel3 = 2160,
                HangingIndent = 360
            },
            OrderedList = new OrderedListConfig
            {
                NumberFormat = "Decimal",
                NumberSuffix = ".",
                IndentLevel1 = 720,
                IndentLevel2 = 1440,
                IndentLevel3 = 2160,
                HangingIndent = 360
            }
        };
    }

    public class UnorderedListConfig
    {
        public string BulletCharacter { get; set; } = "•";
        /// <summary>
        /// Each deeper level adds 720 to the one before (720, 1440, 2160), and only three levels
        /// are defined.
        /// </summary>
        public int IndentLevel1 { get; set; } = 720;
        public int IndentLevel2 { get; set; } = 1440;
        public int IndentLevel3 { get; set; } = 2160;
        public int HangingIndent { get; set; } = 360;
    }

    public class OrderedListConfig
    {
        /// <summary>
        /// Kept as free strings rather than an enum, so any value is accepted here.
        /// </summary>
        public string NumberFormat { get; set; } = "Decimal";
        public string NumberSuffix { get; set; } = ".";
        public int IndentLevel1 { get; set; } = 720;
        public int IndentLevel2 { get; set; } = 1440;
        public int IndentLevel3 { get; set; } = 2160;
        public int HangingIndent { get; set; } = 360;
    }
}
/// <summary>
/// Inline style definitions for rendering bold, italic, code, and other inline formatting
/// during document generation.
/// </summary>
public class InlineStyleDefinition
{
    public InlineFormatConfig Bold { get; set; } = new()
    {
        Enabled = true,
        FontWeight = "bold"
    };

    public InlineFormatConfig Italic { get; set; } = new()
    {
        Enabled = true,
        FontStyle = "italic"
    };

    /// <summary>
    /// Consolas at size 18 matches CreateCodeBlock in ParagraphStyleDefinition, so inline code and
    /// code blocks share a font by default. TextColor is left null.
    /// </summary>
    public InlineCodeConfig InlineCode { get; set; } = new()
    {
        Enabled = true,
        FontFamily = "Consolas",
        FontSize = 18,
        BackgroundColor = "F0F0F0"
    };

    /// <summary>
    /// Colors in this file are six-digit hex strings without a leading '#', unlike the '#'-prefixed
    /// values in MermaidThemeVariablesDefinition. The value 0563C1 matches
    /// ParagraphStyleDefinition.CreateHyperlink.
    /// </summary>
    public HyperlinkConfig Hyperlink { get; set; } = new()
    {
        Enabled = true,
        Color = "0563C1",
        Underline = true
    };

    public InlineFormatConfig Strikethrough { get; set; } = new()
    {
        Enabled = true,
        Strike = true
    };

    public static InlineStyleDefinition CreateDefault()
    {
        return new InlineStyleDefinition
        {
            Bold = new InlineFormatConfig { Enabled = true, FontWeight = "bold" },
            Italic = new InlineFormatConfig { Enabled = true, FontStyle = "italic" },
            InlineCode = new InlineCodeConfig
            {
                Enabled = true,
                FontFamily = "Consolas",
                FontSize = 18,
                BackgroundColor = "F0F0F0"
            },
            Hyperlink = new HyperlinkConfig
            {
                Enabled = true,
                Color = "0563C1",
                Underline = true
            },
            Strikethrough = new InlineFormatConfig { Enabled = true, Strike = true }
        };
    }

    /// <summary>
    /// Shared by Bold, Italic and Strikethrough. Each instance sets only the one field it uses and
    /// leaves the others null or false.
    /// </summary>
    public class InlineFormatConfig
    {
        public bool Enabled { get; set; } = true;
        public string FontWeight { get; set; }
        public string FontStyle { get; set; }
        public bool Strike { get; set; }
    }

    public class InlineCodeConfig
    {
        public bool Enabled { get; set; } = true;
        public string FontFamily { get; set; } = "Consolas";
        public int FontSize { get; set; } = 18;
        /// <summary>
        /// BackgroundColor has no class default, so an InlineCodeConfig created directly has no
        /// background until one is set. Only the outer class's defaults supply F0F0F0.
        /// </summary>
        public string BackgroundColor { get; set; }
        public string TextColor { get; set; }
    }

    public class HyperlinkConfig
    {
        public bool Enabled { get; set; } = true;
        public string Color { get; set; } = "0563C1";
        public bool Underline { get; set; } = true;
    }
}
