/*
 * Converts a Markdown file into a Word document and can also export a PDF and apply branding. The
 * input is read, or merged with the Markdown files it links to, then sanitized, and the format and
 * diagram policy profiles are loaded. When enabled, AI-generated Mermaid diagrams are spliced into
 * the text before it is parsed into blocks. Mermaid blocks are rendered to SVG in one batch, files
 * named diagram_{hash}.svg in an images directory, then re-rendered when their text overlaps, and
 * the blocks are then written to the exporter in order. The three per-instance dictionaries are
 * keyed by ComputeHash of the Mermaid text and persist across conversions, while one AI generator
 * is shared by the whole process.
 */
using BelbeTo.Core.Conversion;
using BelbeTo.Core.Diagrams;
using BelbeTo.Core.Models;
using BelbeTo.Core.Parsers;
using BelbeTo.Core.Export;
using BelbeTo.Core.Models.Formatting;
using BelbeTo.Core.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BelbeTo.Core.Conversion;


/// <summary>
/// Converts Markdown files to Word (.docx) documents
/// </summary>
public class MarkdownToDocxConverter : IMarkdownConverter, IDisposable
{
    /// <summary>
    /// Renderer used by the batch pipeline, the overlap-spread retry, the QA heal loop and the
    /// per-diagram fallback render, so all four paths share one renderer and its settings.
    /// </summary>
    private readonly IMermaidRenderer _mermaidRenderer;
    private readonly MarkdownParser _markdownParser;
    private readonly MarkdownSanitizer _markdownSanitizer;
    /// <summary>
    /// Maps a diagram hash to bytes. An empty array is a marker meaning "the SVG is on disk", and
    /// the QA heal path stores PNG bytes instead. Embedding always reads the SVG file, so an entry
    /// only decides whether a block is skipped in the batch or rendered individually later. The
    /// batch check also requires the file to exist, so an entry left over from an earlier
    /// conversion whose images folder was deleted still triggers a re-render.
    /// </summary>
    private readonly Dictionary<string, byte[]> _diagramCache;
    private readonly LinkTraverser _linkTraverser;
    private readonly DiagramDetector _diagramDetector;
    private readonly Export.PdfExporter _pdfExporter;
    /// <summary>
    /// Style chosen for each diagram hash. It is filled by the AI step, the batch step and the
    /// fallback render, and read back when overlaps force a re-render, so retries keep the same
    /// theme.
    /// </summary>
    private readonly Dictionary<string, Models.Formatting.DiagramStyleDefinition> _diagramStyleCache;
    
    // Long label mappings for rendered diagrams (hash -> shortID to longLabel pairs)
    // Used to append long label references under diagrams in Word document
    private readonly Dictionary<string, List<(string ShortId, string LongLabel)>> _longLabelMappings;
    
    // Performance monitoring
    private readonly Services.Performance.PerformanceMonitor _performanceMonitor;

    // Local Mermaid generation (shared per process)
    private readonly Services.AI.LocalMermaidGenerator? _aiGenerator;
    /// <summary>
    /// Guards both creation of the shared AI generator in the constructor and its disposal in
    /// CleanupSharedResources, so the two cannot interleave across threads.
    /// </summary>
    private static readonly object _aiGeneratorLock = new object();
    /// <summary>
    /// Process-wide generator. It stays null if construction threw, which makes every later
    /// constructor try again. It returns to null after CleanupSharedResources, and the next
    /// constructor then builds a fresh one.
    /// </summary>
    private static Services.AI.LocalMermaidGenerator? _sharedAiGenerator;
    
    /// <summary>
    /// Releases process-wide resources: the shared AI generator under the lock, then the Mermaid
    /// session cache and the CLI renderer's process resources. The two Mermaid steps are each
    /// wrapped in their own try, so a failure in one does not skip the other. Converter instances
    /// created earlier keep whatever generator reference they copied in their constructor.
    /// </summary>
    public static void CleanupSharedResources()
    {
        lock (_aiGeneratorLock)
        {
            if (_sharedAiGenerator != null)
            {
                _sharedAiGenerator.Dispose();
                // Clearing the static field lets the next constructed converter create a new
                // generator instead of reusing the disposed one.
                _sharedAiGenerator = null;
                Console.WriteLine("[Converter] AI generator resources cleaned up");
            }
        }

        // Also release the Mermaid session cache and the CLI renderer's process resources.
        try
        {
            BelbeTo.Core.Diagrams.MermaidSvgSessionCache.Cleanup();
        }
        catch
        {
            // Best-effort.
        }

        try
        {
            BelbeTo.Core.Diagrams.MermaidCliRenderer.CleanupProcessResources();
        }
        catch
        {
            // Best-effort.
        }

        Console.WriteLine("[Converter] Mermaid session cache and warm Chrome profile cleaned up");
    }

    /// <summary>
    /// With no renderer supplied, a CompositeMermaidRenderer is used. Link merging follows links at
    /// most five levels deep. The default detector is built with no profiles, and ConvertAsync
    /// builds a profile-aware detector per run when profiles are present.
    /// </summary>
    public MarkdownToDocxConverter(IMermaidRenderer? mermaidRenderer = null)
    {
        _mermaidRenderer = mermaidRenderer ?? new CompositeMermaidRenderer();
        _markdownParser = new MarkdownParser();
        _markdownSanitizer = new MarkdownSanitizer();
        _diagramCache = new Dictionary<string, byte[]>();
        _linkTraverser = new LinkTraverser(maxDepth: 5);
        
        // Initialize LOCAL AI for diagram generation
        // Use shared singleton instance per process so Llama.cpp resources are
        // created/disposed once per executable run, avoiding teardown crashes.
        lock (_aiGeneratorLock)
        {
            // Only the first constructor in the process, or the first after a cleanup or a failed
            // attempt, constructs the generator. The model itself is not loaded here. If
            // construction throws, the message is logged, the shared field stays null, and AI
            // diagram generation is later reported as unavailable.
            if (_sharedAiGenerator == null)
            {
                try
                {
                    var gpuDetector = new Services.AI.GpuCapabilityDetector();
                    var modelManager = new Services.AI.LocalModelManager();
                    // Use Phi-3.5 (best quality for complex diagrams)
                    _sharedAiGenerator = new Services.AI.LocalMermaidGenerator(
                        modelManager: modelManager,
                        gpuDetector: gpuDetector,
                        preferredModelId: "phi-3.5-mini-instruct-int4");
                    Console.WriteLine("[Converter] ✓ Local AI diagram generator created (model will load on first use)");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[Converter] Local AI not available, using rule-based detection: {ex.Message}");
                }
            }
            // Each instance copies the shared reference, possibly null, under the lock, so every
            // later null check on it reads a value fixed at construction time.
            _aiGenerator = _sharedAiGenerator;
        }
        
        // Initialize diagram detector with local AI and optional format profile (will be updated per conversion)
        _diagramDetector = new DiagramDetector(aiGenerator: _aiGenerator, formatProfile: null);
        
        // Initialize PDF exporter
        _pdfExporter = new Export.PdfExporter();
        
        _diagramStyleCache = new Dictionary<string, Models.Formatting.DiagramStyleDefinition>();
        // Long-label lists keyed by the hash of the reduced Mermaid text. The embedding step lists
        // them under that diagram, and entries are removed whenever a diagram renders without
        // overlap.
        _longLabelMappings = new Dictionary<string, List<(string, string)>>();
        
        // Initialize performance monitor
        _performanceMonitor = new Services.Performance.PerformanceMonitor();
    }

    /// <summary>
    /// Convert markdown file to Word document
    /// </summary>
    public async Task<ConversionResult> ConvertAsync(
        string inputPath,
        string outputPath,
        ConversionOptions options,
        CancellationToken cancellationToken = default)
    {
        // Invalid paths produce a failure result rather than an exception. Nothing has been
        // written yet, and the images-directory cleanup in finally is not involved.
        if (string.IsNullOrWhiteSpace(inputPath))
            return ConversionResult.CreateFailure("Input path cannot be empty");

        if (string.IsNullOrWhiteSpace(outputPath))
            return ConversionResult.CreateFailure("Output path cannot be empty");

        if (!File.Exists(inputPath))
            return ConversionResult.CreateFailure($"Input file not found: {inputPath}");

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // ProcessedFiles starts with just the input file. It is replaced by the traverser's
        // visited list when links are followed.
        var result = new ConversionResult
        {
            ProcessedFiles = new List<string> { inputPath }
        };

        // Start performance monitoring
        _performanceMonitor.StartOperation("ConvertAsync", new Dictionary<string, string>
        {
            { "InputFile", inputPath },
            { "OutputFile", outputPath }
        });

        // Both values are declared outside the try so the finally block can delete the scratch
        // images folder on every exit path. Until the folder is chosen the flag is false, so an
        // early failure or cancellation deletes nothing.
        string? imagesDirectory = null;
        var createdImagesScratchDir = false;

        try
        {
            // Traverse markdown links and merge into single document
            options.ProgressReporter?.Report(0);
            
            string markdownContent;
            // With link following on, the input and the files it links to are merged into one text
            // and ProcessedFiles reports every visited file. Otherwise only the input is read as
            // UTF-8, and cancellation is honoured during the read.
            if (options.FollowMarkdownLinks)
            {
                markdownContent = _linkTraverser.TraverseAndMerge(inputPath);
                result.ProcessedFiles = _linkTraverser.VisitedFiles.ToList();
            }
            else
            {
                markdownContent = await File.ReadAllTextAsync(inputPath, System.Text.Encoding.UTF8, cancellationToken);
            }
            
            options.ProgressReporter?.Report(10);

            // Sanitize markdown FIRST (before diagram detection)
            // This prevents emoji characters from breaking Mermaid diagram rendering
            markdownContent = _markdownSanitizer.Sanitize(markdownContent, options.StripEmojis, out int emojisRemoved);
            // Sanitizing runs before diagram detection so removed emoji cannot reach Mermaid code.
            // The removal count goes into the result.
            result.EmojisRemoved = emojisRemoved;
            
            // Load format profile early (needed for diagram style resolver and AI diagram detection)
            DiagramStyleResolver? diagramStyleResolver = null;
            DocumentFormatProfile? formatProfile = null;
            // A profile that fails to load is logged and ignored. The conversion then continues
            // with default styling and no style resolver rather than failing.
            if (!string.IsNullOrEmpty(options.FormatProfileName))
            {
                try
                {
                    Console.WriteLine($"[Converter] Loading format profile: {options.FormatProfileName}");
                    var formatProfileService = new FormatProfileService();
                    formatProfile = formatProfileService.LoadProfile(options.FormatProfileName);
                    Console.WriteLine($"[Converter] Profile loaded: {formatProfile.Name}");
                    if (formatProfile.PreferredDiagramTypes != null && formatProfile.PreferredDiagramTypes.Count > 0)
                    {
                        Console.WriteLine($"[Converter] Profile has preferred diagram types: {string.Join(", ", formatProfile.PreferredDiagramTypes)}");
                    }
                    diagramStyleResolver = new DiagramStyleResolver(formatProfile);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[Converter] Failed to load format profile: {ex.Message}");
                    diagramStyleResolver = null;
                    formatProfile = null;
                }
            }
            else
            {
                Console.WriteLine($"[Converter] No format profile specified in options");
            }
            
            // Load the diagram context profile (AI diagram policy) early so that
            // diagram detection also respects it. The name comes from the options,
            // then from the format profile, and falls back to "General".
            DiagramContextProfile? diagramContextProfile = null;
            string diagramProfileNameToLoad = !string.IsNullOrWhiteSpace(options.DiagramContextProfileName)
                ? options.DiagramContextProfileName.Trim()
                : formatProfile?.AiDiagramContextProfileName;
            if (string.IsNullOrWhiteSpace(diagramProfileNameToLoad))
            {
                diagramProfileNameToLoad = "General";
            }
            if (options.AutoGenerateDiagrams && !string.IsNullOrWhiteSpace(diagramProfileNameToLoad))
            {
                try
                {
                    Console.WriteLine($"[Converter] Loading AI diagram policy: {diagramProfileNameToLoad}");
                    var diagramContextProfileService = new DiagramContextProfileService();
                    diagramContextProfile = diagramContextProfileService.LoadProfile(diagramProfileNameToLoad);
                    var enabledTypes = diagramContextProfile.GetEnabledDiagramTypeNames();
                    Console.WriteLine($"[Converter] AI diagram policy loaded: {diagramContextProfile.ProfileName}");
                    Console.WriteLine($"[Converter] Enabled AI diagram types: {string.Join(", ", enabledTypes)}");
                    // Overwrites the loaded format profile's preferred types in memory with the
                    // policy's enabled types. This happens only when both profiles loaded and the
                    // policy enables at least one type, so the later detector and renderer see the
                    // narrower list.
                    if (enabledTypes.Count > 0 && formatProfile != null)
                    {
                        // Replace the (less restrictive) document format profile's
                        // preferred types with the explicit diagram context profile's
                        // enabled types so the renderer honours the diagram policy.
                        formatProfile.PreferredDiagramTypes = enabledTypes;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[Converter] Failed to load AI diagram policy: {ex.Message}");
                    diagramContextProfile = null;
                }
            }
            
            // Ensure DocumentMetadata.Title is populated EARLY so the branding
            // applicator (which runs after the document is saved) can detect
            // customer/project/company placeholders and replace them with the
            // actual document subject.
            EnsureDocumentMetadataTitle(options, markdownContent, inputPath);
            
            // Generate diagrams using AI (only when AutoGenerateDiagrams is enabled)
            if (options.AutoGenerateDiagrams)
            {
                // Check if AI generator is available (model downloaded)
                var aiAvailable = _aiGenerator != null && await _aiGenerator.IsAvailableAsync(cancellationToken);
                // Unavailable means either no generator was constructed or its model is not
                // installed. The same notice goes to the result warnings, the console and the log,
                // and progress jumps to 20 so reporting stays monotonic.
                if (!aiAvailable)
                {
                    result.Warnings.Add("Local AI diagram model not found. Auto-generate diagrams is skipped; graphical diagrams will not be produced. Document conversion and styling continue normally. Install the AI models package (enterprise) or download the model (individual/Pro) to enable diagram generation.");
                    Console.WriteLine("[Converter] ⚠ Local AI diagram model not found. Auto-generate diagrams is skipped; graphical diagrams will not be produced. Document conversion and styling continue normally. Install the AI models package (enterprise) or download the model (individual/Pro) to enable diagram generation.");
                    LoggerFactory.Instance.Warn("[Converter] Local AI diagram model not found. Auto-generate diagrams is skipped; graphical diagrams will not be produced. Document conversion and styling continue normally. Install the AI models package (enterprise) or download the model (individual/Pro) to enable diagram generation.");
                    options.ProgressReporter?.Report(20);
                }
                else
                {
                    _performanceMonitor.CaptureSnapshot("BeforeDiagramGeneration");
                    Console.WriteLine("[Converter] ⏳ Auto-generating diagrams with AI (this may take 30-60 seconds on first use)...");
                    options.ProgressReporter?.Report(12);
                    // Use detector with format profile and/or diagram context profile if available
                    // Both can be set: format profile ensures preferred diagram types are used,
                    // diagram context profile ensures specific diagram style/behavior
                    var detectorToUse = (formatProfile != null || diagramContextProfile != null)
                        ? new DiagramDetector(aiGenerator: _aiGenerator, formatProfile: formatProfile, diagramContextProfile: diagramContextProfile)
                        : _diagramDetector;
                    // A new detector carrying the profiles is built for this run when either
                    // profile exists; otherwise the shared profile-less detector is reused. The
                    // detector returns diagrams with Mermaid code and an insertion line or hint,
                    // capped by MaxDiagramsPerDocument.
                    var detectedDiagrams = await detectorToUse.DetectAndGenerateDiagramsAsync(
                        markdownContent,
                        cancellationToken,
                        options.ProgressReporter,
                        options.MaxDiagramsPerDocument);
                    
                    Console.WriteLine($"[Converter] ✓ AI diagram generation complete: {detectedDiagrams.Count} diagrams detected");
                    options.ProgressReporter?.Report(20);
                    
                    if (detectedDiagrams.Count > 0)
                    {
                        // DIAGNOSTIC: Print summary of diagrams by type
                        var diagramsByType = detectedDiagrams.GroupBy(d => d.Type).OrderByDescending(g => g.Count());
                        Console.WriteLine($"[Converter] ═══════════════════════════════════════");
                        Console.WriteLine($"[Converter] AI Diagram Generation Summary: {detectedDiagrams.Count} total diagrams");
                        Console.WriteLine($"[Converter] ───────────────────────────────────────");
                        foreach (var typeGroup in diagramsByType)
                        {
                            Console.WriteLine($"[Converter]   {typeGroup.Key,-20} : {typeGroup.Count(),3} diagram(s)");
                        }
                        Console.WriteLine($"[Converter] ═══════════════════════════════════════");
                        Console.WriteLine($"[Converter] NOTE: Diagrams are generated sequentially with AI.");
                        Console.WriteLine($"[Converter]       However, LLamaSharp uses all {Environment.ProcessorCount} CPU cores in parallel for each inference.");
                        Console.WriteLine($"[Converter] ═══════════════════════════════════════");
                        
                        // AI-generated diagrams are inserted into the markdown as mermaid blocks
                        // and rendered through the standard path below.
                        //
                        // Resolve style per AI diagram so callouts also honor format profile branding
                        if (diagramStyleResolver != null)
                        {
                            // Styles are stored under the hash of each generated MermaidCode. The
                            // batch step looks styles up by the hash of each parsed block's
                            // content, so an entry is reused only when the parsed content equals
                            // MermaidCode exactly; otherwise the batch resolves a style itself.
                            foreach (var d in detectedDiagrams)
                            {
                                var style = diagramStyleResolver.ResolveStyle(d.Category);
                                // Use hash from final inserted mermaid code to ensure consistency
                                var hash = ComputeHash(d.MermaidCode);
                                _diagramStyleCache[hash] = style;
                            }
                        }
                        
                        _performanceMonitor.CaptureSnapshot("AfterDiagramGeneration", new Dictionary<string, string>
                        {
                            { "DiagramsGenerated", detectedDiagrams.Count.ToString() }
                        });
                        
                        // Insert AI-generated diagrams into markdown before mermaid blocks
                        LoggerFactory.Instance.Info($"[Converter] Inserting {detectedDiagrams.Count} AI-generated diagrams into markdown...");
                        // The diagrams become ordinary Mermaid text in the markdown, so the parser
                        // and batch renderer treat them exactly like hand-written blocks.
                        markdownContent = InsertDiagramsIntoMarkdown(markdownContent, detectedDiagrams);
                        LoggerFactory.Instance.Info($"[Converter] Diagrams inserted. Markdown length: {markdownContent.Length} chars");
                        
                        // Save markdown with inserted diagrams to a temp file for debugging
                        var debugPath = Path.Combine(Path.GetTempPath(), $"debug-markdown-with-diagrams-{Environment.CurrentManagedThreadId}-{Guid.NewGuid():N}.md");
                        // Writes the merged markdown to a uniquely named temp file (thread ID plus
                        // a GUID) for inspection. A write failure is ignored, and the file is left
                        // in the temp folder.
                        try
                        {
                            File.WriteAllText(debugPath, markdownContent);
                            Console.WriteLine($"[Converter] Debug: Saved markdown with diagrams to {debugPath}");
                        }
                        catch { }
                    }
                }
            }
            
            // Parse markdown document
            var document = _markdownParser.Parse(markdownContent);
            // Progress stays at 20 after parsing. The AI path already reported 20, so the value
            // never moves backwards.
            options.ProgressReporter?.Report(20);

            // This is the only explicit cancellation check before rendering. The images folder has
            // not been chosen yet, so nothing is created or deleted on this path.
            if (cancellationToken.IsCancellationRequested)
                return ConversionResult.CreateFailure("Conversion was cancelled");

            // Create images directory
            var outputDirectory = Path.GetDirectoryName(outputPath) ?? Environment.CurrentDirectory;
            // An explicit ImagesDirectory is deleted afterwards only when its last path segment is
            // md_images (case-insensitive). Without one, outputDirectory/md_images is used and
            // always deleted in finally.
            if (!string.IsNullOrWhiteSpace(options.ImagesDirectory))
            {
                imagesDirectory = options.ImagesDirectory.Trim();
                createdImagesScratchDir = IsMdImagesScratchDirectory(imagesDirectory);
            }
            else
            {
                imagesDirectory = Path.Combine(outputDirectory, "md_images");
                createdImagesScratchDir = true;
            }

            // Created before any rendering because every SVG and PNG path below is built inside
            // it.
            Directory.CreateDirectory(imagesDirectory);
            Console.WriteLine($"[Converter] Images directory: {imagesDirectory} (deleteAfter={createdImagesScratchDir})");
            
            // Also set the input directory for local file path validation
            var inputDirectory = Path.GetDirectoryName(inputPath) ?? Environment.CurrentDirectory;

            // Count total diagram blocks to process (for progress reporting)
            var mermaidBlocks = document.Blocks.Where(b => b.Type == MarkdownBlockType.MermaidDiagram).ToList();
            // SVG rendering is on when either flag is set. AI-generated diagrams would otherwise
            // end up as code, since they arrive as Mermaid text.
            var shouldRenderMermaidSvg = options.RenderMermaidDiagrams || options.AutoGenerateDiagrams;

            // Apply maximum render limit if set (for faster output)
            if (shouldRenderMermaidSvg && options.MaxMermaidRendersPerDocument is int maxRenders && maxRenders >= 0 && mermaidBlocks.Count > maxRenders)
            {
                // Keeps the first maxRenders blocks in document order. For example, 10 blocks with
                // a cap of 4 render the first four and leave six as code, and a cap of 0 renders
                // none. A negative or null cap means no limit.
                mermaidBlocks = mermaidBlocks.Take(maxRenders).ToList();
                var skippedCount = document.Blocks.Count(b => b.Type == MarkdownBlockType.MermaidDiagram) - mermaidBlocks.Count;
                var message = $"Mermaid SVG render limited to {maxRenders} per document; {skippedCount} additional mermaid block(s) kept as code.";
                Console.WriteLine($"[Converter] {message}");
                try
                {
                    LoggerFactory.Instance.Info($"[Converter] {message}");
                    result.Warnings.Add(message);
                }
                catch { }
            }

            // Hashes allowed to become SVG. A block outside the cap whose text equals an allowed
            // block shares its hash and is therefore still rendered.
            var mermaidSvgAllowHashes = new HashSet<string>(StringComparer.Ordinal);
            if (shouldRenderMermaidSvg)
            {
                foreach (var b in mermaidBlocks)
                {
                    mermaidSvgAllowHashes.Add(ComputeHash(b.Content));
                }
            }

            Console.WriteLine($"[Converter] Found {document.Blocks.Count(b => b.Type == MarkdownBlockType.MermaidDiagram)} Mermaid blocks after parsing (rendering {mermaidBlocks.Count})");
            Console.WriteLine($"[Converter] RenderMermaidDiagrams={options.RenderMermaidDiagrams}, AutoGenerateDiagrams={options.AutoGenerateDiagrams}, RenderSvg={shouldRenderMermaidSvg}");
            try
            {
                LoggerFactory.Instance.Info($"[Converter] Mermaid blocks={document.Blocks.Count(b => b.Type == MarkdownBlockType.MermaidDiagram)}, renderCap={options.MaxMermaidRendersPerDocument?.ToString() ?? "none"}, rendering={mermaidBlocks.Count}, RenderMermaidDiagrams={options.RenderMermaidDiagrams}, AutoGenerateDiagrams={options.AutoGenerateDiagrams}, RenderSvg={shouldRenderMermaidSvg}");
            }
            catch { }
            // Logs the first 100 characters of at most three blocks. Math.Min keeps Substring in
            // range for shorter blocks.
            foreach (var b in mermaidBlocks.Take(3))
            {
                Console.WriteLine($"[Converter] Mermaid block preview: {b.Content.Substring(0, Math.Min(100, b.Content.Length))}...");
            }
            if (!shouldRenderMermaidSvg && document.Blocks.Count(b => b.Type == MarkdownBlockType.MermaidDiagram) > 0)
            {
                Console.WriteLine($"[Converter] Mermaid SVG render disabled — skipping SVG for {document.Blocks.Count(b => b.Type == MarkdownBlockType.MermaidDiagram)} mermaid block(s); embedding as code.");
                try
                {
                    LoggerFactory.Instance.Info($"[Converter] Mermaid SVG disabled; {document.Blocks.Count(b => b.Type == MarkdownBlockType.MermaidDiagram)} mermaid block(s) will be written as code, not SVG.");
                }
                catch { }
            }

            if (shouldRenderMermaidSvg && mermaidBlocks.Count > 0)
            {
                // Progress 25 marks the start of diagram work, between the parse (20) and the end
                // of diagram processing (60).
                options.ProgressReporter?.Report(25); // Starting diagram processing
                
                // Batch process all UNIQUE diagrams in parallel
                // Only process diagrams that aren't already cached (e.g., from AI generation)
                var diagramsToProcess = new List<DiagramDefinition>();
                // Tracks hashes already queued in this batch, so identical blocks, such as an AI
                // diagram that also appears verbatim, are rendered once.
                var alreadySubmittedHashes = new HashSet<string>();
                int debugBlockIndex = 0;
                foreach (var block in mermaidBlocks)
                {
                    // DEBUG: Save each mermaid block to a file for inspection
                    var debugBlockPath = Path.Combine(Path.GetTempPath(), $"debug-mermaid-block-{Environment.CurrentManagedThreadId}-{Guid.NewGuid():N}-{debugBlockIndex}.mmd");
                    try
                    {
                        File.WriteAllText(debugBlockPath, block.Content);
                        Console.WriteLine($"[Converter] Debug: Saved block {debugBlockIndex} to {debugBlockPath}");
                    }
                    catch { }
                    debugBlockIndex++;
                    
                    // Any old long-label list under this hash is dropped first so it cannot attach
                    // to a fresh render. The block is then skipped when the cache has the hash and
                    // its SVG file already exists, or when the same hash was already queued in
                    // this batch.
                    var hash = ComputeHash(block.Content);

                    // Ensure we don't reuse a stale long-label placeholder for a new
                    // diagram that happens to have the same content hash.
                    if (_longLabelMappings.ContainsKey(hash))
                        _longLabelMappings.Remove(hash);
                    
                    // Skip if already in cache (e.g., AI-generated diagrams)
                    if (_diagramCache.ContainsKey(hash) && File.Exists(Path.Combine(imagesDirectory, $"diagram_{hash}.svg"))) continue;
                    // The parser can hand the converter the same Mermaid block more than once now
                    // that AI-generated diagrams are inserted into the markdown before parsing.
                    if (!alreadySubmittedHashes.Add(hash))
                    {
                        Console.WriteLine($"[Converter] Skipping duplicate diagram hash in this batch: {hash}");
                        continue;
                    }
                    
                    // Style order: a cached style (for example from the AI step), else the profile
                    // resolver applied to the code, else a pretty default for the kind detected
                    // from the code (gantt, timeline, flowchart and so on). The choice is cached
                    // so overlap retries reuse it.
                    if (!_diagramStyleCache.TryGetValue(hash, out var style) || style == null)
                    {
                        // Use format profile if available, otherwise use pretty default
                        // with the diagram type detected from content (gantt/timeline/flowchart)
                        // so the neutral container does not overwrite the configured chart theme.
                        if (diagramStyleResolver != null)
                        {
                            style = diagramStyleResolver.ResolveStyleForMermaidCode(block.Content);
                        }
                        else
                        {
                            var detectedKind = DiagramStyleResolver.DetectKindFromMermaidCode(block.Content);
                            style = DiagramStyleResolver.CreatePrettyDefault(detectedKind);
                        }
                        _diagramStyleCache[hash] = style;
                    }
                    
                    // Each definition carries the hash so the pipeline and everything after it
                    // agree on the diagram_{hash} file names.
                    diagramsToProcess.Add(new DiagramDefinition
                    {
                        Hash = hash,
                        MermaidCode = block.Content,
                        Style = style
                    });
                }
                
                if (diagramsToProcess.Count > 0)
                {
                    Console.WriteLine($"[Converter] Processing {diagramsToProcess.Count} uncached diagrams in parallel...");
                    // All queued diagrams are rendered together into the images folder. The
                    // returned entries are merged into the cache by key, which marks them as done
                    // for embedding and for later runs on this instance.
                    var pipeline = new ParallelDiagramPipeline(_mermaidRenderer);
                    var results = await pipeline.ProcessDiagramsAsync(
                        diagramsToProcess,
                        imagesDirectory,
                        options.DiagramScale,
                        cancellationToken,
                        options.ProgressReporter);
                    
                    // Merge results into cache
                    foreach (var kvp in results)
                    {
                        _diagramCache[kvp.Key] = kvp.Value;
                    }
                    
                    // Only a batch statistic. It is reset to zero before the document is built and
                    // then recounted for each diagram actually embedded.
                    result.DiagramsRendered = results.Count;
                    Console.WriteLine($"[Converter] ✓ Parallel processing complete: {result.DiagramsRendered} diagrams");

                    // The overlap pass covers every block in the render set, including cached and
                    // duplicate ones, but only where an SVG exists on disk. Each block gets at
                    // most a spread re-render and then one long-label reduction.
                    foreach (var block in mermaidBlocks)
                    {
                        var hash = ComputeHash(block.Content);
                        var diagramFile = Path.Combine(imagesDirectory, $"diagram_{hash}.svg");

                        if (!File.Exists(diagramFile))
                            continue;

                        // Zero or fewer overlapping text pairs means the SVG is kept as is, and
                        // any stale long-label list for this hash is removed.
                        var overlapResult = SvgTextOverlapAnalyzer.Analyze(diagramFile);
                        if (overlapResult.OverlapPairs <= 0)
                        {
                            // No overlap: drop any stale long-label mapping
                            if (_longLabelMappings.ContainsKey(hash))
                                _longLabelMappings.Remove(hash);
                            continue;
                        }

                        // First retry: re-render in place with spacing and font adjusted one step.
                        // The cached style is the base, or neutral flow when no style was cached.
                        _diagramStyleCache.TryGetValue(hash, out var style);
                        var spreadStyle = style?.WithAdjustedSpacingAndFont(1) ?? DiagramStyleDefinition.CreateNeutralFlow().WithAdjustedSpacingAndFont(1);
                        var spreadRendered = await _mermaidRenderer.RenderAsync(
                            block.Content,
                            diagramFile,
                            spreadStyle,
                            options.DiagramScale,
                            cancellationToken);

                        // A successful re-render gets the same post-processing as batch output
                        // (foreign objects converted, contrast raised) and is then measured again.
                        // It is accepted only if the overlap is gone.
                        if (spreadRendered && File.Exists(diagramFile) && !MermaidSvgQuality.IsMermaidErrorSvg(diagramFile))
                        {
                            SvgForeignObjectConverter.ProcessSvgFile(diagramFile);
                            SvgContrastEnhancer.EnsureHighContrast(diagramFile);
                            var recheck = SvgTextOverlapAnalyzer.Analyze(diagramFile);
                            if (recheck.OverlapPairs <= 0)
                            {
                                if (_longLabelMappings.ContainsKey(hash))
                                    _longLabelMappings.Remove(hash);
                                continue;
                            }
                        }
                        else if (File.Exists(diagramFile) && MermaidSvgQuality.IsMermaidErrorSvg(diagramFile))
                        {
                            // A Mermaid error SVG is deleted so it can never be embedded. A render
                            // that failed without producing an error SVG leaves the previous file
                            // in place.
                            try { File.Delete(diagramFile); } catch { }
                        }

                        // If first retry still overlaps, reduce long labels as last-resort
                        var longReduced = LongLabelReducer.Reduce(block.Content);
                        // The last resort replaces long labels with short IDs. The reduced text
                        // has a new hash, so the mapping, the allow entry and the style move to
                        // it, and the block's content is changed so embedding looks up the reduced
                        // hash. The original SVG stays under the old hash, unused by this block.
                        if (longReduced.Mappings.Count > 0)
                        {
                            // Keep the mapping so the long labels can be listed under the diagram.
                            var reducedHash = ComputeHash(longReduced.ReducedContent);
                            var reducedFile = Path.Combine(imagesDirectory, $"diagram_{reducedHash}.svg");
                            _longLabelMappings[reducedHash] = longReduced.Mappings;
                            mermaidSvgAllowHashes.Add(reducedHash);
                            if (style != null)
                                _diagramStyleCache[reducedHash] = style;
                            block.Content = longReduced.ReducedContent;
                            var finalRendered = await _mermaidRenderer.RenderAsync(
                                block.Content,
                                reducedFile,
                                style,
                                options.DiagramScale,
                                cancellationToken);

                            if (finalRendered && File.Exists(reducedFile) && !MermaidSvgQuality.IsMermaidErrorSvg(reducedFile))
                            {
                                SvgForeignObjectConverter.ProcessSvgFile(reducedFile);
                                SvgContrastEnhancer.EnsureHighContrast(reducedFile);
                                // An empty marker: embedding reads the SVG from disk. If this
                                // render failed, the embedding step finds no entry and tries one
                                // individual render of the reduced text.
                                _diagramCache[reducedHash] = new byte[0];
                            }
                            else if (File.Exists(reducedFile))
                            {
                                try { File.Delete(reducedFile); } catch { }
                            }
                        }
                    }
                }
                else
                {
                    Console.WriteLine($"[Converter] All {document.Blocks.Count(b => b.Type == MarkdownBlockType.MermaidDiagram)} diagrams found in cache");
                }
            }

            // DIAGRAM QA: compute QA results per mermaid block by locating its rendered PNG.
            if (options.EnableDiagramQa || options.AutoHealDiagrams)
            {
                // QA checks PNG renderings at DiagramDpi, using MinTextGapPx as the smallest
                // acceptable gap between text boxes.
                var diagramQaService = new DiagramQaService(options.DiagramDpi, options.MinTextGapPx);

                // Hashes are recomputed from each block's current content, so a label-reduced
                // block is checked under its reduced hash. Blocks with no diagram_{hash}.png are
                // skipped.
                foreach (var block in mermaidBlocks)
                {
                    var hash = ComputeHash(block.Content);
                    var pngPath = Path.Combine(imagesDirectory, $"diagram_{hash}.png");
                    if (!File.Exists(pngPath))
                        continue;

                    // The loop ends when no overlap remains, when healing is off or the retry
                    // limit is reached, or when a re-render or PNG conversion fails. For example,
                    // with MaxQaRetries 2 and a persistent overlap: check, heal at level 1, check,
                    // heal at level 2, check, then a warning. A negative limit acts as 0.
                    var retries = 0;
                    while (true)
                    {
                        var qa = diagramQaService.CheckOverlap(pngPath);
                        if (!qa.HasOverlap)
                            break;

                        if (!options.AutoHealDiagrams || retries >= Math.Max(0, options.MaxQaRetries))
                        {
                            result.Warnings.Add($"Diagram {hash} has overlapping text (boxes={qa.OverlappingPairs}).");
                            // FailOnOverlap turns the leftover overlap into a failed conversion.
                            // The finally block still removes the scratch images folder.
                            if (options.FailOnOverlap)
                            {
                                return ConversionResult.CreateFailure($"Diagram QA failed for {hash}: overlaps remain");
                            }
                            break;
                        }

                        // Heal by re-rendering with more spacing, rasterizing to PNG for screen fidelity
                        retries++;
                        // Spacing grows with the retry count. A hash with a null cached style
                        // yields a null style; a missing hash falls back to neutral flow.
                        var hasStyle = _diagramStyleCache.TryGetValue(hash, out var cachedStyle);
                        var spacingStyle = hasStyle ? cachedStyle?.WithAdjustedSpacingAndFont(retries) : DiagramStyleDefinition.CreateNeutralFlow().WithAdjustedSpacingAndFont(retries);
                        var svgPath = Path.Combine(imagesDirectory, $"diagram_{hash}.svg");
                        var rendered = await _mermaidRenderer.RenderAsync(block.Content, svgPath, spacingStyle, options.DiagramScale, cancellationToken);
                        // The SVG is re-rendered, then rasterized over the old PNG, and the cache
                        // then holds the PNG bytes so the next QA pass measures the new image.
                        if (rendered && File.Exists(svgPath) && SvgToPngConverter.ConvertSvgToPng(svgPath, pngPath, dpi: options.DiagramDpi))
                        {
                            // Update cache after replacing PNG
                            _diagramCache[hash] = await File.ReadAllBytesAsync(pngPath, cancellationToken);
                        }
                        else
                        {
                            // If rendering or conversion fails, stop healing this diagram
                            break;
                        }
                    }
                }
            }

            // Progress 60 marks the end of diagram work. Document writing runs from 60 to 90.
            options.ProgressReporter?.Report(60); // Diagram processing complete
            
            // Create Word document
            result.DiagramsRendered = 0;
            // The exporter lives only inside this block. The order is table of contents, all
            // blocks, default header and footer, then Save, and disposal follows Save.
            using (var docxExporter = DocxExporter.Create(outputPath, formatProfile, options.AutoPagination))
            {
                // Determine whether we already have document metadata from a format profile (branding)
                var shouldInsertDefaultHeaderFooter = options.IncludeDefaultHeaderFooter;
                // When the branding template has its own headers and footers, the default ones are
                // suppressed so the branding step is not given competing content.
                if (formatProfile?.Branding?.HasHeadersFooters == true)
                {
                    shouldInsertDefaultHeaderFooter = false; // avoid replacing branding template headers
                }

                // Add table of contents if requested (now inserted as Word field)
                if (options.IncludeTableOfContents)
                {
                    docxExporter.InsertTableOfContents();
                }

                // Process blocks sequentially (cache lookup is fast after first parse)
                await ProcessMarkdownBlocksAsync(document, docxExporter, options, inputDirectory, imagesDirectory, result, cancellationToken, mermaidSvgAllowHashes);

                // Insert headers/footers only when no branding template handles them
                if (shouldInsertDefaultHeaderFooter)
                {
                    // The title was normally filled earlier by EnsureDocumentMetadataTitle. The
                    // output file name is used only if the metadata title is still null.
                    var userTitle = options.DocumentMetadata?.Title
                        ?? System.IO.Path.GetFileNameWithoutExtension(outputPath);
                    docxExporter.InsertDefaultHeaderFooter(userTitle);
                }

                // Save must complete before branding and PDF export, because both reopen the file
                // at outputPath.
                docxExporter.Save();
            }

            // Apply branding after the document is saved. The branding applicator
            // substitutes {{CustomerName}}, {{ProjectName}} and {{CompanyName}}
            // placeholders using the title in DocumentMetadata.
            // Only apply branding if profile exists, has branding, and branding sub-options are enabled
            if (formatProfile?.Branding != null && (options.ApplyCoverPage || options.ApplyHeadersFooters))
            {
                // Branding needs a profile name to fetch the sidecar template bytes. A missing
                // template is logged and skipped, and any exception becomes a warning without
                // failing the conversion.
                if (!string.IsNullOrEmpty(options.FormatProfileName))
                {
                    try
                    {
                        var formatProfileService = new FormatProfileService();
                        // The profile service is created again here because the earlier instance
                        // was local to the profile-loading step.
                        var templateBytes = formatProfileService.LoadBrandingTemplateBytes(options.FormatProfileName);
                        if (templateBytes != null)
                        {
                            var brandingApplicator = new Services.Branding.BrandingApplicator();
                            brandingApplicator.Apply(
                                outputPath,
                                formatProfile.Branding,
                                templateBytes,
                                options.DocumentMetadata,
                                options.ApplyCoverPage,
                                options.ApplyHeadersFooters);
                        }
                        else
                        {
                            LoggerFactory.Instance.Warn($"[Converter] Profile '{options.FormatProfileName}' has branding metadata but no sidecar template was found; skipping branding.");
                        }
                    }
                    catch (Exception ex)
                    {
                        result.Warnings.Add($"Branding application failed: {ex.Message}");
                        LoggerFactory.Instance.Error("[Converter] Branding application failed.", ex);
                    }
                }
            }

            options.ProgressReporter?.Report(90);

            // Export to PDF if requested
            if (options.AlsoExportPdf)
            {
                try
                {
                    // The PDF goes next to the DOCX with a .pdf extension. Unavailability or
                    // failure only adds a warning, and the DOCX result still counts as a success.
                    if (_pdfExporter.IsPdfExportAvailable())
                    {
                        var pdfPath = Path.ChangeExtension(outputPath, ".pdf");
                        var pdfOutputPath = await _pdfExporter.ConvertToPdfAsync(outputPath, pdfPath);
                        result.PdfFilePath = pdfOutputPath;
                    }
                    else
                    {
                        result.Warnings.Add(_pdfExporter.GetPdfExportUnavailableMessage());
                    }
                }
                catch (Exception pdfEx)
                {
                    result.Warnings.Add($"PDF export failed: {pdfEx.Message}");
                    // Continue with DOCX-only conversion - don't fail the main conversion
                }

                options.ProgressReporter?.Report(95);
            }

            // Progress reaches 100 whether or not the PDF step ran.
            options.ProgressReporter?.Report(100);
            stopwatch.Stop();

            result.Success = true;
            result.DocxFilePath = outputPath;
            result.Duration = stopwatch.Elapsed;

            // Expected equals the number of blocks in the render set, and each embedded block adds
            // one. A shortfall is only logged; the specific causes are already in the warnings.
            var expectedDiagramCount = shouldRenderMermaidSvg ? mermaidBlocks.Count : 0;
            if (shouldRenderMermaidSvg && result.DiagramsRendered < expectedDiagramCount)
            {
                LoggerFactory.Instance.Warn($"[Converter] Only {result.DiagramsRendered} of {expectedDiagramCount} allowed diagram(s) were actually embedded into the document; see warnings for details.");
            }
            
            // End performance monitoring and output metrics
            try
            {
                // Metrics are best-effort; an error while stopping the monitor is logged and never
                // changes the result.
                var metrics = _performanceMonitor.StopOperation(new Dictionary<string, string>
                {
                    { "FilesProcessed", result.ProcessedFiles.Count.ToString() },
                    { "DiagramsRendered", result.DiagramsRendered.ToString() }
                });
                if (metrics != null)
                {
                    Console.WriteLine("\n=== Performance Metrics ===");
                    Console.WriteLine(metrics.GetFormattedSummary());
                }
            }
            catch (Exception metricsEx)
            {
                Console.WriteLine($"[Converter] Performance metrics skipped: {metricsEx.Message}");
            }

            return result;
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, becomes a failure result carrying the
            // elapsed time and the exception. The monitor is stopped with the error message first.
            stopwatch.Stop();
            result.Duration = stopwatch.Elapsed;

            // Stop monitoring on failure
            try
            {
                var metrics = _performanceMonitor.StopOperation(new Dictionary<string, string>
                {
                    { "Error", ex.Message }
                });
                if (metrics != null)
                {
                    Console.WriteLine("\n=== Performance Metrics (Failed Conversion) ===");
                    Console.WriteLine(metrics.GetFormattedSummary());
                }
            }
            catch (Exception metricsEx)
            {
                Console.WriteLine($"[Converter] Performance metrics skipped after failure: {metricsEx.Message}");
            }

            return ConversionResult.CreateFailure($"Conversion failed: {ex.Message}", ex);
        }
        finally
        {
            // Clean up the per-run images directory so the output folder does not ship
            // an intermediate md_images folder. Runs on every exit path, including failures and
            // cancellations. Never delete a workspace the caller supplied via an explicit
            // ImagesDirectory.
            if (createdImagesScratchDir)
            {
                // Runs after success, failure and early returns once the folder has been chosen,
                // so rendered SVG and PNG files do not remain next to the output.
                TryDeleteMdImagesDirectory(imagesDirectory);
            }
        }
    }

    /// <summary>
    /// Trims trailing separators before taking the last segment. For example, "C:\work\md_images\"
    /// gives "md_images" (true) and "C:\work\images" gives false. Any path error also yields false,
    /// so the folder is kept.
    /// </summary>
    private static bool IsMdImagesScratchDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        try
        {
            var name = System.IO.Path.GetFileName(path.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
            return string.Equals(name, "md_images", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Cleanup never throws. A missing folder is a silent no-op, and a failed delete is only
    /// reported to the console and the log.
    /// </summary>
    private static void TryDeleteMdImagesDirectory(string? imagesDirectory)
    {
        if (string.IsNullOrWhiteSpace(imagesDirectory))
            return;

        try
        {
            if (!Directory.Exists(imagesDirectory))
                return;

            Directory.Delete(imagesDirectory, recursive: true);
            Console.WriteLine($"[Converter] Removed intermediate images directory: {imagesDirectory}");
            try
            {
                LoggerFactory.Instance.Info($"[Converter] Removed intermediate images directory: {imagesDirectory}");
            }
            catch
            {
                // Best-effort logging.
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Converter] Could not remove intermediate images directory '{imagesDirectory}': {ex.Message}");
            try
            {
                LoggerFactory.Instance.Warn($"[Converter] Could not remove intermediate images directory '{imagesDirectory}': {ex.Message}");
            }
            catch
            {
                // Best-effort logging.
            }
        }
    }

    /// <summary>
    /// Emits blocks in document order. Cancellation stops the loop quietly, and the caller then
    /// saves a document containing only the blocks emitted so far.
    /// </summary>
    private async Task ProcessMarkdownBlocksAsync(
        MarkdownDocument document,
        DocxExporter exporter,
        ConversionOptions options,
        string inputDirectory,
        string imagesDirectory,
        ConversionResult result,
        CancellationToken cancellationToken,
        HashSet<string>? mermaidSvgAllowHashes = null)
    {
        foreach (var block in document.Blocks)
        {
            if (cancellationToken.IsCancellationRequested)
                break;

            switch (block.Type)
            {
                case MarkdownBlockType.Heading:
                    // The ID keeps only letters, digits and underscores, so "1. Intro & Setup"
                    // becomes "1IntroSetup". Two headings with the same text get the same ID.
                    var bookmarkId = CreateBookmarkId(block.Content);
                    exporter.AddHeading(block.Level, block.Content, bookmarkId);
                    break;

                case MarkdownBlockType.Paragraph:
                    // Empty or whitespace paragraphs are dropped. Others go through the image
                    // embedder so inline image syntax becomes pictures and the rest becomes text.
                    if (!string.IsNullOrWhiteSpace(block.Content))
                    {
                        // Process inline markdown images in paragraphs
                        ProcessParagraphOrImages(exporter, block.Content, inputDirectory, result);
                    }
                    break;

                case MarkdownBlockType.Image:
                    // Standalone image line: embed it as a figure.
                    ProcessStandaloneMarkdownImage(exporter, block, inputDirectory, result);
                    break;

                case MarkdownBlockType.CodeBlock:
                    exporter.AddCodeBlock(block.Content, block.Language);
                    break;

                // Mermaid blocks become code when both flags are off or when their hash is outside
                // the render set, for example beyond the cap. In the render branch the fallback
                // flag is always true, since the set is null or contains the hash.
                case MarkdownBlockType.MermaidDiagram:
                    // CRITICAL: Only render Mermaid SVGs when explicitly enabled
                    if (options.RenderMermaidDiagrams || options.AutoGenerateDiagrams)
                    {
                        var diagramHash = ComputeHash(block.Content);
                        if (mermaidSvgAllowHashes != null && !mermaidSvgAllowHashes.Contains(diagramHash))
                        {
                            // Keep as code to avoid Mermaid CPU/time cost while still documenting source
                            exporter.AddCodeBlock(block.Content, "mermaid");
                        }
                        else
                        {
                            await ProcessMermaidDiagramAsync(
                                block,
                                exporter,
                                options,
                                imagesDirectory,
                                result,
                                cancellationToken,
                                allowIndividualRenderFallback: mermaidSvgAllowHashes == null || mermaidSvgAllowHashes.Contains(diagramHash));
                        }
                    }
                    else
                    {
                        // Default: Keep ALL Mermaid diagrams as formatted code (most reliable)
                        exporter.AddCodeBlock(block.Content, "mermaid");
                    }
                    break;

                case MarkdownBlockType.Table:
                    if (block.TableData != null)
                    {
                        exporter.AddTable(block.TableData.Headers, block.TableData.Rows);
                    }
                    break;

                case MarkdownBlockType.UnorderedList:
                case MarkdownBlockType.OrderedList:
                    // The parsed item tree is preferred. Without it, the raw content is split on
                    // any line break, empty lines are dropped, and a flat list is written,
                    // numbered for ordered lists.
                    if (block.ListItems != null && block.ListItems.Count > 0)
                    {
                        exporter.AddNestedList(block.ListItems);
                    }
                    else
                    {
                        // Fall back to simple list
                        var items = block.Content.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                                                   .ToList();
                        exporter.AddList(items, block.Type == MarkdownBlockType.OrderedList);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Each warning from the embedder is added to the result and then logged. Logging failures are
    /// swallowed so a logger problem cannot stop the document.
    /// </summary>
    private void ProcessParagraphOrImages(DocxExporter exporter, string content, string inputDirectory, ConversionResult result)
    {
        MarkdownImageEmbedder.ProcessParagraphContent(
            exporter,
            content,
            inputDirectory,
            warning =>
            {
                result.Warnings.Add(warning);
                try
                {
                    LoggerFactory.Instance.Warn($"[Converter] {warning}");
                }
                catch
                {
                    // Best-effort logging only.
                }
            });
    }

    /// <summary>
    /// A standalone image is embedded as a figure. The fallback-caption flag asks the embedder to
    /// caption the figure even when the image has no title.
    /// </summary>
    private void ProcessStandaloneMarkdownImage(
        DocxExporter exporter,
        MarkdownBlock block,
        string inputDirectory,
        ConversionResult result)
    {
        MarkdownImageEmbedder.TryEmbedImage(
            exporter,
            block.ImageUrl,
            block.Content,
            block.ImageTitle,
            inputDirectory,
            warning =>
            {
                result.Warnings.Add(warning);
                try
                {
                    LoggerFactory.Instance.Warn($"[Converter] {warning}");
                }
                catch
                {
                    // Best-effort logging only.
                }
            },
            includeUntitledFallbackCaption: true);
    }

    /// <summary>
    /// A cache hit means the batch already rendered the diagram. On a miss, one individual render
    /// is attempted with a cached or detected style. Either way the SVG file on disk is what gets
    /// embedded, and every failure becomes a warning rather than an exception.
    /// </summary>
    private async Task ProcessMermaidDiagramAsync(
        MarkdownBlock block,
        DocxExporter exporter,
        ConversionOptions options,
        string imagesDirectory,
        ConversionResult result,
        CancellationToken cancellationToken,
        bool allowIndividualRenderFallback = true)
    {
        try
        {
            string diagramHash;
            byte[]? diagramBytes = null;

            // Try to get from cache first
            diagramHash = ComputeHash(block.Content);
            
            // Use cached diagram
            byte[]? cachedBytes;
            if (_diagramCache.TryGetValue(diagramHash, out cachedBytes))
            {
                diagramBytes = cachedBytes;
            }
            else if (allowIndividualRenderFallback)
            {
                // Fallback: cache miss, render it individually (shouldn't happen normally)
                Console.WriteLine("[Converter] Warning: Diagram not in cache, processing individually...");
                DiagramStyleDefinition fallbackStyle;
                // Missing or null styles are replaced by the pretty default for the detected kind
                // and cached, so later renders of the same hash use the same style.
                if (!_diagramStyleCache.TryGetValue(diagramHash, out fallbackStyle) || fallbackStyle == null)
                {
                    // Detect the diagram type from the code so timeline/gantt
                    // fallback renders get a sensible theme instead of being
                    // forced onto grey neutralFlow.
                    var detectedKind = DiagramStyleResolver.DetectKindFromMermaidCode(block.Content);
                    fallbackStyle = DiagramStyleResolver.CreatePrettyDefault(detectedKind);
                    _diagramStyleCache[diagramHash] = fallbackStyle;
                }

                string fallbackSvgPath = Path.Combine(imagesDirectory, $"diagram_{diagramHash}.svg");

                var fallbackRendered = await _mermaidRenderer.RenderAsync(
                    block.Content,
                    fallbackSvgPath,
                    fallbackStyle,
                    options.DiagramScale,
                    cancellationToken);

                // The error check runs again after post-processing, and a rejected file is deleted
                // so the embed step below cannot pick it up.
                if (fallbackRendered && File.Exists(fallbackSvgPath) && !MermaidSvgQuality.IsMermaidErrorSvg(fallbackSvgPath))
                {
                    SvgForeignObjectConverter.ProcessSvgFile(fallbackSvgPath);
                    SvgContrastEnhancer.EnsureHighContrast(fallbackSvgPath);

                    // CRITICAL: Reject structured Mermaid error SVGs
                    if (MermaidSvgQuality.IsMermaidErrorSvg(fallbackSvgPath))
                    {
                        try { File.Delete(fallbackSvgPath); } catch { }
                        Console.WriteLine("[Converter] Rejected Mermaid error SVG on fallback path");
                    }
                    else
                    {
                        Console.WriteLine($"[Converter] SVG generated for fallback diagram");
                        // Empty marker so we embed from file only (no in-memory cache bloat)
                        diagramBytes = new byte[0];
                        // An empty marker is cached so further blocks with this hash skip the
                        // individual render and embed from the same file.
                        _diagramCache[diagramHash] = diagramBytes;
                    }
                }
                else if (File.Exists(fallbackSvgPath))
                {
                    try { File.Delete(fallbackSvgPath); } catch { }
                }
            }

            // PRIORITY 1: Try to embed SVG diagram (scales well, highest quality)
            var svgPath = Path.Combine(imagesDirectory, $"diagram_{diagramHash}.svg");
            // The SVG is added at the Normal size profile and followed by a caption. Any
            // long-label references are then listed as bullet lines such as "A1 — Customer
            // onboarding process".
            if (allowIndividualRenderFallback && File.Exists(svgPath) && !MermaidSvgQuality.IsMermaidErrorSvg(svgPath))
            {
                // Default size profile for embedded diagrams
                ImageSizeProfile sizeProfile = ImageSizeProfile.Normal;

                try
                {
                    var svgBytes = await File.ReadAllBytesAsync(svgPath, cancellationToken);
                    // Explicit SVG path: essential for reliable Word rendering
                    exporter.AddSvgImage(svgBytes, "Mermaid Diagram", sizeProfile);
                    Console.WriteLine($"[Converter] ✓ Embedded SVG diagram (scalable vector)");

                    // Add diagram caption (extract from mermaid comments or use generic)
                    var caption = ExtractDiagramCaption(block.Content) ?? "Diagram";
                    exporter.AddFigureCaption(caption);

                    // List long-label references under the diagram
                    if (_longLabelMappings.TryGetValue(diagramHash, out var longLabels) && longLabels != null && longLabels.Count > 0)
                    {
                        var longLabelParagraphs = longLabels.ConvertAll(kv => $"{kv.ShortId} — {kv.LongLabel}");
                        exporter.AddList(longLabelParagraphs, isOrdered: false);
                    }

                    // Counted only after the image and caption are added. This is the value
                    // ConvertAsync compares with the expected count.
                    result.DiagramsRendered++;
                    Console.WriteLine($"[Converter] ✓ Diagram embedded with caption: {caption}");
                    return;
                }
                catch (Exception ex)
                {
                    // An embed failure adds a warning and returns. The block is then left out
                    // entirely and is not written as code either.
                    Console.WriteLine($"[Converter] SVG embed failed: {ex.Message}");
                    // Surface to the conversion result so the user can see that a diagram
                    // was rendered but could not be embedded.
                    result.Warnings.Add($"A diagram was rendered but could not be embedded into the document: {ex.Message}");
                    LoggerFactory.Instance.Error($"[Converter] SVG embed failed for diagram {diagramHash}.", ex);
                    return;
                }
            }

            // No image data available - add error message
            if (File.Exists(svgPath) && MermaidSvgQuality.IsMermaidErrorSvg(svgPath))
            {
                try { File.Delete(svgPath); } catch { }
                Console.WriteLine("[Converter] Warning: Rejected Mermaid error SVG; not embedding");
            }
            else
            {
                Console.WriteLine("[Converter] Warning: No image data to embed");
            }
            result.Warnings.Add("A detected diagram could not be rendered and was omitted from the document. Check the application log for the underlying Mermaid rendering error.");
            LoggerFactory.Instance.Warn($"[Converter] No rendered SVG found for diagram {diagramHash}; it was omitted from the document.");
        }
        catch (Exception ex)
        {
            // Catch-all for this diagram: the warning and log entry record it, and block
            // processing continues with the next block.
            Console.WriteLine($"Warning: Failed to render diagram: {ex.Message}");
            result.Warnings.Add($"A diagram failed to process and was omitted from the document: {ex.Message}");
            LoggerFactory.Instance.Error($"[Converter] Failed to process diagram.", ex);
        }
    }

    private string InsertDiagramsIntoMarkdown(string markdownContent, List<Diagrams.DetectedDiagram> diagrams)
    {
        if (diagrams == null || diagrams.Count == 0)
            return markdownContent;

        var lines = markdownContent.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList();
        var insertedCount = 0;
        
        // Sort diagrams and find insertion points
        var insertions = new List<(int LineNumber, Diagrams.DetectedDiagram Diagram)>();
        
        foreach (var diagram in diagrams)
        {
            var lineNumber = diagram.InsertionLine;
            // Negative or past-the-end line numbers fall back to a search for the diagram's hint
            // text.
            if (lineNumber < 0 || lineNumber >= lines.Count)
            {
                // Fallback: find insertion point from hint string
                lineNumber = FindInsertionLineNumber(lines, diagram.InsertionHint);
            }

            // Diagrams whose position still falls outside the line list are skipped with a warning
            // and not counted as inserted.
            if (lineNumber >= 0 && lineNumber < lines.Count)
            {
                insertions.Add((lineNumber, diagram));
            }
            else
            {
                LoggerFactory.Instance.Warn($"[Converter] Could not determine insertion point for '{diagram.Title}'. Skipping.");
            }
        }

        // Sort by line number descending to insert from the end (preserving line numbers)
        foreach (var insertion in insertions.OrderByDescending(x => x.LineNumber))
        {
            var lineNum = insertion.LineNumber;
            var diagram = insertion.Diagram;
            
            // Insert the mermaid code after the insertion point, surrounded by blank lines
            
            lines.Insert(lineNum + 1, "");
            lines.Insert(lineNum + 2, diagram.MermaidCode);
            lines.Insert(lineNum + 3, "");
            
            insertedCount++;
            LoggerFactory.Instance.Debug($"[Converter] Inserted diagram '{diagram.Title}' at line {lineNum}");
        }

        LoggerFactory.Instance.Info($"[Converter] Successfully inserted {insertedCount}/{diagrams.Count} diagrams into markdown");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Find the best insertion line number for a diagram based on a content hint.
    /// </summary>
    private int FindInsertionLineNumber(List<string> lines, string insertionHint)
    {
        if (string.IsNullOrEmpty(insertionHint))
        {
            // Default: insert after first major heading
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].TrimStart().StartsWith("#"))
                {
                    return i;
                }
            }
            return 0; // Insert at beginning if no heading
        }

        // Search for line containing the insertion hint (case-insensitive)
        for (int i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            if (line.IndexOf(insertionHint, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Found section containing hint, check if it's a heading
                if (line.TrimStart().StartsWith("#"))
                {
                    return i; // Insert right after heading
                }
                return Math.Max(0, i - 1); // Insert just before this line
            }
        }

        // If hint not found, insert after first heading
        for (int i = 0; i < lines.Count; i++)
        {
            // Any line starting with "#" after trimming counts as a heading here, including lines
            // inside code fences.
            if (lines[i].TrimStart().StartsWith("#"))
            {
                LoggerFactory.Instance.Info($"[Converter] No match for hint '{insertionHint}', inserting after first heading (line {i})");
                return i;
            }
        }

        // Last resort: insert at beginning
        LoggerFactory.Instance.Info($"[Converter] No heading found, inserting at beginning for hint '{insertionHint}'");
        return 0;
    }

    /// <summary>
    /// SHA-256 of the UTF-8 text, reduced to its first 16 hex digits (8 bytes) and lowercased. Any
    /// change in the text, even whitespace, gives a different hash and so a different diagram file
    /// and cache entry.
    /// </summary>
    private string ComputeHash(string content)
    {
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        var bytes = System.Text.Encoding.UTF8.GetBytes(content);
        var hashBytes = sha256.ComputeHash(bytes);
        return Convert.ToHexString(hashBytes).Substring(0, 16).ToLowerInvariant();
    }

    private string CreateBookmarkId(string headingText)
    {
        // Create a safe bookmark ID from heading text
        var sanitized = new string(headingText.Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray());
        // Text with no letters, digits or underscores, such as "!!!", falls back to the fixed ID
        // "bookmark".
        return string.IsNullOrWhiteSpace(sanitized) ? "bookmark" : sanitized;
    }
    
    /// <summary>
    /// Extract diagram caption from mermaid code.
    /// Looks for %% comments, title, or diagram type.
    /// </summary>
    private string? ExtractDiagramCaption(string diagramCode)
    {
        // Try to find a meaningful comment in the diagram
        var lines = diagramCode.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        
        // Lines are scanned in order and the first match wins. A %% comment needs at least two
        // characters after the marker, so "%% Login flow" gives "Login flow". A graph or flowchart
        // line gives whatever follows the keyword unless it is a bare direction such as LR or TD.
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            
            // Look for comments that might be captions
            if (trimmed.StartsWith("%%") && trimmed.Length > 3)
            {
                var comment = trimmed.Substring(2).Trim();
                if (!string.IsNullOrWhiteSpace(comment))
                {
                    return comment;
                }
            }
            
            // Look for explicit title in diagram declaration
            if (trimmed.StartsWith("graph") || trimmed.StartsWith("flowchart"))
            {
                var parts = trimmed.Split(' ', 2);
                if (parts.Length > 1)
                {
                    var desc = parts[1].Trim();
                    if (!string.IsNullOrWhiteSpace(desc)
                        && !desc.Equals("TB", StringComparison.OrdinalIgnoreCase) 
                        && !desc.Equals("LR", StringComparison.OrdinalIgnoreCase)
                        && !new[] { "TD", "BT", "RL" }.Contains(desc, StringComparer.OrdinalIgnoreCase))
                    {
                        return desc;
                    }
                }
            }
        }
        
        // Fallback: try to identify diagram type
        var lowerCode = diagramCode.ToLowerInvariant();
        // Otherwise the diagram kind is taken from keywords in the lowercased code, with the broad
        // "graph" test last, so "stateDiagram-v2" is captioned "State Diagram".
        if (lowerCode.Contains("sequencediagram")) return "Sequence Diagram";
        if (lowerCode.Contains("classdiagram")) return "Class Diagram";
        if (lowerCode.Contains("statediagram")) return "State Diagram";
        if (lowerCode.Contains("erdiagram")) return "ER Diagram";
        if (lowerCode.Contains("gantt")) return "Gantt Chart";
        if (lowerCode.Contains("flowchart") || lowerCode.Contains("graph")) return "Flowchart";
        
        return "Diagram"; // Generic fallback
    }

    /// <summary>
    /// Populates <see cref="DocumentMetadata.Title"/> early in the conversion pipeline
    /// so the branding applicator (which runs after the document is saved) can detect
    /// {{CustomerName}}/{{ProjectName}}/{{CompanyName}} placeholders and replace them
    /// with the actual document subject instead of the generic input file name.
    /// Source: first markdown H1 heading, falling back to a cleaned input file name.
    /// No-op when the caller already supplied a title (profile metadata wins).
    /// </summary>
    private static void EnsureDocumentMetadataTitle(ConversionOptions options, string markdownContent, string inputPath)
    {
        // Creates metadata on the caller's options object when it is null, so the title chosen
        // here is also visible to the branding step and the header and footer.
        options.DocumentMetadata ??= new DocumentMetadata();

        if (!string.IsNullOrWhiteSpace(options.DocumentMetadata.Title))
        {
            return;
        }

        if (!string.IsNullOrEmpty(markdownContent))
        {
            var lines = markdownContent.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                // Only a level-one "# " heading counts; "#Title" and "## Title" do not. Trailing
                // hashes are trimmed, so "# Report ##" gives "Report". The first non-empty heading
                // wins.
                if (line.StartsWith("# ", StringComparison.Ordinal))
                {
                    var candidate = line.Substring(2).Trim().TrimEnd('#', ' ');
                    if (!string.IsNullOrWhiteSpace(candidate))
                    {
                        options.DocumentMetadata.Title = candidate;
                        LoggerFactory.Instance.Info($"[Converter] Cover title set from markdown H1: '{candidate}'");
                        return;
                    }
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(inputPath))
        {
            var fileName = Path.GetFileNameWithoutExtension(inputPath);
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                // The fallback title is the input file name with underscores and hyphens turned
                // into spaces, so "project_plan-v2" becomes "project plan v2".
                var cleaned = fileName.Replace('_', ' ').Replace('-', ' ').Trim();
                options.DocumentMetadata.Title = cleaned;
                LoggerFactory.Instance.Info($"[Converter] Cover title set from file name: '{cleaned}'");
            }
        }
    }

    /// <summary>
    /// Standard dispose pattern. The protected override point releases nothing itself; the shared
    /// AI generator is released only by CleanupSharedResources.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
    }
}
