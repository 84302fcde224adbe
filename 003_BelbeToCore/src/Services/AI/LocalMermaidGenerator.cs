using System.Text;
using System.Text.RegularExpressions;
using LLama;
using LLama.Common;
using LLama.Native;
using LLama.Sampling;

namespace BelbeTo.Core.Services.AI;

/// <summary>
/// Writes Mermaid diagrams for text passages with a local GGUF model run through LLamaSharp.
/// The model is looked up through <see cref="ILocalModelManager"/> and loaded on first use.
/// </summary>
public sealed class LocalMermaidGenerator : IDisposable
{
    private const int MaxInputChars = 6000;
    private const int MaxOutputTokens = 768;

    private static readonly Regex FencedBlock = new(@"```[ \t]*(?:mermaid)?[ \t]*\r?\n(.*?)(?:```|$)", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    private static readonly Regex DiagramHeader = new(
        @"^[ \t]*(?:flowchart|graph|sequenceDiagram|classDiagram|stateDiagram(?:-v2)?|erDiagram|gantt|pie|journey|timeline|mindmap|gitGraph|quadrantChart|xychart-beta|block-beta)\b",
        RegexOptions.Multiline);

    // llama.cpp's own log goes to the Core logger instead of the console.
    private static readonly NativeLogConfig.LLamaLogCallback NativeLog = (level, message) =>
    {
        if (level is LLamaLogLevel.Warning or LLamaLogLevel.Error) LoggerFactory.Instance.Warn("[llama.cpp] " + message.TrimEnd());
        else LoggerFactory.Instance.Debug("[llama.cpp] " + message.TrimEnd());
    };

    private readonly ILocalModelManager _modelManager;
    private readonly IGpuCapabilityDetector _gpuDetector;
    private readonly string _preferredModelId;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private LLamaWeights? _weights;
    private ModelParams? _modelParams;
    private bool _disposed;

    public LocalMermaidGenerator(ILocalModelManager modelManager, IGpuCapabilityDetector gpuDetector, string preferredModelId)
    {
        _modelManager = modelManager ?? throw new ArgumentNullException(nameof(modelManager));
        _gpuDetector = gpuDetector ?? throw new ArgumentNullException(nameof(gpuDetector));
        _preferredModelId = preferredModelId;
    }

    /// <summary>
    /// True when a GGUF model is installed (or already loaded). Does not load it.
    /// </summary>
    public async Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
    {
        if (_disposed) return false;
        if (_weights != null) return true;
        try
        {
            return await FindModelFileAsync(cancellationToken).ConfigureAwait(false) != null;
        }
        catch (Exception ex)
        {
            LoggerFactory.Instance.Warn($"[LocalAI] Model lookup failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Asks the model for a Mermaid diagram of <paramref name="diagramType"/> describing <paramref name="text"/>.
    /// Returns the Mermaid code without fences, or null when no model is present or the output holds no diagram.
    /// </summary>
    public async Task<string?> GenerateMermaidAsync(string text, string diagramType, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_disposed || !await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false)) return null;

            var executor = new StatelessExecutor(_weights!, _modelParams!)
            {
                ApplyTemplate = true,
                SystemMessage = "You convert technical text into Mermaid diagrams. Reply with one ```mermaid code block and nothing else."
            };
            using var sampler = new DefaultSamplingPipeline { Temperature = 0.1f, RepeatPenalty = 1.1f };
            var inferenceParams = new InferenceParams { MaxTokens = MaxOutputTokens, SamplingPipeline = sampler };

            var output = new StringBuilder();
            await foreach (var piece in executor.InferAsync(BuildPrompt(text, diagramType), inferenceParams, cancellationToken).ConfigureAwait(false))
            {
                output.Append(piece);
                // Stop once the fenced block has been closed.
                if (Regex.Matches(output.ToString(), "```").Count >= 2) break;
            }

            var mermaid = ExtractMermaid(output.ToString());
            if (mermaid == null)
            {
                LoggerFactory.Instance.Info($"[LocalAI] No Mermaid found in model output for {diagramType}");
            }
            return mermaid;
        }
        finally
        {
            _gate.Release();
        }
    }

    private static string BuildPrompt(string text, string diagramType)
    {
        var header = string.IsNullOrWhiteSpace(diagramType) ? "flowchart" : diagramType;
        if (header == "flowchart") header = "flowchart TD";
        var input = text.Length > MaxInputChars ? text[..MaxInputChars] : text;
        return $"Draw a Mermaid {diagramType} diagram of the following text. Use short labels, at most 15 nodes, " +
               $"and only facts from the text. The first line of the diagram must be `{header}`.\n\n" +
               $"Text:\n{input}\n\nAnswer with the ```mermaid block only.";
    }

    /// <summary>
    /// Takes the first fenced block (or the whole output) and returns it from the Mermaid header line on.
    /// </summary>
    private static string? ExtractMermaid(string output)
    {
        var fence = FencedBlock.Match(output);
        var code = fence.Success ? fence.Groups[1].Value : output;
        var header = DiagramHeader.Match(code);
        if (!header.Success) return null;
        code = code[header.Index..].Trim();
        return code.Length == 0 ? null : code;
    }

    private async Task<bool> EnsureLoadedAsync(CancellationToken cancellationToken)
    {
        if (_weights != null) return true;

        var modelFile = await FindModelFileAsync(cancellationToken).ConfigureAwait(false);
        if (modelFile == null) return false;

        var caps = await _gpuDetector.DetectCapabilitiesAsync().ConfigureAwait(false);
        _modelParams = new ModelParams(modelFile)
        {
            ContextSize = 4096,
            // Offload all layers when a CUDA device is recommended; with the CPU backend everything stays on the CPU.
            GpuLayerCount = caps.RecommendedProvider == "cuda" ? 999 : 0
        };

        NativeLogConfig.llama_log_set(NativeLog);
        Console.WriteLine($"[LocalAI] Loading model {Path.GetFileName(modelFile)} (backend: {caps.RecommendedProvider})...");
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        _weights = await LLamaWeights.LoadFromFileAsync(_modelParams, cancellationToken).ConfigureAwait(false);
        LoggerFactory.Instance.Info($"[LocalAI] Loaded {modelFile} in {stopwatch.ElapsedMilliseconds} ms");
        return true;
    }

    /// <summary>
    /// The preferred model's GGUF file, else the first GGUF of any installed model.
    /// </summary>
    private async Task<string?> FindModelFileAsync(CancellationToken cancellationToken)
    {
        var dir = await _modelManager.EnsureModelAvailableAsync(_preferredModelId, null, cancellationToken).ConfigureAwait(false);
        if (dir == null)
        {
            var installed = await _modelManager.GetInstalledModelsAsync().ConfigureAwait(false);
            dir = installed.FirstOrDefault(m => m.IsInstalled)?.LocalPath;
        }

        if (dir == null) return null;
        if (File.Exists(dir)) return dir;
        return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.gguf").Order().FirstOrDefault() : null;
    }

    public void Dispose()
    {
        // Waits for a running generation so the native model is not freed under it.
        _gate.Wait();
        try
        {
            if (_disposed) return;
            _disposed = true;
            _weights?.Dispose();
            _weights = null;
        }
        finally
        {
            _gate.Release();
        }
    }
}
