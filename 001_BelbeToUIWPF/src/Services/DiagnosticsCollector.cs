/*
 * Gathers environment facts and recent log data for an error report. CollectAsync reads the app
 * version, OS, runtime and UI culture. It then takes the two most recently written .log files in
 * the logging service's log directory and keeps the last 400 lines of the newest as an excerpt.
 * When asked, it zips both files into a timestamped archive under the temp folder and returns that
 * path as an attachment. Any failure while reading or zipping logs is swallowed, so the
 * environment fields are still returned.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace BelbeTo.UI.WPF.Services;

public class DiagnosticsCollector
{
    public record Result(
        string AppVersion,
        string OS,
        string DotNet,
        string Culture,
        string? GpuSummary,
        string? LogExcerpt,
        List<string> Attachments);

    public async Task<Result> CollectAsync(Exception ex, bool zipLogsByDefault, CancellationToken ct)
    {
        var appVersion = typeof(App).Assembly.GetName().Version?.ToString() ?? "unknown";
        var os = RuntimeInformation.OSDescription;
        var dotnet = RuntimeInformation.FrameworkDescription;
        var culture = System.Globalization.CultureInfo.CurrentUICulture.Name;

        string? gpu = null;

        string? logExcerpt = null;
        var attachments = new List<string>();
        try
        {
            var logDir = LoggingService.Instance.GetLogDirectory();
            if (Directory.Exists(logDir))
            {
                // Find the most recent log file
                var files = Directory.GetFiles(logDir, "*.log", SearchOption.TopDirectoryOnly)
                    .Select(p => new FileInfo(p))
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .Take(2)
                    .ToList();

                var latest = files.FirstOrDefault();
                if (latest != null)
                {
                    logExcerpt = await ReadTailAsync(latest.FullName, maxLines: 400, ct);
                }

                // The archive is built only when zipLogsByDefault is true, and it holds at most
                // the two files selected above.
                if (zipLogsByDefault && files.Count > 0)
                {
                    var zipPath = Path.Combine(Path.GetTempPath(), $"BelbeToMD_Logs_{DateTime.Now:yyyyMMdd_HHmmss}.zip");
                    using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);
                    foreach (var f in files)
                    {
                        var entry = archive.CreateEntry(f.Name, CompressionLevel.SmallestSize);
                        // ReadWrite sharing lets a log that the logger still holds open be copied.
                        using var src = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        using var dst = entry.Open();
                        src.CopyTo(dst);
                    }
                    attachments.Add(zipPath);
                }
            }
        }
        catch { /* ignore log attach errors */ }

        return new Result(appVersion, os, dotnet, culture, gpu, logExcerpt, attachments);
    }

    private static async Task<string> ReadTailAsync(string path, int maxLines, CancellationToken ct)
    {
        // Keeps a sliding window: each line is appended, and once the count passes maxLines the
        // oldest is dropped. A 1000-line file read with maxLines 400 yields its last 400 lines,
        // and a shorter file comes back whole.
        var lines = new LinkedList<string>();
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var sr = new StreamReader(fs, Encoding.UTF8);
        string? line;
        while ((line = await sr.ReadLineAsync()) != null)
        {
            lines.AddLast(line);
            if (lines.Count > maxLines) lines.RemoveFirst();
        }
        return string.Join(Environment.NewLine, lines);
    }
}
