namespace BelbeTo.Core.Models.Formatting;

/// <summary>
/// Defines table styling for consistent table formatting.
/// </summary>
public class TableStyleDefinition
{
    /// <summary>
    /// Gets or sets the preferred table width type.
    /// </summary>
    public string WidthType { get; set; } = "Pct";

    /// <summary>
    /// Gets or sets the preferred table width value.
    /// </summary>
    public int WidthValue { get; set; } = 5000;

    /// <summary>
    /// Gets or sets a value indicating whether to use alternating row shading.
    /// </summary>
    public bool AlternatingRows { get; set; }

    /// <summary>
    /// Gets or sets the alternate row color.
    /// </summary>
    public string? AlternateRowColor { get; set; }

    /// <summary>
    /// Gets or sets the border configuration.
    /// </summary>
    public TableBorderConfig Borders { get; set; } = new()
    {
        Style = "Single",
        Size = 4,
        Color = "000000"
    };

    /// <summary>
    /// Gets or sets the header configuration.
    /// </summary>
    public TableHeaderConfig Header { get; set; } = new()
    {
        BackgroundColor = "D9D9D9",
        TextBold = true,
        TextColor = "000000"
    };

    /// <summary>
    /// Gets or sets the cell configuration.
    /// </summary>
    public TableCellConfig Cell { get; set; } = new()
    {
        BackgroundColor = "FFFFFF",
        Padding = 100
    };

    /// <summary>
    /// Border configuration.
    /// </summary>
    public class TableBorderConfig
    {
        /// <summary>
        /// Style, Size and Color apply to every edge whose flag below is true; when ApplyToAll is
        /// true the per-edge flags are expected to be ignored by the consumer.
        /// </summary>
        public string Style { get; set; } = "Single";
        /// <summary>
        /// Size is an integer border width; the default of 4 is used by CreateDefault and 2 by
        /// CreateMinimal.
        /// </summary>
        public int Size { get; set; } = 4;
        public string Color { get; set; } = "000000";
        public bool ApplyToAll { get; set; } = true;
        public bool Top { get; set; } = true;
        public bool Bottom { get; set; } = true;
        public bool Left { get; set; } = true;
        public bool Right { get; set; } = true;
        public bool InsideHorizontal { get; set; } = true;
        public bool InsideVertical { get; set; } = true;
    }

    /// <summary>
    /// Header configuration.
    /// </summary>
    public class TableHeaderConfig
    {
        public string BackgroundColor { get; set; } = "D9D9D9";
        public bool TextBold { get; set; } = true;
        public string TextColor { get; set; } = "000000";
        public string Alignment { get; set; } = "Left";
    }

    /// <summary>
    /// Cell configuration.
    /// </summary>
    public class TableCellConfig
    {
        public string BackgroundColor { get; set; } = "FFFFFF";
        /// <summary>
        /// Padding is a whole-number cell inset; CreateMinimal widens it from 100 to 120.
        /// </summary>
        public int Padding { get; set; } = 100;
        public string Alignment { get; set; } = "Left";
    }

    /// <summary>
    /// Creates a default table style.
    /// </summary>
    public static TableStyleDefinition CreateDefault()
    {
        // Repeats the property initializers so the default style stays readable in one place;
        // changing a default here without changing the initializers makes CreateDefault and a
        // plain new instance differ.
        return new TableStyleDefinition
        {
            WidthType = "Pct",
            WidthValue = 5000,
            
            Borders = new TableBorderConfig
            {
                Style = "Single",
                Size = 4,
                Color = "000000",
                ApplyToAll = true
            },

            Header = new TableHeaderConfig
            {
                BackgroundColor = "D9D9D9",
                TextBold = true,
                TextColor = "000000",
                Alignment = "Left"
            },

            Cell = new TableCellConfig
            {
                BackgroundColor = "FFFFFF",
                Padding = 100,
                Alignment = "Left"
            },

            AlternatingRows = false
        };
    }

    /// <summary>
    /// Creates a minimal table style.
    /// </summary>
    public static TableStyleDefinition CreateMinimal()
    {
        // Minimal style draws only top, bottom and inside horizontal rules, in a thinner light
        // border, with alternating shading in the same color as the header background.
        return new TableStyleDefinition
        {
            WidthType = "Pct",
            WidthValue = 5000,

            Borders = new TableBorderConfig
            {
                Style = "Single",
                Size = 2,
                Color = "CCCCCC",
                ApplyToAll = false,
                Top = true,
                Bottom = true,
                InsideHorizontal = true,
                Left = false,
                Right = false,
                InsideVertical = false
            },

            Header = new TableHeaderConfig
            {
                BackgroundColor = "F9FAFB",
                TextBold = true,
                TextColor = "374151",
                Alignment = "Left"
            },

            Cell = new TableCellConfig
            {
                BackgroundColor = "FFFFFF",
                Padding = 120,
                Alignment = "Left"
            },

            AlternatingRows = true,
            AlternateRowColor = "F9FAFB"
        };
    }
}
