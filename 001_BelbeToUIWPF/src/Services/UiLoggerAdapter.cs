/*
 * Forwards each of the four ILogger calls unchanged to the wrapped LoggingService, so code written
 * against ILogger logs through the UI's logging.
 */
using BelbeTo.Core.Services;
using System;

namespace BelbeTo.UI.WPF.Services
{
    /// <summary>
    /// Adapter to connect BelbeTo.Core ILogger to UI LoggingService
    /// </summary>
    public class UiLoggerAdapter : ILogger
    {
        private readonly LoggingService _loggingService;

        /// <summary>
        /// The service is not null-checked here, so a null argument fails on the first log call.
        /// </summary>
        public UiLoggerAdapter(LoggingService loggingService)
        {
            _loggingService = loggingService;
        }

        public void Debug(string message)
        {
            _loggingService.Debug(message);
        }

        public void Info(string message)
        {
            _loggingService.Info(message);
        }

        public void Warn(string message)
        {
            _loggingService.Warn(message);
        }

        public void Error(string message, Exception? exception = null)
        {
            _loggingService.Error(message, exception);
        }
    }
}
