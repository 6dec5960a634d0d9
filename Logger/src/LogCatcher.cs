/*
 * Keeps an in-memory ring of the most recent log entries and pushes each new entry to at most one
 * subscriber. Attach first replays the stored history to the new subscriber, then makes it the
 * current one.
 */
using System.Collections.Generic;

namespace Logger
{
    public delegate void NewLogMessageEventDelegate(LogEntry entry);

    public class LogCatcher
    {
        /// <summary>
        /// When the 1001st entry is added, the oldest entry is removed, so at most 1000 entries are
        /// stored.
        /// </summary>
        private const int MaxLogsCount = 1000;

        #region Fields

        private static LogCatcher __Instance;

        private NewLogMessageEventDelegate __OnNewMessage;
        private List<LogEntry> __LogsCollection;

        #endregion

        #region Properties

        /// <summary>
        /// Lazily created shared instance used by LogCatcherWriter. The public constructor still
        /// allows separate instances that do not share its history.
        /// </summary>
        public static LogCatcher Instance
        {
            get
            {
                if ( __Instance == null )
                {
                    __Instance = new LogCatcher();
                }
                return __Instance;
            }
        }
        #endregion

        #region Constructor

        public LogCatcher()
        {
            __LogsCollection = new List<LogEntry>();
        }

        #endregion

        #region Public methods

        public void AddLogMessage(LogEntry entry)
        {
            // The handler is read before storing the entry. A handler set during this call does
            // not receive this entry.
            var handler = __OnNewMessage;

            __LogsCollection.Add(entry);
            if ( __LogsCollection.Count > MaxLogsCount )
            {
                __LogsCollection.RemoveAt(0);
            }

            if ( handler != null )
            {
                handler(entry);
            }
        }

        /// <summary>
        /// Replaces any previous handler rather than adding to it. Stored entries are replayed
        /// oldest first before new entries start arriving.
        /// </summary>
        public void Attach(NewLogMessageEventDelegate handler)
        {
            for ( var i = 0; i < __LogsCollection.Count; i++ )
            {
                handler( __LogsCollection[i] );
            }

            __OnNewMessage = handler;
        }

        public void Detach()
        {
            __OnNewMessage = null;
        }

        #endregion

    }
}
