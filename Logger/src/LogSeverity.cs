/*
 * Severity levels in increasing order. Their underlying values are 0, 1 and 2.
 */
namespace Logger
{
    public enum LogSeverity
    {
        Message,
        Warning,
        Error
    }
}
