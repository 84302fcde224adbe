namespace BelbeTo.Core.Parsers;

/// <summary>
/// Kinds of blocks the Markdown parser produces.
/// </summary>
public enum MarkdownBlockType
{
    Paragraph,
    Heading,
    UnorderedList,
    OrderedList,
    CodeBlock,
    MermaidDiagram,
    Table,
    Image
}

/// <summary>
/// Severity of a preprocessing diagnostic.
/// </summary>
public enum DiagnosticSeverity
{
    Warning,
    Error
}
