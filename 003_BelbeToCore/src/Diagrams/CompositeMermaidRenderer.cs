/*
 * Validates the Mermaid source and output path, checks that the local CLI renderer is available,
 * and then hands rendering to it, returning its success flag. Empty arguments throw, while a
 * missing CLI, a failed render or an exception from the CLI renderer each produce a console
 * message and a false result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BelbeTo.Core.Diagrams
{
    /// <summary>
    /// Composite Mermaid renderer that only uses the local CLI (no web fallback).
    /// </summary>
    public class CompositeMermaidRenderer : IMermaidRenderer
    {
        /// <summary>
        /// The only renderer, created once per instance; it is used both for the availability check
        /// and for the actual render.
        /// </summary>
        private readonly MermaidCliRenderer _cliRenderer;

        public CompositeMermaidRenderer()
        {
            _cliRenderer = new MermaidCliRenderer();
        }

        /// <summary>
        /// Renders Mermaid code to PNG using the local renderer only.
        /// </summary>
        public async Task<bool> RenderAsync(string mermaidCode, string outputPath, Models.Formatting.DiagramStyleDefinition? style = null, float scale = 2.5f, CancellationToken cancellationToken = default)
        {
            // Argument checks run before the availability check, so empty input throws even when
            // the CLI is missing.
            if (string.IsNullOrWhiteSpace(mermaidCode))
                throw new ArgumentException("Mermaid code cannot be empty", nameof(mermaidCode));

            if (string.IsNullOrWhiteSpace(outputPath))
                throw new ArgumentException("Output path cannot be empty", nameof(outputPath));

            // If the CLI is not available, bail out early
            if (!_cliRenderer.IsAvailable)
            {
                Console.WriteLine("[Mermaid Renderer] Mermaid renderer (mmdc) was not found next to the application or on PATH. Diagrams cannot be converted to images. Reinstall BelbeToMD or ensure mmdc.cmd and node.exe are present in the application folder.");
                // The logger call is wrapped so a logging failure cannot stop the method from
                // returning false.
                try { BelbeTo.Core.Services.LoggerFactory.Instance.Warn("[Mermaid Renderer] Mermaid renderer (mmdc) was not found next to the application or on PATH. Diagrams cannot be converted to images. Reinstall BelbeToMD or ensure mmdc.cmd and node.exe are present in the application folder."); } catch { }
                return false;
            }

            try
            {
                bool cliSuccess = await _cliRenderer.RenderAsync(mermaidCode, outputPath, style, scale, cancellationToken).ConfigureAwait(false);
                // A false result is passed through unchanged; it only adds a syntax hint to the
                // console.
                if (!cliSuccess)
                {
                    Console.WriteLine("[Mermaid Renderer] Local rendering failed. Check Mermaid syntax.");
                }
                return cliSuccess;
            }
            catch (Exception ex)
            {
                // Any exception from the CLI renderer, including cancellation, becomes false
                // instead of propagating.
                Console.WriteLine($"[Mermaid Renderer] Rendering error: {ex.Message}");
                return false;
            }
        }
    }
}
