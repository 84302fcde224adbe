/*
 * Shows a support error report for the user to review and then hands it to a mail route picked in
 * the dialog: a mailto link, a web compose page, or the clipboard. The report's subject, customer
 * text and engineering text fill editable boxes, and the send handler builds the message from
 * whatever they hold when it is clicked. Before any mail window opens, the case artifacts are
 * shown in Explorer so the user can drag them into the message. That artifact is a zip found among
 * the attachments, the inferred case folder, or the first attachment that exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using BelbeTo.Core.Services.AI;
using BelbeTo.UI.WPF.Services;
using BelbeTo.UI.WPF.Resources;

namespace BelbeTo.UI.WPF.Views;

public partial class ErrorReportDialog : Window
{
    private readonly SupportSettings _settings;
    private readonly ErrorReportSummary _summary;
    private readonly List<string> _attachments;
    private readonly string _caseFolder;

    public ErrorReportDialog(SupportSettings settings, ErrorReportSummary summary, List<string> attachments)
    {
        InitializeComponent();
        _settings = settings;
        _summary = summary;
        // A null list becomes an empty one, so the later loops and FirstOrDefault calls need no
        // null checks.
        _attachments = attachments ?? new List<string>();

        SubjectBox.Text = summary.Subject;
        CustomerBox.Text = LocalizeCustomerMessage(summary.CustomerMessage);
        EngineeringBox.Text = summary.EngineeringReport;
        foreach (var a in _attachments)
            AttachmentList.Items.Add(a);

        // This runs after the list is normalized; only the first attachment decides the case
        // folder.
        _caseFolder = InferCaseFolder(_attachments);
        // This selects the first send option; ResolveSendMethodTag still falls back to "auto" if
        // no item is selected.
        SendMethod.SelectedIndex = 0;
    }

    private void SendButton_Click(object sender, RoutedEventArgs e)
    {
        var to = _settings.SupportEmail;
        var subject = SubjectBox.Text ?? _summary.Subject;
        // The customer text and the engineering text are joined by a blank line, and the result is
        // the full body that the clipboard routes copy.
        var body = (CustomerBox.Text + "\n\n" + (EngineeringBox.Text ?? _summary.EngineeringReport)).Trim();
        // The limit is never below 1000 characters, so a setting of 500 still gives 1000.
        var maxChars = Math.Max(1000, _settings.MaxEmailBodyChars);
        // With a limit of 1000, a 1500-character body becomes its first 997 characters plus "...",
        // which is exactly 1000. Only URL-based routes use this shortened text.
        var mailtoBody = body.Length > maxChars ? body.Substring(0, maxChars - 3) + "..." : body;
        // A tag that matches none of the branches below only reveals the files before the dialog
        // closes.
        var sendMethodTag = ResolveSendMethodTag();

        try
        {
            // Reveal the case files in Explorer before the mail client takes focus.
            RevealCaseArtifactsBeforeEmail();

            if (string.Equals(sendMethodTag, "auto", StringComparison.OrdinalIgnoreCase))
            {
                // With no desktop client detected, auto mode takes the web route: it copies the
                // full body and opens compose with the shortened one.
                if (EmailSender.IsOutlookInstalled())
                {
                    EmailSender.OpenMailTo(to, subject, mailtoBody);
                }
                else
                {
                    EmailSender.CopyToClipboard(subject, body);
                    EmailSender.OpenOffice365Web(to, subject, mailtoBody);
                    MessageBox.Show(
                        Strings.ErrorReportMsgAutoWeb,
                        Strings.ErrorReportTitleSendReport,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            else if (string.Equals(sendMethodTag, "mailto", StringComparison.OrdinalIgnoreCase))
            {
                EmailSender.OpenMailTo(to, subject, mailtoBody);
            }
            else if (string.Equals(sendMethodTag, "gmail", StringComparison.OrdinalIgnoreCase))
            {
                EmailSender.CopyToClipboard(subject, body);
                // Gmail gets only a short excerpt of the customer text; the engineering report
                // reaches it only through the clipboard.
                var webCompose = BuildShortWebComposeBody(CustomerBox.Text);
                EmailSender.OpenGmailWeb(to, subject, webCompose);
                MessageBox.Show(
                    Strings.ErrorReportMsgGmail,
                    Strings.ErrorReportTitleGmail,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else if (string.Equals(sendMethodTag, "o365", StringComparison.OrdinalIgnoreCase))
            {
                EmailSender.CopyToClipboard(subject, body);
                EmailSender.OpenOffice365Web(to, subject, mailtoBody);
                MessageBox.Show(
                    Strings.ErrorReportMsgOffice365,
                    Strings.ErrorReportTitleOffice365,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else if (string.Equals(sendMethodTag, "clipboard", StringComparison.OrdinalIgnoreCase))
            {
                EmailSender.CopyToClipboard(subject, body);
                MessageBox.Show(
                    Strings.ErrorReportMsgClipboard,
                    Strings.ErrorReportTitleClipboard,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            // This is reached only if every step succeeded. Any exception, including one from
            // revealing the files, keeps the dialog open and shows the error.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                string.Format(Strings.ErrorReportMsgLaunchEmailFailed, ex.Message),
                Strings.ErrorReportTitleInfo,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void OpenCaseButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // This returns false when no zip, folder or existing attachment was found, so the user
            // is told there is nothing to open.
            if (!RevealCaseArtifactsBeforeEmail())
            {
                MessageBox.Show(
                    Strings.ErrorReportMsgNoCaseFolder,
                    Strings.ErrorReportTitleInfo,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                string.Format(Strings.ErrorReportMsgOpenCaseFailed, ex.Message),
                Strings.ErrorReportTitleInfo,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>Open Explorer with logs.zip (or folder) selected for drag-drop into the mail client.</summary>
    private bool RevealCaseArtifactsBeforeEmail()
    {
        // Candidates are tried in order: an existing zip, then the case folder, then the first
        // non-blank attachment that exists as a file or folder.
        var zipPath = FindLogsZipPath();
        if (!string.IsNullOrEmpty(zipPath) && File.Exists(zipPath))
        {
            EmailSender.RevealInExplorer(zipPath);
            // This pauses the UI thread for 450 ms after each reveal so the Explorer window can
            // appear before the next window takes focus.
            Thread.Sleep(450);
            return true;
        }

        if (!string.IsNullOrEmpty(_caseFolder) && Directory.Exists(_caseFolder))
        {
            EmailSender.RevealInExplorer(_caseFolder);
            Thread.Sleep(450);
            return true;
        }

        var fallback = _attachments.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p));
        if (!string.IsNullOrEmpty(fallback))
        {
            if (File.Exists(fallback) || Directory.Exists(fallback))
            {
                EmailSender.RevealInExplorer(fallback);
                Thread.Sleep(450);
                return true;
            }
        }

        return false;
    }

    /// <summary>Attachment for the mail client (prefer <c>logs.zip</c> in the case folder).</summary>
    private string FindLogsZipPath()
    {
        // Attachments are scanned in list order, and the first existing file ending in ".zip" is
        // returned, whether or not it is named logs.zip.
        foreach (var path in _attachments)
        {
            if (string.IsNullOrWhiteSpace(path))
                continue;
            if (path.EndsWith("logs.zip", StringComparison.OrdinalIgnoreCase) && File.Exists(path))
                return path;
            if (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && File.Exists(path))
                return path;
        }

        // If no zip is among the attachments, logs.zip inside the inferred case folder is tried. A
        // null result sends the reveal on to the folder itself.
        if (!string.IsNullOrEmpty(_caseFolder))
        {
            var zip = Path.Combine(_caseFolder, "logs.zip");
            if (File.Exists(zip))
                return zip;
        }

        return null;
    }

    /// <summary>
    /// Gmail drops long <c>&amp;body=</c> query strings; keep compose under ~2K URL limit by sending a short excerpt + pointer to the file body.
    /// </summary>
    private static string BuildShortWebComposeBody(string customerMessage)
    {
        // Text over 500 characters is cut to 497 characters plus "...", keeping the excerpt at
        // 500.
        var excerpt = (customerMessage ?? string.Empty).Trim();
        if (excerpt.Length > 500)
            excerpt = excerpt.Substring(0, 497) + "...";
        // Blank input gets a resource lead-in instead. The footer is always appended.
        if (string.IsNullOrWhiteSpace(excerpt))
            excerpt = Strings.ErrorReportShortComposeLeadEmpty;
        return excerpt + Strings.ErrorReportShortComposeFooter;
    }

    private string ResolveSendMethodTag()
    {
        // Only a ComboBoxItem whose Tag is a non-blank string counts, and it is trimmed. Anything
        // else means "auto".
        if (SendMethod.SelectedItem is System.Windows.Controls.ComboBoxItem item
            && item.Tag is string tag
            && !string.IsNullOrWhiteSpace(tag))
        {
            return tag.Trim();
        }

        return "auto";
    }

    private static string LocalizeCustomerMessage(string original)
    {
        // Blank text becomes the localized feedback prompt.
        if (string.IsNullOrWhiteSpace(original))
            return Strings.ErrorReportCustomerPromptFeedback;

        var c = original.Trim();
        // Known English prompt texts are swapped for their localized resource versions. Any other
        // text is returned as given, untrimmed.
        if (c.Contains("Please describe what you noticed", StringComparison.OrdinalIgnoreCase)
            || c.Contains("Feature ideas and small annoyances", StringComparison.OrdinalIgnoreCase))
        {
            return Strings.ErrorReportCustomerPromptFeedback;
        }

        if (c.Contains("Something went wrong while BelbeToMD", StringComparison.OrdinalIgnoreCase)
            || c.Contains("Please add any extra detail about what you were doing", StringComparison.OrdinalIgnoreCase))
        {
            return Strings.ErrorReportCustomerPromptError;
        }

        return original;
    }

    private static string InferCaseFolder(List<string> attachments)
    {
        // Only the first element is checked. A whitespace-only path matches neither the file nor
        // the folder test and yields null.
        var first = attachments?.FirstOrDefault();
        if (string.IsNullOrEmpty(first))
            return null;

        try
        {
            // For a file, its parent folder is the case folder; a folder path is used as given.
            if (File.Exists(first))
            {
                var dir = Path.GetDirectoryName(first);
                if (!string.IsNullOrEmpty(dir))
                    return dir;
            }
            else if (Directory.Exists(first))
            {
                return first;
            }
        }
        catch
        {
            // ignore
        }
        return null;
    }
}
