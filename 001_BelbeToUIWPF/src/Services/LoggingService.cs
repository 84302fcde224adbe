using System.IO;
using NLog;
using NLog.Targets;
using NLog.Config;

namespace BelbeTo.UI.WPF.Services;

/// <summary>
/// Central logging service providing a singleton interface for application-wide logging.
/// Uses NLog as the underlying logging framework and raises events for UI log display.
/// </summary>
public class LoggingService
{
    private static LoggingService? _instance;
    private static readonly object _lock = new();
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Event raised when a log message is received.
    /// Useful for displaying log messages in the UI (e.g., text block).
    /// </summary>
    public event EventHandler<LogMessageEventArgs>? LogMessageReceived;

    private LoggingService()
    {
        // Configure NLog
        ConfigureNLog();
    }

    /// <summary>
    /// Gets the singleton instance of the logging service.
    /// </summary>
    public static LoggingService Instance
    {
        get
        {
            if (_instance is null)
            {
                lock (_lock)
                {
                    // Double-checked creation: the outer null test skips the lock once built, and
                    // ??= inside ensures only one instance is created under contention.
                    _instance ??= new LoggingService();
                }
            }
            return _instance;
        }
    }

    /// <summary>
    /// Configures NLog to write to file only.
    /// </summary>
    private void ConfigureNLog()
    {
        // Replaces the whole NLog configuration for the process, so rules set elsewhere are
        // dropped when the instance is created.
        var config = new LoggingConfiguration();

        // File target - daily rolling, max 7 files
        string logDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BelbeToMD",
            "logs");

        Directory.CreateDirectory(logDirectory);

        FileTarget fileTarget = new FileTarget("file")
        {
            FileName = Path.Combine(logDirectory, "BelbeToMD-${shortdate}.log"),
            Layout = "${longdate}|${level:uppercase=true}|${logger}|${message}${onexception:${newline}${exception:format=tostring}}",
            ArchiveEvery = FileArchivePeriod.Day,
            ArchiveNumbering = ArchiveNumberingMode.Date,
            MaxArchiveFiles = 7,
            ConcurrentWrites = true,
            KeepFileOpen = false
        };

        config.AddTarget(fileTarget);

        // Rule: Log Debug and above
        config.AddRule(NLog.LogLevel.Debug, NLog.LogLevel.Fatal, fileTarget);

        // Apply configuration
        LogManager.Configuration = config;
    }

    /// <summary>
    /// Logs a debug message.
    /// </summary>
    /// <param name="message">The message to log.</param>
    public void Debug(string message)
    {
        _logger.Debug(message);
        // The event is raised on the caller's thread, so UI handlers must marshal themselves.
        RaiseLogEvent(message, LogSeverity.Debug);
    }

    /// <summary>
    /// Logs an informational message.
    /// </summary>
    /// <param name="message">The message to log.</param>
    public void Info(string message)
    {
        _logger.Info(message);
        RaiseLogEvent(message, LogSeverity.Info);
    }

    /// <summary>
    /// Logs a warning message.
    /// </summary>
    /// <param name="message">The message to log.</param>
    public void Warn(string message)
    {
        _logger.Warn(message);
        RaiseLogEvent(message, LogSeverity.Warning);
    }

    /// <summary>
    /// Logs an error message.
    /// </summary>
    /// <param name="message">The message to log.</param>
    /// <param name="exception">Optional exception information.</param>
    public void Error(string message, Exception? exception = null)
    {
        if (exception is not null)
        {
            _logger.Error(exception, message);
        }
        else
        {
            _logger.Error(message);
        }
        RaiseLogEvent(message, LogSeverity.Error);
    }

    /// <summary>
    /// Logs a fatal error message.
    /// </summary>
    /// <param name="message">The message to log.</param>
    /// <param name="exception">Optional exception information.</param>
    public void Fatal(string message, Exception? exception = null)
    {
        if (exception is not null)
        {
            _logger.Fatal(exception, message);
        }
        else
        {
            _logger.Fatal(message);
        }
        // Fatal has no own severity in the UI event and is shown as Error; only the file keeps the
        // Fatal level.
        RaiseLogEvent(message, LogSeverity.Error);
    }

    /// <summary>
    /// Gets the current log directory path.
    /// </summary>
    /// <returns>The path to the log directory.</returns>
    public string GetLogDirectory()
    {
        // Must match the path built in ConfigureNLog, because it is not read back from the NLog
        // target.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BelbeToMD",
            "logs");
    }

    /// <summary>
    /// Raises the LogMessageReceived event.
    /// </summary>
    private void RaiseLogEvent(string message, LogSeverity severity)
    {
        LogMessageReceived?.Invoke(this, new LogMessageEventArgs
        {
            Message = message,
            Severity = severity,
            Timestamp = DateTime.Now
        });
    }
}

/// <summary>
/// Event arguments for log messages.
/// </summary>
public class LogMessageEventArgs : EventArgs
{
    /// <summary>
    /// Gets or sets the log message.
    /// </summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the log severity.
    /// </summary>
    public LogSeverity Severity { get; set; }

    /// <summary>
    /// Gets or sets the timestamp.
    /// </summary>
    public DateTime Timestamp { get; set; }
}
