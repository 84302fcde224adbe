using BelbeTo.Core.Models;

namespace BelbeTo.Core.Parsers;

/// <summary>
/// A single block of parsed markdown content.
/// </summary>
public class MarkdownBlock
{
    /// <summary>
    /// Kind of block.
    /// </summary>
    public MarkdownBlockType Type { get; set; }

    /// <summary>
    /// Heading or nesting level.
    /// </summary>
    public int Level { get; set; }

    /// <summary>
    /// Language of a code block.
    /// </summary>
    public string? Language { get; set; }

    /// <summary>
    /// Line number where the block starts.
    /// </summary>
    public int LineNumber { get; set; }

    /// <summary>
    /// Table contents when the block is a table.
    /// </summary>
    public TableData? TableData { get; set; }

    /// <summary>
    /// List items when the block is a list.
    /// </summary>
    public List<ListItem>? ListItems { get; set; }

    /// <summary>
    /// Image source when the block is an image.
    /// </summary>
    public string? ImageUrl { get; set; }

    /// <summary>
    /// Image title when the block is an image.
    /// </summary>
    public string? ImageTitle { get; set; }

    /// <summary>
    /// Text content of the block.
    /// </summary>
    public string Content { get; set; } = string.Empty;
}

/// <summary>
/// Headers and rows of a markdown table.
/// </summary>
public class TableData
{
    /// <summary>
    /// Column headers.
    /// </summary>
    public List<string> Headers { get; set; } = new List<string>();

    /// <summary>
    /// Data rows, each a list of cell values.
    /// </summary>
    public List<List<string>> Rows { get; set; } = new List<List<string>>();
}
