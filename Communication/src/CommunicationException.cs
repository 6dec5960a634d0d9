using System;

namespace Communication
{
    /// <summary>
    /// Exception that is occurred while executing method on server.
    /// </summary>
    public class CommunicationException : Exception
    {
        /// <summary>
        /// Base of TcpCommunicationException, so a catch of this type also handles TCP-level
        /// failures.
        /// </summary>
        public CommunicationException()
        {
        }

        public CommunicationException(String message)
            : base(message)
        {
        }

        public CommunicationException(String message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
