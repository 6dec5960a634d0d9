/*
 * Reads big-endian on-disk values and structures from unmanaged memory. The integer readers fetch
 * the raw value at an offset and convert it through BigEndianConverter. The PtrToStructure
 * overloads forward to the ref-offset overload and turn any failure into a
 * CustomMarshalerException.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using NetFSTools.HFS.DataStructures.Native;
namespace NetFSTools.HFS.Utils
{
    public class CustomMarshalerException : Exception
    {
        public CustomMarshalerException(string message) : base(message) { }
    }
    public partial class CustomMarshaler
    {
        public static short ReadInt16(IntPtr ptr)
        {
            return ReadInt16(ptr, 0);
        }

        public static int ReadInt32(IntPtr ptr)
        {
            return ReadInt32(ptr, 0);
        }

        public static long ReadInt64(IntPtr ptr)
        {
            return ReadInt64(ptr, 0);
        }

        public static short ReadInt16(IntPtr ptr, int offset)
        {
            return BigEndianConverter.GetInt16(Marshal.ReadInt16(ptr, offset));
        }

        public static int ReadInt32(IntPtr ptr, int offset)
        {
            return BigEndianConverter.GetInt32(Marshal.ReadInt32(ptr, offset));
        }

        public static long ReadInt64(IntPtr ptr, int offset)
        {
            return BigEndianConverter.GetInt64(Marshal.ReadInt64(ptr, offset));
        }

        private static int Compare(FieldInfo first, FieldInfo second)
        {
            return first.MetadataToken.CompareTo(second.MetadataToken);
        }

        /// <summary>
        /// Extent keys have fixed sizes. Any other key is sized as its keyLength field plus 2, and
        /// a catalog key with an odd keyLength loses one byte: keyLength 7 gives 9, then 8. Any
        /// failure, such as a type without a keyLength field, is rethrown as
        /// CustomMarshalerException.
        /// </summary>
        public static int SizeOf(object structure)
        {
            try
            {
                if (structure.GetType() == typeof(HFSPlusExtentKey))
                    return 12;

                if (structure.GetType() == typeof(HFSExtentKey))
                    return 8;

                ushort keyLength = Convert.ToUInt16(structure.GetType().GetField("keyLength").GetValue(structure));
                int size = keyLength + 2;

                if (structure.GetType() == typeof(HFSCatalogKey))
                    size -= (keyLength % 2 == 0) ? 0 : 1;

                return size;
            }
            catch
            {
                throw new CustomMarshalerException("CustomMarshaler.SizeOf method failed.");
            }
        }

        public static object PtrToStructure(IntPtr ptr, Type structureType)
        {
            int offset = 0;
            return PtrToStructure(ptr, structureType, ref offset);
        }

        public static object PtrToStructure(IntPtr ptr, Type structureType, int offset)
        {
            try
            {
                // The ref overload takes its offset by reference, so a local copy lets this
                // overload accept a plain value.
                int tempOffset = offset;
                return PtrToStructure(ptr, structureType, ref tempOffset);
            }
            catch
            {
                throw new CustomMarshalerException("O-o-o-ps. There is some trouble with a CustomMarshaler.");
            }
        }
    }
}
