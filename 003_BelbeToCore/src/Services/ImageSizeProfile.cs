namespace BelbeTo.Core.Services;

/// <summary>
/// Size class of an image placed in the document (see ImageSizeProfileDefinition).
/// </summary>
public enum ImageSizeProfile
{
    Normal,
    Hero,
    Full
}
