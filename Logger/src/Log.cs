/*
 * Static entry point that forwards log lines to one LogWriter chosen by Init. Until a non-null
 * writer is set, WriteLine drops every call silently.
 */
namespace Logger
{
    public static class Log
    {
        #region Fields

        private static LogWriter __LogWriter;

        #endregion

        #region Constructor

        static Log()
        {
            
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Replaces any earlier writer. Passing null turns logging off again.
        /// </summary>
        public static void Init(LogWriter writer)
        {
            __LogWriter = writer;
        }

        public static void WriteLine(string subSystem, LogSeverity severity, string format, params object[] args)
        {
            if ( __LogWriter != null )
            {
                __LogWriter.WriteLine(subSystem, severity, format, args);
            }
        }


        #endregion

        #region Properties

        /// <summary>
        /// True once a non-null writer has been set by Init.
        /// </summary>
        public static bool IsAvailable
        {
            get { return __LogWriter != null; }
        }
        #endregion
    }
}
