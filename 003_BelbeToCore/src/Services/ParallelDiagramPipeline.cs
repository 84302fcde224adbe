/*
 * Renders a list of Mermaid diagrams to SVG files concurrently and reports which ones succeeded.
 * Each diagram first tries a session cache keyed by code, style and scale. Otherwise it calls the
 * injected renderer, rejects output that looks like a Mermaid error picture, rewrites labels and
 * contrast, checks again, and stores the result in the cache. The real output is the file
 * diagram_{hash}.svg in the images directory. The returned dictionary only lists the hashes that
 * succeeded, and its byte arrays are empty. Progress is reported within 25–60%.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using BelbeTo.Core.Diagrams;
using BelbeTo.Core.Models.Formatting;

namespace BelbeTo.Core.Services;

/// <summary>
/// Parallel pipeline for Mermaid diagram rendering to SVG
/// </summary>
public class ParallelDiagramPipeline
{
    /// <summary>
    /// Shared by every diagram task, which all call RenderAsync at the same time.
    /// </summary>
    private readonly IMermaidRenderer _renderer;

    public ParallelDiagramPipeline(IMermaidRenderer renderer)
    {
        _renderer = renderer ?? throw new ArgumentNullException(nameof(renderer));
    }

    /// <summary>
    /// Process Mermaid diagrams in parallel
    /// </summary>
    public async Task<Dictionary<string, byte[]>> ProcessDiagramsAsync(
        List<DiagramDefinition> diagrams,
        string imagesDirectory,
        float scale = 2.5f,
        CancellationToken cancellationToken = default,
        IProgress<int>? progress = null)
    {
        // A null or empty list returns an empty dictionary without logging or progress.
        if (diagrams == null || diagrams.Count == 0)
            return new Dictionary<string, byte[]>();

        Console.WriteLine($"[Pipeline] Starting parallel processing of {diagrams.Count} diagrams");
        var startTime = DateTime.UtcNow;

        // PARALLEL Stage 1: Render Mermaid → SVG
        Console.WriteLine($"[Pipeline] Stage 1: Rendering {diagrams.Count} diagrams in parallel...");

        var total = diagrams.Count;
        // A counter shared across tasks whose continuations may run on different threads, hence
        // the Interlocked increment below.
        var completed = 0;

        // Select plus ToList starts every render at once, with no limit on concurrency.
        var renderTasks = diagrams
            .Select(async d =>
            {
                var result = await RenderDiagramAsync(d, imagesDirectory, scale, cancellationToken);
                var newCompleted = Interlocked.Increment(ref completed);
                // Map to 25-60% range for this phase
                var percent = 25 + (int)Math.Round(newCompleted * 35.0 / Math.Max(1, total));
                progress?.Report(Math.Min(percent, 60));
                return result;
            })
            .ToList();

        // RenderDiagramAsync catches its own exceptions, including cancellation, so failures come
        // back as results rather than a faulted WhenAll.
        var svgResults = await Task.WhenAll(renderTasks);

        // A non-null ImageData marks success; every failure path leaves it null.
        var successfulRenders = svgResults
            .Where(r => r.ImageData != null)
            .ToList();

        Console.WriteLine($"[Pipeline] Stage 1 complete: {successfulRenders.Count}/{diagrams.Count} diagrams rendered");

        // No PNG conversion or enhancement needed - SVG is used directly for vector graphics quality
        Console.WriteLine("[Pipeline] Skipping PNG conversion/enhancement (using SVG vectors)");

        var totalTime = (DateTime.UtcNow - startTime).TotalSeconds;
        // The average divides by the diagram count, which is nonzero after the early return. The
        // grouping below then collapses duplicate hashes into one key so ToDictionary does not
        // throw.
        Console.WriteLine($"[Pipeline] ✓ All stages complete in {totalTime:F2}s ({totalTime / diagrams.Count:F2}s per diagram avg)");

        // Keys mark rendered diagrams; values stay empty since the SVG files are used directly
        return successfulRenders
            .GroupBy(r => r.Hash)
            .ToDictionary(g => g.Key, g => new byte[0]);
    }

    /// <summary>
    /// Render a single Mermaid diagram to SVG using the registered renderer
    /// </summary>
    private async Task<DiagramRenderResult> RenderDiagramAsync(
        DiagramDefinition diagram,
        string imagesDirectory,
        float scale,
        CancellationToken cancellationToken)
    {
        try
        {
            // Create SVG path (use SVG for vector graphics quality in Word)
            var svgPath = Path.Combine(imagesDirectory, $"diagram_{diagram.Hash}.svg");
            // The key covers code, style and scale, so changing any of them misses the cache.
            var cacheKey = MermaidSvgSessionCache.BuildKey(diagram.MermaidCode, diagram.Style, scale);

            // A cached copy is checked again, and an error SVG is deleted so the diagram is
            // rendered fresh.
            if (MermaidSvgSessionCache.TryCopyTo(cacheKey, svgPath))
            {
                if (!MermaidSvgQuality.IsMermaidErrorSvg(svgPath))
                {
                    Console.WriteLine($"[Pipeline] ✓ Session cache hit for diagram {diagram.Hash}");
                    return new DiagramRenderResult
                    {
                        Hash = diagram.Hash,
                        ImageData = Array.Empty<byte>(),
                        OriginalSize = 0,
                        SvgPath = svgPath
                    };
                }

                TryDeleteFile(svgPath);
            }

            // Render Mermaid diagram to SVG
            var renderSuccess = await _renderer.RenderAsync(
                diagram.MermaidCode,
                svgPath,
                diagram.Style,
                scale,
                cancellationToken);

            // A failed result carries only the hash; its null ImageData makes the caller count it
            // as failed.
            if (!renderSuccess || !File.Exists(svgPath))
            {
                Console.WriteLine($"[Pipeline] Failed to generate SVG for diagram {diagram.Hash}");
                TryDeleteFile(svgPath);
                return new DiagramRenderResult { Hash = diagram.Hash };
            }

            // The first error check runs on the raw renderer output, before any post-processing.
            if (MermaidSvgQuality.IsMermaidErrorSvg(svgPath))
            {
                Console.WriteLine($"[Pipeline] Rejected Mermaid error SVG for diagram {diagram.Hash}");
                TryDeleteFile(svgPath);
                return new DiagramRenderResult { Hash = diagram.Hash };
            }

            // Post-process SVG to convert foreignObject labels to native SVG text (for Word compatibility)
            SvgForeignObjectConverter.ProcessSvgFile(svgPath);
            SvgContrastEnhancer.EnsureHighContrast(svgPath);

            // Checked again because the post-processing above rewrites the file.
            if (MermaidSvgQuality.IsMermaidErrorSvg(svgPath))
            {
                Console.WriteLine($"[Pipeline] Rejected post-processed error SVG for diagram {diagram.Hash}");
                TryDeleteFile(svgPath);
                return new DiagramRenderResult { Hash = diagram.Hash };
            }

            // Only validated, post-processed files are cached, so a later cache hit can skip
            // post-processing.
            MermaidSvgSessionCache.StoreFrom(cacheKey, svgPath);

            // SANITY CHECK (diagnostic only - don't fail if no text found)
            try
            {
                // A diagnostic parse that only logs when no text elements exist. Parse or read
                // errors are swallowed and do not fail the render.
                var svgContent = File.ReadAllText(svgPath);
                var doc = XDocument.Parse(svgContent);

                // Search for native <text> elements
                var textElements = doc.Descendants().Where(e => e.Name.LocalName == "text").ToList();
                var textCount = textElements.Count;

                // If no text found, log warning but don't fail
                if (textCount == 0)
                {
                    Console.WriteLine($"[Pipeline] Warning: SVG {diagram.Hash} contains no <text> elements (possible missing labels)");
                }
            }
            catch
            {
                // Ignore sanity check errors; continue rendering
            }

            Console.WriteLine($"[Pipeline] ✓ Generated SVG for diagram {diagram.Hash}");

            return new DiagramRenderResult
            {
                Hash = diagram.Hash,
                ImageData = new byte[0], // No PNG generation for vector graphics
                OriginalSize = 0,
                SvgPath = svgPath
            };
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Pipeline] Render failed for diagram {diagram.Hash}: {ex.Message}");
            return new DiagramRenderResult { Hash = diagram.Hash };
        }
    }

    /// <summary>
    /// A best-effort delete that ignores blank paths and swallows I/O errors.
    /// </summary>
    private static void TryDeleteFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}

/// <summary>
/// Diagram definition for pipeline processing
/// </summary>
public class DiagramDefinition
{
    /// <summary>
    /// Used both in the SVG file name and as the key of the returned dictionary.
    /// </summary>
    public required string Hash { get; set; }
    public required string MermaidCode { get; set; }
    /// <summary>
    /// Passed to the renderer and included in the cache key.
    /// </summary>
    public DiagramStyleDefinition? Style { get; set; }
}

/// <summary>
/// Result of rendering a diagram
/// </summary>
public class DiagramRenderResult
{
    public required string Hash { get; set; }
    /// <summary>
    /// Null means the render failed, and an empty array means it succeeded.
    /// </summary>
    public byte[]? ImageData { get; set; }
    public string? SvgPath { get; set; } // Path to SVG file (for vector graphics)
    public long OriginalSize { get; set; }
}

/// <summary>
/// Treats a file as an error SVG when it is missing, empty or unreadable, or when it contains one
/// of several Mermaid error markers. Callers therefore reject anything doubtful.
/// </summary>
internal static class MermaidSvgQuality
{
    public static bool IsMermaidErrorSvg(string svgPath)
    {
        if (string.IsNullOrWhiteSpace(svgPath) || !File.Exists(svgPath))
        {
            return true;
        }

        try
        {
            var content = File.ReadAllText(svgPath);
            if (string.IsNullOrWhiteSpace(content))
            {
                return true;
            }

            // Matches both quoting styles, ignoring case.
            if (content.IndexOf("aria-roledescription=\"error\"", StringComparison.OrdinalIgnoreCase) >= 0
                || content.IndexOf("aria-roledescription='error'", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            if (content.IndexOf("Syntax error in text", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            if (content.IndexOf("class=\"error-icon\"", StringComparison.OrdinalIgnoreCase) >= 0
                || content.IndexOf("class='error-icon'", StringComparison.OrdinalIgnoreCase) >= 0
                || content.IndexOf("class=\"error-text\"", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return false;
        }
        catch
        {
            // A read failure counts as an error, so the diagram is rejected rather than kept.
            return true;
        }
    }
}
