using BelbeTo.Core.Models;

namespace BelbeTo.Core.Conversion;

/// <summary>
/// Converts a Markdown file to a Word document.
/// </summary>
public interface IMarkdownConverter
{
    Task<ConversionResult> ConvertAsync(
        string inputPath,
        string outputPath,
        ConversionOptions options,
        CancellationToken cancellationToken = default);
}
