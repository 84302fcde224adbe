using System;
using System.Collections.Generic;

namespace BelbeTo.Core.Models.Formatting;

/// <summary>
/// Represents the result of validation operations.
/// </summary>
public class ValidationResult
{
    /// <summary>
    /// Gets a value indicating whether the validation passed.
    /// </summary>
    public bool IsValid => Errors.Count == 0;

    /// <summary>
    /// Gets or sets the validation errors.
    /// </summary>
    public List<string> Errors { get; set; } = new();

    /// <summary>
    /// Gets or sets the validation warnings.
    /// </summary>
    public List<string> Warnings { get; set; } = new();

    /// <summary>
    /// Gets or sets the validation info messages.
    /// </summary>
    public List<string> Info { get; set; } = new();

    /// <summary>
    /// Adds an error to the validation result.
    /// </summary>
    /// <param name="message">The error message.</param>
    public void AddError(string message)
    {
        // Null, empty or whitespace-only messages are dropped, so they never make IsValid false.
        if (!string.IsNullOrWhiteSpace(message))
        {
            Errors.Add(message);
        }
    }

    /// <summary>
    /// Adds a warning to the validation result.
    /// </summary>
    /// <param name="message">The warning message.</param>
    public void AddWarning(string message)
    {
        if (!string.IsNullOrWhiteSpace(message))
        {
            Warnings.Add(message);
        }
    }

    /// <summary>
    /// Adds an info message to the validation result.
    /// </summary>
    /// <param name="message">The info message.</param>
    public void AddInfo(string message)
    {
        if (!string.IsNullOrWhiteSpace(message))
        {
            Info.Add(message);
        }
    }

    /// <summary>
    /// Adds multiple errors to the validation result.
    /// </summary>
    /// <param name="messages">The error messages.</param>
    public void AddErrors(IEnumerable<string> messages)
    {
        // Each message goes through AddError, so blanks in the sequence are skipped; a null
        // sequence throws.
        foreach (var message in messages)
        {
            AddError(message);
        }
    }

    /// <summary>
    /// Adds multiple warnings to the validation result.
    /// </summary>
    /// <param name="messages">The warning messages.</param>
    public void AddWarnings(IEnumerable<string> messages)
    {
        foreach (var message in messages)
        {
            AddWarning(message);
        }
    }

    /// <summary>
    /// Merges another validation result into this one.
    /// </summary>
    /// <param name="other">The validation result to merge.</param>
    public void Merge(ValidationResult other)
    {
        // A null result merges as nothing.
        if (other == null)
            return;

        // Merge copies lists directly without the blank filter, so it keeps duplicates and any
        // blank entries already in the other result.
        Errors.AddRange(other.Errors);
        Warnings.AddRange(other.Warnings);
        Info.AddRange(other.Info);
    }

    /// <summary>
    /// Gets a summary message describing the validation result.
    /// </summary>
    /// <returns>A summary message.</returns>
    public string GetSummary()
    {
        var parts = new List<string>();

        // Example: 2 errors and 1 info message give "2 error(s), 1 info message(s)".
        if (Errors.Count > 0)
            parts.Add($"{Errors.Count} error(s)");

        if (Warnings.Count > 0)
            parts.Add($"{Warnings.Count} warning(s)");

        if (Info.Count > 0)
            parts.Add($"{Info.Count} info message(s)");

        // Only reached when all three lists are empty; info messages alone still produce a count,
        // not this text.
        if (parts.Count == 0)
            return "Validation passed";

        return string.Join(", ", parts);
    }

    /// <summary>
    /// Gets formatted validation messages.
    /// </summary>
    /// <returns>Formatted messages for display.</returns>
    public string GetFormattedMessages()
    {
        var lines = new List<string>();

        if (Errors.Count > 0)
        {
            lines.Add("Errors:");
            foreach (var error in Errors)
            {
                lines.Add($"  - {error}");
            }
        }

        if (Warnings.Count > 0)
        {
            // A blank separator line is added only between sections, never before the first one.
            if (lines.Count > 0) lines.Add("");
            lines.Add("Warnings:");
            foreach (var warning in Warnings)
            {
                lines.Add($"  - {warning}");
            }
        }

        if (Info.Count > 0)
        {
            if (lines.Count > 0) lines.Add("");
            lines.Add("Information:");
            foreach (var info in Info)
            {
                lines.Add($"  - {info}");
            }
        }

        // Returns an empty string when there are no messages at all.
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Creates a successful validation result.
    /// </summary>
    /// <returns>A successful result.</returns>
    public static ValidationResult Success()
    {
        return new ValidationResult();
    }

    /// <summary>
    /// Creates a failed validation result with an error message.
    /// </summary>
    /// <param name="error">The error message.</param>
    /// <returns>A failed result.</returns>
    public static ValidationResult Failure(string error)
    {
        var result = new ValidationResult();
        // A blank error is dropped by AddError, so Failure with a blank message yields a result
        // whose IsValid is true.
        result.AddError(error);
        return result;
    }

    /// <summary>
    /// Creates a result with warnings.
    /// </summary>
    /// <param name="warnings">The warning messages.</param>
    /// <returns>A result with warnings.</returns>
    public static ValidationResult WithWarnings(params string[] warnings)
    {
        var result = new ValidationResult();
        // Blank warnings are skipped; warnings never affect IsValid.
        result.AddWarnings(warnings);
        return result;
    }
}
