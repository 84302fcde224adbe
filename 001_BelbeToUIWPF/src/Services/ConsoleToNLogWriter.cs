/*
 * Mirrors console text into the logging service and passes it on to an optional forward writer.
 * Only WriteLine calls are logged, and a line containing "[ERROR]" or "Exception:" goes to the
 * error level.
 */
using System.IO;
using System.Text;

namespace BelbeTo.UI.WPF.Services;

// Routes Console.Out → NLog file while preserving original console/stdout.
public sealed class ConsoleToNLogWriter : TextWriter
{
    private readonly LoggingService _logger;
    private readonly TextWriter? _forward;

    public ConsoleToNLogWriter(LoggingService logger, TextWriter? forward = null)
    {
        _logger = logger;
        _forward = forward;
    }

    public override Encoding Encoding => Encoding.UTF8;

    public override void WriteLine(string? value)
    {
        // Null or empty lines are still forwarded, but they are not logged.
        if (!string.IsNullOrEmpty(value))
        {
            if (value.Contains("[ERROR]") || value.Contains("Exception:"))
                _logger.Error(value, null);
            else
                _logger.Info(value);
        }
        _forward?.WriteLine(value);
    }

    public override void Write(char value) => _forward?.Write(value);
    public override void Write(string? value) => _forward?.Write(value);
}
