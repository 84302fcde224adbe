/*
 * Turns an exception into a support case on disk. It gathers app, OS, runtime, culture and GPU
 * details plus the tail of the newest log, and can zip the two newest logs. That data goes to
 * ErrorReportSummarizer, then report.md, email.txt, an optional logs.zip copy and metadata.json
 * are written into a timestamped case folder. FindRecentLogIssuesAsync separately scans the newest
 * log's tail for error keywords. Both log paths read from LocalApplicationData\BelbeToMD\logs.
 * Failures while collecting logs, copying the zip or writing metadata are swallowed; failures
 * while writing report.md or email.txt reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelbeTo.Core.Services.AI;
using BelbeTo.Core.Models.AI;

namespace BelbeTo.Core.Services
{
    public class ErrorDiagnosticsService
    {
        private readonly ILocalModelManager _modelManager;
        private readonly IGpuCapabilityDetector _gpuDetector;

        /// <summary>
        /// Both dependencies are optional; a default instance is built for each null one, so the
        /// fields are never null.
        /// </summary>
        public ErrorDiagnosticsService(ILocalModelManager? modelManager = null, IGpuCapabilityDetector? gpuDetector = null)
        {
            _modelManager = modelManager ?? new LocalModelManager(null);
            _gpuDetector = gpuDetector ?? new GpuCapabilityDetector();
        }

        public async Task<ErrorDiagnosticsResult> AnalyzeRecentAsync(bool includeLogsZip = true, string? outputDirectory = null, CancellationToken ct = default)
        {
            // The synthetic exception is never thrown, so its StackTrace is null in the report
            // input.
            return await AnalyzeExceptionAsync(new Exception("UserRequestedAnalysis"), "UI.ReportIssue", includeLogsZip, outputDirectory, ct).ConfigureAwait(false);
        }

        public async Task<ErrorDiagnosticsResult> AnalyzeExceptionAsync(Exception ex, string activity, bool includeLogsZip = true, string? outputDirectory = null, CancellationToken ct = default)
        {
            // Collection runs first because its excerpt and attachments feed the summarizer input,
            // the zip copy and the returned result.
            var diag = await CollectAsync(includeLogsZip, ct).ConfigureAwait(false);

            // Build structured error report for AI to fill in
            var errorReport = new ErrorReportInput
            {
                ExceptionType = ex.GetType().FullName ?? ex.GetType().Name,
                ExceptionMessage = ex.Message,
                StackTrace = ex.StackTrace,
                Activity = activity,
                AppVersion = diag.AppVersion,
                OS = diag.OS,
                DotNet = diag.DotNet,
                Culture = diag.Culture,
                GpuSummary = diag.GpuSummary,
                LogExcerpt = diag.LogExcerpt,
                Attachments = diag.Attachments
            };

            // Let AI generate the report
            ErrorReportSummary summary;
            // The using block disposes the summarizer even when GenerateAsync throws; that
            // exception, including cancellation, leaves this method before any case folder is
            // created.
            using (var summarizer = new ErrorReportSummarizer(_modelManager, _gpuDetector))
            {
                summary = await summarizer.GenerateAsync(errorReport, ct).ConfigureAwait(false);
            }

            // The subject is replaced here, before any file is written, so email.txt,
            // metadata.json and the returned summary all carry the prefixed subject.
            summary.Subject = BuildSubject(summary.Subject);

            // Persist AI-generated report (summary text)
            var caseDir = EnsureCaseDirectory(outputDirectory, userInitiated: ErrorReportSummarizer.IsUserInitiated(errorReport));
            // The case folder was placed under User-Reported or Detected according to
            // IsUserInitiated.
            var reportPath = Path.Combine(caseDir, "report.md");
            // Unlike the zip copy and the metadata, this write and the email.txt write are
            // unguarded: an I/O error or cancellation throws out and leaves a partly filled case
            // folder.
            await File.WriteAllTextAsync(reportPath, summary.EngineeringReport, System.Text.Encoding.UTF8, ct).ConfigureAwait(false);

            var emailTextPath = Path.Combine(caseDir, "email.txt");
            var emailText = new System.Text.StringBuilder()
                .AppendLine($"Subject: {summary.Subject}")
                .AppendLine()
                .AppendLine(summary.CustomerMessage)
                .AppendLine()
                .AppendLine("Attach the logs.zip file in this folder when emailing support.")
                .ToString();
            await File.WriteAllTextAsync(emailTextPath, emailText, System.Text.Encoding.UTF8, ct).ConfigureAwait(false);

            // If a logs.zip was attached, copy to case dir for easy handoff
            string? logsZipPath = null;
            // Only the first .zip attachment is copied, which is the temporary zip built by
            // CollectAsync when zipping was requested and succeeded.
            var maybeZip = diag.Attachments.FirstOrDefault(p => p.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(maybeZip) && File.Exists(maybeZip))
            {
                try
                {
                    logsZipPath = Path.Combine(caseDir, "logs.zip");
                    File.Copy(maybeZip, logsZipPath, overwrite: true);
                }
                catch
                {
                    // A failed copy resets the path, so metadata and the result do not name a
                    // logs.zip that may not exist, and the result falls back to the collected
                    // attachments.
                    logsZipPath = null;
                }
            }

            // Write metadata.json
            var metadataPath = Path.Combine(caseDir, "metadata.json");
            // The anonymous type's member names become the JSON keys as written, including
            // caseDir, reportPath, emailTextPath and logsZipPath taken from the local variable
            // names; the full log excerpt is stored as well.
            var metadata = new
            {
                subject = summary.Subject,
                usedAi = summary.UsedAi,
                userInitiated = ErrorReportSummarizer.IsUserInitiated(errorReport),
                exceptionType = errorReport.ExceptionType,
                exceptionMessage = errorReport.ExceptionMessage,
                activity = errorReport.Activity,
                appVersion = errorReport.AppVersion,
                os = errorReport.OS,
                dotnet = errorReport.DotNet,
                gpu = errorReport.GpuSummary,
                caseDir,
                reportPath,
                emailTextPath,
                logsZipPath,
                createdUtc = DateTime.UtcNow.ToString("o"),
                logExcerpt = errorReport.LogExcerpt
            };
            // Any failure here is ignored, including cancellation, so the method still returns a
            // result without metadata.json.
            try
            {
                var json = System.Text.Json.JsonSerializer.Serialize(metadata, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                await File.WriteAllTextAsync(metadataPath, json, System.Text.Encoding.UTF8, ct).ConfigureAwait(false);
            }
            catch
            {
                // ignore
            }

            // When the copy succeeded, only the case-folder zip is returned; otherwise the raw
            // collected attachments are returned, which is either the temporary zip or an empty
            // list.
            var outAttachments = new List<string>();
            if (!string.IsNullOrEmpty(logsZipPath)) outAttachments.Add(logsZipPath);
            else outAttachments.AddRange(diag.Attachments);

            return new ErrorDiagnosticsResult
            {
                Summary = summary,
                ReportMarkdownPath = reportPath,
                Attachments = outAttachments,
                LogExcerpt = diag.LogExcerpt ?? string.Empty,
                CaseDirectoryPath = caseDir,
                EmailTextPath = emailTextPath,
                LogsZipPath = logsZipPath
            };
        }

        /// <summary>
        /// A non-blank caller directory is created and used exactly as given; otherwise reports go
        /// under LocalApplicationData\BelbeToMD\reports.
        /// </summary>
        private static string EnsureOutputDirectory(string? dir)
        {
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
                return dir!;
            }
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var folder = Path.Combine(appData, "BelbeToMD", "reports");
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string EnsureCaseDirectory(string? parent, bool userInitiated)
        {
            var baseDir = EnsureOutputDirectory(parent);
            var bucket = userInitiated ? "User-Reported" : "Detected";
            var bucketDir = Path.Combine(baseDir, bucket);
            Directory.CreateDirectory(bucketDir);

            // The name uses local time with one-second resolution, for example
            // Case_yyyyMMdd_HHmmss. Two cases in the same bucket within one second share a folder,
            // and the later one overwrites the earlier one's files.
            var ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var caseDir = Path.Combine(bucketDir, "Case_" + ts);
            Directory.CreateDirectory(caseDir);
            return caseDir;
        }

        /// <summary>
        /// Quickly inspect recent logs for anomalies (exceptions) before app shutdown.
        /// Non-blocking: reads tail of latest log only. Returns count and first excerpt.
        /// </summary>
        public async Task<LogAnomalyReport> FindRecentLogIssuesAsync(int lookbackLines = 400, CancellationToken ct = default)
        {
            try
            {
                var logs = GetLogsDirectory();
                if (!Directory.Exists(logs)) return new LogAnomalyReport(0, null);

                // Only the most recently written top-level .log file is scanned; older logs and
                // subfolders are ignored.
                var latestLog = Directory.GetFiles(logs, "*.log", SearchOption.TopDirectoryOnly)
                    .Select(p => new FileInfo(p))
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .FirstOrDefault();
                if (latestLog is null) return new LogAnomalyReport(0, null);

                var text = await ReadTailAsync(latestLog.FullName, lookbackLines, ct).ConfigureAwait(false);
                var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                int count = 0;
                string? firstExcerpt = null;
                foreach (var ln in lines)
                {
                    // Matching ignores case, and it counts matching lines, not occurrences. "
                    // error" needs a leading space, so "2 Error: x" matches while "[error]" and
                    // "NoError" do not; "exception" and "fatal" match anywhere in a line.
                    if (ln.Contains("exception", StringComparison.OrdinalIgnoreCase) ||
                        ln.Contains(" error", StringComparison.OrdinalIgnoreCase) ||
                        ln.Contains("fatal", StringComparison.OrdinalIgnoreCase))
                    {
                        count++;
                        firstExcerpt ??= ln.Trim();
                    }
                }
                return new LogAnomalyReport(count, firstExcerpt);
            }
            catch
            {
                // Any failure, cancellation included, is reported as no anomalies rather than
                // thrown.
                return new LogAnomalyReport(0, null);
            }
        }

        private static string GetLogsDirectory()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(appData, "BelbeToMD", "logs");
        }

        private async Task<CollectedDiagnostics> CollectAsync(bool zipLogs, CancellationToken ct)
        {
            // Basic environment/system info
            var appVersion = GetAppInfoVersion();
            var os = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
            var dotnet = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;
            var culture = System.Globalization.CultureInfo.CurrentUICulture.Name;

            string? gpuSummary = await GetGpuSummaryAsync().ConfigureAwait(false);

            string? logExcerpt = null;
            var attachments = new List<string>();

            try
            {
                var logDir = GetLogsDirectory();
                if (Directory.Exists(logDir))
                {
                    // This keeps the two newest logs by write time; only the newest one gives the
                    // excerpt, but both go into the zip.
                    var files = Directory.GetFiles(logDir, "*.log", SearchOption.TopDirectoryOnly)
                        .Select(p => new FileInfo(p))
                        .OrderByDescending(f => f.LastWriteTimeUtc)
                        .Take(2)
                        .ToList();

                    var latest = files.FirstOrDefault();
                    if (latest != null)
                    {
                        logExcerpt = await ReadTailAsync(latest.FullName, maxLines: 400, ct).ConfigureAwait(false);
                    }

                    if (zipLogs && files.Count > 0)
                    {
                        // The temp name has one-second resolution. A create-mode ZipFile.Open
                        // fails if that file already exists; the outer catch then keeps the
                        // excerpt and adds no attachment.
                        var tmpZip = Path.Combine(Path.GetTempPath(), $"BelbeToMD_Logs_{DateTime.Now:yyyyMMdd_HHmmss}.zip");
                        using (var za = ZipFile.Open(tmpZip, ZipArchiveMode.Create))
                        {
                            foreach (var f in files)
                            {
                                var entry = za.CreateEntry(f.Name, CompressionLevel.SmallestSize);
                                entry.LastWriteTime = f.LastWriteTime;
                                // FileShare.ReadWrite lets a log that is still open for writing be
                                // read.
                                using (var src = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                using (var dst = entry.Open())
                                {
                                    src.CopyTo(dst);
                                }
                            }
                        }
                        attachments.Add(tmpZip);
                    }
                }
            }
            catch
            {
                // Ignore log collection failures; the report is still produced
            }

            return new CollectedDiagnostics(
                AppVersion: appVersion,
                OS: os,
                DotNet: dotnet,
                Culture: culture,
                GpuSummary: gpuSummary,
                LogExcerpt: logExcerpt,
                Attachments: attachments
            );
        }

        private static async Task<string> ReadTailAsync(string path, int maxLines, CancellationToken ct)
        {
            // Simple tail reader: read line by line, keep the last N lines
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sr = new StreamReader(fs);
            var linkedList = new LinkedList<string>();
            string? line;
            while ((line = await sr.ReadLineAsync(ct).ConfigureAwait(false)) != null)
            {
                linkedList.AddLast(line);
                if (linkedList.Count > maxLines)
                    linkedList.RemoveFirst();
            }
            // Lines are rejoined with Environment.NewLine, so the file's own line endings are not
            // kept.
            return string.Join(Environment.NewLine, linkedList);
        }

        /// <summary>
        /// "unknown" replaces the version if resolution throws, so version lookup never stops a
        /// report.
        /// </summary>
        private static string GetAppInfoVersion()
        {
            try
            {
                var info = ProductVersionResolver.Resolve();
                return ProductVersionResolver.FormatVersionWithBuild(info);
            }
            catch { return "unknown"; }
        }

        private async Task<string?> GetGpuSummaryAsync()
        {
            try
            {
                // Produces text such as "Vendor Name | Backend: X | Mode: GPU". If detection
                // throws, the method returns null, and the report then carries no GPU summary.
                var caps = await _gpuDetector.DetectCapabilitiesAsync().ConfigureAwait(false);
                var mode = caps.HasGpuAcceleration ? "GPU" : "CPU";
                return $"{caps.GpuVendor} {caps.GpuName} | Backend: {caps.RecommendedProvider} | Mode: {mode}";
            }
            catch { return null; }
        }

        // Prefix the subject line with product name and build (no AI inference)
        private static string BuildSubject(string baseSubject)
        {
            try
            {
                var info = ProductVersionResolver.Resolve();
                var build = ProductVersionResolver.FormatVersionWithBuild(info);
                return $"{info.ProductName} {build} — {baseSubject}";
            }
            catch
            {
                // This fixed prefix is used only when version resolution throws.
                return "BelbeToMD 1.0 — " + baseSubject;
            }
        }
    }
}
