using System.Text.Json;
using System.Text.Json.Serialization;
using BelbeTo.Core.Models.Formatting;
using BelbeTo.Core.Services;

namespace BelbeTo.Core.Diagrams;

/// <summary>
/// Local Mermaid renderer: hands the code to the long-lived Node worker (MermaidWorkerHost), which
/// renders it with the npm packages mermaid and puppeteer-core in the installed Chrome/Chromium.
/// An .svg output path receives the SVG as Mermaid made it; any other path receives a PNG made
/// from a temporary SVG through SvgForeignObjectConverter, SvgContrastEnhancer and SvgToPngConverter.
/// </summary>
public class MermaidCliRenderer
{
    /// <summary>
    /// One browser profile per process: Chrome will not open a profile that another running
    /// instance holds.
    /// </summary>
    private static readonly string UserDataDir = Path.Combine(Path.GetTempPath(), "BelbeToMD", "chrome-profile-" + Environment.ProcessId);

    /// <summary>
    /// The worker renders one job at a time, and two first calls at once would each start a worker;
    /// so renders go through one at a time.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);

    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    private readonly string? _nodePath = FindNode();
    private readonly string? _appDir = FindAppDir();
    private readonly string? _chromePath = FindChrome();

    /// <summary>
    /// True when Node, node_modules/mermaid (beside the application or in a folder above it) and a
    /// Chrome, Edge or Chromium executable were all found.
    /// </summary>
    public bool IsAvailable => _nodePath != null && _appDir != null && _chromePath != null;

    public async Task<bool> RenderAsync(string mermaidCode, string outputPath, DiagramStyleDefinition? style = null, float scale = 2.5f, CancellationToken cancellationToken = default)
    {
        if (!IsAvailable)
            return false;

        bool toSvg = string.Equals(Path.GetExtension(outputPath), ".svg", StringComparison.OrdinalIgnoreCase);
        // The worker runs in the folder that holds node_modules, so it is given a full path.
        string svgPath = toSvg ? Path.GetFullPath(outputPath) : Path.Combine(Path.GetTempPath(), "BelbeToMD", "render-" + Guid.NewGuid().ToString("N") + ".svg");
        string theme = (style?.MermaidConfig?.Theme ?? MermaidTheme.Neutral).ToString().ToLowerInvariant();

        try
        {
            await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            bool rendered;
            try
            {
                rendered = await MermaidWorkerHost.TryRenderAsync(_nodePath!, _appDir!, _chromePath!, string.Empty, UserDataDir,
                    mermaidCode, svgPath, BuildConfigJson(style), theme, scale, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                Gate.Release();
            }

            if (toSvg)
                return rendered;
            if (!rendered || MermaidSvgQuality.IsMermaidErrorSvg(svgPath))
                return false;

            SvgForeignObjectConverter.ProcessSvgFile(svgPath);
            SvgContrastEnhancer.EnsureHighContrast(svgPath);
            return SvgToPngConverter.ConvertSvgToPng(svgPath, outputPath, dpi: (int)(96 * (scale > 0 ? scale : 2.5f)));
        }
        finally
        {
            if (!toSvg)
            {
                try { File.Delete(svgPath); } catch { }
            }
        }
    }

    /// <summary>
    /// Mermaid's initialize config from the style: its MermaidConfig in Mermaid's own camelCase names,
    /// with themeVariables added. MaxTextSize limits labels, not the whole source as Mermaid's
    /// maxTextSize does, so it is not passed on; WrapLabels becomes Mermaid's wrap.
    /// </summary>
    internal static string BuildConfigJson(DiagramStyleDefinition? style)
    {
        var config = JsonSerializer.SerializeToNode(style?.MermaidConfig ?? MermaidConfigDefinition.CreateDefault(), JsonOptions)!.AsObject();
        config.Remove("maxTextSize");
        config.Remove("wrapLabels");
        config["wrap"] = style?.MermaidConfig?.WrapLabels ?? true;
        if (style?.ThemeVariables != null)
            config["themeVariables"] = JsonSerializer.SerializeToNode(style.ThemeVariables, JsonOptions);
        return config.ToJsonString();
    }

    public static void ShutdownWorkerAfterBatch() => MermaidWorkerHost.ShutdownAfterBatch();

    /// <summary>
    /// Stops the worker and its browser and removes the browser profile kept warm between renders.
    /// </summary>
    public static void CleanupProcessResources()
    {
        MermaidWorkerHost.Shutdown();
        try { if (Directory.Exists(UserDataDir)) Directory.Delete(UserDataDir, true); } catch { }
    }

    /// <summary>
    /// node.exe shipped beside the application (Windows), else node on PATH.
    /// </summary>
    private static string? FindNode()
    {
        string exe = OperatingSystem.IsWindows() ? "node.exe" : "node";
        return new[] { AppContext.BaseDirectory, Path.Combine(AppContext.BaseDirectory, "node") }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator))
            .Where(dir => dir.Length > 0)
            .Select(dir => Path.Combine(dir, exe))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// The application folder, or the nearest folder above it, whose node_modules holds mermaid
    /// (the same walk Node does when it resolves a package).
    /// </summary>
    private static string? FindAppDir()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "node_modules", "mermaid", "dist", "mermaid.min.js")))
                return dir.FullName;
        }

        return null;
    }

    private static string? FindChrome()
    {
        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string[] candidates = OperatingSystem.IsWindows()
            ? new[]
            {
                Path.Combine(programFiles, "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(programFilesX86, "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(localAppData, "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(programFilesX86, "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(programFiles, "Microsoft", "Edge", "Application", "msedge.exe")
            }
            : new[] { "/usr/bin/chromium", "/usr/bin/chromium-browser", "/usr/bin/google-chrome" };
        return candidates.FirstOrDefault(File.Exists);
    }
}
