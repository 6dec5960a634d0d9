/*
 * Routes System.Diagnostics.Trace output to a text file.
 */
using System.Diagnostics;

namespace Logger
{
    public static class TraceLog
    {
        #region Public methods

        /// <summary>
        /// Each call adds another listener, so repeated calls write the same trace to several
        /// files. AutoFlush pushes each write to disk immediately.
        /// </summary>
        public static void Init(string logFileName)
        {
            Trace.Listeners.Add(new TextWriterTraceListener(logFileName));
            Trace.AutoFlush = true;
        }

        #endregion
    }
}
