/*
 * Tests for Mermaid fences during conversion, run through ConvertCommand or
 * MarkdownToDocxConverter with real rendering. ReadDocx returns the text of every .svg entry in
 * the package plus document.xml. A diagram therefore counts as rendered when its node text appears
 * in an SVG, and as kept code when that text appears in the body.
 */
using System.IO.Compression;
using BelbeTo.CLI.Commands;
using BelbeTo.CLI.Models;
using BelbeTo.Core.Conversion;
using BelbeTo.Core.Models;
using Xunit;

namespace BelbeTo.Tests;

public class MermaidTests
{
    private const string Flow = "```mermaid\nflowchart LR\n    A[Alpha] --> B[Beta]\n```\n\n";
    private const string Sequence = "```mermaid\nsequenceDiagram\n    Carol->>Dave: Hello\n```\n\n";
    private const string Third = "```mermaid\nflowchart TD\n    E[Echo] --> G[Gamma]\n```\n\n";
    /// <summary>
    /// Unbalanced brackets and braces make this fence unparseable; Zulu marks its text.
    /// </summary>
    private const string Broken = "```mermaid\nflowchart TD\n    A[Open --> B((\n    Zulu ]] {{{\n```\n\n";

    // Free tier: the first two fences become SVG images drawn by the real worker and browser, the
    // third stays code; --no-render-mermaid keeps all three as code.
    [Theory]
    [InlineData(true, 2)]
    [InlineData(false, 0)]
    public async Task Convert_RendersTwoFencesOnFreeTier_OrKeepsCode(bool render, int images)
    {
        var dir = Directory.CreateTempSubdirectory("mmd").FullName;
        try
        {
            var md = Path.Combine(dir, "d.md");
            // The three fences follow the heading in order, so the free-tier limit of two leaves
            // the third as code.
            File.WriteAllText(md, "# D\n\n" + Flow + Sequence + Third);
            var rc = await ConvertCommand.ExecuteAsync(new CliOptions { InputPath = md, RenderMermaid = render, DiagnosticsOut = dir });

            Assert.Equal(0, rc);
            var (svgs, body) = ReadDocx(Path.Combine(dir, "d.docx"));
            Assert.Equal(images, svgs.Count);
            // Alpha belongs to the first fence and Carol to the second.
            Assert.Equal(render, svgs.Any(s => s.Contains("Alpha")) && svgs.Any(s => s.Contains("Carol")));
            Assert.Equal(!render, body.Contains("Alpha") && body.Contains("Carol"));
            // Gamma, from the third fence, stays in the body whether rendering is on or off.
            Assert.Contains("Gamma", body);
        }
        finally { Directory.Delete(dir, true); }
    }

    // A block Mermaid cannot parse is left out with a warning; the rest still renders.
    [Fact]
    public async Task Convert_BrokenFence_IsOmittedWithWarning()
    {
        var dir = Directory.CreateTempSubdirectory("mmd").FullName;
        try
        {
            var md = Path.Combine(dir, "b.md");
            var docx = Path.Combine(dir, "b.docx");
            File.WriteAllText(md, "# B\n\n" + Broken + Flow);
            using var converter = new MarkdownToDocxConverter();
            // With a cap of 2, both fences fall within the limit, so a DiagramsRendered value of 1
            // reflects the broken fence alone.
            var result = await converter.ConvertAsync(md, docx, new ConversionOptions { MaxMermaidRendersPerDocument = 2 });

            Assert.True(result.Success);
            Assert.Equal(1, result.DiagramsRendered);
            Assert.Contains(result.Warnings, w => w.Contains("could not be rendered and was omitted"));
            var (svgs, body) = ReadDocx(docx);
            Assert.Single(svgs);
            // The broken block is dropped entirely rather than kept as code.
            Assert.DoesNotContain("Zulu", body);
        }
        finally { Directory.Delete(dir, true); }
    }

    private static (List<string> Svgs, string Body) ReadDocx(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        // Each entry gets its own reader, disposed after it is read.
        string Read(ZipArchiveEntry e) { using var r = new StreamReader(e.Open()); return r.ReadToEnd(); }
        return (zip.Entries.Where(e => e.FullName.EndsWith(".svg")).Select(Read).ToList(),
            Read(zip.GetEntry("word/document.xml")!));
    }
}
