/*
 * Builds one merged Markdown text from a root file and the local .md/.markdown files it links to,
 * depth first. TraverseAndMerge resets the shared visited set and starts TraverseRecursive at
 * depth 0. Each call appends the file's text, with image paths rewritten to absolute ones by
 * ResolveImagePaths, and then recurses into each linked Markdown file that exists.
 * ExtractMarkdownLinks supplies the candidate links, and the visited set stops a file from being
 * entered twice within one run.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace BelbeTo.Core.Parsers;

public class LinkTraverser
{
    /// <summary>
    /// Full paths already entered during the current run, compared case-insensitively, so Docs\A.md
    /// and docs\a.md count as one file.
    /// </summary>
    private readonly HashSet<string> _visitedFiles;
    /// <summary>
    /// Deepest depth still processed. The root is depth 0, so the default of 5 allows the root plus
    /// five levels of links, six levels in all.
    /// </summary>
    private readonly int _maxDepth;

    public LinkTraverser(int maxDepth = 5)
    {
        _maxDepth = maxDepth;
        _visitedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Throws before any reading if the path is blank or the root does not exist.
    /// </summary>
    public string TraverseAndMerge(string rootFilePath)
    {
        if (string.IsNullOrWhiteSpace(rootFilePath))
            throw new ArgumentException("Root file path cannot be null or empty", nameof(rootFilePath));

        if (!File.Exists(rootFilePath))
            throw new FileNotFoundException($"Root file not found: {rootFilePath}");

        // Clearing here makes each call independent, so a reused instance can merge the same files
        // again, and VisitedFiles afterwards reflects only this run.
        _visitedFiles.Clear();
        var output = new StringBuilder();

        TraverseRecursive(rootFilePath, 0, output);

        return output.ToString();
    }

    private void TraverseRecursive(string filePath, int currentDepth, StringBuilder output)
    {
        // Depth is checked before the visited mark, so a file skipped for being too deep is not
        // marked and can still be merged if it is reached later by a shorter path.
        if (currentDepth > _maxDepth)
        {
            return;
        }

        // Marking by normalized full path stops cycles: if a.md links to b.md and b.md links back,
        // the second visit to a.md returns here.
        var normalizedPath = Path.GetFullPath(filePath);
        if (_visitedFiles.Contains(normalizedPath))
        {
            return;
        }

        _visitedFiles.Add(normalizedPath);

        string content;
        try
        {
            content = File.ReadAllText(filePath, Encoding.UTF8);
        }
        catch (Exception ex)
        {
            // A file that cannot be read leaves an HTML comment in the output instead of failing
            // the whole merge. Its links are not followed, and it stays marked as visited.
            output.AppendLine($"\n<!-- Error reading file: {filePath} - {ex.Message} -->\n");
            return;
        }

        // Add a separator with file info
        if (output.Length > 0)
        {
            // The root's text comes first with no header. Every later file gets a rule and a
            // heading from its name without extension, so notes/b.md adds "# b".
            output.AppendLine("\n---\n");
            var fileName = Path.GetFileNameWithoutExtension(filePath);
            output.AppendLine($"# {fileName}\n");
        }

        // Links are taken from the unmodified content, and relative targets are resolved against
        // this file's folder, not the root's.
        var markdownLinks = ExtractMarkdownLinks(content);
        var baseDir = Path.GetDirectoryName(filePath) ?? string.Empty;

        // Resolve image paths relative to base directory
        var resolvedContent = ResolveImagePaths(content, baseDir);
        output.AppendLine(resolvedContent);

        foreach (var link in markdownLinks)
        {
            if (IsMarkdownFile(link))
            {
                // A rooted link is used as written; a relative one such as ../b.md is combined
                // with baseDir and normalized.
                var resolvedPath = ResolveRelativePath(baseDir, link);

                if (File.Exists(resolvedPath))
                {
                    TraverseRecursive(resolvedPath, currentDepth + 1, output);
                }
            }
        }
    }

    /// <summary>
    /// Collects targets from inline links [text](target) and from reference definitions [label]:
    /// target at line starts. It drops any #fragment, external URLs and blank results, and returns
    /// the targets in order of first appearance.
    /// </summary>
    private List<string> ExtractMarkdownLinks(string content)
    {
        var links = new List<string>();

        var linkPattern = @"\[([^\]]+)\]\(([^)]+)\)";
        var matches = Regex.Matches(content, linkPattern);

        foreach (Match match in matches)
        {
            if (match.Groups.Count > 2)
            {
                var link = match.Groups[2].Value.Trim();

                // Cutting at the first # turns b.md#intro into b.md. A pure anchor such as #intro
                // becomes empty and is dropped by the next check.
                var hashIndex = link.IndexOf('#');
                if (hashIndex >= 0)
                {
                    link = link.Substring(0, hashIndex);
                }

                if (!string.IsNullOrWhiteSpace(link) && !IsExternalLink(link))
                {
                    links.Add(link);
                }
            }
        }

        // Multiline lets ^ and $ match at every line, so definitions anywhere in the file are
        // found. The target is everything after the colon up to the line end.
        var referencePattern = @"^\[([^\]]+)\]:\s*(.+)$";
        var refMatches = Regex.Matches(content, referencePattern, RegexOptions.Multiline);

        foreach (Match match in refMatches)
        {
            if (match.Groups.Count > 2)
            {
                var link = match.Groups[2].Value.Trim();
                link = link.Trim('"', '\'');

                var hashIndex = link.IndexOf('#');
                if (hashIndex >= 0)
                {
                    link = link.Substring(0, hashIndex);
                }

                if (!string.IsNullOrWhiteSpace(link) && !IsExternalLink(link))
                {
                    links.Add(link);
                }
            }
        }

        // Distinct compares strings exactly, so b.md and ./b.md stay separate here; the visited
        // set later treats them as one file by full path.
        return links.Distinct().ToList();
    }

    private bool IsExternalLink(string url)
    {
        return url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
               url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
               url.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase) ||
               url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase);
    }

    private bool IsMarkdownFile(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext == ".md" || ext == ".markdown";
    }

    /// <summary>
    /// Returns rooted paths untouched and normalizes relative ones; for example, base C:\docs with
    /// ..\img\a.png gives C:\img\a.png.
    /// </summary>
    private string ResolveRelativePath(string basePath, string relativePath)
    {
        if (Path.IsPathRooted(relativePath))
        {
            return relativePath;
        }

        return Path.GetFullPath(Path.Combine(basePath, relativePath));
    }

    /// <summary>
    /// Resolves relative image paths in markdown content to absolute paths.
    /// </summary>
    private string ResolveImagePaths(string content, string baseDirectory)
    {
        // Match markdown images: ![alt](path)
        var imagePattern = @"!\[([^\]]*)\]\(([^)]+)\)";

        // An image is rewritten to an absolute path with forward slashes only if its path is
        // relative, has an image extension and exists relative to this file's folder; every other
        // match is returned unchanged.
        return Regex.Replace(content, imagePattern, match =>
        {
            var alt = match.Groups[1].Value;
            var imagePath = match.Groups[2].Value.Trim();

            // Skip external URLs
            if (IsExternalLink(imagePath))
            {
                return match.Value;
            }

            // Skip if already absolute path
            if (Path.IsPathRooted(imagePath))
            {
                return match.Value;
            }

            // Check if it's an image file
            if (IsImageFile(imagePath))
            {
                var resolvedPath = ResolveRelativePath(baseDirectory, imagePath);

                if (File.Exists(resolvedPath))
                {
                    // Normalize path separators for HTML compatibility
                    resolvedPath = resolvedPath.Replace("\\", "/");
                    // Angle brackets keep a path with spaces as one link destination, so C:\my
                    // docs\a.png becomes ![x](<C:/my docs/a.png>).
                    if (resolvedPath.Contains(' '))
                    {
                        return $"![{alt}](<{resolvedPath}>)";
                    }
                    return $"![{alt}]({resolvedPath})";
                }
            }

            return match.Value;
        });
    }

    private bool IsImageFile(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext == ".png" || ext == ".jpg" || ext == ".jpeg" ||
               ext == ".gif" || ext == ".bmp" || ext == ".svg" || ext == ".webp";
    }

    /// <summary>
    /// Full paths entered by the most recent TraverseAndMerge, including files that failed to read;
    /// files cut off by the depth limit are not included.
    /// </summary>
    public IReadOnlyCollection<string> VisitedFiles => _visitedFiles;
}
