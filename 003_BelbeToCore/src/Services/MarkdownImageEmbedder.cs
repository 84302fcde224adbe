/*
 * Splits paragraph text around Markdown image syntax and writes the pieces to a DocxExporter in
 * order. Text runs become paragraphs, and each image is embedded from a local file.
 * ProcessParagraphContent walks the regex matches with a cursor and passes each image to
 * TryEmbedImage. TryEmbedImage rejects remote URLs, resolves the path against the input directory
 * or the current directory, and checks that the file exists and has a listed extension before
 * adding the image and an optional caption. Each failure goes to the optional warn callback and
 * leaves the alt text behind as a plain paragraph.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using BelbeTo.Core.Conversion;

namespace BelbeTo.Core.Services;

/// <summary>
/// Detects CommonMark images in paragraph text and embeds local files via <see cref="DocxExporter.AddImageFromFile"/>.
/// </summary>
public static class MarkdownImageEmbedder
{
    /// <summary>
    /// Captures alt text, a URL with no ')' or whitespace, and an optional title in double or
    /// single quotes. For example, ![Logo](img/logo.png "Main") gives alt "Logo", url
    /// "img/logo.png" and title "Main". Because the URL cannot contain whitespace, text like
    /// ![a](my pic.png) does not match and stays plain text.
    /// </summary>
    private static readonly Regex ImageMarkdownPattern = new(
        @"!\[(?<alt>[^\]]*)\]\((?<url>[^)\s]+)(?:\s+(?:""(?<title>[^""]*)""|'(?<title2>[^']*)'))?\)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Compared against a lowercased extension, so entries must be lowercase and start with a dot.
    /// </summary>
    private static readonly string[] SupportedExtensions =
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".svg", ".webp"
    };

    /// <summary>
    /// Returns true when the text contains at least one image element.
    /// </summary>
    /// <param name="text">The text value to process.</param>
    public static bool ContainsImageMarkdown(string text)
    {
        // Null, empty or whitespace text reports no image without running the regex.
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        return ImageMarkdownPattern.IsMatch(text);
    }

    /// <summary>
    /// Parses paragraph content and embeds images inline with surrounding text.
    /// </summary>
    /// <param name="exporter">The exporter instance.</param>
    /// <param name="content">The content value to process.</param>
    /// <param name="inputDirectory">Directory for resolving relative image paths.</param>
    /// <param name="warn">Optional warning sink for unresolved or unsupported images.</param>
    public static void ProcessParagraphContent(
        DocxExporter exporter,
        string content,
        string? inputDirectory,
        Action<string>? warn)
    {
        ArgumentNullException.ThrowIfNull(exporter);

        if (string.IsNullOrWhiteSpace(content))
        {
            return;
        }

        // With no image, the whole content becomes one paragraph, untrimmed.
        if (!ContainsImageMarkdown(content))
        {
            exporter.AddParagraph(content);
            return;
        }

        var matches = ImageMarkdownPattern.Matches(content);
        // The cursor marks the end of the last consumed match. For "See ![a](x.png) here" the
        // output is the paragraph "See", then the image, then the paragraph "here".
        var cursor = 0;

        foreach (Match match in matches)
        {
            if (match.Index > cursor)
            {
                // Surrounding whitespace is trimmed, so text that is only spaces between two
                // adjacent images adds no empty paragraph.
                var before = content.Substring(cursor, match.Index - cursor).Trim();
                if (!string.IsNullOrWhiteSpace(before))
                {
                    exporter.AddParagraph(before);
                }
            }

            var alt = match.Groups["alt"].Value ?? string.Empty;
            var url = match.Groups["url"].Value?.Trim() ?? string.Empty;
            // Prefers the double-quoted title, then the single-quoted one, else null. With a null
            // title, TryEmbedImage falls back to the alt text for the caption.
            var title = match.Groups["title"].Success
                ? match.Groups["title"].Value
                : match.Groups["title2"].Success
                    ? match.Groups["title2"].Value
                    : null;

            // The result is ignored because TryEmbedImage already writes the alt-text fallback and
            // warning on failure.
            TryEmbedImage(exporter, url, alt, title, inputDirectory, warn);

            cursor = match.Index + match.Length;
        }

        // Text after the last image is emitted only if something non-whitespace remains.
        if (cursor < content.Length)
        {
            var trailing = content.Substring(cursor).Trim();
            if (!string.IsNullOrWhiteSpace(trailing))
            {
                exporter.AddParagraph(trailing);
            }
        }
    }

    /// <summary>
    /// Embeds a local image file or logs a warning and (optionally) adds alt text as a fallback paragraph.
    /// </summary>
    /// <param name="exporter">The exporter instance.</param>
    /// <param name="imageUrl">The image URL value to process.</param>
    /// <param name="altText">The alt text value to process.</param>
    /// <param name="title">The title value to process.</param>
    /// <param name="inputDirectory">Directory for resolving relative image paths.</param>
    /// <param name="warn">Optional warning sink for unresolved or unsupported images.</param>
    /// <param name="addCaption">Whether to add a figure caption for the embedded image.</param>
    /// <param name="includeUntitledFallbackCaption">Whether an image with neither title nor alt text is captioned with its file name.</param>
    public static bool TryEmbedImage(
        DocxExporter exporter,
        string imageUrl,
        string? altText,
        string? title,
        string? inputDirectory,
        Action<string>? warn,
        bool addCaption = true,
        bool includeUntitledFallbackCaption = false)
    {
        ArgumentNullException.ThrowIfNull(exporter);

        // Each rejection below follows the same pattern: warn, write the alt text if any, and
        // return false. The checks run in order, so a missing file is reported as not found before
        // its extension is checked.
        if (string.IsNullOrWhiteSpace(imageUrl))
        {
            warn?.Invoke("Markdown image omitted: empty source path.");
            WriteAltFallback(exporter, altText);
            return false;
        }

        // Strips surrounding whitespace and any quote characters around the URL before classifying
        // it.
        var trimmedUrl = imageUrl.Trim().Trim('"', '\'');
        // Only http, https and ftp prefixes count as remote, compared case-insensitively. Any
        // other value is treated as a path.
        if (IsRemoteUrl(trimmedUrl))
        {
            warn?.Invoke($"Skipped remote markdown image (local files only): {trimmedUrl}");
            WriteAltFallback(exporter, altText);
            return false;
        }

        if (!TryResolveLocalPath(trimmedUrl, inputDirectory, out var localPath, out var pathError))
        {
            warn?.Invoke(pathError ?? $"Could not resolve markdown image path: {trimmedUrl}");
            WriteAltFallback(exporter, altText);
            return false;
        }

        if (!File.Exists(localPath))
        {
            warn?.Invoke($"Markdown image file not found: {localPath}");
            WriteAltFallback(exporter, altText);
            return false;
        }

        if (!IsSupportedImageExtension(localPath))
        {
            warn?.Invoke($"Unsupported markdown image type: {localPath}");
            WriteAltFallback(exporter, altText);
            return false;
        }

        try
        {
            // Caption choice: the title, else the alt text (both trimmed), else the file name
            // without extension, but only when includeUntitledFallbackCaption is set. For example,
            // with no title and alt "Chart" the caption is "Chart".
            var resolvedTitle = FirstNonEmpty(title, altText)
                ?? (includeUntitledFallbackCaption ? Path.GetFileNameWithoutExtension(localPath) : null);
            // An empty alt is replaced by the file name, such as "logo.png", so the embedded image
            // always carries some alternative text.
            var resolvedAlt = string.IsNullOrWhiteSpace(altText)
                ? Path.GetFileName(localPath)
                : altText;

            LoggerFactory.Instance.Info($"[MarkdownImage] Embedding local image: {localPath}");

            exporter.AddImageFromFile(localPath, resolvedAlt, ImageSizeProfile.Normal);

            // The caption is added after the image, and only when addCaption is set and a title
            // was resolved.
            if (addCaption && !string.IsNullOrWhiteSpace(resolvedTitle))
            {
                exporter.AddFigureCaption(resolvedTitle!);
            }

            return true;
        }
        catch (Exception ex)
        {
            // Any exception from the exporter turns into a warning, an error log entry and the
            // alt-text fallback instead of propagating.
            warn?.Invoke($"Failed to embed markdown image '{localPath}': {ex.Message}");
            LoggerFactory.Instance.Error($"[MarkdownImage] Embed failed for '{localPath}'.", ex);
            WriteAltFallback(exporter, altText);
            return false;
        }
    }

    private static void WriteAltFallback(DocxExporter exporter, string? altText)
    {
        // With whitespace-only alt text nothing is written, so a failed image leaves only the
        // warning.
        if (!string.IsNullOrWhiteSpace(altText))
        {
            exporter.AddParagraph(altText);
        }
    }

    private static bool IsRemoteUrl(string url)
    {
        return url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSupportedImageExtension(string path)
    {
        // A path without an extension yields an empty string, which matches no entry and counts as
        // unsupported.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        foreach (var supported in SupportedExtensions)
        {
            if (ext == supported)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Turns the URL into an absolute file path: file: URIs go through Uri, rooted paths are
    /// normalized, and relative paths are combined with the base directory. Any exception becomes
    /// an error message and a false result.
    /// </summary>
    private static bool TryResolveLocalPath(
        string imageUrl,
        string? inputDirectory,
        out string localPath,
        out string? error)
    {
        // Both out values are assigned first so that every return path leaves them set.
        localPath = string.Empty;
        error = null;

        try
        {
            if (imageUrl.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                if (Uri.TryCreate(imageUrl, UriKind.Absolute, out var fileUri) && fileUri.IsFile)
                {
                    localPath = fileUri.LocalPath;
                    return true;
                }

                error = $"Invalid file URI for markdown image: {imageUrl}";
                return false;
            }

            // Removes angle brackets around the destination and percent-decodes it, so
            // "my%20pic.png" becomes "my pic.png".
            var candidate = imageUrl.Trim().Trim('<', '>');
            candidate = Uri.UnescapeDataString(candidate);

            if (Path.IsPathRooted(candidate))
            {
                localPath = Path.GetFullPath(candidate);
                return true;
            }

            // Relative paths use inputDirectory when given, otherwise the process's current
            // directory. For example, "/docs" with "img/a.png" gives "/docs/img/a.png", and
            // "../a.png" gives "/a.png".
            var baseDir = string.IsNullOrWhiteSpace(inputDirectory)
                ? Environment.CurrentDirectory
                : inputDirectory;

            localPath = Path.GetFullPath(Path.Combine(baseDir, candidate));
            return true;
        }
        catch (Exception ex)
        {
            error = $"Invalid markdown image path '{imageUrl}': {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or null when none
    /// qualifies.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return null;
    }
}
