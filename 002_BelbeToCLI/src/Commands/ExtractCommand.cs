/*
 * Extracts a formatting profile from a Word .docx file and saves it as JSON. Once the license gate
 * allows the Pro feature, it validates the input and picks an output path. OpenXmlStyleExtractor
 * then collects style facts, SimpleProfileBuilder turns them into a named profile, and that
 * profile is serialized to disk. Each failure prints to standard output and returns 1; success
 * returns 0.
 */
using BelbeTo.Core.Models.Formatting;
using BelbeTo.Core.Services.AI;
using BelbeTo.Core.Services;
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace BelbeTo.CLI.Commands;

/// <summary>
/// Command to extract formatting profiles from Word documents
/// </summary>
public static class ExtractCommand
{
    public static async Task<int> ExecuteAsync(string inputPath, string profileName, string? outputPath = null)
    {
        try
        {
            var extractLic = await Services.LicenseExecutionGate.ResolveAsync(Console.WriteLine, Console.WriteLine);
            // The license check runs before any file validation, so a non-Pro user is refused even
            // when the file is missing; Console.WriteLine is passed in for the check's output.
            if (!Services.LicenseExecutionGate.RequireProFeature(extractLic, "Format profile extraction", Console.WriteLine))
                return 1;
            // Validate input file
            if (!File.Exists(inputPath))
            {
                Console.WriteLine($"❌ Error: File not found: {inputPath}");
                return 1;
            }

            // Validate it's a .docx file
            if (!inputPath.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("❌ Error: Input must be a .docx file");
                return 1;
            }

            // Set default output path
            if (string.IsNullOrEmpty(outputPath))
            {
                // Only the file name is kept, so the default output lands in the current working
                // directory: "C:\docs\Spec.docx" becomes "Spec.json" there.
                outputPath = Path.ChangeExtension(Path.GetFileName(inputPath), ".json");
            }

            Console.WriteLine();
            Console.WriteLine("═══════════════════════════════════════════════════════");
            Console.WriteLine("  BelbeToMD - Format Profile Extraction");
            Console.WriteLine("═══════════════════════════════════════════════════════");
            Console.WriteLine();
            Console.WriteLine($"Input:   {inputPath}");
            Console.WriteLine($"Output:  {outputPath}");
            Console.WriteLine($"Profile: {profileName}");
            Console.WriteLine();

            // Step 1: Extract style facts
            Console.WriteLine("🔄 Extracting styles from document...");
            var extractor = new OpenXmlStyleExtractor();
            var styleFacts = extractor.Extract(inputPath);

            Console.WriteLine($"   Found {styleFacts.Styles.Count} styles");

            // Step 2: Build profile
            Console.WriteLine("🔄 Building format profile...");
            var profile = SimpleProfileBuilder.BuildFromStyleFacts(styleFacts, profileName);

            // Step 3: Save profile
            Console.WriteLine("💾 Saving profile...");
            // Indented camelCase JSON, so a PascalCase property such as FontSize is written as
            // "fontSize".
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
            
            var json = JsonSerializer.Serialize(profile, options);
            // An existing file at outputPath is overwritten without a prompt.
            await File.WriteAllTextAsync(outputPath, json);

            Console.WriteLine();
            Console.WriteLine($"✅ Success! Profile saved to: {outputPath}");
            Console.WriteLine();

            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine();
            Console.WriteLine($"❌ Error: {ex.Message}");
            Console.WriteLine();
            return 1;
        }
    }
}
