/*
 * Tests for style training and extraction. The constructor builds two minimal .docx files, each
 * holding only a Heading1 style with a given font, bold, colour and half-point size. The tests
 * cover the Pro-only refusal of the train and extract commands, and single-document and blended
 * training. They also cover saving a trained profile and converting with it, direct extraction,
 * input errors, and ProfileAggregator's conflict strategies.
 */
using BelbeTo.CLI.Commands;
using BelbeTo.CLI.Models;
using BelbeTo.Core.Models.AI;
using BelbeTo.Core.Services;
using BelbeTo.Core.Services.AI;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Xunit;

namespace BelbeTo.Tests;

public class TrainingTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("belbeto-train-").FullName;
    /// <summary>
    /// _a uses Georgia at 40 half-points (20pt) and _b uses Verdana at 28 (14pt).
    /// </summary>
    private readonly string _a, _b;

    public TrainingTests()
    {
        _a = Docx("a.docx", "Georgia", "40", "1F4E79");
        _b = Docx("b.docx", "Verdana", "28", "C00000");
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private string Docx(string name, string font, string size, string color)
    {
        var path = Path.Combine(_dir, name);
        // Only a styles part and one Heading1 paragraph are written; FontSize is in half-points.
        using var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var main = doc.AddMainDocumentPart();
        main.AddNewPart<StyleDefinitionsPart>().Styles = new Styles(new Style(
            new StyleName { Val = "heading 1" },
            new StyleRunProperties(new RunFonts { Ascii = font }, new Bold(), new Color { Val = color }, new FontSize { Val = size }))
            { Type = StyleValues.Paragraph, StyleId = "Heading1" });
        main.Document = new Document(new Body(new Paragraph(
            new ParagraphProperties(new ParagraphStyleId { Val = "Heading1" }), new Run(new Text("Heading")))));
        return path;
    }

    [Fact]
    public async Task TrainAndExtract_OnFreeTier_PrintRefusalAndWriteNothing()
    {
        var json = Path.Combine(_dir, "out.json");
        var console = Console.Out;
        var captured = new StringWriter();
        // Console output is captured to check the refusal messages and is restored in finally, so
        // later output goes to the real console.
        Console.SetOut(captured);
        try
        {
            // Without a Pro license both commands return 1, and neither creates the JSON file.
            Assert.Equal(1, await TrainCommand.ExecuteAsync(new TrainOptions { InputPaths = { _a, _b }, OutputPath = json }));
            Assert.Equal(1, await ExtractCommand.ExecuteAsync(_a, "E", json));
        }
        finally { Console.SetOut(console); }
        Assert.Contains("Document style training requires a Pro license", captured.ToString());
        Assert.Contains("Format profile extraction requires a Pro license", captured.ToString());
        Assert.False(File.Exists(json));
    }

    [Fact]
    public async Task Train_BlendsHeadingStyles_AndSavedProfileStylesConvert()
    {
        var service = new AiFormatTrainingService();
        var single = await service.TrainFromDocumentAsync(_b, "One");
        // The profile's FontSize keeps the half-point value, so _b reads back as 28; colours gain
        // a leading #.
        Assert.Equal(("Verdana", 28, "#C00000"), H1(single.Profile!.ParagraphStyles["Heading1"]));

        // A unique name keeps the saved profile from clashing with existing ones; it is deleted in
        // finally.
        var name = "TrainTest" + Guid.NewGuid().ToString("N");
        var result = await service.TrainFromMultipleDocumentsAsync(new[] { _a, _b }, name);
        Assert.True(result.Success, result.ErrorMessage);
        // Default blend is weighted Average: first document's font and colour, mean size (20pt, 14pt -> 17pt).
        Assert.Equal(("Georgia", 34, "#1F4E79"), H1(result.Profile!.ParagraphStyles["Heading1"]));

        var profiles = new FormatProfileService();
        try
        {
            profiles.SaveProfile(result.Profile, result.BrandingTemplateBytes, overwrite: true);
            var md = Path.Combine(_dir, "in.md");
            var docx = Path.Combine(_dir, "out.docx");
            File.WriteAllText(md, "# Title\n\nText.\n");
            // Converting with the saved profile's name must carry its Heading1 font into the
            // output's styles.
            Assert.Equal(0, await ConvertCommand.ExecuteAsync(new CliOptions { InputPath = md, OutputPath = docx, FormatProfile = name, Verbosity = VerbosityLevel.Quiet }));
            using var doc = WordprocessingDocument.Open(docx, false);
            var h1 = doc.MainDocumentPart!.StyleDefinitionsPart!.Styles!.Elements<Style>().Single(s => s.StyleId == "Heading1");
            Assert.Equal("Georgia", h1.StyleRunProperties?.RunFonts?.Ascii?.Value);
        }
        finally { profiles.DeleteProfile(name); }
    }

    /// <summary>
    /// Projects font, size and colour so one tuple assertion covers all three.
    /// </summary>
    private static (string, int, string?) H1(BelbeTo.Core.Models.Formatting.ParagraphStyleDefinition s) => (s.FontFamily, s.FontSize, s.Color);

    [Fact]
    public void Extract_YieldsDocumentStyles()
    {
        var facts = new OpenXmlStyleExtractor().Extract(_a);
        // The extractor returns raw style facts, and BuildFromStyleFacts turns them into a profile
        // with the same half-point size, colour and bold flag.
        var profile = SimpleProfileBuilder.BuildFromStyleFacts(facts, "E");
        Assert.Equal(("Georgia", 40, "#1F4E79"), H1(profile.ParagraphStyles["Heading1"]));
        Assert.True(profile.ParagraphStyles["Heading1"].Bold);
    }

    [Fact]
    public async Task MissingOrNonDocxInput_GivesTheCodesError()
    {
        var missing = Path.Combine(_dir, "none.docx");
        var text = Path.Combine(_dir, "notes.txt");
        File.WriteAllText(text, "plain");
        var service = new AiFormatTrainingService();

        // A missing file and a non-.docx file each make the whole multi-document run fail, with
        // distinct messages.
        Assert.Equal($"Document not found: {missing}", (await service.TrainFromMultipleDocumentsAsync(new[] { _a, missing }, "X")).ErrorMessage);
        Assert.Contains("File must be a .docx document", (await service.TrainFromMultipleDocumentsAsync(new[] { _a, text }, "X")).ErrorMessage);
        // The extractor throws instead of returning an error result.
        Assert.Throws<FileNotFoundException>(() => new OpenXmlStyleExtractor().Extract(missing));
        Assert.Throws<InvalidOperationException>(() => new OpenXmlStyleExtractor().Extract(text));
    }

    // Three documents: Georgia 20pt (weight 3), then Verdana 10pt twice. A "Title" style in one of three misses the 0.5 consensus.
    [Theory]
    [InlineData(ConflictResolutionStrategy.MajorityRule, true, "Verdana", 27)]
    [InlineData(ConflictResolutionStrategy.Average, true, "Georgia", 32)]
    [InlineData(ConflictResolutionStrategy.Average, false, "Georgia", 27)]
    [InlineData(ConflictResolutionStrategy.MostRecent, true, "Georgia", 27)]
    public void Aggregator_ResolvesConflictsByStrategyAndWeight(ConflictResolutionStrategy strategy, bool weighting, string font, int size)
    {
        TrainingDocument Doc(string path, string f, int halfPoints, double weight, bool title = false)
        {
            var facts = new StyleFacts();
            facts.Styles["Heading1"] = new StyleDefinition { StyleId = "Heading1", FontFamily = f, FontSizeHalfPoints = halfPoints };
            if (title) facts.Styles["Title"] = new StyleDefinition { StyleId = "Title", FontFamily = f };
            // Marked Completed with its extracted facts already set, so Aggregate can use the
            // document without reading the path.
            return new TrainingDocument { FilePath = path, Status = DocumentStatus.Completed, Weight = weight, ExtractedFacts = facts };
        }
        var docs = new List<TrainingDocument> { Doc("1.docx", "Georgia", 40, 3, title: true), Doc("2.docx", "Verdana", 20, 1), Doc("3.docx", "Verdana", 20, 1) };

        // Sizes are half-points. The weighted mean is (40×3+20+20)/5 = 32 and the unweighted mean
        // is 80/3 ≈ 26.7, which rounds to 27. MajorityRule picks Verdana from two of three
        // documents despite Georgia's weight of 3, and every case except weighted Average yields
        // 27.
        var (profile, _) = new ProfileAggregator().Aggregate(docs, new AggregationOptions { ConflictResolution = strategy, UseWeighting = weighting });

        Assert.Equal((font, size), (profile.ParagraphStyles["Heading1"].FontFamily, profile.ParagraphStyles["Heading1"].FontSize));
        // The Title style appears in only one of three documents, so it is left out of the
        // profile.
        Assert.False(profile.ParagraphStyles.ContainsKey("Title"));
    }
}
