namespace Communication
{
    /// <summary>
    /// UniqueIdGenerator class.
    /// This class generates a sequence of Id 64 bit that are monotonously increasing. 
    /// The ids are generated incrementally without taking into account the current time. 
    /// </summary>
    public static class UniqueIdGenerator
    {
        #region private members

        private static long __LastId;

        #endregion

        static UniqueIdGenerator()
        {
        }

        #region public methods
        /// <summary>
        /// This method returns the next 64bit id. 
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        internal static long Get()
        {
            // The Synchronized attribute serialises callers, so no id is handed out twice. The
            // counter starts at zero, so the first id is 1, and ids restart with each process.
            __LastId = __LastId + 1;  

            return __LastId;
        }

        #endregion
    }
}
