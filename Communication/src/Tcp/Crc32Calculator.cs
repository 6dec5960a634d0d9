/*
 * Standard CRC-32 with the reflected polynomial 0xEDB88320, computed byte by byte from a 256-entry
 * table that the static constructor fills once. For the ASCII bytes of "123456789", Process
 * returns 0xCBF43926.
 */
using System;

namespace Communication.Tcp
{
    /// <summary>
    /// Calculator of crc32 for tcp packet.
    /// </summary>
    public static class Crc32Calculator
    {
        /// <summary>
        /// Process Crc32 calculation.
        /// </summary>
        /// <param name="buffer">Bytes array to process</param>
        /// <returns>Crc32</returns>
        public static uint Process(Byte[] buffer)
        {
            return(Process(buffer, 0, buffer.Length));
        }

        /// <summary>
        /// Process Crc32 calculation.
        /// </summary>
        /// <param name="buffer">Bytes array to process</param>
        /// <param name="startIndex">Index of first byte</param>
        /// <param name="length">Length of bytes to process</param>
        /// <returns>Crc32</returns>
        public static uint Process(Byte[] buffer, Int32 startIndex, Int32 length)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            // The start index must lie inside the buffer, so an empty buffer is rejected even with
            // length 0. A valid start with length 0 returns 0, because the seed is applied and
            // then removed.
            if (startIndex < 0 || startIndex >= buffer.Length)
            {
                throw (new ArgumentOutOfRangeException("startIndex"));
            }
            if (length < 0 || startIndex + length > buffer.Length)
            {
                throw (new ArgumentOutOfRangeException("length"));
            }

            uint result = 0;
            result ^= CRC_SEED;

            for (int i = startIndex; i < startIndex + length; ++i)
            {
                // The low byte of the running value XORed with the input byte picks a table entry,
                // and the rest of the value shifts right by 8.
                result = __Table[(result ^ buffer[i]) & 0xFF] ^ (result >> 8);
            }

            result ^= CRC_SEED;
            return (result);
        }

        public static byte ProcessSimpleSum(byte[] buffer)
        {
            return(1);
        }

        const UInt32 TABLE_POLYNOM = 0xEDB88320;
        const UInt32 CRC_SEED = 0xFFFFFFFF;

        static readonly uint[] __Table;

        static Crc32Calculator()
        {
            __Table = new UInt32[256];
            
            // Each entry is its index run through eight bit steps: shift right, XORing in the
            // polynomial whenever the bit shifted out was 1.
            for (int i = 0; i < __Table.Length; ++i)
            {
                uint crc32_value = (UInt32)i;
                for (int j = 8; j > 0; --j)
                {
                    if ((crc32_value & 1) != 0)
                    {
                        crc32_value = (crc32_value >> 1) ^ TABLE_POLYNOM;
                    }
                    else
                    {
                        crc32_value >>= 1;
                    }
                }
                __Table[i] = crc32_value;
            }
        }
    }
}
