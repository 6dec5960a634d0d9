/*
 * Appends text to one file, opening and closing it on every call so no handle stays open between
 * writes; the subsystem and severity arguments are not written.
 */
using System;
using System.IO;

namespace Logger
{
    public class LogFileWriter : LogWriter
    {
        private String __FileName = null;

        public LogFileWriter(string fileName)
        {
            __FileName = fileName;
        }

        public override void WriteLine(string subSystem, LogSeverity severity, string format, params object[] args)
        {
            // File.AppendText creates the file if it is missing, otherwise writes go after its
            // existing content.
            using (StreamWriter sw = File.AppendText(__FileName))
                sw.WriteLine(format, args);
        }

        public override void WriteLine(string subSystem, LogSeverity severity, String str)
        {
            StreamWriter sw = File.AppendText(__FileName);
            sw.WriteLine(str);
            sw.Close();
        }

        /// <summary>
        /// Adds no line terminator, so the next call continues the same line.
        /// </summary>
        public void Write(string format, params object[] args)
        {
            using (StreamWriter sw = File.AppendText(__FileName))
                sw.Write(format, args);
        }

        public void Write(String str)
        {
            StreamWriter sw = File.AppendText(__FileName);
            sw.Write(str);
            sw.Close();
        }
    }
}
