/*
 * Runs a local HTTP server that offers document formatting as REST endpoints under /v1 and as MCP
 * tools under /mcp, both on one Kestrel listener. Startup follows a fixed order: load an optional
 * per-user api-host.json, bind ApiHostOptions, refuse to run without a paid license (exit code 3)
 * or when the network policy throws (exit code 2), register the already-built services as
 * singletons, then pin the listener to a private address. One middleware checks the client
 * allowlist and the optional X-Api-Key on every request before routing, and logs its timing.
 * Format and training endpoints run their work through the shared FormatJobScheduler and map
 * response codes and scheduler exceptions to HTTP status codes.
 */
using ModelContextProtocol.Protocol;
using Microsoft.AspNetCore.Http.Json;
using BelbeTo.Api.Configuration;
using BelbeTo.Api.Mcp;
using BelbeTo.Api.Models;
using BelbeTo.Api.Services;
using BelbeTo.Core.Conversion;
using BelbeTo.Core.Diagrams;
using BelbeTo.Core.Services;
using BelbeTo.Core.Services.Licensing;
using BelbeTo.Core.Services.Networking;
using System.Diagnostics;
using System.Net;

public class Program
{
    /// <summary>
    /// The "--hidden" flag is matched case-insensitively and hides the console before any startup
    /// work runs.
    /// </summary>
    private static async Task Main(string[] args)
    {
        if (args.Contains("--hidden", StringComparer.OrdinalIgnoreCase))
        {
            NativeConsole.HideIfPresent();
        }

        // Anything that escapes RunAsync lands here and sets exit code 1. That includes the
        // bind-address refusal thrown by ConfigureBindAddress and the rethrown MCP registration
        // failure. The license and network-policy refusals set codes 3 and 2 and then return
        // normally, so this catch never overwrites them.
        try
        {
            await RunAsync(args).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            ApiAppLog.Fatal("BelbeTo.Api", "BelbeTo.Api terminated with an unhandled exception during startup or run.", ex);
            Console.Error.WriteLine("BelbeToMD API fatal: " + ex);
            Environment.ExitCode = 1;
        }
    }

    /// <summary>
    /// The order of steps matters. Options must be fully bound before the license and network
    /// policy are checked. The license and policy must pass before any service or listener exists.
    /// ConfigureBindAddress must run before Build. The call only returns once the host has stopped,
    /// because app.Run blocks.
    /// </summary>
    internal static async Task RunAsync(string[] args)
    {
        ApiAppLog.Info("BelbeTo.Api", $"Process starting PID={Environment.ProcessId} BaseDir={AppContext.BaseDirectory}");

        var builder = WebApplication.CreateBuilder(args);

        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // This is the per-user local application data folder, for example
        // %LOCALAPPDATA%\BelbeToMD\api-host.json on Windows. The same path is later handed to the
        // live settings provider.
        var apiHostJson = Path.Combine(localAppData, "BelbeToMD", "api-host.json");
        if (File.Exists(apiHostJson))
        {
            // The file is added after the builder's default sources, so its keys override
            // appsettings values. It is only added when it exists at startup, and with
            // reloadOnChange off, this configuration is read once.
            builder.Configuration.AddJsonFile(apiHostJson, optional: true, reloadOnChange: false);
            ApiAppLog.Info("BelbeTo.Api", "Loaded api-host.json from " + apiHostJson);
        }
        else
        {
            ApiAppLog.Warn("BelbeTo.Api", "api-host.json not found at " + apiHostJson + "; using appsettings defaults.");
        }

        builder.Services.Configure<JsonOptions>(options =>
        {
            // Makes minimal-API JSON bodies, including ProblemDto and the response DTOs, use
            // camelCase property names.
            options.SerializerOptions.PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase;
        });

        var hostOptions = new ApiHostOptions();
        // Binding happens three times so that keys inside the ApiHost section win over same-named
        // keys at the configuration root. The root bind at the next step would overwrite values
        // from the first section bind, so the section is bound again afterwards when it exists. If
        // there is no ApiHost section, only root-level keys apply.
        builder.Configuration.GetSection("ApiHost").Bind(hostOptions);
        builder.Configuration.Bind(hostOptions);
        if (builder.Configuration.GetSection("ApiHost").Exists())
        {
            builder.Configuration.GetSection("ApiHost").Bind(hostOptions);
        }

        // Runs after all binding, so it sees the final configured concurrency values rather than
        // partial ones.
        hostOptions.ApplyAutoConcurrencyDefaults();

        var licenseService = new ApiLicenseService();
        // The license snapshot is refreshed once here, before anything reads Current. The license
        // check, the network policy and the Enterprise flag for live settings all use this
        // snapshot.
        await licenseService.RefreshAsync().ConfigureAwait(false);
        ApiAppLog.Info("BelbeTo.Api", $"License snapshot IsPaid={licenseService.Current.IsPaid} Tier={licenseService.Current.TierName} Licensed={licenseService.Current.IsLicensed}");
        // Refuses to start on an unpaid license before any service is registered or any port is
        // opened. Exit code 3 tells a launcher this case apart from a policy refusal (2) and a
        // crash (1).
        if (!licenseService.Current.IsPaid)
        {
            const string message = "BelbeToMD API refused to start: local REST API and MCP require a Pro or Enterprise license. Activate a license in BelbeToMD, then start the server again.";
            ApiAppLog.Error("BelbeTo.Api", message);
            Console.Error.WriteLine(message);
            Environment.ExitCode = 3;
            return;
        }

        try
        {
            // The policy receives the options and the license snapshot, and any exception it
            // throws is treated as a refusal to start. The log line that follows shows the port as
            // configured, which ConfigureBindAddress may still change from 0 or below to 8787.
            ApiNetworkPolicy.Apply(hostOptions, licenseService.Current);
            ApiAppLog.Info("BelbeTo.Api", $"Network policy applied BindMode={hostOptions.BindMode} Bind={hostOptions.ResolvedBindAddress} Port={hostOptions.Port} HostName={hostOptions.HostName}");
        }
        catch (Exception ex)
        {
            ApiAppLog.Error("BelbeTo.Api", "BelbeToMD API refused to start (network policy).", ex);
            Console.Error.WriteLine("BelbeToMD API refused to start: " + ex.Message);
            Environment.ExitCode = 2;
            return;
        }

        var formatService = new FormatProfileService(hostOptions.FormatsSystemPath, hostOptions.FormatsUserPath, null);
        var styleCatalog = new FormatProfileStyleCatalog(formatService);

        // Gets the same options object, style catalog and api-host.json path used above, plus
        // whether the license tier is Enterprise. This object is registered as IApiLiveSettings,
        // and its Dispose is called when the application stops.
        var liveSettings = new ApiLiveSettingsProvider(
            hostOptions,
            styleCatalog,
            licenseService.Current.Tier == LicenseType.Enterprise,
            apiHostJson);
        liveSettings.StartWatching();

        // These singletons are the exact instances built above, so the middleware and endpoints
        // share the options, license snapshot and live settings that startup checked. The types
        // registered only by type below are constructed by the container.
        builder.Services.AddSingleton(hostOptions);
        builder.Services.AddSingleton(licenseService);
        builder.Services.AddSingleton(formatService);
        builder.Services.AddSingleton<IStyleCatalog>(styleCatalog);
        builder.Services.AddSingleton<IApiLiveSettings>(liveSettings);
        builder.Services.AddSingleton<ApiDefaultsUpdater>();
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddSingleton<PathAllowlist>();
        builder.Services.AddSingleton<FormatJobScheduler>();
        builder.Services.AddSingleton<DocumentWorkService>();

        try
        {
            // Registers the MCP server with the HTTP transport, with tools taken from
            // BelbeToMcpTools. The endpoint itself is mapped at /mcp further down, after the
            // middleware.
            builder.Services
                .AddMcpServer(options =>
                {
                    options.ServerInfo = new Implementation
                    {
                        Name = "BelbeToMD",
                        Version = "2026.1.0"
                    };
                })
                .WithHttpTransport()
                .WithTools<BelbeToMcpTools>();

            ApiAppLog.Info("BelbeTo.Api.Mcp", "MCP server services registered (HTTP transport, tools from BelbeToMcpTools).");
        }
        catch (Exception ex)
        {
            ApiAppLog.Fatal("BelbeTo.Api.Mcp", "Failed to register MCP services. Ensure ModelContextProtocol.AspNetCore.dll is deployed beside BelbeTo.Api.exe.", ex);
            // Rethrows after logging, so Main records the failure with exit code 1 instead of
            // starting a REST-only host.
            throw;
        }

        // This has to happen before Build, because UseUrls only affects the WebHost while the
        // builder is still open.
        ConfigureBindAddress(builder, hostOptions);

        var app = builder.Build();

        ConcurrentJobLog.Startup(
            $"API host ready Host={hostOptions.HostName} Bind={hostOptions.ResolvedBindAddress} Port={hostOptions.Port} " +
            $"BindMode={hostOptions.BindMode} Tier={licenseService.Current.TierName} " +
            $"MaxFormatJobs={hostOptions.MaxFormatJobs} MaxQueueLength={hostOptions.MaxQueueLength} " +
            $"ProcessorCount={Environment.ProcessorCount} Licensed={licenseService.Current.IsLicensed}");

        // Registered before every Map call, so it runs for all routes, including /mcp. It returns
        // early with 403 or 401 without calling next, which means blocked requests never reach an
        // endpoint or the scheduler.
        app.Use(async (context, next) =>
        {
            var sw = Stopwatch.StartNew();
            var path = context.Request.Path.Value ?? string.Empty;
            var method = context.Request.Method;
            // The logger category is picked by path prefix. For example, "/v1/format" logs under
            // BelbeTo.Api.Rest, "/mcp" under BelbeTo.Api.Mcp, and "/" under BelbeTo.Api.
            // StartsWith also matches longer prefixes such as "/v1x".
            var isMcp = path.StartsWith("/mcp", StringComparison.OrdinalIgnoreCase);
            var isV1 = path.StartsWith("/v1", StringComparison.OrdinalIgnoreCase);
            var routeLogger = isMcp ? "BelbeTo.Api.Mcp" : isV1 ? "BelbeTo.Api.Rest" : "BelbeTo.Api";
            var remoteIpForLog = context.Connection.RemoteIpAddress?.ToString() ?? "-";
            ApiAppLog.Debug(routeLogger, $"{method} {path} begin Remote={remoteIpForLog}");

            var options = context.RequestServices.GetRequiredService<ApiHostOptions>();
            var liveSettings = context.RequestServices.GetRequiredService<IApiLiveSettings>();
            // Live settings are read on every request rather than captured at startup, so the
            // allowlist, RequireApiKey and ApiKey values come from whatever the provider currently
            // holds.
            var settings = liveSettings.Current;
            // Only a GET to /v1/health is exempt from the API key, and it is logged at Debug
            // instead of Info. A POST to the same path is not exempt.
            var isHealth = HttpMethods.IsGet(context.Request.Method) &&
                context.Request.Path.StartsWithSegments("/v1/health");
            var remoteIp = context.Connection.RemoteIpAddress;

            // In effect, a client is refused only when it has a known remote address, that address
            // is not loopback, and the address is not on the allowlist. Loopback clients pass
            // whatever the BindMode is, and a request with no remote address skips this check.
            if (remoteIp is not null &&
                !PrivateNetworkAccess.IsRemoteClientAllowed(remoteIp, settings.ClientAllowlist) &&
                !(PrivateNetworkAccess.IsLoopback(remoteIp) &&
                  string.Equals(options.BindMode, "Loopback", StringComparison.OrdinalIgnoreCase)))
            {
                if (!PrivateNetworkAccess.IsLoopback(remoteIp))
                {
                    ApiAppLog.Warn(routeLogger, $"{method} {path} rejected client_not_allowed Remote={remoteIpForLog}");
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    await context.Response.WriteAsJsonAsync(new ProblemDto
                    {
                        Success = false,
                        Code = "client_not_allowed",
                        Message = "Remote client address is not on the private-network allowlist."
                    }).ConfigureAwait(false);
                    return;
                }
            }

            // The key is enforced only when RequireApiKey is on and a non-blank key is configured.
            // A blank configured key disables the check even when RequireApiKey is true.
            if (!isHealth && settings.RequireApiKey && !string.IsNullOrWhiteSpace(settings.ApiKey))
            {
                // The comparison is ordinal and case-sensitive. A missing header, a blank header,
                // or any difference in case or characters all give the same 401 response.
                if (!context.Request.Headers.TryGetValue("X-Api-Key", out var key) ||
                    string.IsNullOrWhiteSpace(key) ||
                    !string.Equals(key.ToString(), settings.ApiKey, StringComparison.Ordinal))
                {
                    ApiAppLog.Warn(routeLogger, $"{method} {path} unauthorized (missing/invalid X-Api-Key) Remote={remoteIpForLog}");
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    await context.Response.WriteAsJsonAsync(new ProblemDto
                    {
                        Success = false,
                        Code = "unauthorized",
                        Message = "Missing or invalid X-Api-Key header."
                    }).ConfigureAwait(false);
                    return;
                }
            }

            // Downstream exceptions are logged with the elapsed time and then rethrown. Because of
            // the rethrow, the completion log below is skipped for failed requests.
            try
            {
                await next().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ApiAppLog.Error(routeLogger, $"{method} {path} unhandled exception after {sw.ElapsedMilliseconds}ms", ex);
                throw;
            }

            sw.Stop();
            if (!isHealth)
            {
                ApiAppLog.Info(routeLogger, $"{method} {path} status={context.Response.StatusCode} {sw.ElapsedMilliseconds}ms Remote={remoteIpForLog}");
            }
            else
            {
                ApiAppLog.Debug(routeLogger, $"{method} {path} status={context.Response.StatusCode} {sw.ElapsedMilliseconds}ms Remote={remoteIpForLog}");
            }
        });

        // Reports the license state and the scheduler's live counters of active jobs, queued jobs
        // and the concurrency limit, which lets a caller see load without sending work.
        app.MapGet("/v1/health", (ApiHostOptions options, ApiLicenseService license, FormatJobScheduler scheduler) =>
        {
            var versionInfo = ProductVersionResolver.Resolve(System.Reflection.Assembly.GetExecutingAssembly());
            return Results.Ok(new HealthResponse
            {
                Status = "ok",
                Product = "BelbeToMD",
                Version = ProductVersionResolver.FormatVersionWithBuild(versionInfo),
                Licensed = license.Current.IsLicensed,
                LicenseTier = license.Current.TierName,
                MermaidRender = true,
                AutoDiagrams = false,
                ActiveJobs = scheduler.ActiveJobs,
                QueuedJobs = scheduler.QueuedJobs,
                MaxFormatJobs = scheduler.MaxFormatJobs,
                HostName = options.HostName,
                Port = options.Port
            });
        });

        app.MapGet("/v1/styles", (DocumentWorkService work) =>
            Results.Ok(work.ListStyles()));

        app.MapGet("/v1/defaults", (DocumentWorkService work) =>
            Results.Ok(work.GetDefaults()));

        app.MapPut("/v1/defaults", (SetDefaultsRequest request, HttpContext httpContext, ApiDefaultsUpdater updater) =>
        {
            // The caller's remote address is passed to the updater together with the style name.
            // The updater's result supplies both the success payload and the status code for
            // failures.
            var result = updater.SetDefaultStyle(request.DefaultStyleName, httpContext.Connection.RemoteIpAddress);
            if (!result.Success)
            {
                return Results.Json(result.ToProblem(), statusCode: result.StatusCode);
            }

            return Results.Ok(result.Defaults);
        });

        app.MapPost("/v1/format", async (FormatRequest request, DocumentWorkService work, ApiLicenseService license, FormatJobScheduler scheduler, CancellationToken cancellationToken) =>
        {
            // One file is reserved against the license limit before the job is queued. A refusal
            // returns 403 with the limit's own code, and the scheduler is never called.
            if (!license.TryReserveFiles(1, out var _, out var limitError))
            {
                return Results.Json(new FormatResponse
                {
                    Success = false,
                    Code = limitError!.Code,
                    ErrorMessage = limitError.Message
                }, statusCode: StatusCodes.Status403Forbidden);
            }

            try
            {
                // The job kind and input path label the scheduled work, and a null path becomes an
                // empty label. Only queue-full and timeout exceptions are mapped here; any other
                // exception reaches the middleware's rethrow.
                var response = await scheduler.RunAsync("format_path", request.InputPath ?? string.Empty, ct =>
                    work.FormatPathAsync(request, license.Entitlements, ct), cancellationToken).ConfigureAwait(false);
                return FromResponse(response);
            }
            catch (QueueFullException queueFull)
            {
                // When the scheduler's queue is full, the response is 503 so the client can retry
                // later.
                return Results.Json(new ProblemDto { Success = false, Code = "queue_full", Message = queueFull.Message }, statusCode: StatusCodes.Status503ServiceUnavailable);
            }
            catch (TimeoutException timeout)
            {
                // When the job times out, the response is 504 to keep it apart from a queue
                // rejection.
                return Results.Json(new ProblemDto { Success = false, Code = "timeout", Message = timeout.Message }, statusCode: StatusCodes.Status504GatewayTimeout);
            }
        });

        app.MapPost("/v1/format/content", async (FormatContentRequest request, DocumentWorkService work, ApiLicenseService license, FormatJobScheduler scheduler, CancellationToken cancellationToken) =>
        {
            if (!license.TryReserveFiles(1, out var _, out var limitError))
            {
                return Results.Json(new FormatResponse
                {
                    Success = false,
                    Code = limitError!.Code,
                    ErrorMessage = limitError.Message
                }, statusCode: StatusCodes.Status403Forbidden);
            }

            try
            {
                var containsMermaid = FormatJobScheduler.ContainsMermaidFence(request.Markdown);
                // The label records only whether a Mermaid fence is present and the character
                // count, never the Markdown itself. For example, a 120-character input with a
                // fence gives "mermaid=1|chars=120", and a null Markdown gives
                // "mermaid=0|chars=0".
                var response = await scheduler.RunAsync("format_content", containsMermaid ? $"mermaid=1|chars={request.Markdown?.Length ?? 0}" : $"mermaid=0|chars={request.Markdown?.Length ?? 0}", ct =>
                    work.FormatContentAsync(request, license.Entitlements, ct), cancellationToken).ConfigureAwait(false);
                return FromResponse(response);
            }
            catch (QueueFullException queueFull)
            {
                return Results.Json(new ProblemDto { Success = false, Code = "queue_full", Message = queueFull.Message }, statusCode: StatusCodes.Status503ServiceUnavailable);
            }
            catch (TimeoutException timeout)
            {
                return Results.Json(new ProblemDto { Success = false, Code = "timeout", Message = timeout.Message }, statusCode: StatusCodes.Status504GatewayTimeout);
            }
        });

        app.MapPost("/v1/format/batch", async (
            FormatBatchRequest request,
            DocumentWorkService work,
            ApiLicenseService license,
            FormatJobScheduler scheduler,
            ApiHostOptions options,
            CancellationToken cancellationToken) =>
        {
            // Expansion resolves the batch's input files, its id and any free-tier warning against
            // the license before any work is queued.
            if (!work.TryExpandBatchInputs(
                request,
                license,
                out var inputPaths,
                out var batchId,
                out var batchError,
                out var freeTierWarning))
            {
                // If expansion fails without supplying its own error, a generic invalid_request is
                // returned, which FromBatchResponse maps to 400.
                return FromBatchResponse(batchError ?? new FormatBatchResponse
                {
                    Success = false,
                    Code = "invalid_request",
                    ErrorMessage = "Batch expansion failed."
                });
            }

            // These values only describe the batch in the warning and the final response. A blank
            // pattern is reported as "*.*", and a missing Recursive as false.
            var pattern = string.IsNullOrWhiteSpace(request.InputPattern) ? "*.*" : request.InputPattern.Trim();
            var recursive = request.Recursive ?? false;
            string resolvedDirectory;
            try
            {
                // GetFullPath throws on malformed or null input, so the raw directory string, or
                // an empty string, is reported instead. Expansion has already accepted the request
                // at this point.
                resolvedDirectory = Path.GetFullPath(request.InputDirectory!);
            }
            catch
            {
                resolvedDirectory = request.InputDirectory ?? string.Empty;
            }

            var batchStopwatch = Stopwatch.StartNew();
            // Caps how many batch items can be in the scheduler at once, at twice the job limit
            // but no more than half the queue length, with a floor of 4 on that half and 2
            // overall. For example, MaxFormatJobs=3 and MaxQueueLength=20 give Max(2, Min(6,
            // Max(4, 10))) = 6. MaxFormatJobs=4 and MaxQueueLength=6 give Min(8, 4) = 4.
            // MaxFormatJobs=0 gives the floor of 2.
            var inFlightCap = Math.Max(2, Math.Min(scheduler.MaxFormatJobs * 2, Math.Max(4, options.MaxQueueLength / 2)));
            // The first warning always summarises the match count, directory, pattern and
            // in-flight cap. A free-tier warning, when there is one, comes after it.
            var batchWarnings = new List<string>
            {
                $"Batch {batchId}: matched {inputPaths.Count} file(s) under {resolvedDirectory} pattern={pattern} recursive={recursive}. " +
                $"InFlightCap={inFlightCap}. Queue: DOCX+plainMD on CPU lane; Mermaid MD serial."
            };
            if (!string.IsNullOrWhiteSpace(freeTierWarning))
            {
                batchWarnings.Add(freeTierWarning!);
            }

            // The semaphore belongs to this request only and is disposed when the handler returns.
            // Its initial and maximum counts are both the cap, so each Release in
            // ProcessBatchFileAsync gives back exactly one slot.
            using var inFlight = new SemaphoreSlim(inFlightCap, inFlightCap);
            FormatResponse[] results;
            try
            {
                // A task is started for every file right away, and each one waits for a semaphore
                // slot. Results keep the order of inputPaths, because WhenAll returns them by task
                // index.
                var tasks = new Task<FormatResponse>[inputPaths.Count];
                for (var i = 0; i < inputPaths.Count; i++)
                {
                    var inputPath = inputPaths[i];
                    tasks[i] = ProcessBatchFileAsync(
                        work,
                        scheduler,
                        license,
                        request,
                        inputPath,
                        inFlight,
                        cancellationToken);
                }

                // Item failures come back as failed FormatResponse values rather than exceptions.
                // An exception can still escape here, though, if cancellation happens while a task
                // is waiting for a slot.
                results = await Task.WhenAll(tasks).ConfigureAwait(false);
            }
            finally
            {
                try
                {
                    // Runs whether the batch finished or threw. Its own errors are swallowed, so
                    // they never replace the batch outcome or the original exception.
                    MermaidCliRenderer.ShutdownWorkerAfterBatch();
                }
                catch
                {
                    // ignore
                }
            }

            batchStopwatch.Stop();
            // The batch response is built from the per-file results in input order, the total
            // elapsed time and the collected warnings. FromBatchResponse then chooses the status
            // code.
            return FromBatchResponse(DocumentWorkService.BuildBatchResponse(
                request,
                batchId,
                resolvedDirectory,
                pattern,
                recursive,
                results,
                batchStopwatch.ElapsedMilliseconds,
                batchWarnings));
        });

        app.MapPost("/v1/styles/train", async (TrainStyleRequest request, DocumentWorkService work, ApiLicenseService license, FormatJobScheduler scheduler, CancellationToken cancellationToken) =>
        {
            // Style training requires a paid tier but reserves no per-file quota, unlike the
            // format endpoints.
            if (!license.TryEnsurePaid(out var paidError))
            {
                return Results.Json(new TrainStyleResponse
                {
                    Success = false,
                    Code = paidError!.Code,
                    ErrorMessage = paidError.Message
                }, statusCode: StatusCodes.Status403Forbidden);
            }

            try
            {
                // The style name labels the scheduled job, and the job goes through the same queue
                // and concurrency limits as formatting.
                var response = await scheduler.RunAsync("train_style", request.StyleName ?? string.Empty, ct =>
                    work.TrainAsync(request, ct), cancellationToken).ConfigureAwait(false);
                return FromTrainResponse(response);
            }
            catch (QueueFullException queueFull)
            {
                return Results.Json(new ProblemDto { Success = false, Code = "queue_full", Message = queueFull.Message }, statusCode: StatusCodes.Status503ServiceUnavailable);
            }
            catch (TimeoutException timeout)
            {
                return Results.Json(new ProblemDto { Success = false, Code = "timeout", Message = timeout.Message }, statusCode: StatusCodes.Status504GatewayTimeout);
            }
        });

        // MCP is exposed exclusively over the streamable HTTP transport. We mount it on
        // the same Kestrel listener used by the REST API (default http://127.0.0.1:8787/mcp).
        // Remote clients must follow the same X-Api-Key + allowlist rules as the REST surface
        // because the catch-all HTTP middleware above runs for any path, including /mcp.
        app.MapMcp("/mcp");
        // The middleware's allowlist and API-key checks also cover this endpoint, because the
        // middleware was registered before any mapping.
        ApiAppLog.Info("BelbeTo.Api.Mcp", "Mapped streamable HTTP MCP endpoint at /mcp");

        // Runs when the host starts stopping. It disposes the live settings provider started at
        // startup, then releases the converter's shared resources.
        app.Lifetime.ApplicationStopping.Register(() =>
        {
            ApiAppLog.Info("BelbeTo.Api", "ApplicationStopping: cleaning shared converter resources.");
            liveSettings.Dispose();
            CleanupSharedApiResources();
        });

        // The banner shows the final port, because ConfigureBindAddress has already replaced 0 or
        // a negative value with 8787.
        var startupBanner = (
            $"BelbeToMD API listening. Host={hostOptions.HostName} Bind={hostOptions.ResolvedBindAddress} Port={hostOptions.Port} " +
            $"MCP=/mcp Tier={licenseService.Current.TierName} MaxFormatJobs={hostOptions.MaxFormatJobs} " +
            $"MaxQueue={hostOptions.MaxQueueLength} CPUs={Environment.ProcessorCount} " +
            $"Log={ApiAppLog.LogFilePath}"
        );
        ApiAppLog.Info("BelbeTo.Api", startupBanner);
        Console.WriteLine(startupBanner);

        // Blocks until shutdown. RunAsync, and through it Main, only completes after the
        // ApplicationStopping callback has run.
        app.Run();
    }

    /// <summary>
    /// Cleanup errors are swallowed, so the shutdown callback cannot throw.
    /// </summary>
    internal static void CleanupSharedApiResources()
    {
        try
        {
            MarkdownToDocxConverter.CleanupSharedResources();
        }
        catch
        {
            // Best-effort cleanup.
        }
    }

    /// <summary>
    /// Maps a failed FormatResponse to a status code by its Code. For example, "style_not_found"
    /// gives 404 and "path_not_allowed" gives 400. A code not listed, including a null one, gives
    /// 500. Successful responses are always 200 with the full body.
    /// </summary>
    internal static IResult FromResponse(FormatResponse response)
    {
        if (response.Success)
        {
            return Results.Ok(response);
        }

        var statusCode = response.Code switch
        {
            "not_found" => StatusCodes.Status404NotFound,
            "style_not_found" => StatusCodes.Status404NotFound,
            "conflict" => StatusCodes.Status409Conflict,
            "invalid_request" => StatusCodes.Status400BadRequest,
            "invalid_path" => StatusCodes.Status400BadRequest,
            "path_not_allowed" => StatusCodes.Status400BadRequest,
            "unsupported_type" => StatusCodes.Status400BadRequest,
            "free_tier_limit" => StatusCodes.Status403Forbidden,
            "license_required" => StatusCodes.Status403Forbidden,
            _ => StatusCodes.Status500InternalServerError
        };

        return Results.Json(response, statusCode: statusCode);
    }

    /// <summary>
    /// Waits for one of the batch's in-flight slots before handing the file to the scheduler. The
    /// slot is released in finally, even when the item fails.
    /// </summary>
    internal static async Task<FormatResponse> ProcessBatchFileAsync(
        DocumentWorkService work,
        FormatJobScheduler scheduler,
        ApiLicenseService license,
        FormatBatchRequest batchRequest,
        string inputPath,
        SemaphoreSlim inFlight,
        CancellationToken cancellationToken)
    {
        // If the token is cancelled during this wait, the exception is thrown before the try
        // block. In that case no slot is taken and none is released.
        await inFlight.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ExecuteBatchItemAsync(
                work,
                scheduler,
                license,
                batchRequest,
                inputPath,
                cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            inFlight.Release();
        }
    }

    internal static async Task<FormatResponse> ExecuteBatchItemAsync(
        DocumentWorkService work,
        FormatJobScheduler scheduler,
        ApiLicenseService license,
        FormatBatchRequest batchRequest,
        string inputPath,
        CancellationToken cancellationToken)
    {
        // Builds a single-file FormatRequest from the batch settings for this path. That lets
        // batch items use the same FormatPathAsync route as POST /v1/format.
        var single = DocumentWorkService.CreateFormatRequestForBatchFile(batchRequest, inputPath);
        try
        {
            // Uses the same job kind and path label as the single-file endpoint, so batch items
            // and single requests share one queue.
            return await scheduler.RunAsync(
                    "format_path",
                    inputPath,
                    ct => work.FormatPathAsync(single, license.Entitlements, ct),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (QueueFullException queueFull)
        {
            return new FormatResponse
            {
                Success = false,
                InputPath = inputPath,
                Code = "queue_full",
                ErrorMessage = queueFull.Message
            };
        }
        catch (TimeoutException timeout)
        {
            return new FormatResponse
            {
                Success = false,
                InputPath = inputPath,
                Code = "timeout",
                ErrorMessage = timeout.Message
            };
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // This filter only catches cancellation when the request token was cancelled. Any
            // other OperationCanceledException, such as one raised inside the work, falls through
            // to the batch_item_failed case below.
            return new FormatResponse
            {
                Success = false,
                InputPath = inputPath,
                Code = "cancelled",
                ErrorMessage = "Batch request was cancelled."
            };
        }
        catch (Exception ex)
        {
            // Every other failure is turned into a per-file result, so one bad file cannot fault
            // the whole Task.WhenAll.
            return new FormatResponse
            {
                Success = false,
                InputPath = inputPath,
                Code = "batch_item_failed",
                ErrorMessage = ex.Message
            };
        }
    }

    internal static IResult FromBatchResponse(FormatBatchResponse response)
    {
        if (response.Success)
        {
            return Results.Ok(response);
        }

        // Partial batches return HTTP 200 with the per-file results.
        if (response.PartialSuccess)
        {
            return Results.Ok(response);
        }

        // Only runs for batches with neither full nor partial success. An unknown code falls to
        // 500, the same as batch_failed.
        var statusCode = response.Code switch
        {
            "not_found" => StatusCodes.Status404NotFound,
            "style_not_found" => StatusCodes.Status404NotFound,
            "invalid_request" => StatusCodes.Status400BadRequest,
            "too_many_files" => StatusCodes.Status400BadRequest,
            "invalid_path" => StatusCodes.Status400BadRequest,
            "path_not_allowed" => StatusCodes.Status400BadRequest,
            "unsupported_type" => StatusCodes.Status400BadRequest,
            "free_tier_limit" => StatusCodes.Status403Forbidden,
            "license_required" => StatusCodes.Status403Forbidden,
            "batch_failed" => StatusCodes.Status500InternalServerError,
            _ => StatusCodes.Status500InternalServerError
        };

        return Results.Json(response, statusCode: statusCode);
    }

    internal static IResult FromTrainResponse(TrainStyleResponse response)
    {
        if (response.Success)
        {
            return Results.Ok(response);
        }

        // Uses a smaller mapping than FromResponse, and an unrecognised code, such as one saying a
        // style was not found, gives 500.
        var statusCode = response.Code switch
        {
            "not_found" => StatusCodes.Status404NotFound,
            "invalid_path" => StatusCodes.Status400BadRequest,
            "path_not_allowed" => StatusCodes.Status400BadRequest,
            "unsupported_type" => StatusCodes.Status400BadRequest,
            "invalid_request" => StatusCodes.Status400BadRequest,
            "license_required" => StatusCodes.Status403Forbidden,
            _ => StatusCodes.Status500InternalServerError
        };

        return Results.Json(response, statusCode: statusCode);
    }

    internal static void ConfigureBindAddress(WebApplicationBuilder builder, ApiHostOptions hostOptions)
    {
        // A port of 0 or below becomes 8787. The resolved port is written back to the options, so
        // the banner and /v1/health report the port actually in use.
        var port = hostOptions.Port <= 0 ? 8787 : hostOptions.Port;
        hostOptions.Port = port;
        var scheme = hostOptions.UseHttps ? "https" : "http";

        // A blank resolved address means loopback. Other values are trimmed before they are
        // validated.
        var bindAddress = string.IsNullOrWhiteSpace(hostOptions.ResolvedBindAddress)
            ? IPAddress.Loopback.ToString()
            : hostOptions.ResolvedBindAddress.Trim();

        // Refuses an all-interfaces token, any value that is not a literal IP address (host names
        // included), and any address that PrivateNetworkAccess does not accept. Because this runs
        // outside the network-policy try, the refusal reaches Main and sets exit code 1.
        if (PrivateNetworkAccess.IsAllInterfacesToken(bindAddress) ||
            !IPAddress.TryParse(bindAddress, out var parsedBind) ||
            !PrivateNetworkAccess.IsAllowedBindOrPeerAddress(parsedBind))
        {
            throw new InvalidOperationException("Refusing to bind API host to a non-private address.");
        }

        var urls = new List<string> { $"{scheme}://{bindAddress}:{port}" };
        if (!PrivateNetworkAccess.IsLoopback(parsedBind))
        {
            urls.Add($"{scheme}://{IPAddress.Loopback}:{port}");
        }

        // These URLs replace any URLs the builder had from configuration or the environment.
        builder.WebHost.UseUrls(urls.ToArray());
    }
}
