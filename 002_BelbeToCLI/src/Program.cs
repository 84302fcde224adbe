/*
 * Builds the command-line front end. Main sets up NLog logging, routes Core logging through an
 * adapter and prints a GPU capability report. It then registers six top-level commands (convert,
 * batch, train, extract, diagnose, license) on a System.CommandLine root and dispatches the
 * arguments. Each Create*Command method declares its arguments and options, then installs a
 * handler that reads the parsed values back through those same Option and Argument instances and
 * awaits the matching command class. Handlers store their result in the invocation exit code,
 * which InvokeAsync returns and Main passes out as the process exit code, while the finally block
 * releases shared converter resources whatever the outcome.
 */
using BelbeTo.CLI.Commands;
using BelbeTo.CLI.Models;
using BelbeTo.CLI.Services;
using BelbeTo.Core.Conversion;
using BelbeTo.Core.Models.AI;
using BelbeTo.Core.Services;
using BelbeTo.Core.Services.AI;
using NLog;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Reflection;

namespace BelbeTo.CLI;

class Program
{
    /// <summary>
    /// Returns the exit code produced by InvokeAsync, either the one a command handler stored in
    /// context.ExitCode or the one the library itself sets for parse errors or help output.
    /// </summary>
    static async Task<int> Main(string[] args)
    {
        // The try covers setup as well as command execution, so the shared converter cleanup in
        // finally runs even if logging setup, version resolution or command construction throws.
        try
        {
            // Initialize NLog logging first
            var logging = LoggingService.Instance;
            // Reads the product name and version from the CLI's own executing assembly; both
            // values feed only the startup log line.
            var productInfo = ProductVersionResolver.Resolve(Assembly.GetExecutingAssembly());
            var displayVersion = ProductVersionResolver.FormatVersionWithBuild(productInfo);
            var startupMessage = $"{productInfo.ProductName} CLI {displayVersion} starting";
            logging.Info(startupMessage);
            // Verbatim interpolated string: the backslash is kept literally and the doubled braces
            // print as a literal {date}, so the log shows a pattern such as "<log
            // dir>\BelbeTo-cli-{date}.log" rather than the name of one real file.
            logging.Info($@"Log file: {logging.GetLogDirectory()}\BelbeTo-cli-{{date}}.log");

            // Wire Core logging to use CLI NLog infrastructure
            LoggerFactory.Instance = new Services.NLogAdapter(logging);

            // Detect and log GPU capabilities at startup
            DetectAndLogGpuCapabilities();

            // Each command added below becomes a named subcommand of this root; the root has no
            // handler of its own.
            var rootCommand = new RootCommand(@"BelbeToMD - Markdown to DOCX/PDF converter");
            var convertCommand = CreateConvertCommand();
            rootCommand.AddCommand(convertCommand);

            var batchCommand = CreateBatchCommand();
            rootCommand.AddCommand(batchCommand);

            var trainCommand = CreateTrainCommand();
            rootCommand.AddCommand(trainCommand);

            var extractCommand = CreateExtractCommand();
            rootCommand.AddCommand(extractCommand);

            var diagnoseCommand = CreateDiagnoseCommand();
            rootCommand.AddCommand(diagnoseCommand);

            var licenseCommand = CreateLicenseCommand();
            rootCommand.AddCommand(licenseCommand);

            // InvokeAsync parses args, selects the matching subcommand, runs its handler and hands
            // back the exit code that handler stored.
            return await rootCommand.InvokeAsync(args);
        }
        finally
        {
            // Cleanup shared browser resources
            MarkdownToDocxConverter.CleanupSharedResources();
        }
    }

    /// <summary>
    /// Detects GPU capabilities at startup and logs results to console.
    /// This helps users understand AI diagram generation performance.
    /// </summary>
    private static void DetectAndLogGpuCapabilities()
    {
        // Any exception from detection or from printing lands in the catch below, so a failing GPU
        // query is reported on the console and Main still goes on to build and run the commands.
        try
        {
            // GPU detection runs after LoggerFactory.Instance has been assigned in Main, so Core
            // code invoked here already sees the NLog adapter.
            var detector = new GpuCapabilityDetector();
            // Waits synchronously on the async detector, so the whole report is printed before any
            // command is parsed or run.
            var gpuInfo = detector.DetectCapabilitiesAsync().GetAwaiter().GetResult();

            Console.WriteLine();
            Console.WriteLine("═══════════════════════════════════════════════════════════");
            Console.WriteLine("GPU Detection Results");
            Console.WriteLine("───────────────────────────────────────────────────────────");

            // With an empty list only the "No GPUs detected" line is printed here; the
            // acceleration and backend sections below still run from the same gpuInfo.
            if (gpuInfo.AllGpus.Count > 0)
            {
                Console.WriteLine($"Detected {gpuInfo.AllGpus.Count} GPU(s):");
                foreach (var gpu in gpuInfo.AllGpus)
                {
                    // Every adapter is labelled either Discrete or Integrated; IsDiscrete false
                    // always prints as Integrated.
                    var type = gpu.IsDiscrete ? "Discrete" : "Integrated";
                    Console.WriteLine($"  • {gpu.Vendor} {gpu.Name} ({type})");
                    // The driver line is skipped when the version is null or empty, so entries may
                    // be one or two lines long.
                    if (!string.IsNullOrEmpty(gpu.DriverVersion))
                    {
                        Console.WriteLine($"    Driver: {gpu.DriverVersion}");
                    }
                }

                Console.WriteLine();
                // The primary GPU comes from gpuInfo's own vendor and name fields, not from
                // picking an entry of AllGpus here.
                Console.WriteLine($"Primary GPU: {gpuInfo.GpuVendor} {gpuInfo.GpuName}");
            }
            else
            {
                Console.WriteLine("No GPUs detected");
            }

            Console.WriteLine();
            Console.WriteLine("Acceleration Support:");
            // The three backend lines are each printed from their own flag, so any combination of
            // available and unavailable can appear.
            Console.WriteLine($"  CUDA (NVIDIA)  : {(gpuInfo.CudaAvailable ? "✓ Available" : "✗ Not available")}");
            Console.WriteLine($"  DirectML (All) : {(gpuInfo.DirectMLAvailable ? "✓ Available" : "✗ Not available")}");
            Console.WriteLine($"  ROCm (AMD)     : {(gpuInfo.ROCmAvailable ? "✓ Available" : "✗ Not available")}");

            Console.WriteLine();
            // The provider string is upper-cased with the invariant culture, for example "cuda"
            // prints as "CUDA".
            Console.WriteLine($"Recommended Backend: {gpuInfo.RecommendedProvider.ToUpperInvariant()}");

            // The coloured headline depends only on HasGpuAcceleration, not on the three backend
            // flags printed above.
            if (gpuInfo.HasGpuAcceleration)
            {
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("AI Diagram Generation: GPU-Accelerated (3-10x faster)");
                // Colour is reset straight after the one coloured line so later console output,
                // including command output, keeps the default colour.
                Console.ResetColor();
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("AI Diagram Generation: CPU-Only Mode");
                Console.ResetColor();
            }

            Console.WriteLine("═══════════════════════════════════════════════════════════");
            Console.WriteLine();
        }
        catch (Exception ex)
        {
            // Only the exception message is shown, in red, and the colour is reset before the
            // blank line.
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine($"GPU detection failed: {ex.Message}");
            Console.ResetColor();
            Console.WriteLine();
        }
    }

    /// <summary>
    /// Declares the convert command: one required input path plus options that the handler maps
    /// one-to-one onto a CliOptions object.
    /// </summary>
    private static Command CreateConvertCommand()
    {
        // The argument has no default, so running convert without an input path fails at parse
        // time and the handler never runs.
        var inputArgument = new Argument<string>(
            name: @"input",
            description: "Path to the input markdown file");

        var convertCommand = new Command("convert", "Convert a single markdown file to DOCX");
        convertCommand.AddArgument(inputArgument);

        // With no default value this yields null when omitted; the handler passes that null on as
        // OutputPath unchanged.
        var outputOption = new Option<string>(
            new[] { "--output", "-o" },
            description: "Output DOCX file path (defaults to input path with .docx extension)");

        var formatOption = new Option<string>(
            new[] { "--format", "-f" },
            getDefaultValue: () => "Standard",
            description: "Format profile name (e.g., Standard, Corporate, Technical)");

        var diagramContextOption = new Option<string>(
            new[] { "--diagram-context", "-dc" },
            getDefaultValue: () => "General",
            description: "Diagram context profile for filtering diagram types (e.g., General, TechnicalSoftware, BusinessMarketing)");

        var followLinksOption = new Option<bool>(
            new[] { "--follow-links", "-l" },
            description: "Follow and merge linked markdown files");

        // The handler below never reads this option's value; RenderMermaid starts true and only
        // --no-render-mermaid changes it.
        var renderMermaidOption = new Option<bool>(
            new[] { "--render-mermaid", "-m" },
            description: "Render fenced mermaid blocks as SVG figures (default: on)");

        // This negative flag is the only mermaid switch the handler consults.
        var noRenderMermaidOption = new Option<bool>(
            new[] { "--no-render-mermaid" },
            description: "Do not render fenced mermaid blocks (keep as code blocks)");

        var autoDiagramsOption = new Option<bool>(
            new[] { "--auto-diagrams", "-d" },
            description: "Generate AI/rule diagrams from document context (requires local AI model)");

        var pdfOption = new Option<bool>(
            new[] { "--pdf", "-p" },
            description: "Also export to PDF format");

        var openOption = new Option<bool>(
            new[] { "--open" },
            description: "Open the document after conversion");

        // Nullable, so an omitted key reaches CliOptions.ApiKey as null.
        var apiKeyOption = new Option<string?>(
            new[] { "--api-key" },
            description: "OpenAI API key for AI features");

        var aiCaptionsOption = new Option<bool>(
            new[] { "--ai-captions" },
            description: "Enable AI-generated image captions (requires API key)");

        var preferVectorOption = new Option<bool>(
            new[] { "--vector" },
            description: "Prefer vector embedding for diagrams in DOCX (SVG/EMF where supported)");

        var diagramQaOption = new Option<bool>(
            name: @"--diagram-qa",
            description: "Run OCR-based QA to detect overlapping text in diagrams");

        var autoHealOption = new Option<bool>(
            name: @"--auto-heal",
            description: "Automatically adjust diagrams that fail QA and retry rendering");

        var failOnOverlapOption = new Option<bool>(
            name: @"--fail-on-overlap",
            description: "Fail conversion if overlaps remain after auto-heal");

        // This default of 2 and the defaults of the next two options (300 and 2) flow straight
        // into CliOptions; no range check happens here, so zero or negative values pass through as
        // typed.
        var maxQaRetriesOption = new Option<int>(
            name: @"--max-qa-retries",
            getDefaultValue: () => 2,
            description: "Maximum auto-heal retries per diagram");

        var diagramDpiOption = new Option<int>(
            name: @"--dpi",
            getDefaultValue: () => 300,
            description: "Rasterization DPI used for QA (PNG render)");

        var minTextGapOption = new Option<int>(
            name: @"--min-text-gap",
            getDefaultValue: () => 2,
            description: "Minimum pixel gap between text boxes before flagged as overlap");

        // The default of true applies only on paper: when the flag is not typed, the handler
        // replaces this value with the one from the settings file.
        var stripEmojisOption = new Option<bool>(
            name: @"--strip-emojis",
            getDefaultValue: () => true,
            description: "Remove emoji/emoticon characters from Markdown before conversion");

        var autoPaginationOption = new Option<bool>(
            new[] { "--auto-pagination", "-ap" },
            description: "Enable smart page breaks (prevent orphaned headings and split tables/lists)");

        // The variable is named for the positive property but the option is the negative
        // --no-cover flag; the handler negates it, so omitting the flag gives ApplyCoverPage true.
        var applyCoverPageOption = new Option<bool>(
            name: @"--no-cover",
            description: "Do not apply the format profile's trained cover page, if it has one");

        var applyHeadersFootersOption = new Option<bool>(
            name: @"--no-header-footer",
            description: "Do not apply the format profile's trained header/footer chrome, if it has one");

        // Same inverted pattern as --no-cover: the flag's presence turns IncludeTableOfContents
        // off.
        var includeTocOption = new Option<bool>(
            name: @"--no-toc",
            description: "Do not insert a Table of Contents into the generated document");

        // A separate switch from --no-header-footer, mapped to IncludeDefaultHeaderFooter, while
        // --no-header-footer maps to ApplyHeadersFooters.
        var includeDefaultHeaderFooterOption = new Option<bool>(
            name: @"--no-default-header-footer",
            description: "Do not insert the simple default header (title) and footer (page number); unrelated to --no-header-footer, which controls trained Pro branding");

        var documentTitleOption = new Option<string?>(
            name: @"--title",
            description: "Document title, used to resolve \"{{DocumentTitle}}\" placeholders in trained branding");

        var documentSubtitleOption = new Option<string?>(
            name: @"--subtitle",
            description: "Document subtitle, used to resolve \"{{Subtitle}}\" placeholders in trained branding");

        var documentAuthorOption = new Option<string?>(
            name: @"--author",
            description: "Document author, used to resolve \"{{Author}}\" placeholders in trained branding");

        var documentClientOption = new Option<string?>(
            name: @"--client",
            description: "Client/company name, used to resolve \"{{Client}}\" placeholders in trained branding");

        var documentVersionOption = new Option<string?>(
            name: @"--doc-version",
            description: "Document version, used to resolve \"{{Version}}\" placeholders in trained branding");

        var documentStatusOption = new Option<string?>(
            name: @"--status",
            description: "Document status (e.g. Draft, Final), used to resolve \"{{Status}}\" placeholders in trained branding");

        // The date is kept as the raw string the user typed; nothing here parses or validates it,
        // and an omitted date stays null.
        var documentDateOption = new Option<string?>(
            name: @"--doc-date",
            description: "Document date, used to resolve \"{{Date}}\"/\"{{Year}}\" placeholders in trained branding (defaults to today if omitted)");

        var verbosityOption = new Option<VerbosityLevel>(
            new[] { "--verbosity", "-v" },
            getDefaultValue: () => VerbosityLevel.Normal,
            description: "Output verbosity (Quiet, Normal, Verbose)");

        // Null when omitted; this is a separate option from the diagnose command's --out, though
        // both describe a reports directory.
        var diagOutOption = new Option<string?>(
            new[] { "--diagnostics-out" },
            description: "Directory to write diagnostics cases (default: %APPDATA%/BelbeTo/reports)");
        // With the default of 1, a single error-like line in the recent log tail is enough to
        // trigger a diagnostics case.
        var diagThresholdOption = new Option<int>(
            new[] { "--diag-threshold" },
            getDefaultValue: () => 1,
            description: "Minimum error-like lines in recent log tail to trigger a diagnostics case");

        // Only options added here are recognised on the convert command line; one declared above
        // but not added would be rejected as an unrecognised token.
        convertCommand.AddOption(outputOption);
        convertCommand.AddOption(formatOption);
        convertCommand.AddOption(diagramContextOption);
        convertCommand.AddOption(followLinksOption);
        convertCommand.AddOption(renderMermaidOption);
        convertCommand.AddOption(noRenderMermaidOption);
        convertCommand.AddOption(autoDiagramsOption);
        convertCommand.AddOption(pdfOption);
        convertCommand.AddOption(openOption);
        convertCommand.AddOption(apiKeyOption);
        convertCommand.AddOption(aiCaptionsOption);
        convertCommand.AddOption(preferVectorOption);
        convertCommand.AddOption(diagramQaOption);
        convertCommand.AddOption(autoHealOption);
        convertCommand.AddOption(failOnOverlapOption);
        convertCommand.AddOption(maxQaRetriesOption);
        convertCommand.AddOption(diagramDpiOption);
        convertCommand.AddOption(minTextGapOption);
        convertCommand.AddOption(stripEmojisOption);
        convertCommand.AddOption(autoPaginationOption);
        convertCommand.AddOption(applyCoverPageOption);
        convertCommand.AddOption(applyHeadersFootersOption);
        convertCommand.AddOption(includeTocOption);
        convertCommand.AddOption(includeDefaultHeaderFooterOption);
        convertCommand.AddOption(documentTitleOption);
        convertCommand.AddOption(documentSubtitleOption);
        convertCommand.AddOption(documentAuthorOption);
        convertCommand.AddOption(documentClientOption);
        convertCommand.AddOption(documentVersionOption);
        convertCommand.AddOption(documentStatusOption);
        convertCommand.AddOption(documentDateOption);
        convertCommand.AddOption(verbosityOption);
        convertCommand.AddOption(diagOutOption);
        convertCommand.AddOption(diagThresholdOption);

        // The handler runs only after a successful parse and reads every value through the same
        // Option instances declared above.
        convertCommand.SetHandler(async context =>
        {
            var input = context.ParseResult.GetValueForArgument(inputArgument);
            // The four --no-* flags are negated while being copied, so with none of them typed
            // ApplyCoverPage, ApplyHeadersFooters, IncludeTableOfContents and
            // IncludeDefaultHeaderFooter are all true; typing --no-toc alone turns only
            // IncludeTableOfContents false.
            var options = new CliOptions
            {
                InputPath = input,
                OutputPath = context.ParseResult.GetValueForOption(outputOption),
                FormatProfile = context.ParseResult.GetValueForOption(formatOption),
                DiagramContext = context.ParseResult.GetValueForOption(diagramContextOption),
                FollowLinks = context.ParseResult.GetValueForOption(followLinksOption),
                // RenderMermaid default=true unless explicitly disabled
                RenderMermaid = true, // default; may be flipped by CLI flags below
                AutoDiagrams = context.ParseResult.GetValueForOption(autoDiagramsOption),
                ExportPdf = context.ParseResult.GetValueForOption(pdfOption),
                Open = context.ParseResult.GetValueForOption(openOption),
                ApiKey = context.ParseResult.GetValueForOption(apiKeyOption),
                AiCaptions = context.ParseResult.GetValueForOption(aiCaptionsOption),
                Verbosity = context.ParseResult.GetValueForOption(verbosityOption),
                PreferVector = context.ParseResult.GetValueForOption(preferVectorOption),
                DiagramQa = context.ParseResult.GetValueForOption(diagramQaOption),
                AutoHeal = context.ParseResult.GetValueForOption(autoHealOption),
                FailOnOverlap = context.ParseResult.GetValueForOption(failOnOverlapOption),
                MaxQaRetries = context.ParseResult.GetValueForOption(maxQaRetriesOption),
                DiagramDpi = context.ParseResult.GetValueForOption(diagramDpiOption),
                MinTextGapPx = context.ParseResult.GetValueForOption(minTextGapOption),
                StripEmojis = context.ParseResult.GetValueForOption(stripEmojisOption),
                AutoPagination = context.ParseResult.GetValueForOption(autoPaginationOption),
                ApplyCoverPage = !context.ParseResult.GetValueForOption(applyCoverPageOption),
                ApplyHeadersFooters = !context.ParseResult.GetValueForOption(applyHeadersFootersOption),
                IncludeTableOfContents = !context.ParseResult.GetValueForOption(includeTocOption),
                IncludeDefaultHeaderFooter = !context.ParseResult.GetValueForOption(includeDefaultHeaderFooterOption),
                DocumentTitle = context.ParseResult.GetValueForOption(documentTitleOption),
                DocumentSubtitle = context.ParseResult.GetValueForOption(documentSubtitleOption),
                DocumentAuthor = context.ParseResult.GetValueForOption(documentAuthorOption),
                DocumentClient = context.ParseResult.GetValueForOption(documentClientOption),
                DocumentVersion = context.ParseResult.GetValueForOption(documentVersionOption),
                DocumentStatus = context.ParseResult.GetValueForOption(documentStatusOption),
                DocumentDate = context.ParseResult.GetValueForOption(documentDateOption),
                DiagnosticsOut = context.ParseResult.GetValueForOption(diagOutOption),
                DiagnosticsThreshold = context.ParseResult.GetValueForOption(diagThresholdOption)
            };
            // Settings.json can imply strip-emojis if the user didn't specify the flag
            // Use FindResultFor to determine if the user explicitly provided --strip-emojis (present on command line)
            bool stripEmojisOptionProvided = context.ParseResult.FindResultFor(stripEmojisOption) is { IsImplicit: false };
            // A typed flag wins; otherwise the settings value replaces the parsed default, so with
            // no flag and StripEmojis false in the settings file the conversion keeps emojis even
            // though the option's default is true. A missing result (null) also fails the pattern
            // and takes this branch.
            if (!stripEmojisOptionProvided)
            {
                var cfg = Services.SettingsReader.Load();
                options.StripEmojis = cfg.StripEmojis;
            }
            // Interpret mermaid flags; negative wins, otherwise default-true
            var disableMermaid = context.ParseResult.GetValueForOption(noRenderMermaidOption);
            // Only the negative flag is checked, so passing --no-render-mermaid switches mermaid
            // rendering off regardless of -m.
            if (disableMermaid)
            {
                options.RenderMermaid = false;
            }

            // ConvertCommand's integer result becomes the exit code that InvokeAsync and Main
            // return.
            context.ExitCode = await ConvertCommand.ExecuteAsync(options);
        });

        return convertCommand;
    }

    /// <summary>
    /// Declares the batch command: one required path to a JSON configuration plus its own verbosity
    /// option.
    /// </summary>
    private static Command CreateBatchCommand()
    {
        var configArgument = new Argument<string>(
            "config",
            "Path to the batch configuration JSON file");

        var batchCommand = new Command("batch", "Process multiple files from a configuration file");
        batchCommand.AddArgument(configArgument);

        // Each command creates its own verbosity option instance, and its handler reads values
        // only through that instance.
        var verbosityOption = new Option<VerbosityLevel>(
            new[] { "--verbosity", "-v" },
            getDefaultValue: () => VerbosityLevel.Normal,
            description: "Output verbosity (Quiet, Normal, Verbose)");

        batchCommand.AddOption(verbosityOption);

        batchCommand.SetHandler(async context =>
        {
            var configPath = context.ParseResult.GetValueForArgument(configArgument);
            var verbosity = context.ParseResult.GetValueForOption(verbosityOption);

            // Everything except verbosity is left to BatchCommand, which receives just the config
            // path.
            context.ExitCode = await BatchCommand.ExecuteAsync(configPath, verbosity);
        });

        return batchCommand;
    }

    /// <summary>
    /// Declares the train command, which accepts either a single positional document, several
    /// documents through --inputs, or both, and hands all of them to TrainCommand.
    /// </summary>
    private static Command CreateTrainCommand()
    {
        var inputArgument = new Argument<string>(
            name: @"input",
            description: "Path to the Word document (.docx) to analyze");
        // The empty-string default makes the positional input optional, so "train -i a.docx
        // b.docx" parses and InputPath then arrives as an empty string rather than failing.
        inputArgument.SetDefaultValue(string.Empty);

        var trainCommand = new Command("train", "Train a format profile by extracting and blending styles from Word documents");
        trainCommand.AddArgument(inputArgument);

        // AllowMultipleArgumentsPerToken lets one flag take several paths, so "-i a.docx b.docx"
        // yields a two-element array instead of needing "-i a.docx -i b.docx".
        var inputsOption = new Option<string[]>(
            new[] { "--inputs", "-i" },
            description: "Multiple input Word documents (.docx) for multi-document style training")
        { AllowMultipleArgumentsPerToken = true };

        var outputOption = new Option<string>(
            new[] { "--output", "-o" },
            description: "Output JSON file path (defaults to input name with .json extension)");

        var nameOption = new Option<string>(
            new[] { "--name", "-n" },
            getDefaultValue: () => "Custom",
            description: "Format profile name (e.g., Corporate, Technical)");

        var verbosityOption = new Option<VerbosityLevel>(
            new[] { "--verbosity", "-v" },
            getDefaultValue: () => VerbosityLevel.Normal,
            description: "Output verbosity (Quiet, Normal, Verbose)");

        var noBrandingOption = new Option<bool>(
            name: @"--no-branding",
            description: "Do not capture cover page or header/footer branding from the training document(s)");

        trainCommand.AddOption(inputsOption);
        trainCommand.AddOption(outputOption);
        trainCommand.AddOption(nameOption);
        trainCommand.AddOption(verbosityOption);
        trainCommand.AddOption(noBrandingOption);

        trainCommand.SetHandler(async context =>
        {
            var input = context.ParseResult.GetValueForArgument(inputArgument);
            var inputs = context.ParseResult.GetValueForOption(inputsOption);
            // A null inputs array becomes an empty list, so InputPaths is never null;
            // CaptureBranding is negated from --no-branding, so branding is captured unless that
            // flag is typed.
            var options = new TrainOptions
            {
                InputPath = input,
                InputPaths = inputs?.ToList() ?? new List<string>(),
                OutputPath = context.ParseResult.GetValueForOption(outputOption),
                ProfileName = context.ParseResult.GetValueForOption(nameOption),
                Verbosity = context.ParseResult.GetValueForOption(verbosityOption),
                CaptureBranding = !context.ParseResult.GetValueForOption(noBrandingOption)
            };

            context.ExitCode = await TrainCommand.ExecuteAsync(options);
        });

        return trainCommand;
    }

    /// <summary>
    /// Declares the diagnose command, which has no arguments and passes its four option values
    /// directly to DiagnoseCommand.
    /// </summary>
    private static Command CreateDiagnoseCommand()
    {
        // Because this bool defaults to true, omitting it includes logs; turning them off needs an
        // explicit value such as "--include-logs false".
        var includeLogsOption = new Option<bool>(
            name: @"--include-logs",
            getDefaultValue: () => true,
            description: "Include recent logs as a zip attachment in the diagnostics output");
        var outputDirOption = new Option<string?>(
            name: @"--out",
            description: "Directory to write the diagnostics report (default: %APPDATA%/BelbeTo/reports)");
        var openOption = new Option<bool>(
            name: @"--open",
            description: "Open the generated diagnostics report");
        var mailtoOption = new Option<bool>(
            name: @"--mailto",
            description: "Open default mail client with subject/body prefilled (attach logs.zip manually)");

        // The four options above are the only inputs this command accepts.
        var cmd = new Command("diagnose", "Analyze recent logs and environment, summarizing with local AI");
        cmd.AddOption(includeLogsOption);
        cmd.AddOption(outputDirOption);
        cmd.AddOption(openOption);
        cmd.AddOption(mailtoOption);

        cmd.SetHandler(async context =>
        {
            var includeLogs = context.ParseResult.GetValueForOption(includeLogsOption);
            var dir = context.ParseResult.GetValueForOption(outputDirOption);
            var openAfter = context.ParseResult.GetValueForOption(openOption);
            var mailto = context.ParseResult.GetValueForOption(mailtoOption);
            // The values are passed positionally as includeLogs, dir, openAfter, mailto, so
            // reordering them here would silently swap the two booleans.
            context.ExitCode = await DiagnoseCommand.ExecuteAsync(includeLogs, dir, openAfter, mailto);
        });

        return cmd;
    }

    /// <summary>
    /// Declares the extract command: a required document path, an optional output path that is null
    /// when omitted, and a profile name defaulting to "ExtractedProfile".
    /// </summary>
    private static Command CreateExtractCommand()
    {
        var inputArgument = new Argument<string>(
            name: @"input",
            description: "Path to the Word document (.docx) to extract styles from");

        var extractCommand = new Command("extract", "Extract format profile from a Word document (no AI required)");
        extractCommand.AddArgument(inputArgument);

        var outputOption = new Option<string>(
            new[] { "--output", "-o" },
            description: "Output JSON file path (defaults to input name with .json extension)");

        var nameOption = new Option<string>(
            new[] { "--name", "-n" },
            getDefaultValue: () => "ExtractedProfile",
            description: "Format profile name");

        extractCommand.AddOption(outputOption);
        extractCommand.AddOption(nameOption);

        extractCommand.SetHandler(async context =>
        {
            var input = context.ParseResult.GetValueForArgument(inputArgument);
            var output = context.ParseResult.GetValueForOption(outputOption);
            var name = context.ParseResult.GetValueForOption(nameOption);

            // The call order is input, name, output, which differs from the order the option
            // variables are read just above.
            context.ExitCode = await ExtractCommand.ExecuteAsync(input, name, output);
        });

        return extractCommand;
    }

    /// <summary>
    /// Builds the license command as a group of three subcommands (status, activate, deactivate);
    /// the group itself gets no handler, so only its subcommands do work.
    /// </summary>
    private static Command CreateLicenseCommand()
    {
        var licenseCommand = new Command("license", "Manage license activation and status");

        var statusCommand = new Command("status", "Show current license status");
        statusCommand.SetHandler(async context =>
        {
            // Status takes no arguments; the exit code comes entirely from
            // LicenseCommand.ShowStatusAsync.
            context.ExitCode = await LicenseCommand.ShowStatusAsync();
        });
        licenseCommand.AddCommand(statusCommand);

        var activateCommand = new Command("activate", "Activate Pro license with a key");
        // The key is a required argument, so "license activate" without a key fails at parse time,
        // and the typed key is passed on unchanged.
        var keyArgument = new Argument<string>("key", "License key to activate");
        activateCommand.AddArgument(keyArgument);
        activateCommand.SetHandler(async context =>
        {
            var key = context.ParseResult.GetValueForArgument(keyArgument);
            context.ExitCode = await LicenseCommand.ActivateAsync(key);
        });
        licenseCommand.AddCommand(activateCommand);

        var deactivateCommand = new Command("deactivate", "Deactivate current Pro license");
        deactivateCommand.SetHandler(async context =>
        {
            // Deactivation takes no key; LicenseCommand.DeactivateAsync works on whatever license
            // is currently active.
            context.ExitCode = await LicenseCommand.DeactivateAsync();
        });
        licenseCommand.AddCommand(deactivateCommand);

        return licenseCommand;
    }
}
