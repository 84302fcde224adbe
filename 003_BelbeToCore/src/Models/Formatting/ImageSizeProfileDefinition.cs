/*
 * Describes three image-size tiers, each an ImageSizeConfig holding a width fraction, width and
 * height caps, an aspect-ratio flag, alignment, spacing and a wrapping flag. A profile built with
 * new gets its tiers from the property initializers, which leave spacing null and keep the height
 * cap at the ImageSizeConfig default of 9.0. CreateDefault builds a fuller profile that also sets
 * spacing and gives Small a lower height cap.
 */
namespace BelbeTo.Core.Models.Formatting;

/// <summary>
/// Controls image sizing tiers used during document generation.
/// The profile determines the rendered width/height for each tier (Hero, Normal, Small).
/// </summary>
public class ImageSizeProfileDefinition
{
    public ImageSizeConfig Hero { get; set; } = new()
    {
        WidthPercent = 0.7,
        MaxWidthInches = 6.5,
        MaintainAspectRatio = true,
        Alignment = "Center"
    };

    public ImageSizeConfig Normal { get; set; } = new()
    {
        WidthPercent = 0.62,
        MaxWidthInches = 6.5,
        MaintainAspectRatio = true,
        Alignment = "Center"
    };

    public ImageSizeConfig Small { get; set; } = new()
    {
        WidthPercent = 0.4,
        MaxWidthInches = 6.5,
        MaintainAspectRatio = true,
        Alignment = "Center"
    };

    /// <summary>
    /// Differs from a plain new ImageSizeProfileDefinition() in two ways. Small is capped at 6.0
    /// inches high instead of 9.0, and every tier gets explicit spacing: 120 before and after for
    /// Hero and Normal, and 60 for Small.
    /// </summary>
    public static ImageSizeProfileDefinition CreateDefault()
    {
        return new ImageSizeProfileDefinition
        {
            Hero = new ImageSizeConfig
            {
                WidthPercent = 0.7,
                MaxWidthInches = 6.5,
                MaxHeightInches = 9.0,
                MaintainAspectRatio = true,
                Alignment = "Center",
                SpaceBefore = 120,
                SpaceAfter = 120,
                AllowTextWrapping = false
            },
            Normal = new ImageSizeConfig
            {
                WidthPercent = 0.62,
                MaxWidthInches = 6.5,
                MaxHeightInches = 9.0,
                MaintainAspectRatio = true,
                Alignment = "Center",
                SpaceBefore = 120,
                SpaceAfter = 120,
                AllowTextWrapping = false
            },
            Small = new ImageSizeConfig
            {
                WidthPercent = 0.4,
                MaxWidthInches = 6.5,
                MaxHeightInches = 6.0,
                MaintainAspectRatio = true,
                Alignment = "Center",
                SpaceBefore = 60,
                SpaceAfter = 60,
                AllowTextWrapping = false
            }
        };
    }

    public class ImageSizeConfig
    {
        /// <summary>
        /// Values are fractions below 1, such as 0.62, not whole percents such as 62.
        /// </summary>
        public double WidthPercent { get; set; } = 0.62;
        public double MaxWidthInches { get; set; } = 6.5;
        public double MaxHeightInches { get; set; } = 9.0;
        public bool MaintainAspectRatio { get; set; } = true;
        public string Alignment { get; set; } = "Center";
        /// <summary>
        /// Null when no spacing was given, as for tiers that come from the outer class's property
        /// initializers.
        /// </summary>
        public int? SpaceBefore { get; set; }
        public int? SpaceAfter { get; set; }
        public bool AllowTextWrapping { get; set; }
    }
}
