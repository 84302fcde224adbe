/*
 * Unit tests for the Markdown front end. They cover block typing and table preprocessing in
 * MarkdownParser, label-run bulleting and optional emoji stripping in MarkdownSanitizer, and
 * code-point counts in EmojiStripper. LinkTraverser's merging of linked files is tested too. No
 * output document is produced; only the link test touches disk, in its own temporary folder.
 */
using BelbeTo.Core.Parsers;
using BelbeTo.Core.Utilities;
using Xunit;

namespace BelbeTo.Tests;

public class ParsingRulesTests
{
    [Theory]
    [InlineData("**b** *i* ~~s~~ `c` [t](x.md)", "**b** *i* ~~s~~ `c` [t](x.md)")]
    [InlineData("__b__ _i_ ![p](a.png) text", "**b** *i* ![p](a.png) text")]
    public void Parser_KeepsInlineMarkersTheExporterReads(string markdown, string expected)
    {
        var block = Assert.Single(new MarkdownParser().Parse(markdown).Blocks);
        Assert.Equal(MarkdownBlockType.Paragraph, block.Type);
        Assert.Equal(expected, block.Content);
    }

    [Fact]
    public void Parser_TypesBlocks()
    {
        // The input covers a level-2 heading, a titled image, a bullet with a nested ordered item,
        // and fences tagged Mermaid and CSharp in mixed case.
        var blocks = new MarkdownParser().Parse(
            "## Head\n\n![Alt](img/a.png \"Cap\")\n\n- a\n  1. b\n\n```Mermaid\ngraph TD\n```\n\n```CSharp\nx\n```\n").Blocks;

        // The Mermaid fence is recognised despite its capital M, and the nested item stays inside
        // the single unordered list.
        Assert.Equal(new[] { MarkdownBlockType.Heading, MarkdownBlockType.Image, MarkdownBlockType.UnorderedList, MarkdownBlockType.MermaidDiagram, MarkdownBlockType.CodeBlock },
            blocks.Select(b => b.Type));
        Assert.Equal((2, "Head"), (blocks[0].Level, blocks[0].Content));
        Assert.Equal(("Alt", "img/a.png", "Cap"), (blocks[1].Content, blocks[1].ImageUrl, blocks[1].ImageTitle));
        var child = Assert.Single(Assert.Single(blocks[2].ListItems!).Children);
        Assert.Equal((1, true, "b"), (child.Level, child.IsOrdered, child.Content));
        // The fence language is lower-cased.
        Assert.Equal("csharp", blocks[4].Language);
    }

    [Fact]
    public void Preprocessor_SeparatesTableFromAdjoiningText()
    {
        // The table has no blank lines around it, yet it is still split from the text before and
        // after.
        var blocks = new MarkdownParser().Parse("Intro\n| a | b |\n|---|---|\n| 1 | 2 |\nAfter").Blocks;

        Assert.Equal(new[] { MarkdownBlockType.Paragraph, MarkdownBlockType.Table, MarkdownBlockType.Paragraph }, blocks.Select(b => b.Type));
        Assert.Equal(new[] { "a", "b" }, blocks[1].TableData!.Headers);
        Assert.Equal(new[] { "1", "2" }, Assert.Single(blocks[1].TableData!.Rows));
        Assert.Equal("After", blocks[2].Content);

        // In a one-column table, each body line becomes its own row of one cell.
        var single = Assert.Single(new MarkdownParser().Parse("| a |\n|---|\n| 1 |\n| 2 |").Blocks);
        Assert.Equal(new[] { "1", "2" }, single.TableData!.Rows.Select(r => Assert.Single(r)));
    }

    [Theory]
    [InlineData("**A**: x\n**B**: y", false, "- **A**: x\n- **B**: y", 0)]
    [InlineData("**A**: x\ntext", false, "**A**: x\ntext", 0)]
    [InlineData("Hi 😀 there ✅", true, "Hi  there ", 2)]
    [InlineData("Hi 😀", false, "Hi 😀", 0)]
    public void Sanitizer_BulletsLabelRunsAndStripsEmojisOnRequest(string markdown, bool strip, string expected, int removed)
    {
        var result = new MarkdownSanitizer().Sanitize(markdown, strip, out var count);
        // Line endings are normalised and trailing newlines dropped before comparing.
        Assert.Equal(expected, result.ReplaceLineEndings("\n").TrimEnd('\n'));
        Assert.Equal(removed, count);
    }

    [Theory]
    [InlineData("Go 🚀 now", "Go  now", 1)]
    [InlineData("❤️ ok", " ok", 2)]
    [InlineData("👨‍💻", "", 3)]
    [InlineData("café → © ™", "café →  ", 2)]
    public void EmojiStripper_RemovesEmojiCodePoints(string text, string expected, int removed)
    {
        Assert.Equal((expected, removed), EmojiStripper.StripWithCount(text));
    }

    [Fact]
    public void LinkTraverser_MergesLinkedFilesOnceWithinDepth()
    {
        var dir = Directory.CreateTempSubdirectory("belbeto-links-").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllBytes(Path.Combine(dir, "sub", "pic.png"), Convert.FromBase64String(ConvertTests.PngBase64));
            File.WriteAllText(Path.Combine(dir, "root.md"), "Root [b](sub/b.md#part) [web](https://x.org/w.md)\n");
            File.WriteAllText(Path.Combine(dir, "sub", "b.md"), "B ![p](pic.png) [back](../root.md) [c](c.md)\n");
            File.WriteAllText(Path.Combine(dir, "sub", "c.md"), "C [d](d.md)\n");
            File.WriteAllText(Path.Combine(dir, "sub", "d.md"), "D\n");
            // Depth 2 lets root reach b and c but not d.
            var traverser = new LinkTraverser(maxDepth: 2);

            // Root links b (the fragment is dropped), and the web link is not merged. b links back
            // to root, which is already visited, and on to c. c's link to d is beyond depth 2.
            // Each merged file follows a --- rule and a heading made from its link text, and
            // relative image paths become absolute with forward slashes.
            var merged = traverser.TraverseAndMerge(Path.Combine(dir, "root.md")).ReplaceLineEndings("\n");

            var pic = Path.Combine(dir, "sub", "pic.png").Replace('\\', '/');
            Assert.Matches($@"^Root .*\n+---\n\n# b\n\nB !\[p\]\({System.Text.RegularExpressions.Regex.Escape(pic)}\) .*\n+---\n\n# c\n\nC ", merged);
            Assert.DoesNotContain("# d", merged);
            // Three files are visited: root, b and c.
            Assert.Equal(3, traverser.VisitedFiles.Count);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
