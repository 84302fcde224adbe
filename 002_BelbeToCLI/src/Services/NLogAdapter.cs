/*
 * Lets Core services log through the CLI's NLog setup by forwarding each ILogger call unchanged to
 * the supplied LoggingService; the service's Fatal level is not exposed through this adapter.
 */
using System;
using BelbeTo.Core.Services;

namespace BelbeTo.CLI.Services;

/// <summary>
/// Adapter to bridge BelbeToMD-cli LoggingService to BelbeTo.Core ILogger interface
/// </summary>
public class NLogAdapter : ILogger
{
    private readonly LoggingService _loggingService;

    public NLogAdapter(LoggingService loggingService)
    {
        _loggingService = loggingService;
    }

    public void Debug(string message) => _loggingService.Debug(message);
    public void Info(string message) => _loggingService.Info(message);
    public void Warn(string message) => _loggingService.Warn(message);
    public void Error(string message, Exception? exception = null) => _loggingService.Error(message, exception);
}
