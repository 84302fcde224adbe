/*
 * Exercises the batch command end to end. Each test writes Markdown inputs and a JSON
 * configuration into its own temporary folder, runs BatchCommand.ExecuteAsync on it in quiet mode,
 * and checks the exit code and which output files appear. Paths reach the JSON through P, and
 * converted .docx files are opened as zip archives so their parts can be inspected. xUnit builds a
 * new instance for each test, so every test gets a fresh folder, and Dispose removes it with all
 * its contents.
 */
using System.IO.Compression;
using BelbeTo.CLI.Commands;
using BelbeTo.CLI.Models;
using Xunit;

namespace BelbeTo.Tests;

public class BatchTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("belbeto-batch-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Backslashes become forward slashes because these paths are pasted into JSON string literals,
    /// where a backslash would start an escape sequence.
    /// </summary>
    private string P(string name) => Path.Combine(_dir, name).Replace("\\", "/");

    private async Task<int> Run(string json)
    {
        File.WriteAllText(P("batch.json"), json);
        return await BatchCommand.ExecuteAsync(P("batch.json"), VerbosityLevel.Quiet);
    }

    // A huge threshold keeps the per-file log scan from writing diagnostics cases.
    private const string NoDiag = "\"diagnosticsThreshold\": 1000000";

    [Fact]
    public async Task Batch_OfSevenOnFreeTier_RunsFirstFive_ReportsMissingInput_AndFails()
    {
        for (var i = 1; i <= 7; i++) File.WriteAllText(P($"d{i}.md"), $"# Doc {i}\n\nText {i}.\n");
        // Task 2 points at a missing input, and only task 3 asks for the Technical format and a
        // PDF. The assertions expect outputs for tasks 1, 3, 4 and 5 and none for 6 and 7,
        // although the inputs for 6 and 7 exist. So the missing task still counts among the five
        // that run, and exit code 1 reports its failure.
        var tasks = Enumerable.Range(1, 7).Select(i =>
            $"{{ \"input\": \"{P(i == 2 ? "missing.md" : $"d{i}.md")}\", \"output\": \"{P($"out/d{i}.docx")}\"" +
            (i == 3 ? ", \"format\": \"Technical\", \"options\": { \"exportPdf\": true }" : "") + " }");

        var code = await Run($"{{ \"defaults\": {{ \"format\": \"Business\", {NoDiag} }}, \"conversions\": [ {string.Join(",", tasks)} ] }}");

        Assert.Equal(1, code);
        Assert.All(new[] { 1, 3, 4, 5 }, i => Assert.True(File.Exists(P($"out/d{i}.docx"))));
        Assert.True(File.Exists(P("out/d3.pdf")));
        Assert.All(new[] { 2, 6, 7 }, i => Assert.False(File.Exists(P($"out/d{i}.docx"))));
    }

    [Fact]
    public async Task Batch_TaskOptionsOverrideDefaults_UnsetOnesFollowDefaults()
    {
        File.WriteAllText(P("a.md"), "# A\n\nSee [more](c.md).\n");
        File.WriteAllText(P("b.md"), "# B\n\nSee [more](c.md).\n");
        File.WriteAllText(P("c.md"), "# C\n\nLinkedSecretText here.\n");

        // The defaults ask for a PDF. Task a inherits that setting, while task b turns it off and
        // turns on link following. Only b.docx should then carry the text of c.md, which shows
        // that followLinks is off when neither level sets it.
        var code = await Run($"{{ \"defaults\": {{ \"exportPdf\": true, {NoDiag} }}, \"conversions\": [" +
            $"{{ \"input\": \"{P("a.md")}\", \"output\": \"{P("o/a.docx")}\" }}," +
            $"{{ \"input\": \"{P("b.md")}\", \"output\": \"{P("o/b.docx")}\", \"options\": {{ \"exportPdf\": false, \"followLinks\": true }} }} ] }}");

        Assert.Equal(0, code);
        Assert.True(File.Exists(P("o/a.pdf")));
        Assert.False(File.Exists(P("o/b.pdf")));
        Assert.DoesNotContain("LinkedSecretText", BodyXml(P("o/a.docx")));
        Assert.Contains("LinkedSecretText", BodyXml(P("o/b.docx")));
    }

    // One converter serves the whole batch, so a diagram drawn for the first file is drawn again for
    // the next instead of being taken for cached and left out.
    [Fact]
    public async Task Batch_SameDiagramInTwoFiles_IsEmbeddedInBoth()
    {
        var names = new[] { "m1", "m2" };
        foreach (var n in names) File.WriteAllText(P($"{n}.md"), "# M\n\n```mermaid\nflowchart LR\n    A[Alpha] --> B[Beta]\n```\n");

        var code = await Run($"{{ \"defaults\": {{ {NoDiag} }}, \"conversions\": [" +
            string.Join(",", names.Select(n => $"{{ \"input\": \"{P($"{n}.md")}\", \"output\": \"{P($"o/{n}.docx")}\" }}")) + "] }");

        Assert.Equal(0, code);
        Assert.All(names, n =>
        {
            using var zip = ZipFile.OpenRead(P($"o/{n}.docx"));
            Assert.Contains(zip.Entries, e => e.FullName.EndsWith(".svg"));
        });
    }

    private static string BodyXml(string docx)
    {
        using var zip = ZipFile.OpenRead(docx);
        using var reader = new StreamReader(zip.GetEntry("word/document.xml")!.Open());
        return reader.ReadToEnd();
    }

    [Theory]
    [InlineData("{ \"conversions\": [ { \"input\": ", "Invalid configuration file")]
    [InlineData("{ \"defaults\": { \"format\": \"Standard\" } }", "No conversions found in configuration file")]
    public async Task Batch_UnusableConfig_PrintsReasonAndFails(string json, string message)
    {
        // Console.Error is restored in finally, so a failing assertion cannot leave later tests
        // writing into this capture. The first case is cut-off JSON, and the second parses but has
        // no conversions array.
        var error = Console.Error;
        var captured = new StringWriter();
        Console.SetError(captured);
        try { Assert.Equal(1, await Run(json)); }
        finally { Console.SetError(error); }
        Assert.Contains(message, captured.ToString());
    }
}
