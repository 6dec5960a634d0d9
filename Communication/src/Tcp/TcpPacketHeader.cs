/*
 * Value-type header holding a payload length and a one-byte check field. Size reports a fixed
 * header size of 5, and Equals matches two headers when both fields are equal.
 */
namespace Communication.Tcp
{
    /// <summary>
    /// Header of tcp packet, contains technical fields.
    /// </summary>
    public struct TcpPacketHeader
    {
        /// <summary>
        /// Empty is the default header with both fields at 0. Because this is a struct, the result
        /// is a copy, so setting Length on it leaves Empty unchanged.
        /// </summary>
        public static TcpPacketHeader Empty
        {
            get { return __Empty; }
        }

        /// <summary>
        /// Size of header in bytes.
        /// </summary>
        public static int Size
        {
            get { return (__Size);}
        }

        /// <summary>
        /// Length of included payload.
        /// </summary>
        public int Length
        {
            get { return (__Length); }
            set { __Length = value; }
        }

        public byte Crc32
        {
            get { return (__Crc32); }
            set { __Crc32 = value; }
        }

        public TcpPacketHeader(int length, byte crc32)
        {
           __Length = length;           
           __Crc32 = crc32;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return (false);
            }

            // The type test makes a comparison with a boxed object of any other type return false
            // instead of throwing on the cast.
            if (obj.GetType() != GetType())
            {
                return (false);
            }
            var objT = (TcpPacketHeader)obj;
            
            if (__Length != objT.Length)
            {
                return(false);
            }
            if (__Crc32 != objT.Crc32)
            {
                return (false);
            }

            return(true);
        }
        private static readonly int __Size = 5;
        private static readonly TcpPacketHeader __Empty = new TcpPacketHeader();
        private int __Length;
        private byte __Crc32;
    }
}
