/*
 * Writes timestamped lines to a per-process log file in a folder under the system temp directory.
 * The static constructor picks the file once, when the type is first used: names carry the day, a
 * part index and the process name. Indexes are tried from 0 upward, and the first index whose file
 * is missing or at most MAX_FILE_LENGTH bytes is chosen. Every write goes through Write(string),
 * which appends one line and swallows IOException. Exceptions are logged once per distinct
 * message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Logger
{
    public static class FileLogger
    {
        #region Private methods
        /// <summary>
        /// Size limit in bytes. It is checked only when the file is chosen, so the chosen file can
        /// grow past it while the process runs.
        /// </summary>
        private const int MAX_FILE_LENGTH = 200000;
        public const string LOGS_FOLDER = "TorvirixLogs";

        /// <summary>
        /// Full path of the logs folder, set once by the static constructor.
        /// </summary>
        private static readonly string __LogsFolder;
        private static readonly string __CurrentLogFileName;
        /// <summary>
        /// Messages of exceptions already logged by Write(Exception). Entries are never removed.
        /// </summary>
        private static readonly List<string> __LoggedExceptions = new List<string>();

        static FileLogger()
        {
            __LogsFolder = Path.Combine( Path.GetTempPath(), LOGS_FOLDER );
            if ( !Directory.Exists( __LogsFolder ) )
            {
                Directory.CreateDirectory( __LogsFolder );
            }

            // The loop has no bound and ends only at a break. For example, if part 0 is 250000
            // bytes and part 1 does not exist, part 1 is created empty and chosen.
            for(int i = 0; ; i++)
            {
                __CurrentLogFileName = CreateLogFileName( i );
                string logFilePath = CurrentLogFileName;
                if(!File.Exists(logFilePath))
                {
                    StreamWriter writer;
                    writer = File.CreateText( logFilePath );
                    writer.Close();
                    writer.Dispose();
                    break;
                }

                // The whole file is read only to learn its length.
                var logFileBytes = File.ReadAllBytes(logFilePath);
                if(logFileBytes.Length <= MAX_FILE_LENGTH)
                {
                    break;
                }
            }
        }

        private static string CreateLogFileName(int partIndex)
        {
            // For example, part 2 of a process named "app" gives "yy-MM-dd 2 app.log", with the
            // date filled in from today. The date is fixed when the type initializes, so a process
            // running past midnight keeps writing to the earlier day's file.
            return DateTime.Today.ToString("yy-MM-dd") + " " + partIndex + " " + Process.GetCurrentProcess().ProcessName + ".log";
        }

        #endregion

        #region Properties

        public static string CurrentLogFileName
        {
            // Despite the name, this returns the full path: folder plus file name.
            get { return Path.Combine( __LogsFolder, __CurrentLogFileName ); }
        }
        #endregion

        #region Public methods

        public static void Write(string message)
        {
            try
            {
                // Line format is "[HH:mm:ss] message" plus a newline. The time has no date because
                // the date is in the file name.
                var formattedMessage = string.Format("[{0}] {1}{2}", DateTime.Now.ToString("HH:mm:ss"), message, Environment.NewLine);
                File.AppendAllText(CurrentLogFileName, formattedMessage);
            }
            catch(IOException)
            {
            }
        }

        public static void WriteCritical(string message)
        {
            Write("CRITICAL! " + message);
        }

        public static void WriteError(string message)
        {
            Write("ERROR! " + message);
        }

        public static void WriteWarning(string message)
        {
            Write("WARNING! " + message);
        }

        public static void WriteInfo(string message)
        {
            Write("INFO: " + message);
        }

        /// <summary>
        /// Writes "ERROR! " with the message, then the stack trace as a separate timestamped line.
        /// A later exception with the same message, of any type, is skipped.
        /// </summary>
        public static void Write(Exception e)
        {
            if(e == null)
            {
                return;
            }

            if(__LoggedExceptions.Contains(e.Message))
            {
                return;
            }

            WriteError(e.Message);
            Write(e.StackTrace);
            __LoggedExceptions.Add(e.Message);
        }
        #endregion
    }
}
