using System;

namespace Common
{
    /// <summary>
    /// Derives from Exception rather than SpaceException, so handlers that catch only
    /// SpaceException will not catch a lost server connection.
    /// </summary>
    public class ServerConnectionLostException : Exception
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public ServerConnectionLostException() { }
        /// <summary>
        /// Simple constructor
        /// </summary>
        /// <param name="message">Exception message</param>
        public ServerConnectionLostException(string message) : base(message) { }
        /// <summary>
        /// Simple constructor with internal exception parameter
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="innerException">Internal exception</param>
        public ServerConnectionLostException(string message, Exception innerException) : base(message, innerException) { }

    }
}
