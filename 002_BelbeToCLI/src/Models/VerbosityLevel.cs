namespace BelbeTo.CLI.Models;

/// <summary>
/// Quiet hides every banner and progress line; errors still print.
/// </summary>
public enum VerbosityLevel
{
    Quiet,    // No output except errors
    Normal,   // Essential progress information
    Verbose   // Detailed debugging output
}
