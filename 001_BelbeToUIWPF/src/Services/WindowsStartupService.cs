/*
 * Turns launching the API executable at Windows logon on or off through a value in the current
 * user's Run registry key. Enabling looks for the executable beside the application, then in two
 * build output folders, and stores its quoted path with a --hidden argument; disabling deletes the
 * value. Each method reports failure through its return value or error text instead of throwing.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;

namespace BelbeTo.UI.WPF.Services;

public static class WindowsStartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "BelbeToMD-LocalApi";

    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, false);
            var value = key?.GetValue(ValueName) as string;
            // Any non-blank value counts as enabled, even one that points at a different or
            // missing executable.
            return !string.IsNullOrWhiteSpace(value);
        }
        catch
        {
            return false;
        }
    }

    public static bool TryEnable(out string error)
    {
        error = null!;
        try
        {
            var apiPath = ResolveApiExecutablePath();
            if (string.IsNullOrWhiteSpace(apiPath) || !File.Exists(apiPath))
            {
                error = "BelbeTo.Api.exe was not found next to the application.";
                return false;
            }

            // Opens the key for writing, creating it when this user has none yet.
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true)
                ?? Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (key == null)
            {
                error = "Could not open the Windows startup registry key.";
                return false;
            }
            // The quotes keep a path containing spaces together as one argument when Windows runs
            // the command.
            key.SetValue(ValueName, $"\"{apiPath}\" --hidden");
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    public static bool TryDisable(out string error)
    {
        error = null!;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
            // Passing false means disabling still returns true when the value or the key does not
            // exist.
            key?.DeleteValue(ValueName, false);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// The success flag is discarded, so callers check error, which stays null on success.
    /// </summary>
    public static void ApplyPreference(bool startWithWindows, out string error)
    {
        if (startWithWindows)
            TryEnable(out error);
        else
            TryDisable(out error);
    }

    private static string ResolveApiExecutablePath()
    {
        var appDir = AppContext.BaseDirectory;
        var candidates = new[]
        {
            Path.Combine(appDir, "BelbeTo.Api.exe"),
            Path.GetFullPath(Path.Combine(appDir, "..", "..", "..", "..", "004_Api", "bin", "Debug", "net10.0", "BelbeTo.Api.exe")),
            Path.GetFullPath(Path.Combine(appDir, "..", "..", "..", "..", "004_Api", "bin", "Release", "net10.0", "BelbeTo.Api.exe"))
        };
        // Returns null when no candidate exists, and TryEnable checks for that.
        return candidates.FirstOrDefault(File.Exists)!;
    }
}
