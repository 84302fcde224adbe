namespace BelbeTo.Core.Services;

/// <summary>
/// Logging interface that Core writes through; each host plugs in its own adapter.
/// </summary>
public interface ILogger
{
    void Debug(string message);
    void Info(string message);
    void Warn(string message);
    void Error(string message, Exception? exception = null);
}

/// <summary>
/// Holds the logger Core uses. Hosts set <see cref="Instance"/> at start-up; until then log calls are dropped.
/// </summary>
public static class LoggerFactory
{
    public static ILogger Instance { get; set; } = new NullLogger();

    private sealed class NullLogger : ILogger
    {
        public void Debug(string message) { }
        public void Info(string message) { }
        public void Warn(string message) { }
        public void Error(string message, Exception? exception = null) { }
    }
}
