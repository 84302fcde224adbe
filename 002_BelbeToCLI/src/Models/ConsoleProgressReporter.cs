/*
 * Writes console output filtered by verbosity and renders integer percentages either as a text bar
 * or as plain lines. Report is the IProgress<int> entry point, while commands call the Write
 * methods directly. Quiet suppresses everything except errors, which go to standard error in red.
 */
using System;

namespace BelbeTo.CLI.Models;

/// <summary>
/// Console-based progress reporter with verbosity control
/// </summary>
public class ConsoleProgressReporter : IProgress<int>
{
    private readonly VerbosityLevel _verbosity;
    /// <summary>
    /// Starts at -1 so the first reported value, even 0, is never treated as a repeat.
    /// </summary>
    private int _lastProgress = -1;
    private readonly object _lock = new();

    public ConsoleProgressReporter(VerbosityLevel verbosity)
    {
        _verbosity = verbosity;
    }

    public void Report(int value)
    {
        if (_verbosity == VerbosityLevel.Quiet)
            return;

        // The lock covers the repeat check, the stored value and the console write, so concurrent
        // reports cannot interleave partial bars.
        lock (_lock)
        {
            // Skip repeated values to avoid spam
            if (value == _lastProgress)
                return;

            _lastProgress = value;

            if (_verbosity == VerbosityLevel.Verbose)
            {
                Console.WriteLine($"Progress: {value}%");
            }
            else
            {
                // Normal verbosity - progress bar
                DrawProgressBar(value);
            }
        }
    }

    private void DrawProgressBar(int percentage)
    {
        var barWidth = 40;
        // E.g. 37% gives (int)(0.37 × 40) = 14 filled cells and 26 empty ones, because the cast
        // truncates.
        var filled = (int)((percentage / 100.0) * barWidth);
        
        // Clear line and redraw
        Console.Write("\r[");
        // The carriage return written just before moves back to the start of the line, so each bar
        // overwrites the previous one.
        Console.Write(new string('█', filled));
        Console.Write(new string('░', barWidth - filled));
        Console.Write($"] {percentage}%");
        
        // The bar stays on one line until 100% or more, when a newline lets later output start
        // cleanly.
        if (percentage >= 100)
        {
            Console.WriteLine(); // New line when complete
        }
    }

    public void WriteInfo(string message)
    {
        if (_verbosity == VerbosityLevel.Quiet)
            return;

        Console.WriteLine(message);
    }

    public void WriteVerbose(string message)
    {
        if (_verbosity != VerbosityLevel.Verbose)
            return;

        Console.WriteLine($"[VERBOSE] {message}");
    }

    public void WriteError(string message)
    {
        // Errors ignore verbosity and go to standard error; the previous color is restored
        // afterwards.
        var originalColor = Console.ForegroundColor;
        Console.ForegroundColor = ConsoleColor.Red;
        Console.Error.WriteLine($"ERROR: {message}");
        Console.ForegroundColor = originalColor;
    }

    public void WriteSuccess(string message)
    {
        if (_verbosity == VerbosityLevel.Quiet)
            return;

        var originalColor = Console.ForegroundColor;
        Console.ForegroundColor = ConsoleColor.Green;
        Console.WriteLine($"✓ {message}");
        Console.ForegroundColor = originalColor;
    }

    public void WriteWarning(string message)
    {
        if (_verbosity == VerbosityLevel.Quiet)
            return;

        var originalColor = Console.ForegroundColor;
        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.WriteLine($"⚠ {message}");
        Console.ForegroundColor = originalColor;
    }
}
