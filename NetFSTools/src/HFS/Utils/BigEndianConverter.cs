/*
 * Swaps the byte order of 16-, 32- and 64-bit signed and unsigned integers by taking the value's
 * bytes from BitConverter, reversing them with LINQ and reading them back in the same width.
 */
using System;
using System.Linq;
using System.Text;

namespace NetFSTools.HFS.Utils {
    public class BigEndianConverter {

        public static short GetInt16(short value) {
            byte[] b = BitConverter.GetBytes(value).Reverse().ToArray();
            return BitConverter.ToInt16(b, 0);
        }

        public static int GetInt32(int value) {
            byte[] b = BitConverter.GetBytes(value).Reverse().ToArray();
            return BitConverter.ToInt32(b, 0);
        }

        public static long GetInt64(long value) {
            byte[] b = BitConverter.GetBytes(value).Reverse().ToArray();
            return BitConverter.ToInt64(b, 0);
        }

        /// <summary>
        /// Reversal is a plain byte swap whatever the host order: 0x1234 gives bytes 34 12 on a
        /// little-endian host, reversed to 12 34 and read back as 0x3412, so applying it twice
        /// restores the value.
        /// </summary>
        public static ushort GetUInt16(ushort value) {
            byte[] b = BitConverter.GetBytes(value).Reverse().ToArray();
            return BitConverter.ToUInt16(b, 0);

        }

        public static uint GetUInt32(uint value) {
            byte[] b = BitConverter.GetBytes(value).Reverse().ToArray();
            return BitConverter.ToUInt32(b, 0);

        }

        public static ulong GetUInt64(ulong value) {
            byte[] b = BitConverter.GetBytes(value).Reverse().ToArray();
            return BitConverter.ToUInt64(b, 0);

        }

    }
}
