/*
 * Runs the profile-training command: it checks the license for a Pro feature, gathers and
 * validates one or more .docx inputs, extracts a format profile from them (blending when several
 * are given), saves it to the profile store and can also write a JSON copy, then prints a summary.
 * Control runs top to bottom and returns 1 at the first failed check, so training never starts
 * before the license and every input have passed. Progress and summary output is skipped when
 * verbosity is Quiet, while the command's own errors go through WriteError.
 */
using BelbeTo.CLI.Models;
using BelbeTo.CLI.Services;
using BelbeTo.Core.Services;
using System.Text.Json;

namespace BelbeTo.CLI.Commands;

public static class TrainCommand
{
    /// <summary>
    /// Returns a process exit code. It is 0 only after a successful save, and 1 on a license
    /// refusal, a missing or invalid input, failed training, a failed save, or any exception caught
    /// by the outer handler.
    /// </summary>
    public static async Task<int> ExecuteAsync(TrainOptions options)
    {
        // Read before the try so the catch block can use it to decide whether to print the stack
        // trace.
        var verbosity = options.Verbosity;

        try
        {
            // The gate gets Console.WriteLine as both output callbacks and no verbosity, so any
            // messages it produces reach the console even in Quiet mode.
            var licenseState = await LicenseExecutionGate.ResolveAsync(
                Console.WriteLine,
                Console.WriteLine);
            // Refusals are reported through WriteError in the same red style as other errors, and
            // a false result ends the command with exit code 1.
            if (!LicenseExecutionGate.RequireProFeature(licenseState, "Document style training", WriteError))
            {
                return 1;
            }

            var inputFiles = new List<string>();
            // The multi-input list takes precedence, so --input is ignored whenever --inputs has
            // any entry. For example, --input a.docx --inputs b.docx c.docx trains from b and c
            // only, in blend mode.
            bool isMulti = options.InputPaths.Any();
            
            if (isMulti)
            {
                inputFiles.AddRange(options.InputPaths);
            }
            else if (!string.IsNullOrEmpty(options.InputPath))
            {
                inputFiles.Add(options.InputPath);
            }
            else
            {
                WriteError("No input files specified. Use --input or --inputs.");
                return 1;
            }
            
            // Validate input files
            foreach (var input in inputFiles)
            {
                // Validation stops at the first bad file, so with several inputs only the first
                // problem is reported.
                if (!File.Exists(input))
                {
                    WriteError($"Input file not found: {input}");
                    return 1;
                }

                // Only the extension is checked, and case is ignored, so Report.DOCX passes; the
                // file's content is not inspected here.
                if (!input.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
                {
                    WriteError($"Input file must be a .docx Word document: {input}");
                    return 1;
                }
            }

            // Determine output path
            var outputPath = options.OutputPath ?? Path.ChangeExtension(Path.GetFileName(inputFiles[0]), ".json")!;
            // Without --output the name comes from the first input's file name alone, so
            // C:\docs\Report.docx gives Report.json, relative to the current directory. A name
            // lacking .json gets it appended: profile becomes profile.json and style.txt becomes
            // style.txt.json.
            if (!outputPath.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                outputPath += ".json";
            }

            // Display banner
            if (verbosity != VerbosityLevel.Quiet)
            {
                Console.WriteLine();
                Console.WriteLine("╔════════════════════════════════════════════════════════════╗");
                Console.WriteLine("║          BelbeToMD - Format Profile Training           ║");
                Console.WriteLine("╚════════════════════════════════════════════════════════════╝");
                Console.WriteLine();
                if (isMulti)
                {
                    Console.WriteLine($"Mode:         Multi-document style training");
                    Console.WriteLine($"Inputs:       {inputFiles.Count} documents");
                    foreach (var input in inputFiles)
                    {
                        Console.WriteLine($"              - {Path.GetFileName(input)}");
                    }
                }
                else
                {
                    Console.WriteLine($"Input:        {inputFiles[0]}");
                }
                Console.WriteLine($"Output:       {outputPath}");
                Console.WriteLine($"Profile Name: {options.ProfileName}");
                Console.WriteLine($"Method:       Deterministic style extract/blend");
                Console.WriteLine();
            }

            if (verbosity != VerbosityLevel.Quiet)
            {
                Console.WriteLine("Privacy: Local processing only - documents stay on this machine");
                Console.WriteLine();
            }

            // Train the profile
            var trainingService = new AiFormatTrainingService();

            if (verbosity != VerbosityLevel.Quiet)
            {
                Console.WriteLine(isMulti ? $"Extracting and blending styles from {inputFiles.Count} documents..." : "Extracting styles from document...");
            }

            // The stopwatch wraps only extraction and blending, not the license check or the save,
            // so Processing Time reports training alone.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            
            // Both branches pass CancellationToken.None, so training cannot be cancelled from
            // here; CaptureBranding is forwarded unchanged.
            BelbeTo.Core.Models.AI.FormatProfileResult profileResult;
            if (isMulti)
            {
                profileResult = await trainingService.TrainFromMultipleDocumentsAsync(
                    inputFiles,
                    options.ProfileName,
                    CancellationToken.None,
                    options.CaptureBranding);
            }
            else
            {
                profileResult = await trainingService.TrainFromDocumentAsync(
                    inputFiles[0],
                    options.ProfileName,
                    CancellationToken.None,
                    options.CaptureBranding);
            }
            
            stopwatch.Stop();

            // A failed result becomes exit code 1 before anything is saved, so warnings are
            // printed only for successful results and only outside Quiet mode.
            if (!profileResult.Success)
            {
                WriteError($"Training failed: {profileResult.ErrorMessage}");
                return 1;
            }

            // Show warnings
            if (verbosity != VerbosityLevel.Quiet)
            {
                foreach (var warning in profileResult.Warnings)
                {
                    Console.WriteLine($"Warning: {warning}");
                }
            }

            // Save the profile
            if (verbosity != VerbosityLevel.Quiet)
            {
                Console.WriteLine("💾 Saving format profile...");
            }

            var profileService = new FormatProfileService();
            ProfileSaveLocation location;
            try
            {
                // Saving with overwrite: true replaces any existing profile of the same name. The
                // returned location is used later to build the displayed path and to choose the
                // local-fallback note.
                location = profileService.SaveProfile(profileResult.Profile, profileResult.BrandingTemplateBytes, overwrite: true);

                // The JSON copy is written only when --output was given explicitly. Both writes
                // share one try, so a failure in either gives exit code 1, even if the store save
                // had already completed.
                if (!string.IsNullOrEmpty(options.OutputPath))
                {
                    var json = JsonSerializer.Serialize(profileResult.Profile, new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
                    File.WriteAllText(outputPath, json);
                }
            }
            catch (Exception ex)
            {
                WriteError($"Failed to save profile: {ex.Message}");
                return 1;
            }

            // Display success summary
            if (verbosity != VerbosityLevel.Quiet)
            {
                Console.WriteLine();
                Console.WriteLine("╔════════════════════════════════════════════════════════════╗");
                Console.WriteLine("║                  ✅ Training Complete!                     ║");
                Console.WriteLine("╚════════════════════════════════════════════════════════════╝");
                Console.WriteLine();
                Console.WriteLine($"Profile Name:    {options.ProfileName}");
                Console.WriteLine($"Saved Location:  {profileService.ResolveSavedPath(options.ProfileName, location)}");
                if (location == ProfileSaveLocation.UserLocal)
                {
                    Console.WriteLine("Note:            Enterprise shared style library is configured but was not writable; saved locally instead.");
                }
                Console.WriteLine($"Processing Time: {stopwatch.Elapsed.TotalSeconds:F1}s");
                Console.WriteLine($"Method Used:     {profileResult.ExtractorUsed ?? "style-extract"}");
                
                // Only the flags that are set are joined. Both true gives "Cover page +
                // Headers/Footers", only headers gives "Headers/Footers", and a null profile or
                // branding, or neither flag set, gives "None captured".
                var brandingSummary = profileResult.Profile?.Branding != null && 
                    (profileResult.Profile.Branding.HasCoverPage || profileResult.Profile.Branding.HasHeadersFooters)
                    ? string.Join(" + ", new[] { 
                        profileResult.Profile.Branding.HasCoverPage ? "Cover page" : null, 
                        profileResult.Profile.Branding.HasHeadersFooters ? "Headers/Footers" : null 
                    }.Where(part => part != null))
                    : "None captured";
                Console.WriteLine($"Branding:        {brandingSummary}");
                Console.WriteLine();

                // Counts are shown only at Verbose, and the Profile null check comes before
                // ParagraphStyles and DiagramStyles are dereferenced.
                if (verbosity == VerbosityLevel.Verbose && profileResult.Profile != null)
                {
                    Console.WriteLine("📈 Profile Summary:");
                    Console.WriteLine($"   Paragraph Styles: {profileResult.Profile.ParagraphStyles.Count}");
                    Console.WriteLine($"   Inline Styles:    Configured");
                    Console.WriteLine($"   Diagram Styles:   {profileResult.Profile.DiagramStyles.Styles.Count}");
                    Console.WriteLine($"   Table Style:      Configured");
                    Console.WriteLine($"   List Style:       Configured");
                    Console.WriteLine();
                }

                Console.WriteLine("You can now use this profile with:");
                Console.WriteLine($"  BelbeTo convert input.md --format {options.ProfileName}");
                Console.WriteLine();
            }

            return 0;
        }
        catch (Exception ex)
        {
            // Any exception not handled above ends here, including ones thrown by the license gate
            // or the training service. The message is always shown, and the stack trace only at
            // Verbose.
            WriteError($"Unexpected error: {ex.Message}");
            if (verbosity == VerbosityLevel.Verbose)
            {
                Console.WriteLine();
                Console.WriteLine("Stack trace:");
                Console.WriteLine(ex.StackTrace);
            }
            return 1;
        }
    }

    /// <summary>
    /// Prints in red with a fixed prefix, then restores the previous foreground color so later
    /// output is not left red. No verbosity check applies, so errors still appear in Quiet mode.
    /// </summary>
    private static void WriteError(string message)
    {
        var originalColor = Console.ForegroundColor;
        Console.ForegroundColor = ConsoleColor.Red;
        Console.WriteLine($"❌ ERROR: {message}");
        Console.ForegroundColor = originalColor;
    }
}
