/*
 * Adapts the LogWriter contract to LogCatcher by turning each line into a LogEntry on the shared
 * instance.
 */
namespace Logger
{
   public class LogCatcherWriter : LogWriter
    {
        public override void WriteLine(string subSystem, LogSeverity severity, string format, params object[] args)
        {
           // The format is expanded here, so the stored message is final text.
           LogEntry entry = new LogEntry(subSystem,severity,string.Format(format,args));
           LogCatcher.Instance.AddLogMessage(entry);
        }

        public override void WriteLine(string subSystem, LogSeverity severity, string message)
        {
           LogEntry entry = new LogEntry(subSystem,severity,message);
           LogCatcher.Instance.AddLogMessage(entry);
        }
    }
}
