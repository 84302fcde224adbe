/*
 * Runs the local API's jobs in-process rather than through HTTP. The constructor builds options,
 * licence, live settings, scheduler, work service, defaults updater and MCP tools over one fresh
 * temp folder, in the order they depend on each other. Dispose stops the settings watcher and
 * deletes that folder. Format jobs mostly go through Run, which reserves a file against the
 * licence before scheduling, so those calls count toward the Free session limit. Theories pin the
 * path allowlist and private-network rules. One fact launches the real API process to check that
 * it refuses to start.
 */
using System.Diagnostics;
using System.Net;
using BelbeTo.Api.Configuration;
using BelbeTo.Api.Mcp;
using BelbeTo.Api.Models;
using BelbeTo.Api.Services;
using BelbeTo.Core.Services;
using BelbeTo.Core.Services.Licensing;
using BelbeTo.Core.Services.Networking;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace BelbeTo.Tests;

// The API refuses to start on Free tier, so its jobs are tried behind that check through the
// services Program.RunAsync registers, wired the same way, with temp folders for every path.
public class ApiTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, and every configured path below lives inside it, so
    /// tests share no files or settings.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("belbeto-api-").FullName;
    private readonly ApiHostOptions _options;
    private readonly ApiLicenseService _license = new();
    private readonly ApiLiveSettingsProvider _live;
    private readonly FormatJobScheduler _scheduler;
    private readonly DocumentWorkService _work;
    private readonly ApiDefaultsUpdater _updater;
    private readonly BelbeToMcpTools _mcp;

    public ApiTests()
    {
        // Only _dir/root is an allowed root. The work root sits inside it, while _dir itself and
        // the sys and user format folders sit outside it.
        _options = new ApiHostOptions
        {
            FormatsSystemPath = Path.Combine(_dir, "sys"),
            FormatsUserPath = Path.Combine(_dir, "user"),
            WorkRoot = Path.Combine(_dir, "root", "work"),
            AllowedPathRoots = { Path.Combine(_dir, "root") }
        };
        // The concurrency defaults must be applied before the scheduler and work service are built
        // from these options.
        _options.ApplyAutoConcurrencyDefaults();
        // The licence is loaded synchronously because a constructor can't await. The network
        // policy and the live settings both read _license.Current, so this step has to come first.
        _license.RefreshAsync().GetAwaiter().GetResult();
        ApiNetworkPolicy.Apply(_options, _license.Current);
        var formats = new FormatProfileService(_options.FormatsSystemPath, _options.FormatsUserPath, null);
        var catalog = new FormatProfileStyleCatalog(formats);
        // The settings file is placed in the temp folder. The defaults test reads it back from
        // _live.SettingsFilePath to see what was persisted.
        _live = new ApiLiveSettingsProvider(_options, catalog, _license.Current.Tier == LicenseType.Enterprise, Path.Combine(_dir, "api-host.json"));
        _live.StartWatching();
        // The scheduler and the work service share one allowlist instance, so both check paths
        // against the same roots.
        var allowlist = new PathAllowlist(_options);
        _scheduler = new FormatJobScheduler(_options, allowlist);
        _work = new DocumentWorkService(_options, allowlist, formats, _live);
        _updater = new ApiDefaultsUpdater(_options, _live, catalog);
        // The HttpContextAccessor has no current request, so the MCP tools run here outside any
        // HTTP context.
        _mcp = new BelbeToMcpTools(_work, _license, _scheduler, _updater, _options, new HttpContextAccessor());
    }

    public void Dispose()
    {
        // The watcher is stopped before the folder it watches is deleted.
        _live.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Writes Markdown under the allowed root, creating any subfolders, and returns the full path.
    /// For example, "batch/sub/doc1.md" becomes _dir/root/batch/sub/doc1.md.
    /// </summary>
    private string Md(string name, string text)
    {
        var path = Path.Combine(_dir, "root", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Opens the package read-only and returns all body text joined together, which the tests check
    /// with Contains.
    /// </summary>
    private static string Text(string docx)
    {
        using var doc = WordprocessingDocument.Open(docx, false);
        return doc.MainDocumentPart!.Document!.Body!.InnerText;
    }

    // As /v1/format and /v1/format/content do: reserve one file, then run the job on the scheduler.
    private Task<FormatResponse> Run(string op, string label, Func<CancellationToken, Task<FormatResponse>> job)
    {
        // A refused reservation fails the test at once instead of running a job that was never
        // counted.
        Assert.True(_license.TryReserveFiles(1, out _, out _));
        return _scheduler.RunAsync(op, label, job, CancellationToken.None);
    }

    [Fact]
    public async Task Start_OnFreeTier_RefusesWithExitCode3()
    {
        // A fresh data folder: no licence file, so the start sees Free tier as on a new machine.
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "BelbeTo.Api.dll")}\"")
            { RedirectStandardError = true, RedirectStandardOutput = true, Environment = { ["XDG_DATA_HOME"] = _dir } };
        using var process = Process.Start(start)!;
        // Both pipes are drained asynchronously before waiting, so a full output buffer can't
        // stall the child process.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        // After 60 seconds the whole process tree is killed, so a server that did start can't
        // outlive the test. The exit-code assertion then fails.
        if (!process.WaitForExit(60_000)) process.Kill(true);
        Assert.Equal(3, process.ExitCode);
        Assert.Contains("refused to start: local REST API and MCP require a Pro or Enterprise license", await stderr);
        // No "listening" output shows the host never bound a port.
        Assert.DoesNotContain("listening", await stdout);
    }

    [Fact]
    public void HealthStylesDefaults_ListBuiltInsAndPutChangesGet()
    {
        // Confirms the Free, unlicensed state that the refusals in the other tests depend on.
        Assert.Equal(("Free", false), (_license.Current.TierName, _license.Current.IsLicensed));
        var styles = _work.ListStyles().Styles.Select(s => s.Name).ToList();
        // Equal compares the whole sequence, so both the set of built-in styles and their order
        // are fixed.
        Assert.Equal(new[] { "Standard", "Minimal", "Business", "Marketing", "Technical Documentation", "Executive Summary" }, styles);
        Assert.Equal("Standard", _work.GetDefaults().DefaultStyleName);

        // The catalog's own spelling of a listed name is what gets stored.
        var put = _updater.SetDefaultStyle("technical documentation", IPAddress.Loopback);
        Assert.True(put.Success, put.Message);
        var get = _work.GetDefaults();
        // One successful put moves the settings version to 2 and writes the name to the settings
        // file.
        Assert.Equal(("Technical Documentation", 2L), (get.DefaultStyleName, get.SettingsVersion));
        Assert.Contains("\"DefaultStyleName\": \"Technical Documentation\"", File.ReadAllText(_live.SettingsFilePath));

        // An unknown name is rejected with 404 and leaves the stored default as it was.
        var unknown = _updater.SetDefaultStyle("NoSuchStyle", IPAddress.Loopback);
        Assert.Equal((404, "style_not_found"), (unknown.StatusCode, unknown.Code));
        Assert.Equal("Technical Documentation", _work.GetDefaults().DefaultStyleName);
    }

    [Fact]
    public async Task Format_ContentPathAndBatch()
    {
        var content = await Run("format_content", "mermaid=0|chars=20", ct =>
            _work.FormatContentAsync(new FormatContentRequest { Markdown = "# Hello API\n\nBody text.\n", OutputFileName = "notes" }, _license.Entitlements, ct));
        Assert.True(content.Success, content.ErrorMessage);
        // Content jobs write into a per-job folder under WorkRoot, named by JobId, using the
        // requested file name with .docx added.
        Assert.Equal(Path.Combine(_options.WorkRoot, content.JobId!, "notes.docx"), content.OutputPath);
        Assert.Contains("Hello API", Text(content.OutputPath!));

        // This file sits in _dir, outside _dir/root, so the path job is refused and no .docx
        // appears beside it. Its Run call still reserved a file, which brings the count to two.
        var outside = Path.Combine(_dir, "outside.md");
        File.WriteAllText(outside, "# Out\n");
        var refused = await Run("format_path", outside, ct =>
            _work.FormatPathAsync(new FormatRequest { InputPath = outside }, _license.Entitlements, ct));
        Assert.Equal("invalid_path", refused.Code);
        Assert.False(File.Exists(Path.ChangeExtension(outside, ".docx")));

        // As /v1/format/batch does: expand (reserving files), one scheduled job per file, one report.
        // Recursive: the third file shares doc1's name in a subfolder and keeps that subfolder.
        for (var i = 1; i <= 3; i++) Md(i == 3 ? "batch/sub/doc1.md" : $"batch/doc{i}.md", $"# Doc {i}\n");
        var request = new FormatBatchRequest { InputDirectory = Path.Combine(_dir, "root", "batch"), InputPattern = "*.md", Recursive = true, OutputDirectory = Path.Combine(_dir, "root", "out") };
        // Expanding the batch reserves its three matched files. Added to the two Run reservations,
        // that makes five.
        Assert.True(_work.TryExpandBatchInputs(request, _license, out var inputs, out var batchId, out _, out var notice));
        // Each batch file becomes its own scheduled job, and the jobs run concurrently through
        // Task.WhenAll.
        var results = await Task.WhenAll(inputs.Select(p => _scheduler.RunAsync("format_path", p, ct =>
            _work.FormatPathAsync(DocumentWorkService.CreateFormatRequestForBatchFile(request, p), _license.Entitlements, ct), CancellationToken.None)));
        var batch = DocumentWorkService.BuildBatchResponse(request, batchId, request.InputDirectory!, "*.md", false, results, 0);
        Assert.True(batch.Success, batch.ErrorMessage);
        Assert.Null(notice);
        Assert.Equal((3, 3), (batch.MatchedCount, batch.SuccessCount));
        // Outputs keep each file's path relative to the input directory under OutputDirectory,
        // with the extension changed to .docx.
        Assert.Contains("Doc 2", Text(Path.Combine(_dir, "root", "out", "doc2.docx")));
        Assert.Contains("Doc 3", Text(Path.Combine(_dir, "root", "out", "sub", "doc1.docx")));

        // Free tier: 5 files per API session; 5 are reserved now, so the next batch is refused.
        Assert.False(_work.TryExpandBatchInputs(request, _license, out _, out _, out var limit, out _));
        // When expansion is refused, the limit out-parameter carries the problem code.
        Assert.Equal("free_tier_limit", limit!.Code);
    }

    [Fact]
    public async Task Train_RefusedOnFree_AndBehindTheCheckSavesAUsableStyle()
    {
        // Builds a minimal .docx whose Heading1 style uses Georgia at size 40 half-points, and a
        // single paragraph in that style.
        var docx = Path.Combine(_dir, "root", "sample.docx");
        Directory.CreateDirectory(Path.GetDirectoryName(docx)!);
        using (var doc = WordprocessingDocument.Create(docx, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            var main = doc.AddMainDocumentPart();
            main.AddNewPart<StyleDefinitionsPart>().Styles = new Styles(new Style(
                new StyleName { Val = "heading 1" }, new StyleRunProperties(new RunFonts { Ascii = "Georgia" }, new FontSize { Val = "40" }))
                { Type = StyleValues.Paragraph, StyleId = "Heading1" });
            main.Document = new Document(new Body(new Paragraph(new ParagraphProperties(new ParagraphStyleId { Val = "Heading1" }), new Run(new Text("Heading")))));
        }

        // On Free tier the paid check fails, and the MCP tool refuses with the same code. It
        // writes nothing, so the user formats folder is never even created.
        Assert.False(_license.TryEnsurePaid(out var problem));
        Assert.Equal("license_required", problem.Code);
        var viaMcp = await _mcp.TrainStyle("ApiTrained", new[] { docx });
        Assert.Equal("license_required", viaMcp.Code);
        Assert.False(Directory.Exists(_options.FormatsUserPath));

        // Calls the work service directly, skipping the paid check, so that training itself is
        // exercised. No file reservation is made here.
        var trained = await _scheduler.RunAsync("train_style", "ApiTrained", ct =>
            _work.TrainAsync(new TrainStyleRequest { StyleName = " ApiTrained ", InputPaths = new() { docx } }, ct), CancellationToken.None);
        Assert.True(trained.Success, trained.ErrorMessage);
        Assert.Equal("ApiTrained", trained.StyleName);
        Assert.StartsWith(_options.FormatsUserPath!, trained.SavedPath);
        Assert.Contains("ApiTrained", _work.ListStyles().Styles.Select(s => s.Name));
        // A lower-case name resolves to the catalog's spelling, and a null client address is
        // accepted.
        Assert.True(_updater.SetDefaultStyle("apitrained", null).Success);
        Assert.Equal("ApiTrained", _work.GetDefaults().DefaultStyleName);
    }

    [Fact]
    public async Task McpTools_FormatFileAndMarkdown()
    {
        var md = Md("mcp/in.md", "# From MCP\n\n- one\n- two\n");
        // FormatFile writes next to its input, swapping the extension to .docx.
        var file = await _mcp.FormatFile(md, styleName: "Minimal");
        Assert.True(file.Success, file.ErrorMessage);
        Assert.Equal((Path.ChangeExtension(md, ".docx"), "Minimal"), (file.OutputPath, file.StyleName));
        Assert.Contains("From MCP", Text(file.OutputPath!));

        // The "../../" in the output name is stripped, so the file stays directly in the given
        // output directory.
        var text = await _mcp.FormatMarkdown("Plain words.", outputDirectory: Path.Combine(_dir, "root", "mcp"), outputFileName: "../../escape.docx");
        Assert.Equal(Path.Combine(_dir, "root", "mcp", "escape.docx"), text.OutputPath);
        // An unknown style name fails with style_not_found.
        Assert.Equal("style_not_found", (await _mcp.FormatFile(md, styleName: "Nope")).Code);
    }

    /// <summary>
    /// Paths are relative to _dir, and only _dir/root is allowed. "root/sub/../a.md" normalises
    /// back inside root. "root2" shares the prefix but is a different folder, so it is refused.
    /// </summary>
    [Theory]
    [InlineData("root/a.md", true)]
    [InlineData("root", true)]
    [InlineData("root/sub/../a.md", true)]
    [InlineData("root/../a.md", false)]
    [InlineData("root2/a.md", false)]
    [InlineData("a.md", false)]
    public void PathAllowlist_KeepsPathsInsideTheRoots(string relative, bool allowed)
    {
        var list = new PathAllowlist(_options);
        var path = Path.Combine(_dir, relative);
        // An accepted path comes back in its normalised full form.
        if (allowed) Assert.Equal(Path.GetFullPath(path), list.RequireAllowed(path));
        else Assert.Throws<UnauthorizedAccessException>(() => list.RequireAllowed(path));
    }

    [Fact]
    public void NetworkPolicy_FreeTierForcesLoopbackWhateverIsConfigured()
    {
        // Every network setting starts at a non-loopback value, so each assertion below shows a
        // forced override.
        var options = new ApiHostOptions { BindMode = "PrivateNetwork", BindAddress = "0.0.0.0", HostName = "api.example", ClientAllowlist = { "10.0.0.0/8" } };
        ApiNetworkPolicy.Apply(options, _license.Current);
        Assert.Equal(("Loopback", "127.0.0.1", "127.0.0.1", "localhost"), (options.BindMode, options.BindAddress, options.ResolvedBindAddress, options.HostName));
        Assert.Empty(options.ClientAllowlist);
    }

    // Address literals here are data for the rules only (RFC 1918 private, RFC 5737 documentation
    // ranges for public); nothing connects to them.
    [Theory]
    [InlineData("127.0.0.1", "", true)]
    [InlineData("::ffff:127.0.0.1", "", true)]
    [InlineData("10.1.2.3", "10.0.0.0/8", true)]
    [InlineData("192.168.1.9", "192.168.1.9", true)]
    [InlineData("192.168.1.9", "", false)]
    [InlineData("192.168.2.9", "192.168.1.0/24", false)]
    [InlineData("172.32.0.1", "172.16.0.0/12", false)]
    [InlineData("203.0.113.7", "10.0.0.0/8", false)]
    public void PrivateNetwork_RemoteClientRules(string remote, string allowlist, bool allowed) =>
        Assert.Equal(allowed, PrivateNetworkAccess.IsRemoteClientAllowed(IPAddress.Parse(remote), allowlist.Split(',', StringSplitOptions.RemoveEmptyEntries)));

    [Theory]
    [InlineData("10.0.0.0/8", true)]
    [InlineData("fd00::/8", true)]
    [InlineData("localhost", true)]
    [InlineData("10.0.0.0/7", false)]
    [InlineData("198.51.100.0/24", false)]
    [InlineData("198.51.100.4", false)]
    [InlineData("0.0.0.0", false)]
    public void PrivateNetwork_AllowlistEntryRules(string entry, bool ok) =>
        Assert.Equal(ok, PrivateNetworkAccess.ValidateAllowlistEntry(entry).Success);

    /// <summary>
    /// Modes are matched case-insensitively after trimming and returned in canonical spelling. The
    /// wildcard address gets its own error code.
    /// </summary>
    [Theory]
    [InlineData("loopback", "Loopback")]
    [InlineData(" privatenetwork ", "PrivateNetwork")]
    [InlineData("0.0.0.0", "all_interfaces_forbidden")]
    [InlineData("Public", "invalid_bind_mode")]
    public void PrivateNetwork_BindModeRules(string mode, string expected)
    {
        var result = PrivateNetworkAccess.ValidateBindMode(mode);
        // A success is compared by its normalised value and a failure by its error code, so one
        // expected column covers both.
        Assert.Equal(expected, result.Success ? result.NormalizedValue : result.Code);
    }

    [Theory]
    [InlineData("localhost", "127.0.0.1")]
    [InlineData("[fd00::1]", "fd00::1")]
    [InlineData("::ffff:192.168.0.4", "192.168.0.4")]
    [InlineData("[::]", "all_interfaces_forbidden")]
    [InlineData("203.0.113.1", "public_or_invalid_address")]
    public void PrivateNetwork_BindHostRules(string host, string expected)
    {
        // The address need not exist on a local interface, so these cases don't depend on the test
        // machine.
        var result = PrivateNetworkAccess.ValidateBindHost(host, requireLocalInterface: false);
        Assert.Equal(expected, result.Success ? result.Address!.ToString() : result.Code);
    }
}
