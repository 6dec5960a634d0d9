/*
 * Defines a base exception for segment writer failures and two subclasses, for a terminated writer
 * and for running out of space, so callers can catch one case or all of them.
 */
using System;

namespace NetFSTools
{
    public class SegmentWriterException : Exception
    {
        public SegmentWriterException(string Message) : base(Message) { }
    }

    public class SegmentWriterTerminatedException : SegmentWriterException
    {
        public SegmentWriterTerminatedException(string Message) : base(Message) { }
    }

    public class SegmentWriterOutOfSpaceException : SegmentWriterException
    {
        public SegmentWriterOutOfSpaceException(string Message) : base(Message) { }
    }
}
