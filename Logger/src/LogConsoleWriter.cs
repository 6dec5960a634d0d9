/*
 * LogWriter that prints to standard output. Subsystem and severity are ignored, so only the
 * message text appears.
 */
using System;

namespace Logger
{
   public class LogConsoleWriter : LogWriter
    {
        public override void WriteLine(string subSystem, LogSeverity severity, string format, params object[] args)
        {
            Console.WriteLine(format,args);
        }

        public override void WriteLine(string subSystem, LogSeverity severity, string message)
        {
            Console.WriteLine(message);
        }
    }
}
