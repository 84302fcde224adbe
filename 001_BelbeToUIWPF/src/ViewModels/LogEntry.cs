using System;

namespace BelbeTo.UI.WPF.ViewModels
{
    /// <summary>
    /// One line of the conversion log shown in the main window.
    /// </summary>
    public class LogEntry
    {
        public DateTime Timestamp { get; set; }
        public LogLevel Level { get; set; }
        public string Message { get; set; } = string.Empty;
    }
}
