/*
 * Runs or adopts a local API process for the WPF client. StartAsync first checks for any live
 * process with the API's name or a passing /v1/health probe and attaches to it. Otherwise it picks
 * a free loopback port, writes api-host.json under LocalApplicationData, launches the executable
 * and polls health until it answers or gives up. StopAsync kills the owned process tree and then
 * every process with the API's name, with one retry pass after a short pause. _gate guards
 * _process and _attachedWithoutChild, which, together with a machine-wide process scan, decide
 * IsRunning. The lazily created Shared instance ignores Dispose and is stopped only through
 * ShutdownShared.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelbeTo.UI.WPF.Services;

/// <summary>
/// Starts, stops, and monitors the optional local BelbeTo.Api process.
/// </summary>
public sealed class LocalApiProcessHost : IDisposable
{
    /// <summary>
    /// Shared instance rooted on the WPF process when the embedded host toggle is active. Callers may dispose the returned reference;
    /// disposal is a no-op for this instance. Call <see cref="ShutdownShared"/> on application exit.
    /// </summary>
    public static LocalApiProcessHost Shared => SharedInstance.Value;

    /// <summary>
    /// This five-second timeout is only an outer bound, because IsHealthOkAsync cancels each probe
    /// after two seconds, so the shorter limit governs health checks.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Guards _process and _attachedWithoutChild so IsRunning, refresh, start and stop always read
    /// and write the pair together.
    /// </summary>
    private readonly object _gate = new();
    private Process? _process;
    /// <summary>
    /// True when the host treats an API it did not launch, found by process name or health probe,
    /// as running. It is cleared whenever a child is launched or everything is stopped.
    /// </summary>
    private bool _attachedWithoutChild;
    private bool _disposed;

    /// <summary>
    /// Raised when the host transitions into or out of a running state (owned process start/stop, health probe change, or port rotation).
    /// Handlers marshal to the UI thread as needed.
    /// </summary>
    public event EventHandler? RunningStateChanged;

    /// <summary>
    /// Lazy's default mode is thread-safe, so concurrent first reads of Shared receive the same
    /// instance.
    /// </summary>
    private static readonly Lazy<LocalApiProcessHost> SharedInstance = new(() => new LocalApiProcessHost());

    /// <summary>
    /// Whether the embedded API host is considered running.
    /// </summary>
    public bool IsRunning
    {
        get
        {
            lock (_gate)
            {
                // A live owned child counts as running without a process scan.
                if (_process is { HasExited: false })
                    return true;

                if (_attachedWithoutChild)
                    return true;
            }

            // Otherwise it scans the whole machine by process name, outside the lock, so an API
            // started by anything else still reports as running.
            return GetRunningApiProcessIds().Count > 0;
        }
    }

    /// <summary>
    /// Base URL of the embedded API, built from the configured host name, port and scheme.
    /// </summary>
    public string? BaseUrl { get; private set; }

    /// <summary>
    /// Last failure message for diagnostics UI.
    /// </summary>
    public string? LastError { get; private set; }

    /// <summary>
    /// Re-checks process and health (e.g. after moving this host between shared and per-window owned instances).
    /// </summary>
    public async Task<bool> RefreshRunningStateAsync(
        string? hostName = null,
        int port = 8787,
        bool useHttps = false,
        bool raiseEvent = true,
        CancellationToken cancellationToken = default)
    {
        // Normalises the arguments the same way StartAsync does: a blank host becomes localhost
        // and a non-positive port becomes 8787.
        LocalApiHostSettings settings = new()
        {
            HostName = string.IsNullOrWhiteSpace(hostName) ? "localhost" : hostName.Trim(),
            Port = port > 0 ? port : 8787,
            UseHttps = useHttps
        };

        string baseUrl = BuildBaseUrl(settings);
        string healthBase = BuildLoopbackHealthBaseUrl(settings);

        // The process scan and the probes run before the lock is taken, because C# does not allow
        // await inside a lock statement.
        bool processRunning = GetRunningApiProcessIds().Count > 0;
        bool healthAtLoopback = await IsHealthOkAsync(healthBase, cancellationToken).ConfigureAwait(false);
        bool healthAtHost = healthAtLoopback || await IsHealthOkAsync(baseUrl, cancellationToken).ConfigureAwait(false);

        lock (_gate)
        {
            // When the owned child is alive, an existing BaseUrl is kept, since it may carry the
            // port chosen at start, and is only filled when empty.
            if (_process is { HasExited: false })
            {
                _attachedWithoutChild = false;

                if (string.IsNullOrWhiteSpace(BaseUrl))
                    BaseUrl = baseUrl;
            }
            else if (processRunning || healthAtHost)
            {
                // A process or health answer exists that this instance did not launch, so the host
                // adopts it and points BaseUrl at the requested settings.
                _attachedWithoutChild = true;
                BaseUrl = baseUrl;
            }
            else
            {
                _attachedWithoutChild = false;

                // Nothing was found, so BaseUrl is cleared and callers stop targeting a dead
                // endpoint.
                if (_process is null || _process.HasExited)
                    BaseUrl = null;
            }
        }

        // The event fires even when nothing changed; passing raiseEvent false avoids needless UI
        // refreshes.
        if (raiseEvent)
            RaiseRunningStateChanged();

        // IsRunning re-reads the fields and may rescan, so it can differ from the snapshot above
        // if a process exits in between.
        return IsRunning;
    }

    /// <summary>
    /// Starts BelbeTo.Api.exe with api-host.json when the executable can be located.
    /// </summary>
    public async Task<bool> StartAsync(LocalApiHostSettings settings, CancellationToken cancellationToken = default)
    {
        LastError = null;

        // settings is changed in place, so after the call the caller sees the host name and port
        // actually used, including a replacement port.
        int preferredPort = settings.Port > 0 ? settings.Port : 8787;
        settings.Port = preferredPort;

        if (string.IsNullOrWhiteSpace(settings.HostName))
            settings.HostName = "localhost";

        // When something is already running, whether found by process scan or by health probe,
        // this returns true without launching. The process scan does not check ports.
        if (await RefreshRunningStateAsync(settings.HostName, settings.Port, settings.UseHttps, raiseEvent: true, cancellationToken)
            .ConfigureAwait(false))
        {
            return true;
        }

        try
        {
            string listeningAddress = BuildBaseUrl(settings);

            // Guarantees a non-null key is written to the config file.
            settings.ApiKey ??= string.Empty;

            // Attach to an API that already answers at the advertised host base URL.
            if (await IsHealthOkAsync(listeningAddress, cancellationToken).ConfigureAwait(false))
            {
                lock (_gate)
                {
                    _attachedWithoutChild = true;
                }

                BaseUrl = listeningAddress;
                RaiseRunningStateChanged();
                return true;
            }

            // If the port cannot be bound on loopback, the search moves upward. For example, with
            // 8787 busy and 8788 free, Port becomes 8788, and that value is written to the config
            // and used for BaseUrl.
            if (settings.Port <= 0 || !IsPortFree(settings.Port))
            {
                settings.Port = FindFreePort(preferredPort > 0 ? preferredPort : 8787);
            }

            // The config must exist before launch so the new process reads the chosen port and
            // settings.
            WriteApiHostJson(settings);

            // Looks next to the application first, then in Debug and Release build output folders
            // four directories up; null means none exists.
            string? apiExe = ResolveApiExecutablePath();

            if (string.IsNullOrWhiteSpace(apiExe) || !File.Exists(apiExe))
            {
                LastError = "BelbeTo.Api.exe was not found next to the application.";
                return false;
            }

            // Do not redirect stdout/stderr here: unread pipes can deadlock Kestrel,
            // and Kill(true) then cannot reliably terminate the API tree (orphan :8787).
            ProcessStartInfo startInfo = new()
            {
                FileName = apiExe,
                WorkingDirectory = Path.GetDirectoryName(apiExe) ?? AppContext.BaseDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = false,
                RedirectStandardError = false,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            lock (_gate)
            {
                _attachedWithoutChild = false;
                // Both fields change together under _gate, so readers never see the attach flag
                // set alongside a new child.
                _process = Process.Start(startInfo);
            }

            if (_process is null)
            {
                LastError = "Failed to start BelbeTo.Api.exe.";
                return false;
            }

            // Each WaitForHealthAsync call makes up to 20 probes with 500 ms pauses, and each
            // probe may take up to 2 s, so two failing waits can last far longer than 20 s.
            string healthAddress = BuildLoopbackHealthBaseUrl(settings);
            BaseUrl = BuildBaseUrl(settings);

            bool healthy = await WaitForHealthAsync(healthAddress, cancellationToken).ConfigureAwait(false);
            if (!healthy)
            {
                healthy = await WaitForHealthAsync(BaseUrl, cancellationToken).ConfigureAwait(false);
            }

            if (!healthy)
            {
                bool processExited;
                try
                {
                    // HasExited can throw when the handle is no longer usable; that case is
                    // treated as exited.
                    processExited = _process.HasExited;
                }
                catch
                {
                    processExited = true;
                }

                LastError = processExited
                    ? "BelbeTo.Api.exe exited before becoming healthy. Check that port is free and api-host.json is valid."
                    : $"API process started (PID {_process.Id}) but health check did not succeed at {healthAddress} or {BaseUrl}.";
                // StopAsync resets LastError, so the start message is saved first and then
                // prefixed to any stop errors.
                string? startError = LastError;
                await StopAsync().ConfigureAwait(false);
                LastError = string.IsNullOrEmpty(LastError) ? startError : startError + " " + LastError;
                return false;
            }

            RaiseRunningStateChanged();
            return true;
        }
        catch (Exception ex)
        {
            // Cancellation also lands here instead of propagating: any launched process is
            // stopped, and false is returned with the combined message.
            string? startError = ex.Message;
            await StopAsync().ConfigureAwait(false);
            LastError = string.IsNullOrEmpty(LastError) ? startError : startError + " " + LastError;
            return false;
        }
    }

    /// <summary>
    /// Stops the embedded API process tree started by this host.
    /// </summary>
    public async Task<bool> StopAsync()
    {
        LastError = null;
        List<string> stopErrors = [];

        try
        {
            Process? owned = null;
            // The lock takes the child and clears both flags first, so IsRunning stops reporting
            // the owned process while the kill is still running.
            lock (_gate)
            {
                owned = _process;
                _process = null;
                _attachedWithoutChild = false;
            }

            // Kill and WaitForExit block, so they run on the thread pool rather than on the
            // awaiting caller's thread.
            await Task.Run(() =>
            {
                if (owned is not null)
                {
                    try
                    {
                        if (!owned.HasExited)
                        {
                            // Killing the whole tree also ends any processes the API itself
                            // spawned.
                            owned.Kill(entireProcessTree: true);

                            if (!owned.WaitForExit(5000))
                            {
                                stopErrors.Add("Owned API process (PID " + SafePid(owned) + ") did not exit within 5 seconds.");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        stopErrors.Add("Failed to stop owned API process: " + ex.Message);
                    }
                    finally
                    {
                        try
                        {
                            owned.Dispose();
                        }
                        catch
                        {
                            // Ignore double-dispose.
                        }
                    }
                }

                // This runs even without an owned child, so an attached API that was started
                // elsewhere is terminated too.
                KillAllApiProcesses(stopErrors);
            }).ConfigureAwait(false);

            // The short pause gives exited processes time to leave the process list before the
            // rescan.
            await Task.Delay(200).ConfigureAwait(false);

            // One extra pass if the API process was detached from our Process handle (e.g. child re-spawned).
            if (GetRunningApiProcessIds().Count > 0)
            {
                await Task.Run(() => KillAllApiProcesses(stopErrors)).ConfigureAwait(false);
                await Task.Delay(200).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            stopErrors.Add(ex.Message);
        }

        // BaseUrl is cleared whatever the outcome.
        BaseUrl = null;

        List<int> pids = GetRunningApiProcessIds();
        bool noApiProcessLeft = pids.Count == 0;

        if (!noApiProcessLeft)
        {
            // For example, two survivors and no errors give a message listing "PID: 1234, 5678"
            // followed by "Stop did not terminate the process."
            LastError = "BelbeTo.Api is still running (PID: " + string.Join(", ", pids) + "). "
                + (stopErrors.Count > 0
                    ? string.Join(" ", stopErrors)
                    : "Stop did not terminate the process.");
        }
        else if (stopErrors.Count > 0)
        {
            LastError = string.Join(" ", stopErrors);
        }

        RaiseRunningStateChanged();
        // Returns true only when no process with the API's name remains, not merely when the owned
        // child ended.
        return noApiProcessLeft;
    }

    /// <summary>
    /// Kills every process named BelbeTo.Api on the machine, whoever started it; each failure is
    /// appended to stopErrors instead of aborting the loop.
    /// </summary>
    private static void KillAllApiProcesses(List<string> stopErrors)
    {
        foreach (Process orphan in Process.GetProcessesByName("BelbeTo.Api"))
        {
            try
            {
                if (!orphan.HasExited)
                {
                    orphan.Kill(entireProcessTree: true);
                    if (!orphan.WaitForExit(8000))
                    {
                        stopErrors.Add($"API process PID {orphan.Id} did not exit within 8 seconds.");
                    }
                }
            }
            catch (Exception ex)
            {
                // SafePid is used because reading Id can throw once the process is gone.
                stopErrors.Add("Failed to stop API PID " + SafePid(orphan) + ": " + ex.Message);
            }
            finally
            {
                try
                {
                    orphan.Dispose();
                }
                catch
                {
                    // Ignore.
                }
            }
        }
    }

    /// <summary>
    /// Returns the PIDs of live processes with the API's name; each handle is disposed after it is
    /// read, and processes that vanish mid-scan are skipped.
    /// </summary>
    private static List<int> GetRunningApiProcessIds()
    {
        List<int> ids = [];
        foreach (Process orphan in Process.GetProcessesByName("BelbeTo.Api"))
        {
            try
            {
                if (!orphan.HasExited)
                {
                    ids.Add(orphan.Id);
                }
            }
            catch
            {
                // Process may exit during enumeration.
            }
            finally
            {
                try
                {
                    orphan.Dispose();
                }
                catch
                {
                    // Ignore.
                }
            }
        }

        return ids;
    }

    /// <summary>
    /// Returns "?" when Id cannot be read, so error text can still be built.
    /// </summary>
    private static string SafePid(Process process)
    {
        try
        {
            return process.Id.ToString();
        }
        catch
        {
            return "?";
        }
    }

    /// <summary>
    /// Invoked on whichever thread calls it, often a thread-pool thread after
    /// ConfigureAwait(false), which is why handlers must marshal to the UI thread.
    /// </summary>
    private void RaiseRunningStateChanged() =>
        RunningStateChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Finds a free TCP port starting at the preferred value.
    /// </summary>
    public static int FindFreePort(int preferredStart)
    {
        // Tries preferredStart through preferredStart+49 on loopback; for example, 8787 covers
        // 8787 to 8836. Each port is released again, so it is only known to have been free when it
        // was probed.
        for (int port = preferredStart; port < preferredStart + 50; port++)
        {
            try
            {
                TcpListener listener = new(IPAddress.Loopback, port);
                listener.Start();
                listener.Stop();
                return port;
            }
            catch
            {
                // Port in use.
            }
        }

        // If all 50 are taken, binding port 0 makes the OS assign an ephemeral port, which is read
        // back from LocalEndpoint.
        TcpListener fallback = new(IPAddress.Loopback, 0);
        fallback.Start();
        int assigned = ((IPEndPoint)fallback.LocalEndpoint).Port;
        fallback.Stop();

        return assigned;
    }

    /// <summary>
    /// Writes api-host.json to LocalAppData\BelbeToMD for the API process.
    /// </summary>
    public static void WriteApiHostJson(LocalApiHostSettings settings)
    {
        // Same LocalApplicationData subfolder that also holds the log directory.
        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BelbeToMD");

        Directory.CreateDirectory(folder);

        string path = Path.Combine(folder, "api-host.json");

        // All values sit under one ApiHost section. Null arrays become empty JSON arrays, and null
        // BindAddress or ApiKey become empty strings, while DefaultOutputDirectory may be written
        // as null.
        JObject root = new()
        {
            ["ApiHost"] = new JObject
            {
                ["HostName"] = settings.HostName,
                ["BindAddress"] = settings.BindAddress ?? string.Empty,
                ["Port"] = settings.Port,
                ["BindMode"] = settings.BindMode,
                ["ClientAllowlist"] = new JArray(settings.ClientAllowlist ?? []),
                ["UseHttps"] = settings.UseHttps,
                ["ApiKey"] = settings.ApiKey ?? string.Empty,
                ["RequireApiKey"] = settings.RequireApiKey,
                ["DefaultStyleName"] = settings.DefaultStyleName,
                ["DefaultDiagramContext"] = settings.DefaultDiagramContext,
                ["DefaultOutputDirectory"] = settings.DefaultOutputDirectory,
                ["DefaultExportPdf"] = settings.DefaultExportPdf,
                ["DefaultOverwrite"] = settings.DefaultOverwrite,
                ["DefaultFollowLinks"] = settings.DefaultFollowLinks,
                ["DefaultCaptureBrandingOnTrain"] = settings.DefaultCaptureBrandingOnTrain,
                ["MaxFormatJobs"] = settings.MaxFormatJobs,
                ["MaxBatchFiles"] = settings.MaxBatchFiles,
                ["AllowedPathRoots"] = new JArray(settings.AllowedPathRoots ?? [])
            }
        };

        LocalApiHostSettingsSync.WriteAtomic(path, root.ToString(Formatting.Indented));
    }

    /// <summary>
    /// Builds mcp.json content for MCP clients pointed at this embedded API.
    /// </summary>
    public static string BuildMcpConfigJson(string baseUrl, string apiKey, string? mcpExePath)
    {
        // A pure pass-through to IntegrationConfigWriter.
        return IntegrationConfigWriter.BuildMcpConfigJson(baseUrl, apiKey, mcpExePath);
    }

    private static string? ResolveApiExecutablePath()
    {
        string baseDir = AppContext.BaseDirectory;
        string[] candidates =
        [
            Path.Combine(baseDir, "BelbeTo.Api.exe"),
            Path.GetFullPath(Path.Combine(
                baseDir,
                "..", "..", "..", "..",
                "004_Api", "bin", "Debug", "net10.0", "BelbeTo.Api.exe")),
            Path.GetFullPath(Path.Combine(
                baseDir,
                "..", "..", "..", "..",
                "004_Api", "bin", "Release", "net10.0", "BelbeTo.Api.exe"))
        ];

        // Returns the first candidate that exists on disk, or null.
        return candidates.FirstOrDefault(File.Exists);
    }

    private static string BuildBaseUrl(LocalApiHostSettings settings)
    {
        string scheme = settings.UseHttps ? "https" : "http";
        string host = string.IsNullOrWhiteSpace(settings.HostName) ? "localhost" : settings.HostName.Trim();
        int port = settings.Port > 0 ? settings.Port : 8787;

        return $"{scheme}://{host}:{port}";
    }

    /// <summary>
    /// Same probe as FindFreePort: a port is free if a loopback listener can bind to it.
    /// </summary>
    private static bool IsPortFree(int port)
    {
        try
        {
            TcpListener listener = new(IPAddress.Loopback, port);
            listener.Start();
            listener.Stop();
            return true;
        }
        catch
        {
            return false;
        }
    }

    private async Task<bool> IsHealthOkAsync(string baseUrl, CancellationToken cancellationToken)
    {
        try
        {
            string url = baseUrl.TrimEnd('/') + "/v1/health";
            using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Each probe is capped at 2 s while still honouring the caller's token; any exception,
            // timeout or non-2xx status yields false.
            cts.CancelAfter(TimeSpan.FromSeconds(2));

            using HttpResponseMessage response = await _httpClient.GetAsync(url, cts.Token).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    private async Task<bool> WaitForHealthAsync(string baseUrl, CancellationToken cancellationToken)
    {
        // Poll up to ~10 seconds until /v1/health answers.
        for (int attempt = 0; attempt < 20; attempt++)
        {
            // Cancellation throws here and in Task.Delay, unlike IsHealthOkAsync, which swallows
            // it.
            cancellationToken.ThrowIfCancellationRequested();

            if (await IsHealthOkAsync(baseUrl, cancellationToken).ConfigureAwait(false))
                return true;

            await Task.Delay(500, cancellationToken).ConfigureAwait(false);
        }

        return false;
    }

    private static string BuildLoopbackHealthBaseUrl(LocalApiHostSettings settings)
    {
        string scheme = settings.UseHttps ? "https" : "http";
        int port = settings.Port > 0 ? settings.Port : 8787;
        string loopback = IPAddress.Loopback.ToString();
        return string.Concat(scheme, "://", loopback, ":", port.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// IsValueCreated is checked before Value, so disposing another instance does not force the
    /// shared one to be created.
    /// </summary>
    public void Dispose()
    {
        // The shared embedded API host must survive window close; it is stopped via ShutdownShared.
        if (ReferenceEquals(this, SharedInstance.IsValueCreated ? SharedInstance.Value : null))
            return;

        // Later calls return here, so only the first call stops processes and disposes the client.
        if (_disposed)
            return;

        _disposed = true;

        try
        {
            // Blocks on StopAsync, which also kills API processes this instance did not start.
            StopAsync().GetAwaiter().GetResult();
        }
        catch
        {
            // ignore disposal errors
        }

        _httpClient.Dispose();
    }

    /// <summary>
    /// Stops the shared API host. Intended for application shutdown only.
    /// </summary>
    public static void ShutdownShared()
    {
        // There is nothing to stop if Shared was never read.
        if (!SharedInstance.IsValueCreated)
            return;

        try
        {
            // Blocks the calling thread until the kill and the retry pass finish.
            Shared.StopAsync().GetAwaiter().GetResult();
        }
        catch
        {
            // ignore shutdown errors
        }
    }
}

/// <summary>
/// Settings written to ApiHost JSON before starting the local API process.
/// </summary>
public sealed class LocalApiHostSettings
{
    public string HostName { get; set; } = "localhost";

    public string BindAddress { get; set; } = string.Empty;

    public string BindMode { get; set; } = "Loopback";

    /// <summary>
    /// 0 means unset; StartAsync and the URL builders replace non-positive values with 8787.
    /// </summary>
    public int Port { get; set; }

    public string[]? ClientAllowlist { get; set; }

    public bool UseHttps { get; set; }

    /// <summary>
    /// StartAsync ensures this is non-null before it is written.
    /// </summary>
    public string ApiKey { get; set; } = string.Empty;

    public bool RequireApiKey { get; set; }

    public string DefaultStyleName { get; set; } = "Standard";

    public string DefaultDiagramContext { get; set; } = "TechnicalSoftware";

    public string? DefaultOutputDirectory { get; set; }

    public bool DefaultExportPdf { get; set; }

    public bool DefaultOverwrite { get; set; } = true;

    public bool DefaultFollowLinks { get; set; } = true;

    public bool DefaultCaptureBrandingOnTrain { get; set; } = true;

    public int MaxFormatJobs { get; set; }

    public int MaxBatchFiles { get; set; }

    public string[]? AllowedPathRoots { get; set; }
}
