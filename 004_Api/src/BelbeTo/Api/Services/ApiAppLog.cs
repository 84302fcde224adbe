/*
 * Appends one pipe-separated entry per call (timestamp, level, logger, message and, when given,
 * the exception text) to a per-day file under the local application data folder, then echoes a
 * short form to the console. The five public level methods differ only in the level tag they pass
 * to the single private writer. A static lock serializes file appends within this process. Every
 * failure, from directory creation to console output, is swallowed, so logging never throws to its
 * callers.
 */
using System;
using System.IO;
using System.Text;

namespace BelbeTo.Api.Services;

/// <summary>
/// Writes API host diagnostics to the same daily log file used by BelbeToMD.exe
/// (%LOCALAPPDATA%\BelbeToMD\logs\BelbeToMD-yyyy-MM-dd.log).
/// </summary>
public static class ApiAppLog
{
    /// <summary>
    /// Shared by all callers in this process; it does not coordinate with other processes appending
    /// to the same file.
    /// </summary>
    private static readonly object Gate = new();

    public static string LogDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelbeToMD", "logs");

    /// <summary>
    /// Evaluated on every write, so entries roll over to a new file once the local date changes,
    /// e.g. a write just after midnight lands in the next day's file.
    /// </summary>
    public static string LogFilePath =>
        Path.Combine(LogDirectory, $"BelbeToMD-{DateTime.Now:yyyy-MM-dd}.log");

    public static void Debug(string logger, string message)
    {
        Write("DEBUG", logger, message, null);
    }

    public static void Info(string logger, string message)
    {
        Write("INFO", logger, message, null);
    }

    public static void Warn(string logger, string message)
    {
        Write("WARN", logger, message, null);
    }

    public static void Error(string logger, string message, Exception? exception = null)
    {
        Write("ERROR", logger, message, exception);
    }

    public static void Fatal(string logger, string message, Exception? exception = null)
    {
        Write("FATAL", logger, message, exception);
    }

    private static void Write(string level, string logger, string message, Exception? exception)
    {
        try
        {
            Directory.CreateDirectory(LogDirectory);
            // Blank or whitespace logger names fall back to a fixed default so the third field is
            // never empty.
            var safeLogger = string.IsNullOrWhiteSpace(logger) ? "BelbeTo.Api" : logger.Trim();
            var builder = new StringBuilder(256);
            builder.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffff"));
            builder.Append('|');
            builder.Append(level);
            builder.Append('|');
            builder.Append(safeLogger);
            builder.Append('|');
            builder.Append(message ?? string.Empty);
            if (exception is not null)
            {
                // The exception's full text goes on the following lines, so one entry can span
                // several lines of the file.
                builder.AppendLine();
                builder.Append(exception);
            }

            builder.AppendLine();
            lock (Gate)
            {
                File.AppendAllText(LogFilePath, builder.ToString(), Encoding.UTF8);
            }

            try
            {
                // The console line has no timestamp, and the exception goes to standard error
                // instead of standard output.
                Console.WriteLine($"[{level}] {safeLogger}: {message}");
                if (exception is not null)
                {
                    Console.Error.WriteLine(exception);
                }
            }
            catch
            {
                // Hidden-console API host has no visible console; the log file is the primary sink.
            }
        }
        catch
        {
            // Logging must never take down API startup or request handling.
        }
    }
}
