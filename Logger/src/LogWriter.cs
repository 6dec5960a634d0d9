/*
 * Contract for log sinks used by Log. Implementations accept either finished text or a composite
 * format string with arguments.
 */
namespace Logger
{
    public abstract class LogWriter
    {
        public abstract void WriteLine(string subSystem, LogSeverity severity, string message);
        public abstract void WriteLine(string subSystem, LogSeverity severity, string format, params object[] args);
    }
}
