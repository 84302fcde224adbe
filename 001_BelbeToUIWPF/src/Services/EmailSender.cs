/*
 * Opens a pre-filled report in a mail client or a web compose page, or puts it on the clipboard.
 * Each opener cleans the subject with SanitizeSubject and shortens the body with Truncate. It
 * percent-encodes every field through Escape and hands the resulting URL to the shell. The web
 * compose path shrinks its URL in steps until it fits a fixed length. RevealInExplorer shows a
 * file or folder, and IsOutlookInstalled only checks for Office folders under both Program Files
 * locations.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace BelbeTo.UI.WPF.Services;

/// <summary>
/// Opens the user's default email client with a pre-filled report.
/// No credentials stored. Attachments are added manually by the user.
/// </summary>
public class EmailSender
{
    /// <summary>
    /// URL, subject and body limits for the Gmail compose path; the generic limits apply to mailto
    /// and the other web compose link.
    /// </summary>
    private const int GmailMaxUrlChars = 1800;
    private const int GmailMaxSubjectChars = 120;
    private const int GmailMaxBodyChars = 900;
    private const int GenericMaxSubjectChars = 200;
    private const int GenericWebMaxBodyChars = 4000;

    public static bool IsOutlookInstalled()
    {
        try
        {
            var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            return
                Directory.Exists(Path.Combine(pf, "Microsoft Office")) ||
                Directory.Exists(Path.Combine(pf86, "Microsoft Office")) ||
                Directory.Exists(Path.Combine(pf, "Microsoft", "Office")) ||
                Directory.Exists(Path.Combine(pf86, "Microsoft", "Office"));
        }
        catch { return false; }
    }

    public static void OpenMailTo(string to, string subject, string body)
    {
        subject = SanitizeSubject(subject, GenericMaxSubjectChars);
        body = Truncate(body, GenericWebMaxBodyChars);
        var url = "mailto:" + Escape(to) + "?subject=" + Escape(subject) + "&body=" + Escape(body);
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    public static void OpenGmailWeb(string to, string subject, string body)
    {
        subject = SanitizeSubject(subject, GmailMaxSubjectChars);
        body = BuildGmailBody(body);

        var url = BuildGmailComposeUrl(to, subject, body);
        // Fallbacks run in order, each only if the URL is still too long. First the body becomes a
        // short clipboard hint, then the subject is cut to 80 characters, and finally only the
        // recipient is kept.
        if (url.Length > GmailMaxUrlChars)
        {
            body = "Paste the report from the clipboard (Ctrl+V). Attach logs.zip from Explorer.";
            url = BuildGmailComposeUrl(to, subject, body);
        }
        if (url.Length > GmailMaxUrlChars)
        {
            subject = Truncate(subject, 80);
            url = BuildGmailComposeUrl(to, subject, body);
        }
        if (url.Length > GmailMaxUrlChars)
        {
            url = "https://mail.google.com/mail/?view=cm&fs=1&tf=1&to=" + Escape(to);
        }

        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    public static void OpenOffice365Web(string to, string subject, string body)
    {
        subject = SanitizeSubject(subject, GenericMaxSubjectChars);
        body = Truncate(body, GenericWebMaxBodyChars);
        var url = "https://outlook.office.com/mail/deeplink/compose?to=" + Escape(to) + "&subject=" + Escape(subject) + "&body=" + Escape(body);
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    public static void CopyToClipboard(string subject, string body)
    {
        var payload = "Subject:\n" + subject + "\n\n" + body;
        // WPF clipboard access requires an STA thread, so this must be called from the UI thread.
        Clipboard.SetText(payload);
    }

    public static void RevealInExplorer(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            // A file is opened with /select so Explorer highlights it inside its folder, and a
            // folder is opened directly. A path that is neither does nothing, and launch errors
            // are ignored.
            if (File.Exists(path))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{path}\"",
                    UseShellExecute = true
                });
            }
            else if (Directory.Exists(path))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"\"{path}\"",
                    UseShellExecute = true
                });
            }
        }
        catch { /* ignore */ }
    }

    private static string BuildGmailComposeUrl(string to, string subject, string body)
        => "https://mail.google.com/mail/?view=cm&fs=1&tf=1&to=" + Escape(to)
            + "&su=" + Escape(subject) + "&body=" + Escape(body);

    private static string BuildGmailBody(string? body)
    {
        var reportBody = (body ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(reportBody))
        {
            return "Paste the full report from the clipboard (Ctrl+V), then attach logs.zip from Explorer.";
        }

        const string clipboardHint =
            "\n\n---\nFull report is on the clipboard (Ctrl+V). Attach logs.zip from Explorer.";

        reportBody = Truncate(reportBody, GmailMaxBodyChars);

        // The hint is appended only when the body mentions neither the clipboard nor logs.zip. The
        // body is cut to leave room for it, so a 2000-character body becomes 900 minus the hint
        // length, trimmed of trailing whitespace, plus the hint.
        if (!reportBody.Contains("clipboard", StringComparison.OrdinalIgnoreCase)
            && !reportBody.Contains("logs.zip", StringComparison.OrdinalIgnoreCase))
        {
            reportBody = Truncate(reportBody, GmailMaxBodyChars - clipboardHint.Length).TrimEnd() +
                clipboardHint;
        }

        // The body is truncated again so that it never exceeds the limit.
        return Truncate(reportBody, GmailMaxBodyChars);
    }

    private static string SanitizeSubject(string? subject, int maxChars)
    {
        var s = subject ?? string.Empty;
        s = s.Replace("—", "-").Replace("–", "-").Replace("−", "-")
             .Replace("\u00A0", " ")
             .Replace("\u201C", "\"").Replace("\u201D", "\"")
             .Replace("\u2018", "'").Replace("\u2019", "'");
        // Splitting with null separators splits on any whitespace. Dropping empty entries and
        // joining with single spaces collapses runs of spaces, tabs and line breaks.
        s = string.Join(' ', s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return Truncate(s, maxChars);
    }

    private static string Truncate(string? value, int maxChars)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        if (value.Length <= maxChars) return value;
        // The three characters of "..." count toward the limit, so "abcdefgh" with 5 gives
        // "ab...". A limit of 3 or less just cuts, so 3 gives "abc".
        return maxChars <= 3 ? value[..maxChars] : value[..(maxChars - 3)] + "...";
    }

    private static string Escape(string value) => Uri.EscapeDataString(value ?? string.Empty);
}
