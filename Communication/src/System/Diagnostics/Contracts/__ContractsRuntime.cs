namespace System.Diagnostics.Contracts
{
    using System;
    using System.Diagnostics;
    using System.Diagnostics.Contracts;

    using System.Diagnostics.Contracts.Internal;
    using System.Runtime.ConstrainedExecution;
    using System.Security.Permissions;

    // Helper to centralize the runtime or designtime implementations of ContractHelper
    internal static class __ContractsRuntime
    {
        //
        // Precondition block
        //

        [DebuggerNonUserCode]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        internal static void Requires<TException>(bool condition, string message, string conditionText) where TException : Exception
        {
            if (!condition)
            {
                // The text returned here becomes the message of whichever exception is thrown.
                string returnValue = ContractHelper.RaiseContractFailedEvent(ContractFailureKind.Precondition, message, conditionText, null);
                Exception exception = null;

                // Try to throw exception on the original caller side via some constructors. ArgumentNullException and ArgumentException are most common.
                var constructor = typeof(TException).GetConstructor(new[] { typeof(string), typeof(string) });
                if (constructor != null)
                {
                    // ArgumentNullException orders (paramName, message) and ArgumentException
                    // (message, paramName), so the caller's message always lands in paramName.
                    if (constructor.GetParameters()[0].Name == "paramName")
                        exception = constructor.Invoke(new object[] { message, returnValue }) as Exception;
                    else
                        exception = constructor.Invoke(new object[] { returnValue, message }) as Exception;
                }
                else
                {
                    // One more chance to try to throw exception on the original caller side via (string) constructor.
                    constructor = typeof(TException).GetConstructor(new[] { typeof(string) });
                    // Types with only a message constructor get the contract text alone.
                    if (constructor != null) exception = constructor.Invoke(new object[] { returnValue }) as Exception;
                }

                // ArgumentException is the fallback when no suitable constructor exists.
                if (exception != null)
                    throw exception; 
                else
                    // If above attempts fail then these precondition check will not work as inteded.
                    throw new ArgumentException(returnValue, message);
            }
        }
    }
}
