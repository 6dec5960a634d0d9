using System;

namespace Communication
{
    /// <summary>
    /// Encapsulates data that is sent by DSS server
    /// on some event occurrence
    /// </summary>
    internal sealed class DataReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Stored by reference, not copied, so every subscriber sees the same array and any change
        /// made to it.
        /// </summary>
        private readonly byte[] __ByteData;

        /// <summary>
        /// Null is rejected here, so ByteData is never null.
        /// </summary>
        internal DataReceivedEventArgs(byte[] byteData)
        {
            if (byteData == null)
            {
                throw new ArgumentNullException("byteData");
            }

            __ByteData = byteData;
        }

        public byte[] ByteData
        {
            get 
            {
                return __ByteData;  
            }
        }
    }
}
