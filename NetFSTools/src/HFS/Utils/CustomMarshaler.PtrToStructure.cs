/*
 * Builds a structure from memory by reflection: PtrToStructure creates an instance, sorts its
 * fields with Compare and fills each in turn through ReadValue, which reads primitives through
 * ReadInt16, ReadInt32 and ReadInt64 and calls back into PtrToStructure for nested structures. One
 * offset is passed by ref through every call, so each read advances it and the caller's offset
 * ends just past the whole structure.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace NetFSTools.HFS.Utils
{
    public partial class CustomMarshaler
    {
        /// <summary>
        /// Reads a big-endian structure at ptr + offset, its fields in declaration order
        /// (nested structures and ByValArray fields included), and advances offset past it.
        /// </summary>
        public static object PtrToStructure(IntPtr ptr, Type structureType, ref int offset)
        {
            object structure = Activator.CreateInstance(structureType);
            FieldInfo[] fields = structureType.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // GetFields returns fields in no guaranteed order, so the sort fixes the order the
            // bytes are read in.
            Array.Sort(fields, Compare);
            foreach (FieldInfo field in fields)
            {
                if (field.FieldType.IsArray)
                {
                    // Array fields need a MarshalAs attribute whose SizeConst gives the element
                    // count; elements are read one by one, so a UInt16[3] field takes 6 bytes.
                    MarshalAsAttribute marshalAs = (MarshalAsAttribute)Attribute.GetCustomAttribute(field, typeof(MarshalAsAttribute));
                    Type elementType = field.FieldType.GetElementType();
                    Array array = Array.CreateInstance(elementType, marshalAs.SizeConst);
                    for (int i = 0; i < marshalAs.SizeConst; i++)
                        array.SetValue(ReadValue(ptr, elementType, ref offset), i);
                    field.SetValue(structure, array);
                }
                else
                    field.SetValue(structure, ReadValue(ptr, field.FieldType, ref offset));
            }
            return structure;
        }

        private static object ReadValue(IntPtr ptr, Type type, ref int offset)
        {
            // Enums are read as their underlying integer type, then converted.
            if (type.IsEnum)
                return Enum.ToObject(type, ReadValue(ptr, Enum.GetUnderlyingType(type), ref offset));
            object value;
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Byte: value = Marshal.ReadByte(ptr, offset); offset += 1; break;
                case TypeCode.SByte: value = (sbyte)Marshal.ReadByte(ptr, offset); offset += 1; break;
                case TypeCode.Int16: value = ReadInt16(ptr, offset); offset += 2; break;
                case TypeCode.UInt16: value = (ushort)ReadInt16(ptr, offset); offset += 2; break;
                case TypeCode.Int32: value = ReadInt32(ptr, offset); offset += 4; break;
                case TypeCode.UInt32: value = (uint)ReadInt32(ptr, offset); offset += 4; break;
                case TypeCode.Int64: value = ReadInt64(ptr, offset); offset += 8; break;
                case TypeCode.UInt64: value = (ulong)ReadInt64(ptr, offset); offset += 8; break;
                // Any other type code, such as Object for a struct, is read as a nested structure.
                default: value = PtrToStructure(ptr, type, ref offset); break;
            }
            return value;
        }
    }
}
