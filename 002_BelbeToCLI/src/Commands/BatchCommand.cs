/*
 * Runs a batch of Markdown-to-DOCX conversions described by a JSON configuration file and returns
 * a process exit code. ExecuteAsync resolves license entitlements, reads and checks the
 * configuration, trims the task list to any per-session file limit, then converts each task in
 * order with one shared converter, counting successes and failures. BuildConversionOptions merges
 * each task's settings over the configuration's defaults and adds the license's diagram limits.
 * After each success, recent log lines are checked and a diagnostics case may be packaged. An
 * exception in one task is reported and counted without stopping the rest.
 */
using Newtonsoft.Json;
using BelbeTo.CLI.Models;
using BelbeTo.CLI.Services;
using BelbeTo.Core.Conversion;
using BelbeTo.Core.Models;
using BelbeTo.Core.Services;
using BelbeTo.Core.Services.AI;
using BelbeTo.Core.Services.Performance;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace BelbeTo.CLI.Commands;

/// <summary>
/// Handler for batch project conversion
/// </summary>
public static class BatchCommand
{
    /// <summary>
    /// Execute batch conversion from a configuration file
    /// </summary>
    public static async Task<int> ExecuteAsync(string configPath, VerbosityLevel verbosity)
    {
        var reporter = new ConsoleProgressReporter(verbosity);
        // User settings are read once per batch; only StripEmojis is used, and it is copied onto
        // every task's options below.
        var shared = SettingsReader.Load();

        try
        {
            // Entitlements are resolved before the configuration is touched, so the license banner
            // prints even when the file is missing or invalid.
            var licenseStatus = await LicenseExecutionGate.ResolveAsync(reporter.WriteInfo, reporter.WriteWarning);
            if (!File.Exists(configPath))
            {
                reporter.WriteError($"Configuration file not found: {configPath}");
                return 1;
            }

            reporter.WriteInfo($"Loading batch configuration: {configPath}");

            var json = await File.ReadAllTextAsync(configPath);
            // Malformed JSON throws here and is caught by the JsonException handler at the end,
            // which returns 1.
            var config = JsonConvert.DeserializeObject<BatchConfiguration>(json);

            // A null result, such as a file holding just null, or an empty conversions list is
            // rejected with exit code 1.
            if (config == null || config.Conversions.Count == 0)
            {
                reporter.WriteError("No conversions found in configuration file");
                return 1;
            }

            // Free tier: limit batch size (entitlement-driven)
            if (licenseStatus.Entitlements.MaxFilesPerSession.HasValue
                && config.Conversions.Count > licenseStatus.Entitlements.MaxFilesPerSession.Value)
            {
                reporter.WriteWarning($"Free tier allows up to {licenseStatus.Entitlements.MaxFilesPerSession.Value} files per session.");
                reporter.WriteWarning($"You have {config.Conversions.Count} files in batch. Only the first {licenseStatus.Entitlements.MaxFilesPerSession.Value} will be processed.");
                reporter.WriteInfo("Upgrade to Pro for unlimited files: https://docconverter.example/buy/pro\n");
                // Take keeps the first N tasks in file order; e.g. a limit of 5 with 8 entries
                // processes entries 1 to 5, and the other 3 count as neither success nor failure.
                config.Conversions = config.Conversions.Take(licenseStatus.Entitlements.MaxFilesPerSession.Value).ToList();
            }

            reporter.WriteInfo($"Processing {config.Conversions.Count} file(s)...\n");

            // Create converter
            var converter = new MarkdownToDocxConverter();

            // Initialize performance monitor
            var perfLogPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BelbeToMD", "logs", $"performance-{DateTime.Now:yyyy-MM-dd}.log");
            // The log file name uses the local date, so batches run on the same day share one
            // file.
            var performanceMonitor = new PerformanceMonitor(perfLogPath);

            var successCount = 0;
            var failureCount = 0;
            // Times the whole batch, including diagnostics work, for the summary line.
            var totalStopwatch = Stopwatch.StartNew();

            // Start performance monitoring for batch
            performanceMonitor.StartOperation("BatchProcessing", new Dictionary<string, string>
            {
                { "TotalFiles", config.Conversions.Count.ToString() },
                { "ConfigFile", configPath }
            });

            if (verbosity >= VerbosityLevel.Verbose)
            {
                reporter.WriteVerbose($"Performance metrics will be logged to: {perfLogPath}");
            }

            for (int i = 0; i < config.Conversions.Count; i++)
            {
                var task = config.Conversions[i];
                reporter.WriteInfo($"[{i + 1}/{config.Conversions.Count}] {Path.GetFileName(task.Input)}");

                try
                {
                    // Validate input file
                    if (!File.Exists(task.Input))
                    {
                        // A missing input counts as a failure and moves to the next task without
                        // attempting conversion.
                        reporter.WriteError($"  Input file not found: {task.Input}");
                        failureCount++;
                        continue;
                    }

                    // Ensure output directory exists
                    var outputDir = Path.GetDirectoryName(task.Output);
                    // GetDirectoryName returns an empty string for a bare file name such as
                    // out.docx; the output then goes to the working directory and nothing is
                    // created.
                    if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
                    {
                        Directory.CreateDirectory(outputDir);
                    }

                    // Apply defaults and task-specific options
                    var options = BuildConversionOptions(task, config.Defaults, reporter, licenseStatus.Entitlements.MaxDiagramsPerDocument, licenseStatus.Entitlements.MaxMermaidRendersPerDocument);
                    // The shared setting replaces whatever StripEmojis the builder produced, so it
                    // applies to every task regardless of the configuration file.
                    options.StripEmojis = shared.StripEmojis;

                    // Perform conversion
                    var taskStopwatch = Stopwatch.StartNew();
                    // A returned failure is handled in the else branch, while a thrown exception
                    // goes to the per-task catch; either way the task counts once as a failure.
                    var result = await converter.ConvertAsync(task.Input, task.Output, options);
                    taskStopwatch.Stop();

                    if (result.Success)
                    {
                        reporter.WriteSuccess($"  Completed in {taskStopwatch.Elapsed.TotalSeconds:F2}s → {task.Output}");
                        if (result.PdfFilePath != null)
                        {
                            reporter.WriteInfo($"  PDF: {result.PdfFilePath}");
                        }

                        try
                        {
                            var diagService = new ErrorDiagnosticsService();
                            var logIssues = await diagService.FindRecentLogIssuesAsync(400);
                            // Without a defaults section the threshold is 1; with one,
                            // DiagnosticsThreshold applies. E.g. a threshold of 3 with 2
                            // error-like lines skips packaging.
                            if (logIssues.ErrorLikeLines >= (config.Defaults?.DiagnosticsThreshold ?? 1))
                            {
                                reporter.WriteWarning($"  Detected {logIssues.ErrorLikeLines} error-like log line(s). Preparing diagnostics case...");
                                var diag = await diagService.AnalyzeRecentAsync(includeLogsZip: true, outputDirectory: config.Defaults?.DiagnosticsOut);
                                reporter.WriteInfo($"  Diagnostics case: {diag.CaseDirectoryPath}");
                                reporter.WriteInfo($"  Email text: {diag.EmailTextPath}");
                                if (!string.IsNullOrEmpty(diag.LogsZipPath))
                                {
                                    reporter.WriteInfo($"  Logs: {diag.LogsZipPath}");
                                }
                            }
                        }
                        catch (Exception logEx)
                        {
                            // A failure in the log check is shown only at Verbose and does not
                            // turn the successful conversion into a failure.
                            reporter.WriteVerbose($"  Log anomaly check failed: {logEx.Message}");
                        }

                        if (result.Warnings.Any())
                        {
                            foreach (var warning in result.Warnings)
                            {
                                reporter.WriteWarning($"  {warning}");
                            }
                        }
                        successCount++;
                    }
                    else
                    {
                        reporter.WriteError($"  Failed: {result.ErrorMessage}");
                        failureCount++;
                    }
                }
                catch (Exception ex)
                {
                    reporter.WriteError($"  Error: {ex.Message}");
                    reporter.WriteVerbose($"  {ex.StackTrace}");
                    try
                    {
                        var diagService = new ErrorDiagnosticsService();
                        // Diagnostics for a thrown exception are attempted as a side step; if they
                        // fail, that is reported only at Verbose and the task is still counted
                        // once as a failure.
                        var diag = await diagService.AnalyzeExceptionAsync(ex, "CLI.BatchItem", includeLogsZip: true, outputDirectory: config.Defaults?.DiagnosticsOut);
                        reporter.WriteInfo($"  Diagnostics report: {diag.ReportMarkdownPath}");
                    }
                    catch (Exception diagEx)
                    {
                        reporter.WriteVerbose($"  Diagnostics failed: {diagEx.Message}");
                    }
                    failureCount++;
                }

                reporter.WriteInfo(""); // Blank line between files
            }

            totalStopwatch.Stop();

            // Stop performance monitoring
            var perfMetrics = performanceMonitor.StopOperation(new Dictionary<string, string>
            {
                { "SuccessCount", successCount.ToString() },
                { "FailureCount", failureCount.ToString() }
            });

            // Summary
            reporter.WriteInfo($"─────────────────────────────────────");
            reporter.WriteInfo($"Batch processing complete in {totalStopwatch.Elapsed.TotalSeconds:F2}s");
            reporter.WriteSuccess($"{successCount} succeeded");

            // Display performance summary
            if (perfMetrics != null && verbosity >= VerbosityLevel.Normal)
            {
                reporter.WriteInfo($"\n=== Performance Metrics ===");
                reporter.WriteInfo(perfMetrics.GetFormattedSummary());
            }

            // Exit code is 1 if any processed task failed, otherwise 0; tasks trimmed by the file
            // limit do not affect it.
            if (failureCount > 0)
            {
                reporter.WriteError($"{failureCount} failed");
                return 1;
            }

            return 0;
        }
        catch (JsonException ex)
        {
            // Newtonsoft's JsonException covers malformed configuration text raised by
            // DeserializeObject.
            reporter.WriteError($"Invalid configuration file: {ex.Message}");
            return 1;
        }
        catch (Exception ex)
        {
            // Any other exception outside the per-task handler, such as from license resolution,
            // file reads or monitor setup, ends the batch with exit code 1.
            reporter.WriteError($"Unexpected error: {ex.Message}");
            reporter.WriteVerbose(ex.StackTrace ?? string.Empty);
            return 1;
        }
    }

    /// <summary>
    /// Build conversion options from task and defaults
    /// </summary>
    private static ConversionOptions BuildConversionOptions(
        ConversionTask task,
        BatchDefaults? defaults,
        ConsoleProgressReporter reporter,
        int? maxDiagramsPerDocument,
        int? maxMermaidRendersPerDocument = null)
    {
        // Each value resolves from the task first, then the defaults, then a fixed fallback. E.g.
        // a task with no Format and "Technical" in defaults gives "Technical"; with no defaults
        // section it gives "Standard". The default booleans are non-nullable, so a present
        // defaults section decides them. RenderMermaid falls back to true only when defaults is
        // absent or omits it. AI captions need both the task flag and a non-blank key, and the key
        // comes from defaults only.
        return new ConversionOptions
        {
            FormatProfileName = task.Format ?? defaults?.Format ?? "Standard",
            DiagramContextProfileName = task.DiagramContext ?? defaults?.DiagramContext ?? "General",
            FollowMarkdownLinks = task.Options?.FollowLinks ?? defaults?.FollowLinks ?? false,
            AutoGenerateDiagrams = task.Options?.AutoDiagrams ?? defaults?.AutoDiagrams ?? false,
            RenderMermaidDiagrams = task.Options?.RenderMermaid ?? defaults?.RenderMermaid ?? true,
            AlsoExportPdf = task.Options?.ExportPdf ?? defaults?.ExportPdf ?? false,
            OpenAiApiKey = defaults?.ApiKey,
            EnableAiCaptions = (task.Options?.AiCaptions ?? false) && !string.IsNullOrWhiteSpace(defaults?.ApiKey),
            AutoPagination = task.Options?.AutoPagination ?? defaults?.AutoPagination ?? false,
            MaxDiagramsPerDocument = maxDiagramsPerDocument,
            MaxMermaidRendersPerDocument = maxMermaidRendersPerDocument,
            ProgressReporter = reporter  // Add ConsoleProgressReporter directly
        };
    }
}
