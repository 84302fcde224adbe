/*
 * Starts the WPF app and makes sure only one copy runs: a later launch forwards its arguments to
 * the first one and shuts down before doing any other setup. The primary instance copies console
 * output into a timestamped file under a Logs folder beside the executable, then sets up core
 * logging, error reporting and three global exception handlers. After that it opens the main
 * window with any files from the command line. Files passed by later launches arrive through
 * FilesReceived and are loaded on the main window's dispatcher, while GPU detection writes its
 * report in the background through the same copied console. MultiTextWriter is the writer that
 * sends each console write to every target.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Threading.Tasks;
using BelbeTo.Core.Services;
using BelbeTo.Core.Services.Licensing;
using BelbeTo.Core.Services.AI;
using BelbeTo.Core.Conversion;
using BelbeTo.Core.Models.AI;
using BelbeTo.UI.WPF.Services;
using BelbeTo.UI.WPF.Views;

namespace BelbeTo.UI.WPF;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Set only when log-file setup succeeds; OnExit flushes, closes and disposes it.
    /// </summary>
    private StreamWriter? _consoleLogWriter;
    private ErrorReportingService? _errorReportingService;
    /// <summary>
    /// Held for the whole session so the primary claim stays in place; disposed straight away when
    /// another instance already owns the claim, otherwise on exit.
    /// </summary>
    private SingleInstanceManager? _singleInstance;

    /// <summary>Application-wide license manager. Available before any window opens.</summary>
    public static ILicenseManager LicenseManager { get; private set; } = new LicenseManager();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        _singleInstance = new SingleInstanceManager();
        // A false result means another instance is running, so this process hands over its
        // arguments and quits before creating logs, handlers or windows.
        if (!_singleInstance.TryBecomePrimaryInstance())
        {
            // Null arguments become an empty array, so the primary still gets a message and can
            // bring its window to the front.
            SingleInstanceManager.TrySendToPrimaryInstance(e.Args ?? Array.Empty<string>());
            _singleInstance.Dispose();
            _singleInstance = null;
            Shutdown();
            // The return matters: Shutdown only queues the exit, and the code below would
            // otherwise still build a window in this secondary process.
            return;
        }

        // Initialize console logging to file FIRST to capture all console output
        try
        {
            // The log folder sits beside the executable; if it cannot be created or written, the
            // catch below drops file logging and startup carries on.
            var appDir = AppDomain.CurrentDomain.BaseDirectory;
            var logsDir = Path.Combine(appDir, "Logs");
            System.IO.Directory.CreateDirectory(logsDir);
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var consoleLogPath = Path.Combine(logsDir, $"console_{timestamp}.log");
            // AutoFlush pushes every write to disk at once, so the log keeps what was written even
            // if the process dies abruptly.
            _consoleLogWriter = new StreamWriter(consoleLogPath, append: false) { AutoFlush = true };

            // Redirect console output to both console and file
            var consoleOut = Console.Out;
            // The original Console.Out is captured before it is replaced, so output reaches both
            // the real console and the file.
            Console.SetOut(new MultiTextWriter(consoleOut, _consoleLogWriter));

            Console.WriteLine($"[App] Console output logging to: {consoleLogPath}");
            var appVer = ProductVersionResolver.Resolve(Assembly.GetExecutingAssembly());
            var displayVer = ProductVersionResolver.FormatVersionWithBuild(appVer);
            var startupMessage = $"{appVer.ProductName} {displayVer} started";
            Console.WriteLine($"[App] {startupMessage} at {DateTime.Now}");
            Console.WriteLine($"[App] Available CPU cores: {Environment.ProcessorCount}");
            Console.WriteLine();

            // Runs after the console is redirected so its background report lands in the log file.
            DetectAndLogGpuCapabilities();
        }
        catch (Exception)
        {
            // If logging initialization fails, continue without it
            // Can't log this since logging is failing
        }

        // Initialize core logging first so all catches are logged
        LoggerFactory.Instance = new UiLoggerAdapter(LoggingService.Instance);
        // Runs even when file logging failed; output then goes only to the original console.
        Console.WriteLine("[App] Core logging initialized");

        // Initialize error reporting
        _errorReportingService = new ErrorReportingService();

        // Register global exception handlers
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        // Dispatcher exceptions are the ones raised on the UI thread; the AppDomain handler covers
        // the rest, and the scheduler handler covers faulted tasks nobody awaited.
        DispatcherUnhandledException += App_DispatcherUnhandledException;
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

        // Hidden diagnostic hook to trigger the error-reporting flow without
        // crashing. Invoke with `BelbeToMD.exe --test-error-report` only.
        if (e.Args?.Any(a => string.Equals(a, "--test-error-report", StringComparison.OrdinalIgnoreCase)) == true)
        {
            // Fire-and-forget: the returned task is discarded, so startup does not wait for the
            // report.
            _ = _errorReportingService?.HandleExceptionAsync(
                new System.Exception("Test crash: synthetic exception for error reporting"),
                "--test-error-report");
            return; // don't open windows or download models on the diagnostic invocation
        }

        var mainWindow = new MainWindow();

        // Load file(s) from command line arguments if present
        if (e.Args is { Length: > 0 } args)
        {
            // Blank entries and anything starting with "--" are dropped, so switches such as the
            // diagnostic flag are never treated as file paths.
            var filePaths = args
                .Where(a => !string.IsNullOrWhiteSpace(a) && !a.StartsWith("--", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (filePaths.Length > 0)
            {
                // Files are handed over before Show, so the window opens with them already
                // requested.
                mainWindow.LoadFilesFromCommandLine(filePaths);
            }
        }

        mainWindow.Show();

        // FilesReceived may be raised off the UI thread; Dispatcher.Invoke runs the handler on the
        // window's thread, which WPF requires for touching the window.
        _singleInstance.FilesReceived += files =>
        {
            mainWindow.Dispatcher.Invoke(() =>
            {
                // An empty list still reaches BringToFront, so a second launch without files only
                // focuses the existing window.
                if (files.Length > 0) mainWindow.LoadFilesFromCommandLine(files);
                mainWindow.BringToFront();
            });
        };

        // Show model download prompt after main window is visible
        mainWindow.Dispatcher.InvokeAsync(
            () => ShowAiModelDownloadPromptIfNeeded(),
            System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Queued at ApplicationIdle priority, so it runs only after the main window has finished its
    /// pending layout and render work.
    /// </summary>
    private static void ShowAiModelDownloadPromptIfNeeded()
    {
        try
        {
            // A null license manager counts as not offline.
            if (App.LicenseManager?.IsEnterpriseOfflineMode ?? false)
                return;
            if (!BelbeTo.UI.WPF.Views.AiModelDownloadPromptWindow.ShouldPrompt())
                return;

            var dialog = new BelbeTo.UI.WPF.Views.AiModelDownloadPromptWindow
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            // Modal on top of the main window; the idle callback stays here until the prompt
            // closes.
            dialog.ShowDialog();
        }
        catch
        {
            // Never block startup over a non-critical prompt.
        }
    }

    private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject may be a non-Exception object, so it is replaced with a generic
        // Exception so reporting always has one.
        var exception = e.ExceptionObject as Exception ?? new Exception("Unknown unhandled exception");
        // Blocks until the report completes, because the process may end right after this handler
        // returns.
        _errorReportingService?
            .HandleExceptionAsync(exception, "AppDomain.CurrentDomain.UnhandledException")
            .GetAwaiter().GetResult();
    }

    private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking the exception handled keeps the app running. The report runs on the thread pool,
        // so the dispatcher is not blocked and a failure in reporting cannot re-enter this
        // handler.
        e.Handled = true;
        var exception = e.Exception;
        // Copied to a local before the task starts, so the lambda uses the service as it was when
        // the exception occurred.
        var svc = _errorReportingService;
        System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                if (svc is not null)
                    await svc.HandleExceptionAsync(exception, "DispatcherUnhandledException").ConfigureAwait(false);
            }
            catch
            {
                // Never rethrow from the error-reporting path.
            }
        });
    }

    private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
        try
        {
            _errorReportingService?
                .HandleExceptionAsync(e.Exception, "UnobservedTaskException")
                .GetAwaiter().GetResult();
        }
        finally
        {
            // In finally, so the exception is marked observed even if reporting throws.
            e.SetObserved();
        }
    }

    /// <summary>Detects GPU capabilities and logs results at startup (runs in background).</summary>
    private void DetectAndLogGpuCapabilities()
    {
        // Runs on the thread pool and returns at once, so startup never waits for detection.
        _ = Task.Run(async () =>
        {
            try
            {
                var detector = new GpuCapabilityDetector();
                var capabilities = await detector.DetectCapabilitiesAsync();

                // Log results to console (which goes to console_*.log in Logs folder)
                Console.WriteLine($"[App] ═══════════════════════════════════════════════════════════");
                Console.WriteLine($"[App] GPU Detection Results");
                Console.WriteLine($"[App] ─────────────────────────────────────────────────────────────");

                // An empty GPU list prints "No GPUs detected" and skips the primary-GPU line.
                if (capabilities.AllGpus.Count > 0)
                {
                    Console.WriteLine($"[App] Detected {capabilities.AllGpus.Count} GPU(s):");
                    foreach (var gpu in capabilities.AllGpus)
                    {
                        var gpuType = gpu.IsDiscrete ? "Discrete" : "Integrated";
                        Console.WriteLine($"[App]   • {gpu.Vendor} {gpu.Name} ({gpuType})");
                        if (!string.IsNullOrEmpty(gpu.DriverVersion))
                        {
                            Console.WriteLine($"[App]     Driver: {gpu.DriverVersion}");
                        }
                    }
                    Console.WriteLine();
                    Console.WriteLine($"[App] Primary GPU: {capabilities.GpuVendor} {capabilities.GpuName}");
                }
                else
                {
                    Console.WriteLine($"[App] No GPUs detected");
                }

                Console.WriteLine();
                Console.WriteLine($"[App] Acceleration Support:");
                Console.WriteLine($"[App]   CUDA (NVIDIA)  : {(capabilities.CudaAvailable ? "✓ Available" : "✗ Not available")}");
                Console.WriteLine($"[App]   DirectML (All) : {(capabilities.DirectMLAvailable ? "✓ Available" : "✗ Not available")}");
                Console.WriteLine($"[App]   ROCm (AMD)     : {(capabilities.ROCmAvailable ? "✓ Available" : "✗ Not available")}");
                Console.WriteLine();
                Console.WriteLine($"[App] Recommended Backend: {capabilities.RecommendedProvider.ToUpperInvariant()}");
                if (capabilities.HasGpuAcceleration)
                {
                    Console.WriteLine($"[App] AI Diagram Generation: GPU-Accelerated (3-10x faster)");
                }
                else
                {
                    Console.WriteLine($"[App] AI Diagram Generation: CPU-Only Mode");
                }
                Console.WriteLine($"[App] ═══════════════════════════════════════════════════════════");
                Console.WriteLine();
            }
            catch (Exception ex)
            {
                // Any detection failure becomes one log line; the app keeps running.
                Console.WriteLine($"[App] GPU detection failed: {ex.Message}");
                // Continue without GPU info - not critical to application startup
            }
        });
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Console.WriteLine($"[App] BelbeToMD shutting down at {DateTime.Now}");

        // The shutdown message and converter cleanup run before the log writer is closed, so any
        // console output they produce still reaches the file.
        MarkdownToDocxConverter.CleanupSharedResources();
        _consoleLogWriter?.Flush();
        _consoleLogWriter?.Close();
        _consoleLogWriter?.Dispose();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}

/// <summary>TextWriter that writes output to multiple destinations (e.g., console and file).</summary>
public class MultiTextWriter : TextWriter
{
    private readonly TextWriter[] _writers;

    public MultiTextWriter(params TextWriter[] writers)
    {
        _writers = writers;
    }

    /// <summary>
    /// Reports UTF-8 whatever encodings the target writers actually use.
    /// </summary>
    public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;

    /// <summary>
    /// Overloads not overridden here fall back through TextWriter to Write(char), so every write
    /// still reaches each target.
    /// </summary>
    public override void Write(char value)
    {
        foreach (var writer in _writers)
            writer.Write(value);
    }

    public override void Write(string? value)
    {
        foreach (var writer in _writers)
            writer.Write(value);
    }

    /// <summary>
    /// Each target gets WriteLine itself, so each one writes its own newline.
    /// </summary>
    public override void WriteLine(string? value)
    {
        foreach (var writer in _writers)
            writer.WriteLine(value);
    }

    public override void Flush()
    {
        foreach (var writer in _writers)
            writer.Flush();
    }

    /// <summary>
    /// Only flushes the targets and leaves them open; their owners close them, as OnExit does for
    /// the log file.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            foreach (var writer in _writers)
                writer.Flush();
        }
        base.Dispose(disposing);
    }
}
