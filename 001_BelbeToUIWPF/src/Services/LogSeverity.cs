/*
 * Four log severities, numbered from Debug (0) to Error (3) in declaration order.
 */
namespace BelbeTo.UI.WPF.Services
{
    public enum LogSeverity
    {
        Debug,
        Info,
        Warning,
        Error
    }
}
