/*
 * Starts the built CLI as a separate dotnet process with --help from the temp folder and checks
 * its stdout. It expects the startup banner and the GPU detection block with CUDA unavailable and
 * the CPU backend recommended. It also expects a usage line for each of the six commands.
 */
using System.Diagnostics;
using Xunit;

namespace BelbeTo.Tests;

public class StartupTests
{
    [Fact]
    public void Help_PrintsGpuDetectionAndAllCommands()
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = Path.GetTempPath() };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BelbeToMD-cli.dll"));
        psi.ArgumentList.Add("--help");
        using var process = Process.Start(psi)!;
        // Stdout is read to the end before waiting for exit, so a full pipe cannot stall the child
        // process.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        Assert.Equal(0, process.ExitCode);
        Assert.Matches(@"CLI \S+ starting[\s\S]*GPU Detection Results[\s\S]*(No GPUs detected|Detected \d+ GPU)[\s\S]*CUDA \(NVIDIA\)  : ✗ Not available[\s\S]*Recommended Backend: CPU\s+AI Diagram Generation: CPU-Only Mode", output);
        foreach (var command in new[] { "convert <input>", "batch <config>", "train <input>", "extract <input>", "diagnose", "license" })
            Assert.Matches(@"(?m)^\s+" + System.Text.RegularExpressions.Regex.Escape(command) + @"\s+\S", output);
    }
}
