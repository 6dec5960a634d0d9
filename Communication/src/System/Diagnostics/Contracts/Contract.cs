namespace System.Diagnostics.Contracts
{
    // Stands where the Code Contracts binary rewriter would put its runtime check:
    // Contract.Requires<TException> throws TException when the condition is false and is silent when it holds
    internal static class Contract
    {
        /// <summary>
        /// No condition text is available, so null is passed for it.
        /// </summary>
        internal static void Requires<TException>(bool condition) where TException : Exception
        {
            __ContractsRuntime.Requires<TException>(condition, null, null);
        }

        /// <summary>
        /// userMessage is forwarded as the message, and the condition text stays null.
        /// </summary>
        internal static void Requires<TException>(bool condition, string userMessage) where TException : Exception
        {
            __ContractsRuntime.Requires<TException>(condition, userMessage, null);
        }
    }
}
