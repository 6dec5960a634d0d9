/*
 * Exception type carrying a message about extent errors.
 */
using System;

namespace NetFSTools
{
    public class ExtentException : Exception
    {
        public ExtentException(string Message) : base(Message) { }
    }
}
