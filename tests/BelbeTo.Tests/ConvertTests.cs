/*
 * End-to-end tests that run ConvertCommand.ExecuteAsync on Markdown or .docx files written into a
 * per-instance temporary folder. Each test then opens the resulting .docx as a zip and asserts on
 * the raw part XML. Options builds the baseline CliOptions that each test adjusts, and Part reads
 * one zip entry as text. Texts flattens every w:t run into a pipe-separated string, so the order
 * of the output text can be compared exactly. xUnit creates a new instance per test, so each test
 * gets its own folder, and Dispose deletes it recursively afterwards.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using BelbeTo.CLI.Commands;
using BelbeTo.CLI.Models;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using DocumentFormat.OpenXml.Wordprocessing;
using Xunit;

namespace BelbeTo.Tests;

public sealed class ConvertTests : IDisposable
{
    /// <summary>
    /// Internal so ParsingRulesTests can write the same image bytes for its linked-image case.
    /// </summary>
    internal const string PngBase64 = "iVBORw0KGgoAAAANSUhEUgAAABAAAAAICAIAAAB/FOjAAAAAE0lEQVR42mNwa9pCEmIY1UALDQBLB74BSihZKwAAAABJRU5ErkJggg==";
    /// <summary>
    /// Outputs that default to sitting next to their input also land under this folder, so the
    /// recursive delete in Dispose removes them too.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("belbeto-convert-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // The options as Program's convert handler builds them when no switch is given.
    internal static CliOptions Options(string input, string dir) => new()
    {
        InputPath = input,
        RenderMermaid = true,
        DiagnosticsOut = Path.Combine(dir, "diag")
    };

    /// <summary>
    /// GetEntry returns null for an absent entry, and the null-forgiving Open then throws, which
    /// fails the test instead of yielding empty text.
    /// </summary>
    internal static string Part(string docx, string name)
    {
        using var zip = ZipFile.OpenRead(docx);
        using var reader = new StreamReader(zip.GetEntry(name)!.Open());
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Matches w:t with or without attributes such as xml:space and appends a pipe to each captured
    /// text, so &lt;w:t&gt;a&lt;/w:t&gt;&lt;w:t xml:space="preserve"&gt;b &lt;/w:t&gt; yields "a|b
    /// |".
    /// </summary>
    private static string Texts(string xml) => string.Concat(Regex.Matches(xml, "<w:t(?: [^>]*)?>([^<]*)</w:t>").Select(m => m.Groups[1].Value + "|"));

    [Fact]
    public async Task Convert_WritesWordDocumentWithProfileImagesAndLinkedFile()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "img"));
        File.WriteAllBytes(Path.Combine(_dir, "img", "a.png"), Convert.FromBase64String(PngBase64));
        File.WriteAllBytes(Path.Combine(_dir, "img", "b.png"), Convert.FromBase64String(PngBase64));
        File.WriteAllText(Path.Combine(_dir, "more.md"), "# More\n\nLinked text.\n");
        var input = Path.Combine(_dir, "notes.md");
        // The input exercises an emoji in the heading, every inline mark, nested bullets, an
        // ordered item, a table, a fenced code block, two images (the second with a title) and a
        // relative link to more.md.
        File.WriteAllText(input, "# Notes 🚀\n\nSome **bold**, *it*, ~~gone~~ and `code`.\n\n- one\n  - two\n\n1. first\n\n" +
            "| H | V |\n|---|---|\n| c1 | c2 |\n\n```python\nprint(1)\n```\n\n![First](img/a.png)\n\n![Second](img/b.png \"Two\")\n\nSee [more](more.md).\n");
        var options = Options(input, _dir);
        options.OutputPath = Path.Combine(_dir, "out", "notes.docx");
        options.FormatProfile = "Technical";
        options.FollowLinks = true;
        options.IncludeTableOfContents = false;
        options.DocumentTitle = "Custom Title";

        // An exit code of 0 is success; the output folder "out" does not exist beforehand.
        Assert.Equal(0, await ConvertCommand.ExecuteAsync(options));

        var body = Part(options.OutputPath, "word/document.xml");
        // The expected text shows several behaviours. The heading emoji is gone. Bullets become a
        // literal "• " run and ordered items become "1. ". Each image's caption is its alt text
        // unless a title is given ("Two" replaces "Second"). The linked file's text follows the
        // main body, preceded by its link text.
        Assert.Equal("Notes|Some |bold|, |it|, |gone| and |code|.|• |one|• |two|1. |first|H|V|c1|c2|print(1)|First|Two|See |more|.|more|More|Linked text.|",
            Texts(body));
        Assert.DoesNotContain("TOC", body);
        Assert.Matches("<w:b />.*bold.*<w:i />.*it.*<w:strike />.*gone.*Consolas", body);
        // Indents of 720 and 1440 twips (half an inch and one inch) mark the first and second list
        // levels.
        Assert.Matches("Heading1.*Notes.*ind w:left=\"720\".*one.*ind w:left=\"1440\".*two.*<w:tbl>.*CodeBlock.*print", body);
        Assert.Equal(2, Regex.Matches(body, "<a:blip ").Count);
        // The Technical profile shows up as Arial in styles.xml, DocumentTitle appears in the
        // header, and the footer carries the word Page.
        Assert.Contains("Arial", Part(options.OutputPath, "word/styles.xml"));
        Assert.Contains("Custom Title", Part(options.OutputPath, "word/header1.xml"));
        Assert.Contains("Page", Part(options.OutputPath, "word/footer1.xml"));
        // The assertion requires that no md_images folder is created beside the output.
        Assert.False(Directory.Exists(Path.Combine(_dir, "out", "md_images")));
    }

    [Fact]
    public async Task Convert_DocxInput_RestylesIntoFormattedCopy()
    {
        var input = Path.Combine(_dir, "doc.md");
        File.WriteAllText(input, "# Title\n\nBody text.\n");
        // The first run uses defaults, so doc.docx is written next to doc.md and serves as the
        // plain document to restyle.
        Assert.Equal(0, await ConvertCommand.ExecuteAsync(Options(input, _dir)));
        var docx = Path.Combine(_dir, "doc.docx");
        var before = File.ReadAllBytes(docx);

        var options = Options(docx, _dir);
        options.FormatProfile = "Technical";
        Assert.Equal(0, await ConvertCommand.ExecuteAsync(options));

        // A .docx input is not overwritten: the restyled copy gets a .formatted suffix, and the
        // original file must be byte-for-byte unchanged.
        var restyled = Path.Combine(_dir, "doc.formatted.docx");
        Assert.Equal(before, File.ReadAllBytes(docx));
        Assert.DoesNotContain("Arial", Part(docx, "word/styles.xml"));
        Assert.Matches("w:styleId=\"Heading1\".*?Arial", Part(restyled, "word/styles.xml"));
        // The restyled copy must carry a numbering part with at least a second numbering instance.
        Assert.Contains("<w:num w:numId=\"2\">", Part(restyled, "word/numbering.xml"));
        // Restyling must keep every text run and its order.
        Assert.Equal(Texts(Part(docx, "word/document.xml")), Texts(Part(restyled, "word/document.xml")));
    }

    // With pagination on, headings, lists and code keep with what follows, the paragraph properties
    // stay in schema order, and only the first paragraph after a heading keeps with the next.
    [Fact]
    public async Task Convert_AutoPagination_WritesSchemaValidKeepProperties()
    {
        var input = Path.Combine(_dir, "p.md");
        // "One." follows heading A. "Two." is the first paragraph after heading D and "Three." the
        // second, so only "Two." should keep with the next paragraph.
        File.WriteAllText(input, "# A\n\nOne.\n\n## B\n\n- x\n- y\n\n# C\n\n```\na\nb\n```\n\n# D\n\nTwo.\n\nThree.\n");
        var options = Options(input, _dir);
        options.AutoPagination = true;

        Assert.Equal(0, await ConvertCommand.ExecuteAsync(options));

        using var doc = WordprocessingDocument.Open(Path.Combine(_dir, "p.docx"), false);
        // Only validation errors in the main document part count, so keep properties out of schema
        // order there would fail this check.
        Assert.Empty(new OpenXmlValidator().Validate(doc).Where(e => e.Part == doc.MainDocumentPart).Select(e => e.Description));
        var paragraphs = doc.MainDocumentPart!.Document.Body!.Elements<Paragraph>().ToList();
        Assert.NotNull(paragraphs.Single(p => p.InnerText == "Two.").ParagraphProperties!.KeepNext);
        Assert.Null(paragraphs.Single(p => p.InnerText == "Three.").ParagraphProperties!.KeepNext);
    }

    // With linked files merged, a relative image in a folder whose path holds a space is still
    // found and embedded.
    [Fact]
    public async Task Convert_EmbedsImageFromFolderWithSpace()
    {
        var folder = Path.Combine(_dir, "my notes");
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, "a.png"), Convert.FromBase64String(PngBase64));
        var input = Path.Combine(folder, "n.md");
        File.WriteAllText(input, "# N\n\n![Pic](a.png)\n");

        var options = Options(input, _dir);
        options.FollowLinks = true;

        Assert.Equal(0, await ConvertCommand.ExecuteAsync(options));

        // The output lands next to the input, inside the folder whose name holds a space.
        Assert.Single(Regex.Matches(Part(Path.Combine(folder, "n.docx"), "word/document.xml"), "<a:blip "));
    }

    [Fact]
    public async Task Convert_MissingInput_ExitsWithOne()
    {
        var options = Options(Path.Combine(_dir, "absent.md"), _dir);
        Assert.Equal(1, await ConvertCommand.ExecuteAsync(options));
        // GetFiles lists only top-level files, so the diag subfolder does not count; no output
        // file may be written.
        Assert.Empty(Directory.GetFiles(_dir));
    }
}
