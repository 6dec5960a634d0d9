/*
 * Holds default ports, server address, transfer buffer size and timeouts, plus byte tags that mark
 * the type of a serialized data field.
 */
namespace Communication
{
    public static class CommunicationConstants
    {
        /// <summary>
        /// The four default ports are distinct, so all four endpoints can be bound on one host at
        /// the same time.
        /// </summary>
        public const ushort DEFAULT_SEND_RECEIVE_PORT = 4444;
        public const ushort DEFAULT_NOTIFY_PORT = 5555;
        public const ushort DEFAULT_GPIO_PORT = 3333;
        public const ushort DEFAULT_INFORMATION_PORT = 6666;
        public const string DEFAULT_SERVER_IP = "192.168.0.177";
        public const int DATA_TRANSFER_BUFFER_SIZE = 8120;
        /// <summary>
        /// Receive and send timeouts are separate constants with equal values, so changing one
        /// leaves the other as it is.
        /// </summary>
        public const int SERVER_RECEIVE_TIMEOUT = 60000;
        public const int SERVER_SEND_TIMEOUT = 60000;

        /// <summary>
        /// The field tags are internal, so they are visible only inside this assembly. Value 12 is
        /// not used, and each tag is unique.
        /// </summary>
        internal const byte DATAFIELD_TYPE_OBJECT = 0;
        internal const byte DATAFIELD_TYPE_ARRAY = 1;
        internal const byte DATAFIELD_TYPE_STRING = 2;
        internal const byte DATAFIELD_TYPE_CHAR = 3;
	    internal const byte DATAFIELD_TYPE_INT32 = 4;
        internal const byte DATAFIELD_TYPE_BYTE = 5;
        internal const byte DATAFIELD_TYPE_SBYTE = 6;
	    internal const byte DATAFIELD_TYPE_INT16 = 7;
        internal const byte DATAFIELD_TYPE_UINT16 = 8;
        internal const byte DATAFIELD_TYPE_UINT32 = 9;  
	    internal const byte DATAFIELD_TYPE_INT64 = 10;
        internal const byte DATAFIELD_TYPE_UINT64 = 11;
	    internal const byte DATAFIELD_TYPE_BOOLEAN = 13;
        internal const byte DATAFIELD_TYPE_DATETIME = 14;
        internal const byte DATAFIELD_TYPE_DECIMAL = 15;
        internal const byte DATAFIELD_TYPE_DOUBLE = 16;
        internal const byte DATAFIELD_TYPE_GUID = 17;
        internal const byte DATAFIELD_TYPE_SINGLE = 18;
        internal const byte DATAFIELD_TYPE_TIMESPAN = 19;
        internal const byte	DATAFIELD_TYPE_ENUM = 20; 
    }
    

}
