/*
 * Converts Markdown and Word input to PDF through ConvertCommand, then checks the pages by reading
 * the PDF bytes directly. PageTexts finds objects by regex, inflates their streams, and maps glyph
 * codes back to Unicode through each font's ToUnicode CMap. It returns one whitespace-free string
 * per page, so assertions match text such as "Page1of3". It expects plain "N 0 obj … endobj"
 * objects, one /Kids array, zlib-compressed streams and Tj strings of four-digit hex glyph codes.
 * Each test works in its own temp folder, which is removed on Dispose.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using BelbeTo.CLI.Commands;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Xunit;

namespace BelbeTo.Tests;

public sealed class PdfTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("belbeto-pdf-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // Text of each page, whitespace removed, read through the fonts' ToUnicode maps; each page's
    // content stream goes to contents when it is given.
    private static List<string> PageTexts(string pdfPath, List<string>? contents = null)
    {
        // Latin1 maps each byte to exactly one char, so binary stream data survives the round trip
        // back to bytes in Stream.
        var pdf = Encoding.Latin1.GetString(File.ReadAllBytes(pdfPath));
        // Objects are keyed by object number only. A repeated number would make ToDictionary
        // throw.
        var objects = Regex.Matches(pdf, @"(\d+) 0 obj(.*?)endobj", RegexOptions.Singleline)
            .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
        string Stream(string id)
        {
            var obj = objects[id];
            // Skips the "stream" keyword and then its line ending: two chars for CRLF, otherwise
            // one.
            var start = obj.IndexOf("stream") + 6;
            start += obj[start] == '\r' ? 2 : 1;
            var data = Encoding.Latin1.GetBytes(obj[start..obj.LastIndexOf("endstream")]);
            // ZLibStream is used because these streams carry a zlib header around the deflate
            // data.
            using var reader = new StreamReader(new ZLibStream(new MemoryStream(data), CompressionMode.Decompress), Encoding.Latin1);
            return reader.ReadToEnd();
        }
        Dictionary<int, int> CMap(string fontId)
        {
            var map = new Dictionary<int, int>();
            // Follows the font object's /ToUnicode reference to the stream holding its CMap.
            var cmap = Stream(Regex.Match(objects[fontId], @"/ToUnicode (\d+)").Groups[1].Value);
            // One pattern covers both bfchar pairs, "<code> <unicode>", and bfrange triples, "<lo>
            // <hi> <unicode>". The optional third group tells them apart.
            foreach (Match m in Regex.Matches(cmap, @"<(\w+)> <(\w+)>(?: <(\w+)>)?"))
            {
                int from = Convert.ToInt32(m.Groups[1].Value, 16), to = m.Groups[3].Success ? Convert.ToInt32(m.Groups[2].Value, 16) : from;
                var unicode = Convert.ToInt32(m.Groups[m.Groups[3].Success ? 3 : 2].Value, 16);
                // In a range, codes map to consecutive code points. For example, <0003> <0005>
                // <0041> maps 3, 4 and 5 to 0x41, 0x42 and 0x43.
                for (var glyph = from; glyph <= to; glyph++) map[glyph] = unicode + glyph - from;
            }
            return map;
        }

        var pages = new List<string>();
        // The page objects are taken, in order, from the first /Kids array in the file.
        foreach (Match kid in Regex.Matches(Regex.Match(pdf, @"/Kids \[([^\]]*)\]").Groups[1].Value, @"(\d+) 0 R"))
        {
            var page = objects[kid.Groups[1].Value];
            var fonts = Regex.Matches(page, @"/(F\d+) (\d+) 0 R").ToDictionary(m => m.Groups[1].Value, m => CMap(m.Groups[2].Value));
            var text = new StringBuilder();
            // Glyphs that come before any Tf operator are decoded with the page's first listed
            // font.
            var font = fonts.Values.First();
            var content = Stream(Regex.Match(page, @"/Contents (\d+)").Groups[1].Value);
            contents?.Add(content);
            // Tf and Tj operators are walked in stream order, so each hex string is decoded with
            // the font selected last.
            foreach (Match op in Regex.Matches(content, @"/(F\d+) [\d.]+ Tf|<([0-9A-F]+)> Tj"))
            {
                if (op.Groups[1].Success) { font = fonts[op.Groups[1].Value]; continue; }
                // Each glyph is four hex digits. For example, <00030004> holds glyphs 3 and 4.
                for (var i = 0; i < op.Groups[2].Length; i += 4)
                    text.Append(char.ConvertFromUtf32(font[Convert.ToInt32(op.Groups[2].Value.Substring(i, 4), 16)]));
            }
            // All whitespace is removed so that line breaks and word spacing don't affect the
            // matches.
            pages.Add(Regex.Replace(text.ToString(), @"\s", ""));
        }
        return pages;
    }

    [Fact]
    public async Task ConvertPdf_WritesPagedPdfWithHeaderFooterTableAndImage()
    {
        // Writes the shared PNG beside the input so that the image reference resolves.
        File.WriteAllBytes(Path.Combine(_dir, "pic.png"), Convert.FromBase64String(ConvertTests.PngBase64));
        var markdown = new StringBuilder("# Report\n\n- Apple\n  - Banana\n\n| Region | Sales |\n|---|---|\n| North | 100 |\n\n![Picture](pic.png)\n\n");
        // Six sections of three long paragraphs push the report across several pages.
        for (var section = 1; section <= 6; section++)
        {
            markdown.Append($"## Section {section}\n\n");
            for (var p = 0; p < 3; p++)
                markdown.Append(string.Concat(Enumerable.Repeat("Lorem ipsum dolor sit amet, consectetur adipiscing elit. ", 6)) + "\n\n");
        }
        markdown.Append("Closing line.\n");
        var input = Path.Combine(_dir, "report.md");
        File.WriteAllText(input, markdown.ToString());
        var options = ConvertTests.Options(input, _dir);
        options.ExportPdf = true;
        options.DocumentTitle = "HeadTitle";

        Assert.Equal(0, await ConvertCommand.ExecuteAsync(options));

        var pdfPath = Path.Combine(_dir, "report.pdf");
        var pages = PageTexts(pdfPath);
        Assert.True(pages.Count >= 3, $"{pages.Count} pages");
        // Every page must carry the title header and a "Page N of M" footer numbered against the
        // final page count.
        for (var i = 0; i < pages.Count; i++)
        {
            Assert.Contains("HeadTitle", pages[i]);
            Assert.Contains($"Page{i + 1}of{pages.Count}", pages[i]);
        }
        // The first page holds only the table of contents, listing through Section 6, so body text
        // starts on page 2.
        Assert.Matches("TableofContents.*Section6", pages[0]);
        Assert.DoesNotContain("Lorem", pages[0]);
        // List bullets come out as "•", and the image gets a "Figure 1 — Picture" caption. The
        // optional title group lets the header appear at the start of the page or later in its
        // text.
        Assert.Matches("^(HeadTitle)?Report•Apple•BananaRegionSalesNorth100Figure1—PictureSection1", pages[1]);
        // The later pages are joined so the match holds wherever the page breaks fall.
        Assert.Matches("Section6.*Closingline.", string.Concat(pages.Skip(2)));
        // The picture must be embedded as an image XObject.
        Assert.Contains("/Subtype /Image", File.ReadAllText(pdfPath, Encoding.Latin1));
    }

    [Fact]
    public async Task ConvertPdf_AutoPaginationStartsLaterMajorHeadingsOnNewPages()
    {
        var input = Path.Combine(_dir, "paged.md");
        // The headings are H1 One, H2 Two, H2 Three, H3 Sub and H2 Four.
        File.WriteAllText(input, "# One\n\nFirst.\n\n## Two\n\nSecond.\n\n## Three\n\nThird.\n\n### Sub\n\nFourth.\n\n## Four\n\nFifth.\n");
        var options = ConvertTests.Options(input, _dir);
        options.ExportPdf = true;
        options.AutoPagination = true;
        options.IncludeTableOfContents = false;

        Assert.Equal(0, await ConvertCommand.ExecuteAsync(options));

        var pages = PageTexts(Path.Combine(_dir, "paged.pdf"));
        // Two stays on the first page under One, while Three and Four each open a page. The H3 Sub
        // does not break.
        Assert.Equal(3, pages.Count);
        Assert.Matches("OneFirst.TwoSecond.(Page1of3)?$", pages[0]);
        // The header text "paged" is allowed at the start of the page, and the footer at the end.
        Assert.Matches("^(paged)?ThreeThird.SubFourth.(Page2of3)?$", pages[1]);
        Assert.Matches("^(paged)?FourFifth.", pages[2]);
    }

    [Fact]
    public async Task ConvertDocxPdf_KeepsLinkAndFieldTextNumbersSubListsAndHonoursBordersAndDefaultStyle()
    {
        // The WordprocessingML namespace declaration is reused by every XML fragment below.
        const string W = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"";
        static string P(string text, string properties = "") => $"<w:p>{properties}<w:r><w:t xml:space=\"preserve\">{text}</w:t></w:r></w:p>";
        // A list item at the given level, bound to numbering instance 1.
        static string Item(string text, int level) => P(text, $"<w:pPr><w:numPr><w:ilvl w:val=\"{level}\"/><w:numId w:val=\"1\"/></w:numPr></w:pPr>");
        static string Run(string inner) => $"<w:r>{inner}</w:r>";
        var input = Path.Combine(_dir, "word.docx");
        using (var document = WordprocessingDocument.Create(input, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            var main = document.AddMainDocumentPart();
            // The body holds a hyperlink, a complex field with a cached result, a simple field, a
            // two-level numbered list, a table with every border set to none, and a closing
            // paragraph.
            main.Document = new Document($"<w:document {W}><w:body>" +
                "<w:p><w:r><w:t xml:space=\"preserve\">See </w:t></w:r><w:hyperlink w:anchor=\"x\"><w:r><w:t>LinkText</w:t></w:r></w:hyperlink></w:p>" +
                "<w:p>" + Run("<w:t xml:space=\"preserve\">Ref </w:t>") + Run("<w:fldChar w:fldCharType=\"begin\"/>") + Run("<w:instrText> REF _Ref1 \\h </w:instrText>") +
                Run("<w:fldChar w:fldCharType=\"separate\"/>") + Run("<w:t>CachedRef</w:t>") + Run("<w:fldChar w:fldCharType=\"end\"/>") +
                "<w:fldSimple w:instr=\" REF _Ref2 \">" + Run("<w:t>SimpleRef</w:t>") + "</w:fldSimple></w:p>" +
                Item("A", 0) + Item("a", 1) + Item("b", 1) + Item("B", 0) + Item("c", 1) +
                "<w:tbl><w:tblPr><w:tblBorders><w:top w:val=\"none\"/><w:left w:val=\"none\"/><w:bottom w:val=\"none\"/><w:right w:val=\"none\"/>" +
                "<w:insideH w:val=\"none\"/><w:insideV w:val=\"none\"/></w:tblBorders></w:tblPr><w:tr><w:tc>" + P("Cell1") + "</w:tc><w:tc>" + P("Cell2") + "</w:tc></w:tr></w:tbl>" +
                P("End") + "</w:body></w:document>");
            // The only style is the default paragraph style, with size 40 half-points, which is 20
            // points.
            main.AddNewPart<StyleDefinitionsPart>().Styles = new Styles($"<w:styles {W}><w:style w:type=\"paragraph\" w:default=\"1\" w:styleId=\"BodyText\">" +
                "<w:name w:val=\"Body Text\"/><w:rPr><w:sz w:val=\"40\"/></w:rPr></w:style></w:styles>");
            // Level 0 prints "%1." and level 1 prints "%1.%2", so A becomes "1." and its first
            // child becomes "1.1".
            main.AddNewPart<NumberingDefinitionsPart>().Numbering = new Numbering($"<w:numbering {W}><w:abstractNum w:abstractNumId=\"0\">" +
                "<w:lvl w:ilvl=\"0\"><w:numFmt w:val=\"decimal\"/><w:lvlText w:val=\"%1.\"/></w:lvl><w:lvl w:ilvl=\"1\"><w:numFmt w:val=\"decimal\"/><w:lvlText w:val=\"%1.%2\"/></w:lvl>" +
                "</w:abstractNum><w:num w:numId=\"1\"><w:abstractNumId w:val=\"0\"/></w:num></w:numbering>");
        }
        var options = ConvertTests.Options(input, _dir);
        options.ExportPdf = true;

        Assert.Equal(0, await ConvertCommand.ExecuteAsync(options));

        var contents = new List<string>();
        // The whole document fits on one page. Field instructions are dropped, leaving only link
        // text and cached field results. The output file is named word.formatted.pdf.
        Assert.Equal("SeeLinkTextRefCachedRefSimpleRef1.A1.1a1.2b2.B2.1cCell1Cell2End", Assert.Single(PageTexts(Path.Combine(_dir, "word.formatted.pdf"), contents)));
        // The only rectangle is the page background: no table border is drawn. Body text uses the
        // default paragraph style's 20-point size.
        Assert.Single(Regex.Matches(contents[0], @" re\n"));
        Assert.Matches(@"/F\d+ 20 Tf", contents[0]);
    }
}
