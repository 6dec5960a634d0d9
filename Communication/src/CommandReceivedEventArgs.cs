using System;

namespace Communication
{
    /// <summary>
    /// Class that encapsulated data for subscribers
    /// alongside with data packet received by client
    /// in form of DataPacket
    /// </summary>
    public class CommandReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// May be null, since the constructor does not check its argument; subscribers should allow
        /// for that.
        /// </summary>
        private readonly DataPacket __DataPacket;

        /// <summary>
        /// Unlike DataReceivedEventArgs, a null packet is accepted and passed on as is.
        /// </summary>
        public CommandReceivedEventArgs(DataPacket dataPacket)
        {
        	__DataPacket = dataPacket;
        }

        public DataPacket DataPacket
        {
            get
            {
                return __DataPacket;
            }
        }
    }
}
