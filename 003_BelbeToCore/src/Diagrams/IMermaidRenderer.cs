namespace BelbeTo.Core.Diagrams;

/// <summary>
/// Renders Mermaid source to an image file.
/// </summary>
public interface IMermaidRenderer
{
    Task<bool> RenderAsync(
        string mermaidCode,
        string outputPath,
        Models.Formatting.DiagramStyleDefinition? style = null,
        float scale = 2.5f,
        CancellationToken cancellationToken = default);
}
