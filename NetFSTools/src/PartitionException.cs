/*
 * Exception whose message always gets the prefix "Invalid MBR sector: ".
 */
using System;

namespace NetFSTools
{
    public class PartitionException : Exception
    {
        public PartitionException(string Message) : base("Invalid MBR sector: "+ Message){}
    }
}
