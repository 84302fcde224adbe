/*
 * Hides this process's console window through Windows API calls when one exists, and does nothing
 * when there is none or the calls fail.
 */
using System;
using System.Runtime.InteropServices;

internal static class NativeConsole
{
    private const int SW_HIDE = 0;

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetConsoleWindow();

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    public static void HideIfPresent()
    {
        try
        {
            var console = GetConsoleWindow();
            // A zero handle means no console window is attached.
            if (console != IntPtr.Zero)
            {
                ShowWindow(console, SW_HIDE);
            }
        }
        catch
        {
            // Non-Windows hosts have no console window to hide.
        }
    }
}
