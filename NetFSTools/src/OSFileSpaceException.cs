/*
 * A Win32Exception carrying the error code and message, plus a settable SourceName given at
 * construction.
 */
using Common;
using System.ComponentModel;

namespace NetFSTools
{
    public class OSFileSpaceException : Win32Exception
    {
        public OSFileSpaceException(int error, string errorMessage, string sourceName) : base(error, errorMessage)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; set; }

    }
}
