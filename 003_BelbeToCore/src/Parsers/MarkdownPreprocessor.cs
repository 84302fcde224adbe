using System.Text;
using System.Text.RegularExpressions;

namespace BelbeTo.Core.Parsers;

/// <summary>
/// Preprocesses markdown text to fix common issues before parsing.
/// </summary>
public class MarkdownPreprocessor
{
    /// <summary>
    /// Unused by the methods here; table detection goes through IsTableLine, which also demands an
    /// inner pipe or a separator shape, so this pattern would accept more lines than IsTableLine
    /// does.
    /// </summary>
    private static readonly Regex TableStartPattern = new Regex(@"^(\|.+\|)\s*$", RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>
    /// Preprocesses markdown text to fix common issues like table spacing.
    /// </summary>
    /// <param name="markdownText">Original markdown text.</param>
    /// <returns>Preprocessed markdown text.</returns>
    public static string Preprocess(string markdownText)
    {
        // Null, empty and whitespace-only input comes back unchanged, so a null argument yields
        // null rather than an empty string.
        if (string.IsNullOrWhiteSpace(markdownText))
            return markdownText;

        // Fix table spacing issues
        markdownText = FixTableSpacing(markdownText);

        return markdownText;
    }

    /// <summary>
    /// Ensures tables have proper blank lines before and after them.
    /// This is required by markdown specification for proper parsing.
    /// </summary>
    private static string FixTableSpacing(string markdownText)
    {
        // All three line-ending styles are split, so mixed endings still give one entry per line;
        // output is rebuilt with Environment.NewLine, so original endings are not kept.
        string[] lines = markdownText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
        StringBuilder result = new StringBuilder();
        // Counts only inserted blank lines, for the summary log; the text itself carries no trace
        // of the fixes.
        int addedBlankLines = 0;
        
        for (int i = 0; i < lines.Length; i++)
        {
            string currentLine = lines[i];
            // A table line is one whose trimmed text starts and ends with a pipe and has either an
            // inner pipe or a separator shape, or a pipe row joined to a separator row, so "|a|"
            // alone is not a table line.
            bool isTableLine = IsTableLineAt(lines, i);

            // Check if this is the start of a table
            if (isTableLine && i > 0)
            {
                // Checks the original previous line, not the rebuilt output, so a blank line
                // inserted after one table never suppresses the check before the next.
                string previousLine = lines[i - 1];
                bool previousIsBlank = string.IsNullOrWhiteSpace(previousLine);
                bool previousIsTable = IsTableLineAt(lines, i - 1);

                // If previous line is not blank and not part of a table, add blank line
                if (!previousIsBlank && !previousIsTable)
                {
                    result.AppendLine();
                    addedBlankLines++;
                    Console.WriteLine($"[MarkdownPreprocessor] Fixed table spacing at line {i + 1}: Added blank line before table");
                }
            }

            // The original line is written between the two checks, so an inserted blank line lands
            // either just before or just after it.
            result.AppendLine(currentLine);

            // Check if this is the last line of a table
            if (isTableLine && i < lines.Length - 1)
            {
                string nextLine = lines[i + 1];
                bool nextIsBlank = string.IsNullOrWhiteSpace(nextLine);
                bool nextIsTable = IsTableLineAt(lines, i + 1);

                // If this is the end of a table and next line is not blank, add blank line
                if (!nextIsBlank && !nextIsTable && !string.IsNullOrWhiteSpace(nextLine))
                {
                    result.AppendLine();
                    addedBlankLines++;
                    Console.WriteLine($"[MarkdownPreprocessor] Fixed table spacing at line {i + 1}: Added blank line after table");
                }
            }
        }

        if (addedBlankLines > 0)
        {
            Console.WriteLine($"[MarkdownPreprocessor] Fixed {addedBlankLines} table spacing issue(s)");
        }

        // AppendLine leaves a trailing newline after the last line; trimming every trailing CR and
        // LF also drops any blank lines the input ended with, so "a\n\n" comes back as "a".
        return result.ToString().TrimEnd('\r', '\n');
    }

    /// <summary>
    /// Determines if the line at index is part of a markdown table, counting single-column
    /// pipe rows that belong to a table with a separator row.
    /// </summary>
    private static bool IsTableLineAt(string[] lines, int index)
    {
        if (IsTableLine(lines[index]))
            return true;

        static bool IsPipeRow(string l) { string t = l.Trim(); return t.StartsWith("|") && t.EndsWith("|"); }

        for (int k = index; k >= 0 && IsPipeRow(lines[k]); k--)
        {
            if (IsSeparatorLine(lines[k]))
                return true;
        }

        return index + 1 < lines.Length && IsPipeRow(lines[index]) && IsSeparatorLine(lines[index + 1]);
    }

    /// <summary>
    /// Determines if a line is part of a markdown table.
    /// </summary>
    private static bool IsTableLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return false;

        string trimmed = line.Trim();

        // Table rows start and end with pipe
        if (!trimmed.StartsWith("|") || !trimmed.EndsWith("|"))
            return false;

        // Separator rows (| --- | --- |) count as table lines
        // This ensures we don't add blank lines in the middle of tables with separator rows
        if (IsSeparatorLine(trimmed))
            return true;

        // Must have at least one internal pipe (column separator) for regular rows
        string inner = trimmed.Substring(1, trimmed.Length - 2);
        // Example: "| a | b |" gives inner " a | b ", which contains a pipe, so it is a table row.
        return inner.Contains('|');
    }

    /// <summary>
    /// Determines if a line is a table separator (the "| --- | --- |" line).
    /// </summary>
    private static bool IsSeparatorLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return false;

        string trimmed = line.Trim();

        // Must start and end with pipe
        if (!trimmed.StartsWith("|") || !trimmed.EndsWith("|"))
            return false;

        // Remove leading and trailing pipes
        string inner = trimmed.Trim('|');

        // Split by pipe and check each cell
        string[] cells = inner.Split('|');

        foreach (string cell in cells)
        {
            string cellTrimmed = cell.Trim();

            // Cell can be empty (for padding) or contain dashes with optional colons
            if (string.IsNullOrEmpty(cellTrimmed))
                continue;

            // Check if cell contains only: spaces, dashes, and colons
            foreach (char c in cellTrimmed)
            {
                // Spaces here can only be interior, because the cell was trimmed; "- -" is
                // accepted.
                if (c != '-' && c != ':' && c != ' ')
                    return false;
            }

            // Must contain at least one dash
            if (!cellTrimmed.Contains('-'))
                return false;
        }

        // Reached only when every non-blank cell is dashes with optional colons, for example "|
        // :--- | ---: |".
        return true;
    }

    /// <summary>
    /// Diagnostic information about table parsing issues.
    /// </summary>
    public static List<TableDiagnostic> ValidateTables(string markdownText)
    {
        List<TableDiagnostic> diagnostics = new List<TableDiagnostic>();
        string[] lines = markdownText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);

        // The scan looks at every table line; the blank-line warning is raised per table start,
        // while the column check below runs only from a table's first line.
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];

            if (IsTableLine(line))
            {
                // Check for missing blank line before
                if (i > 0)
                {
                    string previousLine = lines[i - 1];
                    if (!string.IsNullOrWhiteSpace(previousLine) && !IsTableLine(previousLine))
                    {
                        diagnostics.Add(new TableDiagnostic
                        {
                            LineNumber = i + 1,
                            Severity = DiagnosticSeverity.Warning,
                            Message = "Table should have a blank line before it for proper markdown parsing"
                        });
                    }
                }

                // Check for inconsistent column counts against the first row of the table (not separators)
                // Separator rows are allowed to have different formatting
                if (IsTableLine(line) && !IsSeparatorLine(line) && (i == 0 || !IsTableLine(lines[i - 1])))
                {
                    // The header row sets the expected count; if the first line is a separator the
                    // check is skipped for that table.
                    int columnCount = CountColumns(line);

                    // Check subsequent rows (excluding separators which may have different spacing)
                    for (int j = i + 1; j < lines.Length && IsTableLine(lines[j]); j++)
                    {
                        // Skip separator rows when checking column consistency
                        if (IsSeparatorLine(lines[j]))
                            continue;

                        int rowColumnCount = CountColumns(lines[j]);
                        // Every mismatching row gets its own Error entry with its 1-based line
                        // number, so one bad table can yield several diagnostics.
                        if (rowColumnCount != columnCount)
                        {
                            diagnostics.Add(new TableDiagnostic
                            {
                                LineNumber = j + 1,
                                Severity = DiagnosticSeverity.Error,
                                Message = $"Inconsistent column count: expected {columnCount}, found {rowColumnCount}"
                            });
                        }
                    }
                }
            }
        }

        return diagnostics;
    }

    private static int CountColumns(string tableLine)
    {
        string trimmed = tableLine.Trim();
        // Only one outer pipe is removed on each side, so empty cells remain; "| a || b |" counts
        // 3 columns.
        if (trimmed.StartsWith("|")) trimmed = trimmed.Substring(1);
        if (trimmed.EndsWith("|")) trimmed = trimmed.Substring(0, trimmed.Length - 1);
        // Escaped pipes inside cells are not handled, so "\|" in a cell counts as a column break.
        return trimmed.Split('|').Length;
    }
}

/// <summary>
/// Represents a diagnostic issue found during table parsing.
/// </summary>
public class TableDiagnostic
{
    /// <summary>
    /// Line number where the issue was found (1-based).
    /// </summary>
    public int LineNumber { get; set; }

    /// <summary>
    /// Severity of the issue.
    /// </summary>
    public DiagnosticSeverity Severity { get; set; }

    /// <summary>
    /// Description of the issue.
    /// </summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Converts the diagnostic to a string representation.
    /// </summary>
    public override string ToString()
    {
        return $"Line {LineNumber} [{Severity}]: {Message}";
    }
}
