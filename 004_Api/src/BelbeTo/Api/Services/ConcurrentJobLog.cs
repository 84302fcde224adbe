/*
 * Appends tab-separated lines (timestamp with milliseconds, level, managed thread id, message) to
 * its own per-day file, then forwards the same message to ApiAppLog and echoes it to the console.
 * A static lock serializes appends in this process, and any exception is swallowed so logging
 * never throws.
 */
using System;
using System.IO;
using System.Text;

namespace BelbeTo.Api.Services;

/// <summary>
/// File-backed diagnostics for concurrent PDF jobs. Logs to
/// <c>%LOCALAPPDATA%\BelbeToMD\logs\api-concurrent-yyyyMMdd.log</c>.
/// </summary>
public static class ConcurrentJobLog
{
    private static readonly object Gate = new();

    /// <summary>
    /// Built from the local date on every access, so each day gets its own file.
    /// </summary>
    private static string LogFilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BelbeToMD",
            "logs",
            $"api-concurrent-{DateTime.Now:yyyyMMdd}.log");

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message) => Write("ERROR", message);

    public static void Startup(string message) => Write("START", message);

    private static void Write(string level, string message)
    {
        try
        {
            var dir = Path.GetDirectoryName(LogFilePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // The thread id column lets interleaved lines from concurrent jobs be told apart.
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\t{level}\tT{Environment.CurrentManagedThreadId}\t{message}{Environment.NewLine}";
            lock (Gate)
            {
                File.AppendAllText(LogFilePath, line, Encoding.UTF8);
            }

            // ERROR and WARN keep their level; START and any other tag are forwarded as INFO.
            var appLevel = level switch
            {
                "ERROR" => "ERROR",
                "WARN" => "WARN",
                "START" => "INFO",
                _ => "INFO",
            };
            if (string.Equals(appLevel, "ERROR", StringComparison.Ordinal))
            {
                ApiAppLog.Error("BelbeTo.Api.Concurrent", message);
            }
            else if (string.Equals(appLevel, "WARN", StringComparison.Ordinal))
            {
                ApiAppLog.Warn("BelbeTo.Api.Concurrent", message);
            }
            else
            {
                ApiAppLog.Info("BelbeTo.Api.Concurrent", message);
            }

            Console.WriteLine($"[Concurrent] {level} {message}");
        }
        catch
        {
            // Logging must never break API traffic.
        }
    }
}
