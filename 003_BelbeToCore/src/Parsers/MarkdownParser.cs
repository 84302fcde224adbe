/*
 * Turns Markdown text into a flat list of MarkdownBlock records. Parse runs MarkdownPreprocessor
 * and parses the result with a Markdig pipeline built once per instance. ExtractBlocks then hands
 * each top-level Markdig block to ConvertBlock, which maps headings, paragraphs, lists, fenced
 * code and tables and drops every other kind. Inline content is flattened by ExtractInlineText
 * into Markdown-like text that keeps emphasis, link, image and code markers. A paragraph holding
 * only one image becomes its own Image block.
 */
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Markdig.Extensions.Tables;
using Markdig.Extensions.AutoLinks;
using Markdig.Extensions.EmphasisExtras;
using System.Text;
using BelbeTo.Core.Models;

namespace BelbeTo.Core.Parsers;

public class MarkdownParser
{
    /// <summary>
    /// Built in the constructor and reused for every Parse call on this instance.
    /// </summary>
    private readonly MarkdownPipeline _pipeline;

    public MarkdownParser()
    {
        _pipeline = new MarkdownPipelineBuilder()
            .UseAdvancedExtensions()
            .UsePipeTables()
            .UseEmphasisExtras() // Enables subscript, superscript, highlighted text
            .UseAutoLinks() // Automatically convert URLs to links
            .Build();
    }

    /// <summary>
    /// Throws on blank input. RawContent in the result holds the preprocessed text, not the text
    /// passed in.
    /// </summary>
    public MarkdownDocument Parse(string markdownText)
    {
        if (string.IsNullOrWhiteSpace(markdownText))
            throw new ArgumentException("Markdown text cannot be empty", nameof(markdownText));

        // PREPROCESS: Repair and normalize markdown before parsing
        markdownText = MarkdownPreprocessor.Preprocess(markdownText);

        var document = Markdig.Markdown.Parse(markdownText, _pipeline);

        var result = new MarkdownDocument
        {
            RawContent = markdownText,
            Blocks = new List<MarkdownBlock>()
        };

        ExtractBlocks(document, result.Blocks);

        return result;
    }

    /// <summary>
    /// Walks only the document's top-level blocks and keeps the non-null results in order. Content
    /// inside a dropped container block, such as a block quote, is not extracted.
    /// </summary>
    private void ExtractBlocks(Markdig.Syntax.MarkdownDocument document, List<MarkdownBlock> blocks)
    {
        foreach (var block in document)
        {
            var convertedBlock = ConvertBlock(block);
            if (convertedBlock != null)
            {
                blocks.Add(convertedBlock);
            }
        }
    }

    /// <summary>
    /// Markdig line numbers are zero-based, so each case adds 1 to store a one-based line. Any
    /// other block type, for example a block quote, thematic break or indented code block, maps to
    /// null and is skipped by ExtractBlocks.
    /// </summary>
    private MarkdownBlock? ConvertBlock(Block block)
    {
        return block switch
        {
            HeadingBlock heading => new MarkdownBlock
            {
                Type = MarkdownBlockType.Heading,
                Level = heading.Level,
                Content = ExtractInlineContent(heading.Inline),
                LineNumber = heading.Line + 1
            },
            ParagraphBlock paragraph => ConvertParagraphBlock(paragraph),
            ListBlock list => new MarkdownBlock
            {
                Type = list.IsOrdered ? MarkdownBlockType.OrderedList : MarkdownBlockType.UnorderedList,
                Content = ExtractListContent(list),
                ListItems = ExtractListItems(list, 0),
                LineNumber = list.Line + 1
            },
            FencedCodeBlock code => ExtractCodeBlock(code),
            Table table => new MarkdownBlock
            {
                Type = MarkdownBlockType.Table,
                Content = ExtractTableContent(table),
                LineNumber = table.Line + 1,
                TableData = ExtractTableData(table)
            },
            _ => null
        };
    }

    /// <summary>
    /// A paragraph made of exactly one image becomes an Image block carrying alt text, URL and
    /// optional title; everything else becomes a Paragraph with flattened inline text.
    /// </summary>
    private MarkdownBlock ConvertParagraphBlock(ParagraphBlock paragraph)
    {
        // Check if this paragraph is primarily an image (starts with !)
        // This happens when preprocessing separates images onto their own lines
        if (TryGetStandaloneImage(paragraph.Inline, out var altText, out var imageUrl, out var title))
        {
            return new MarkdownBlock
            {
                Type = MarkdownBlockType.Image,
                Content = altText,
                ImageUrl = imageUrl,
                ImageTitle = title,
                LineNumber = paragraph.Line + 1
            };
        }

        return new MarkdownBlock
        {
            Type = MarkdownBlockType.Paragraph,
            Content = ExtractInlineContent(paragraph.Inline),
            LineNumber = paragraph.Line + 1
        };
    }

    /// <summary>
    /// Checks if a paragraph contains only an image (standalone image).
    /// </summary>
    private static bool TryGetStandaloneImage(ContainerInline? inline, out string altText, out string imageUrl, out string? title)
    {
        // The out values are set first so that every false return leaves empty strings and a null
        // title.
        altText = string.Empty;
        imageUrl = string.Empty;
        title = null;

        if (inline == null)
            return false;

        // Whitespace-only literals and line breaks are ignored, and one image is remembered. A
        // second image or any other inline ends the check with false, so "![a](x.png)" alone
        // succeeds while "![a](x.png) see above" fails on the literal text.
        LinkInline? foundImage = null;

        foreach (var item in inline)
        {
            switch (item)
            {
                case LiteralInline literal when string.IsNullOrWhiteSpace(literal.Content.ToString()):
                    continue;
                case LineBreakInline:
                    continue;
                case LinkInline { IsImage: true } imgLink:
                    if (foundImage != null)
                        return false;

                    foundImage = imgLink;
                    break;

                default:
                    return false;
            }
        }

        // An image with a blank URL is not treated as standalone, so its paragraph falls back to a
        // Paragraph block.
        if (foundImage == null || string.IsNullOrWhiteSpace(foundImage.Url))
            return false;

        // The image's children are its alt text. The static walk keeps only literal text, so
        // emphasis markers inside the alt are not kept here.
        altText = ExtractInlineContentStatic(foundImage);
        imageUrl = foundImage.Url.Trim();
        title = string.IsNullOrWhiteSpace(foundImage.Title) ? null : foundImage.Title.Trim();
        return true;
    }

    /// <summary>
    /// Static version of ExtractInlineContent for use in static methods.
    /// </summary>
    private static string ExtractInlineContentStatic(ContainerInline? inline)
    {
        if (inline == null)
            return string.Empty;

        var result = new StringBuilder();
        // Unlike ExtractInlineText, this skips inline code, line breaks and link syntax and only
        // concatenates literals, including literals nested in containers.
        foreach (var item in inline)
        {
            switch (item)
            {
                case LiteralInline literal:
                    result.Append(literal.Content);
                    break;
                case ContainerInline container:
                    result.Append(ExtractInlineContentStatic(container));
                    break;
            }
        }
        return result.ToString();
    }

    private MarkdownBlock ExtractCodeBlock(FencedCodeBlock code)
    {
        // Info is the word after the opening fence. Lower-casing sends both Mermaid and mermaid to
        // the diagram branch, and a fence with no info gives an empty language.
        var language = code.Info?.ToLowerInvariant() ?? string.Empty;
        // Lines holds the text between the fences; the fence lines themselves are not part of it.
        var content = code.Lines.ToString();

        if (language == "mermaid")
        {
            var lines = content.Split(new[] { '\r', '\n' }, StringSplitOptions.None);
            // Console diagnostics only; the returned block does not depend on them.
            Console.WriteLine($"[MarkdownParser] Extracted mermaid block - {lines.Length} lines, {content.Length} chars");
            Console.WriteLine($"[MarkdownParser] First line: '{lines.FirstOrDefault()}'");
            if (lines.Length > 1)
                Console.WriteLine($"[MarkdownParser] Last line: '{lines.LastOrDefault()}'");

            return new MarkdownBlock
            {
                Type = MarkdownBlockType.MermaidDiagram,
                Content = content,
                Language = "mermaid",
                LineNumber = code.Line + 1
            };
        }

        return new MarkdownBlock
        {
            Type = MarkdownBlockType.CodeBlock,
            Content = content,
            Language = language,
            LineNumber = code.Line + 1
        };
    }

    /// <summary>
    /// Returns an empty string for a missing inline container, such as a heading with no text.
    /// </summary>
    private string ExtractInlineContent(ContainerInline? inline)
    {
        if (inline == null) return string.Empty;

        var result = new StringBuilder();
        ExtractInlineText(inline, result);
        return result.ToString();
    }

    /// <summary>
    /// Appends a Markdown-like rendering of each inline to text. Inline kinds not listed, such as
    /// raw HTML inlines, add nothing.
    /// </summary>
    private void ExtractInlineText(ContainerInline inline, StringBuilder text)
    {
        foreach (var item in inline)
        {
            switch (item)
            {
                case LiteralInline literal:
                    text.Append(literal.Content);
                    break;

                // A delimiter count of 2 writes ~~ for a tilde and ** for any other character, and
                // every other count writes a single *. So ~~gone~~, **bold** and *it* keep their
                // markers.
                case EmphasisInline emphasis:
                    // Preserve markdown formatting markers
                    if (emphasis.DelimiterCount == 2)
                        text.Append(emphasis.DelimiterChar == '~' ? "~~" : "**"); // Strikethrough or bold
                    else
                        text.Append("*"); // Italic

                    foreach (var nested in emphasis)
                    {
                        if (nested is LiteralInline nestedLiteral)
                            text.Append(nestedLiteral.Content);
                        else if (nested is ContainerInline nestedContainer)
                            ExtractInlineText(nestedContainer, text);
                    }

                    if (emphasis.DelimiterCount == 2)
                        text.Append(emphasis.DelimiterChar == '~' ? "~~" : "**");
                    else
                        text.Append("*");
                    break;

                // Images are written as ![alt](url), with the title quoted when present, and links
                // as [text](url). The inner text goes through ExtractInlineContent, so emphasis
                // inside it keeps its markers.
                case LinkInline link:
                    // Check if this is an image (Markdig treats images as LinkInline with IsImage=true)
                    if (link.IsImage)
                    {
                        // Preserve image markdown syntax: ![alt text](url "title")
                        var altText = ExtractInlineContent(link);
                        var url = link.Url ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(link.Title))
                        {
                            text.Append($"![{altText}]({url} \"{link.Title}\")");
                        }
                        else
                        {
                            text.Append($"![{altText}]({url})");
                        }
                    }
                    else
                    {
                        // Preserve link markdown syntax: [link text](url)
                        text.Append($"[{ExtractInlineContent(link)}]({link.Url})");
                    }
                    break;

                case CodeInline code:
                    // Preserve inline code markdown syntax: `code`
                    text.Append($"`{code.Content}`");
                    break;

                // Soft and hard line breaks both become a newline, so the paragraph's source line
                // breaks remain in Content.
                case LineBreakInline:
                    text.AppendLine();
                    break;
            }
        }
    }

    /// <summary>
    /// Writes one line for each paragraph found directly in each item, in order. Nested lists are
    /// skipped here and appear only in ListItems.
    /// </summary>
    private string ExtractListContent(ListBlock list)
    {
        var result = new StringBuilder();

        foreach (var item in list.OfType<ListItemBlock>())
        {
            foreach (var block in item)
            {
                if (block is ParagraphBlock paragraph)
                {
                    result.AppendLine(ExtractInlineContent(paragraph.Inline));
                }
            }
        }

        return result.ToString();
    }

    /// <summary>
    /// Builds the item tree. Level is 0 for a top-level list and grows by one for each nested list.
    /// Each item's Content and Children are assigned from its paragraph and nested list blocks, and
    /// a later block of the same kind overwrites an earlier one.
    /// </summary>
    private List<ListItem> ExtractListItems(ListBlock list, int level)
    {
        var items = new List<ListItem>();

        foreach (var item in list.OfType<ListItemBlock>())
        {
            var listItem = new ListItem
            {
                Level = level,
                IsOrdered = list.IsOrdered
            };

            foreach (var block in item)
            {
                if (block is ParagraphBlock paragraph)
                {
                    listItem.Content = ExtractInlineContent(paragraph.Inline);
                }
                else if (block is ListBlock nestedList)
                {
                    listItem.Children = ExtractListItems(nestedList, level + 1);
                }
            }

            items.Add(listItem);
        }

        return items;
    }

    /// <summary>
    /// For tables, Content holds only a summary, and the count includes the header row, so a header
    /// plus two data rows gives "[Table with 3 rows]". The cell text lives in TableData.
    /// </summary>
    private string ExtractTableContent(Table table)
    {
        return $"[Table with {table.Count} rows]";
    }

    private TableData ExtractTableData(Table table)
    {
        var tableData = new TableData();

        // Row 0 is taken as the header. Every later row becomes one list of cell strings in Rows,
        // and each row keeps its own cell count.
        if (table.Count > 0 && table[0] is TableRow headerRow)
        {
            tableData.Headers = headerRow.OfType<TableCell>().Select(cell => ExtractCellContent(cell)).ToList();
        }

        for (int i = 1; i < table.Count; i++)
        {
            if (table[i] is TableRow row)
            {
                var rowData = new List<string>();
                foreach (var cell in row.OfType<TableCell>())
                {
                    rowData.Add(ExtractCellContent(cell));
                }
                tableData.Rows.Add(rowData);
            }
        }

        return tableData;
    }

    /// <summary>
    /// Paragraphs inside a cell are joined with no separator, and the result is trimmed.
    /// </summary>
    private string ExtractCellContent(TableCell cell)
    {
        var result = new StringBuilder();
        foreach (var block in cell)
        {
            if (block is ParagraphBlock paragraph)
            {
                result.Append(ExtractInlineContent(paragraph.Inline));
            }
        }
        return result.ToString().Trim();
    }
}

/// <summary>
/// Result type of Parse. It shares its name with Markdig's MarkdownDocument, which is why
/// ExtractBlocks names the Markdig type in full.
/// </summary>
public class MarkdownDocument
{
    public List<MarkdownBlock> Blocks { get; set; } = new();

    /// <summary>
    /// The preprocessed text that was parsed.
    /// </summary>
    public string RawContent { get; set; } = string.Empty;
}
