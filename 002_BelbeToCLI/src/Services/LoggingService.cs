using NLog;
using NLog.Config;
using NLog.Targets;
using System;
using System.IO;

namespace BelbeTo.CLI.Services;

/// <summary>
/// Centralized logging service using NLog
/// </summary>
public class LoggingService
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    private static LoggingService? _instance;
    private static readonly object _lock = new();

    /// <summary>
    /// Singleton instance
    /// </summary>
    public static LoggingService Instance
    {
        get
        {
            // Double-checked locking: the unlocked test avoids taking the lock once the instance
            // exists, and the null-coalescing assignment inside the lock makes sure only one
            // instance is built.
            if (_instance == null)
            {
                lock (_lock)
                {
                    _instance ??= new LoggingService();
                }
            }
            return _instance;
        }
    }

    private LoggingService()
    {
        // Creating the instance replaces the global NLog configuration, so any configuration set
        // earlier is overwritten.
        ConfigureNLog();
    }

    private void ConfigureNLog()
    {
        var config = new LoggingConfiguration();

        // Get log directory
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var logDir = Path.Combine(appData, "BelbeToMD", "logs");
        // The folder must exist before NLog writes; CreateDirectory does nothing if it is already
        // there.
        Directory.CreateDirectory(logDir);

        // File target with daily file naming
        var fileTarget = new FileTarget("file")
        {
            FileName = Path.Combine(logDir, "BelbeToMD-cli-${shortdate}.log"),
            Layout = "${longdate}|${level:uppercase=true}|${logger}|${message}${onexception:${newline}${exception:format=tostring}}",
            ArchiveEvery = FileArchivePeriod.Day,
            ArchiveNumbering = ArchiveNumberingMode.Date,
            MaxArchiveFiles = 7,
            ConcurrentWrites = true,
            KeepFileOpen = false
        };

        config.AddTarget(fileTarget);
        // The file gets Debug and above while the console only gets Info and above, so debug
        // detail appears only in the log file.
        config.AddRule(LogLevel.Debug, LogLevel.Fatal, fileTarget);

        // Console target for informational messages and above
        var consoleTarget = new ConsoleTarget("console")
        {
            Layout = "${time}|${level:uppercase=true}|${message}"
        };

        config.AddTarget(consoleTarget);
        config.AddRule(LogLevel.Info, LogLevel.Fatal, consoleTarget);

        // Assigning the configuration activates both targets for every NLog logger in the process,
        // not just this class.
        LogManager.Configuration = config;
    }

    /// <summary>
    /// Log a debug message
    /// </summary>
    public void Debug(string message) => _logger.Debug(message);

    /// <summary>
    /// Log an informational message
    /// </summary>
    public void Info(string message) => _logger.Info(message);

    /// <summary>
    /// Log a warning message
    /// </summary>
    public void Warn(string message) => _logger.Warn(message);

    /// <summary>
    /// Log an error message
    /// </summary>
    public void Error(string message, Exception? exception = null)
    {
        // Passing the exception separately lets the layout's onexception part append the full
        // exception text.
        if (exception != null)
        {
            _logger.Error(exception, message);
        }
        else
        {
            _logger.Error(message);
        }
    }

    /// <summary>
    /// Log a fatal error
    /// </summary>
    public void Fatal(string message, Exception? exception = null)
    {
        if (exception != null)
        {
            _logger.Fatal(exception, message);
        }
        else
        {
            _logger.Fatal(message);
        }
    }

    /// <summary>
    /// Get log directory path
    /// </summary>
    public string GetLogDirectory()
    {
        // Must match the folder built in ConfigureNLog or callers will look in the wrong place for
        // logs.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(appData, "BelbeToMD", "logs");
    }
}
