/*
 * Tests for the diagnose command and ErrorDiagnosticsService, both of which write Markdown case
 * reports under a temporary folder. The user-report test plants a log in the per-user BelbeToMD
 * logs folder. It checks that the report carries environment and GPU lines and only the tail of
 * that log, and that logs.zip holds the log. The exception test calls the service directly and
 * checks for a Detected case holding the exception and stack, with no zip.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using BelbeTo.CLI.Commands;
using BelbeTo.Core.Services;
using Xunit;

namespace BelbeTo.Tests;

public class DiagnoseTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("belbeto-diag-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task Diagnose_WritesUserReport_WithEnvironmentGpuAndLogTail_AndZipsLogs()
    {
        // The service reads only the per-user log folder; a uniquely named log dated ahead is the newest there.
        var logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelbeToMD", "logs");
        Directory.CreateDirectory(logs);
        var log = Path.Combine(logs, $"diagtest-{Guid.NewGuid():N}.log");
        // The log is 402 lines: FIRST-MARKER, 400 numbered lines, then LAST-MARKER. The report
        // must include the last marker but not the first, so its tail covers fewer than 402 lines.
        File.WriteAllLines(log, new[] { "FIRST-MARKER" }.Concat(Enumerable.Range(0, 400).Select(i => $"line {i}")).Append("LAST-MARKER"));
        File.SetLastWriteTimeUtc(log, DateTime.UtcNow.AddDays(1));
        // The service names its temporary zip by the second and fails on one left there by an earlier run.
        DeleteTemporaryZips();
        try
        {
            // The report is searched recursively because it sits in a subfolder of _dir, and
            // Single requires exactly one.
            Assert.Equal(0, await DiagnoseCommand.ExecuteAsync(true, _dir, false, false));

            var report = Directory.GetFiles(_dir, "report.md", SearchOption.AllDirectories).Single();
            // This checks the report's path, not its text, so the case folder path must carry the
            // User-Reported marker.
            Assert.Contains("User-Reported", report);
            var text = File.ReadAllText(report);
            Assert.Contains($"- OS: {RuntimeInformation.OSDescription}", text);
            Assert.Contains($"- .NET: {RuntimeInformation.FrameworkDescription}", text);
            Assert.Matches(@"- GPU: .*\| Backend: \w+ \| Mode: (GPU|CPU)", text);
            Assert.Contains("LAST-MARKER", text);
            Assert.DoesNotContain("FIRST-MARKER", text);
            using var zip = ZipFile.OpenRead(Path.Combine(Path.GetDirectoryName(report)!, "logs.zip"));
            Assert.Contains(zip.Entries, e => e.Name == Path.GetFileName(log));
        }
        finally
        {
            File.Delete(log);
            DeleteTemporaryZips();
        }
    }

    /// <summary>
    /// Called both before and after the test; it deletes every matching zip in the system temp
    /// folder, including those left by other runs.
    /// </summary>
    private static void DeleteTemporaryZips()
    {
        foreach (var zip in Directory.GetFiles(Path.GetTempPath(), "BelbeToMD_Logs_*.zip"))
            File.Delete(zip);
    }

    [Fact]
    public async Task AnalyzeException_WritesDetectedCase_WithExceptionAndStack_NoZipWhenLogsOff()
    {
        Exception thrown;
        try { throw new InvalidOperationException("boom"); } catch (Exception ex) { thrown = ex; }

        // With includeLogsZip false, LogsZipPath must be null and no logs.zip may appear in the
        // case folder.
        var result = await new ErrorDiagnosticsService().AnalyzeExceptionAsync(thrown, "CLI.BatchItem", includeLogsZip: false, outputDirectory: _dir);

        // The case folder must sit directly inside a Detected subfolder of the given output
        // directory.
        Assert.Equal(Path.Combine(_dir, "Detected"), Path.GetDirectoryName(result.CaseDirectoryPath));
        var text = File.ReadAllText(result.ReportMarkdownPath);
        Assert.Contains("- Exception: System.InvalidOperationException: boom", text);
        Assert.Contains("## Stack trace", text);
        Assert.Null(result.LogsZipPath);
        Assert.False(File.Exists(Path.Combine(result.CaseDirectoryPath, "logs.zip")));
    }
}
