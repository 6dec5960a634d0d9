/*
 * Declares an exception type with no state of its own, built with or without a message.
 */
namespace Communication.Tcp
{
    #region
    using System;
    #endregion

    public class MissingUnitException : Exception
    {
        #region constructors
        public MissingUnitException()
        {
        }

        /// <summary>
        /// The message goes to the base Exception, which exposes it through Message.
        /// </summary>
        public MissingUnitException(string message)
            : base(message)
        {
        }
        #endregion
    }
}
