/*
 * Base exception for unit errors; subclasses supply default messages.
 */
namespace Communication
{
    using System;
    using System.Net.Sockets;

    public class ErrorOnUnitException : Exception {
        protected ErrorOnUnitException() { }
        public ErrorOnUnitException(string message) : base(message) { }
    }
}
