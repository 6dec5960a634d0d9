/*
 * Turns an exception into a String-typed DataValue named "Exception" that carries only its
 * message; the stack trace and inner exceptions are dropped.
 */
using System;

namespace Communication.Services
{
    static class CommunicationHelper
    {
        internal static DataValue CreateExceptionDataValue(Exception exception)
        {
            if(exception == null)
            {
                throw new ArgumentNullException("exception");
            }

            return new DataValue(typeof(String), typeof(Exception).Name, exception.Message);
        }
    }
}
