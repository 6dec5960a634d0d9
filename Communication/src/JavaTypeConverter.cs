/*
 * Narrows a boxed number to an unsigned .NET type by converting it to a wider signed type and then
 * casting. In the default unchecked context, values out of range wrap around instead of throwing:
 * -1 gives 4294967295 through ToUInt and 255 through ToByte.
 */
using System;

namespace Communication
{
    public static class JavaTypeConverter
    {
        public static uint ToUInt(object value)
        {
            if (value == null)
                throw new ArgumentNullException("value");

            return (uint)Convert.ToInt64(value);
        }

        public static ushort ToUShort(object value)
        {
            if (value == null)
                throw new ArgumentNullException("value");

            return (ushort)Convert.ToInt32(value);
        }

        public static byte ToByte(object value)
        {
            if (value == null)
                throw new ArgumentNullException("value");

            return (byte)Convert.ToInt16(value);
        }

        public static byte[] ToBytes(byte[] value)
        {
            if (value == null)
                throw new ArgumentNullException("value");

            // Each element is already a byte, so ToByte returns it unchanged; the same array is
            // returned.
            for (int i = 0; i < value.Length; i++)
            {
                value[i] = ToByte(value[i]);
            }
            return value;
        }
    }
}
