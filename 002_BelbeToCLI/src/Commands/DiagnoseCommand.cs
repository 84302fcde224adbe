/*
 * Runs error diagnostics from the CLI and reports the result through the exit code. It awaits the
 * license gate, has ErrorDiagnosticsService analyze recent errors (optionally zipping logs into
 * the chosen output directory), and prints the summary and the paths of the case files. It can
 * then open the report and start a mail draft. Any exception is written to standard error and
 * returns 1; success returns 0.
 */
using System;
using System.Threading.Tasks;
using BelbeTo.Core.Services;

namespace BelbeTo.CLI.Commands;

public static class DiagnoseCommand
{
    public static async Task<int> ExecuteAsync(bool includeLogs, string? outputDir, bool open, bool mailto)
    {
        try
        {
            await BelbeTo.CLI.Services.LicenseExecutionGate.ResolveAsync(Console.WriteLine, Console.WriteLine);
            var svc = new ErrorDiagnosticsService();
            var diag = await svc.AnalyzeRecentAsync(includeLogsZip: includeLogs, outputDirectory: outputDir);

            Console.WriteLine("AI Diagnostics Summary:");
            Console.WriteLine($"Subject: {diag.Summary.Subject}");
            Console.WriteLine();
            Console.WriteLine(diag.Summary.CustomerMessage);
            Console.WriteLine();
            Console.WriteLine($"Case:   {diag.CaseDirectoryPath}");
            Console.WriteLine($"Report: {diag.ReportMarkdownPath}");
            Console.WriteLine($"Email:  {diag.EmailTextPath}");
            // The logs path is printed only when the service returned a non-empty one.
            if (!string.IsNullOrEmpty(diag.LogsZipPath))
                Console.WriteLine($"Logs:   {diag.LogsZipPath}");

            if (open)
            {
                TryOpen(diag.ReportMarkdownPath);
            }

            if (mailto)
            {
                // Subject and body are percent-encoded so spaces and newlines survive inside the
                // mailto URI; for example "Disk full" becomes "Disk%20full".
                var subject = System.Uri.EscapeDataString(diag.Summary.Subject);
                var body = System.Uri.EscapeDataString(diag.Summary.CustomerMessage + "\n\n(Attach logs.zip from the case folder)");
                var url = $"mailto:support@docwriter.example?subject={subject}&body={body}";
                // This launch is not wrapped like TryOpen, so a failure here lands in the catch
                // and returns 1 even though the case files were already written.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }

            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Diagnostics failed: {ex.Message}");
            return 1;
        }
    }

    /// <summary>
    /// Every failure to open is swallowed, so a missing file association never changes the exit
    /// code.
    /// </summary>
    private static void TryOpen(string path)
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = path, UseShellExecute = true }); } catch { }
    }
}
