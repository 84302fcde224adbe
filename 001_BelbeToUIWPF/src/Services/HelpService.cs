/*
 * Finds a Markdown guide on disk, renders it to a standalone HTML page in the temp folder and
 * opens that page with the shell, optionally jumping to a section anchor. The public entry points
 * resolve a path from a fixed list of candidate locations and pass it to OpenRenderedMarkdown.
 * That method calls RenderMarkdownHelpToHtml and then StartUrl with a file URI plus an optional
 * fragment. EnsureNamedAnchors post-processes the Markdig output so that ids from
 * GetHelpSectionForControl can land on headings and explicit anchors. If no guide is found, no
 * rendered file exists, or anything throws, the entry points launch the support mail link instead.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Markdig;

namespace BelbeTo.UI.WPF.Services;

/// <summary>
/// Every member is static and nothing is cached, so each call probes the disk again and renders the
/// guide again.
/// </summary>
public class HelpService
{
    /// <summary>
    /// Returns the first existing path, or an empty string when no candidate exists in either pass.
    /// For example, with UI culture fr-CA the first pass looks for UserGuide.fr.md. For any English
    /// culture both passes look for UserGuide.md, so the second pass only repeats the first.
    /// </summary>
    private static string GetLocalizedHelpFilePath()
    {
        // Determine localized help file.
        // Precedence: UserGuide.<language>.md for the current UI culture (UserGuide.md for English)
        // in each candidate location.
        // Fallback: English UserGuide.md from installed or repo locations.
        var assemblyDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? string.Empty;

        CultureInfo cultureInfo = CultureInfo.CurrentUICulture;
        // Only the two-letter language is used, so regional variants such as pt-BR and pt-PT share
        // UserGuide.pt.md.
        var specificCultureFile = cultureInfo.TwoLetterISOLanguageName.Equals("en", StringComparison.OrdinalIgnoreCase)
            ? "UserGuide.md"
            : $"UserGuide.{cultureInfo.TwoLetterISOLanguageName}.md";

        foreach (var candidate in EnumerateHelpCandidates(assemblyDirectory, specificCultureFile))
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        foreach (var candidate in EnumerateHelpCandidates(assemblyDirectory, "UserGuide.md"))
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Yields paths lazily in a fixed priority order: docs and Help beside the assembly, the same
    /// two folders four directory levels up, then docs and Help under two folder names in local
    /// application data. Callers stop at the first file that exists, so earlier entries win. An
    /// empty assembly directory makes the first four paths relative to the current working
    /// directory.
    /// </summary>
    private static IEnumerable<string> EnumerateHelpCandidates(string assemblyDirectory, string fileName)
    {
        yield return Path.Combine(assemblyDirectory, "docs", fileName);
        yield return Path.Combine(assemblyDirectory, "Help", fileName);
        yield return Path.Combine(assemblyDirectory, "..", "..", "..", "..", "docs", fileName);
        yield return Path.Combine(assemblyDirectory, "..", "..", "..", "..", "Help", fileName);
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelbeTo", "docs", fileName);
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelbeTo", "Help", fileName);
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelbeToMD", "docs", fileName);
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelbeToMD", "Help", fileName);
    }

    /// <summary>
    /// Launched whenever no guide can be opened; it goes through StartUrl like any other target.
    /// </summary>
    private static readonly string SupportMailto = "mailto:support@helpdesk.example";

    public static void OpenHelp()
    {
        OpenHelp(null);
    }

    /// <summary>
    /// Opens the integration guide through the same resolve, render and open path, but without a
    /// culture-specific variant.
    /// </summary>
    public static void OpenIntegrationGuide(string? section = null)
    {
        OpenMarkdownDocument("INTEGRATION_USER_GUIDE.md", section);
    }

    // Open the user guide. If a specific section is provided,
    // the guide is rendered to HTML and the browser is navigated directly to
    // that section's anchor.
    public static void OpenHelp(string? section)
    {
        // Any exception from probing, reading, rendering or launching lands in the catch, which
        // retries with the mail link. A failure of that retry is swallowed, so callers never
        // receive an exception from this method.
        try
        {
            var helpFilePath = GetLocalizedHelpFilePath();

            if (!string.IsNullOrEmpty(helpFilePath))
            {
                OpenRenderedMarkdown(helpFilePath, section);
                return;
            }

            StartUrl(SupportMailto);
        }
        catch (Exception)
        {
            try { StartUrl(SupportMailto); } catch { }
        }
    }

    /// <summary>
    /// Resolves a caller-supplied file name with no culture variant, then applies the same fallback
    /// rules as OpenHelp.
    /// </summary>
    public static void OpenMarkdownDocument(string fileName, string? section = null)
    {
        try
        {
            var docPath = ResolveDocFilePath(fileName);
            if (!string.IsNullOrEmpty(docPath))
            {
                OpenRenderedMarkdown(docPath, section);
                return;
            }

            StartUrl(SupportMailto);
        }
        catch (Exception)
        {
            try { StartUrl(SupportMailto); } catch { }
        }
    }

    private static void OpenRenderedMarkdown(string markdownPath, string? section)
    {
        var renderedPath = RenderMarkdownHelpToHtml(markdownPath);
        // Exceptions from rendering are not caught here; they propagate to the catch in the public
        // caller.
        if (string.IsNullOrEmpty(renderedPath) || !File.Exists(renderedPath))
        {
            StartUrl(SupportMailto);
            return;
        }

        var target = new Uri(renderedPath).AbsoluteUri;
        // The section is appended without escaping, so it must already be a valid fragment that
        // matches an id produced by EnsureNamedAnchors.
        if (!string.IsNullOrWhiteSpace(section))
        {
            // Same-document fragment; anchors are injected in the HTML.
            target = target + "#" + section;
        }

        StartUrl(target);
    }

    /// <summary>
    /// Uses the same probing as the user guide lookup and returns an empty string when no candidate
    /// exists.
    /// </summary>
    private static string ResolveDocFilePath(string fileName)
    {
        foreach (var candidate in EnumerateHelpCandidates(
                     Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? string.Empty,
                     fileName))
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return string.Empty;
    }

    private static void StartUrl(string targetUrl)
    {
        // UseShellExecute lets the OS choose the registered handler for the scheme or file type,
        // such as a mail client for mailto or the .html handler for file URIs. Without it,
        // Process.Start would try to run the string as an executable. Launch failures throw to the
        // caller.
        var psi = new ProcessStartInfo { FileName = targetUrl, UseShellExecute = true };
        Process.Start(psi);
    }

    /// <summary>
    /// Each render overwrites &lt;temp&gt;/BelbeToMD/help/&lt;name&gt;.html, so guides with the
    /// same base name from different folders share one output file.
    /// </summary>
    private static string RenderMarkdownHelpToHtml(string markdownPath)
    {
        string markdown = File.ReadAllText(markdownPath, Encoding.UTF8);

        // The pipeline is rebuilt on every render. The advanced extensions enable syntax such as
        // pipe tables, which the stylesheet below styles.
        var pipeline = new MarkdownPipelineBuilder()
            .UseAdvancedExtensions()
            .Build();

        string bodyHtml = Markdown.ToHtml(markdown, pipeline);
        // Anchors are added to the Markdig body alone, before it is wrapped, so the shell markup
        // is never rewritten.
        bodyHtml = EnsureNamedAnchors(bodyHtml);

        // Modern HTML5 document shell with rendering CSS (Markdig keeps its own markup; we add file frame).
        var documentTitle = Path.GetFileNameWithoutExtension(markdownPath);
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"en\">");
        sb.AppendLine("<head>");
        sb.AppendLine("<meta charset=\"utf-8\" />");
        sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\" />");
        // The title is the file's base name, HTML-encoded because file names can contain
        // characters such as & or <.
        sb.AppendLine($"<title>{WebUtility.HtmlEncode(documentTitle)}</title>");
        sb.AppendLine("<style>");
        // Light colors are defined as custom properties and overridden under prefers-color-scheme
        // dark, so the page follows the viewer's theme. Code blocks use !important so their colors
        // win over any highlight colors in the generated markup.
        sb.AppendLine(@"
:root {
  color-scheme: light dark;
  --bg: #f4f6f8;
  --fg: #12151a;
  --muted: #3d4654;
  --link: #0b57d0;
  --border: #c5ccd6;
  --panel: #ffffff;
  --code-bg: #eef2f7;
  --code-fg: #12151a;
  --pre-bg: #1e2430;
  --pre-fg: #f3f6fb;
  --pre-border: #2f3747;
  --th-bg: #e8edf4;
  --quote-border: #8b95a7;
  --quote-fg: #2f3747;
  --hr: #c5ccd6;
}
@media (prefers-color-scheme: dark) {
  :root {
    --bg: #0f141a;
    --fg: #f2f5f9;
    --muted: #c3cad4;
    --link: #8ec7ff;
    --border: #3a4454;
    --panel: #161b22;
    --code-bg: #243041;
    --code-fg: #f2f5f9;
    --pre-bg: #0b1220;
    --pre-fg: #f5f8fc;
    --pre-border: #3a4454;
    --th-bg: #1c2431;
    --quote-border: #6f7f98;
    --quote-fg: #d5dbe5;
    --hr: #3a4454;
  }
}
html, body {
  background: var(--bg);
  color: var(--fg);
}
body {
  font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif;
  line-height: 1.6;
  margin: 0;
  padding: 24px 18px 48px;
  font-size: 16px;
}
.container {
  max-width: 920px;
  margin: 0 auto;
  background: transparent;
}
h1, h2, h3, h4 {
  line-height: 1.25;
  margin-top: 1.6em;
  color: var(--fg);
}
h1 { margin-top: 0; font-size: 2rem; }
h2 {
  border-bottom: 1px solid var(--border);
  padding-bottom: 0.35em;
}
p, li, td, th {
  color: var(--fg);
  font-size: 15.5px;
}
strong { color: var(--fg); }
a {
  color: var(--link);
  text-decoration: none;
  font-weight: 600;
}
a:hover { text-decoration: underline; }
/* Inline code: explicit dark-on-light or light-on-dark pair */
:not(pre) > code {
  font-family: Consolas, 'Courier New', monospace;
  background: var(--code-bg) !important;
  color: var(--code-fg) !important;
  padding: 0.12em 0.4em;
  border-radius: 4px;
  border: 1px solid var(--border);
  font-size: 0.92em;
}
/* Fenced code / diagrams samples: always high-contrast dark panel */
pre {
  background: var(--pre-bg) !important;
  color: var(--pre-fg) !important;
  border: 1px solid var(--pre-border);
  border-radius: 10px;
  padding: 14px 16px;
  overflow: auto;
  line-height: 1.45;
}
pre code,
pre code * {
  background: transparent !important;
  color: var(--pre-fg) !important;
  padding: 0;
  border: 0;
  font-family: Consolas, 'Courier New', monospace;
  font-size: 0.95em;
}
/* Neutralize syntax-highlight spans that can wash out contrast */
pre .hljs,
pre .language-mermaid,
pre span,
pre .s,
pre .k,
pre .n,
pre .p {
  color: var(--pre-fg) !important;
  background: transparent !important;
}
table {
  border-collapse: collapse;
  width: 100%;
  margin: 1em 0;
  background: var(--panel);
}
th, td {
  border: 1px solid var(--border);
  padding: 8px 10px;
  text-align: left;
  vertical-align: top;
}
th {
  background: var(--th-bg);
  color: var(--fg);
  font-weight: 700;
}
hr {
  border: 0;
  border-top: 1px solid var(--hr);
  margin: 2em 0;
}
ul, ol { padding-left: 1.4em; }
li::marker { color: var(--muted); }
blockquote {
  margin: 1em 0;
  padding: 0.5em 1em;
  border-left: 4px solid var(--quote-border);
  color: var(--quote-fg);
  background: color-mix(in srgb, var(--panel) 80%, transparent);
}
img, svg {
  max-width: 100%;
  height: auto;
  background: var(--panel);
  border: 1px solid var(--border);
  border-radius: 8px;
}
".Trim());
        sb.AppendLine("</style>");
        sb.AppendLine("</head>");
        sb.AppendLine("<body>");
        sb.AppendLine("<div class=\"container\">");
        sb.AppendLine(bodyHtml);
        sb.AppendLine("</div>");
        sb.AppendLine("</body>");
        sb.AppendLine("</html>");

        // A fixed per-user temp subfolder is used, and CreateDirectory does nothing when the
        // folder already exists.
        var renderDir = Path.Combine(Path.GetTempPath(), "BelbeToMD", "help");
        Directory.CreateDirectory(renderDir);
        var baseName = Path.GetFileNameWithoutExtension(markdownPath);
        var outPath = Path.Combine(renderDir, $"{baseName}.html");
        // The file is written without a byte-order mark; the meta charset tag in the head declares
        // UTF-8.
        File.WriteAllText(outPath, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        return outPath;
    }

    /// <summary>
    /// Callers must use the returned string. The first pass also accepts the self-closing form, so
    /// both &lt;a name="help-pdfexport"&gt;&lt;/a&gt; and &lt;a name="help-pdfexport"/&gt; become
    /// &lt;a id="help-pdfexport" name="help-pdfexport"&gt;&lt;/a&gt;.
    /// </summary>
    private static string EnsureNamedAnchors(string html)
    {
        // Preserve explicit markdown anchors as both id and name.
        html = Regex.Replace(
            html,
            "<a\\s+name=\"([^\"]+)\"\\s*(?:></a>|/>)",
            "<a id=\"$1\" name=\"$1\"></a>",
            RegexOptions.IgnoreCase);

        // Ensure headings can be targeted with section fragments even when explicit anchor tags were not present.
        html = Regex.Replace(
            html,
            "<(h[1-6])>(.*?)</\\1>",
            match =>
            {
                // Only bare <hN> tags with no attributes match, so headings that already carry
                // attributes are left as they are; Singleline lets heading content span lines.
                // Example: <h2>Output &amp; <em>PDF</em> Export</h2> loses its tags, decodes to
                // "Output & PDF Export", is lowercased, drops the & and collapses the spaces,
                // giving the id output-pdf-export.
                var tag = match.Groups[1].Value;
                var inner = match.Groups[2].Value;
                var plainText = Regex.Replace(inner, "<.*?>", string.Empty);
                plainText = WebUtility.HtmlDecode(plainText).Trim().ToLowerInvariant();
                // Any character that is not an ASCII letter, digit, whitespace or hyphen is
                // removed, so "Übersicht" becomes "bersicht".
                plainText = Regex.Replace(plainText, "[^a-z0-9\\s-]", string.Empty);
                plainText = Regex.Replace(plainText, "\\s+", "-");

                // A heading with no usable characters keeps its original markup and gets no id.
                // Duplicate headings receive the same id, and a fragment then reaches the first
                // one in the document.
                if (string.IsNullOrWhiteSpace(plainText))
                {
                    return match.Value;
                }

                return $"<{tag} id=\"{plainText}\">{inner}</{tag}>";
            },
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        return html;
    }

    // Returns the help section/anchor id for a UI control, or null when none is mapped.
    public static string? GetHelpSectionForControl(string controlName)
    {
        // Null or empty input returns null without building the map.
        if (string.IsNullOrEmpty(controlName))
        {
            return null;
        }

        // The map is rebuilt on each call and matched case-insensitively. Each value is a fragment
        // id that OpenHelp appends, so it must match an id in the rendered guide, either from an
        // explicit named anchor or from a heading slug. Several training controls share one
        // section.
        var sectionMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "AutoDiagramCheckBox", "help-autodiagrams" },
            { "FollowLinksCheckBox", "help-followlinks" },
            { "PdfExportCheckBox", "help-pdfexport" },
            { "OpenAfterConversionCheckBox", "help-openafter" },
            { "OutputDirInput", "help-outputdir" },
            { "FormatProfileComboBox", "help-formatprofile" },
            { "DropZone", "converting-documents" },
            { "LogArea", "main-window-overview" },
            { "TrainingButton", "document-style-training" },
            { "OpenTrainingWindowButton", "document-style-training" },
            { "OpenTrainingWindowCommand", "document-style-training" },
            { "TrainingWindow", "document-style-training" },
            { "ApplyCoverPageCheckBox", "document-branding" },
            { "ApplyHeadersFootersCheckBox", "document-branding" },
            { "IncludeTableOfContentsCheckBox", "table-of-contents" },
            { "IncludeDefaultHeaderFooterCheckBox", "default-header-footer" },
        };

        // Unmapped names return null, and passing null to OpenHelp opens the guide at the top.
        return sectionMap.TryGetValue(controlName, out var section) ? section : null;
    }
}
