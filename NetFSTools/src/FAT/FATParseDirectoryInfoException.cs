/*
 * Exception with only a message, for FAT directory-info parse failures.
 */
using System;

namespace NetFSTools.FAT
{
    public class FATParseDirectoryInfoException : Exception
    {
        public FATParseDirectoryInfoException(string message) : base(message) { }
    }
}
