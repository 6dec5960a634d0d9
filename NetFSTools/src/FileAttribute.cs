/*
 * Wraps one attribute header that sits at a byte offset inside a raw memory Segment, reading each
 * field straight from that memory whenever a property is accessed rather than copying it. The
 * constructor checks the attribute type, and checks that both the declared attribute length and
 * the UTF-16 name lie inside the segment, throwing NTFSException if not, so later reads of Name
 * stay within bounds checked once. Derived classes supply ContentDescriptor, and Segment and
 * Offset stay exposed so they can reach the attribute body.
 */
using System;

using Common;

namespace NetFSTools
{
    /// <summary>
    /// Thrown by NTFSTransport's constructor when an attribute header fails a check; the message
    /// carries the offending value.
    /// </summary>
    public class NTFSException : Exception
    {
        public NTFSException(String Message) : base(Message) { }
    }

    public abstract class NTFSTransport
    {
        private Segment __Segment;
        private UInt32 __Offset;

        public abstract object ContentDescriptor { get; }

        /// <summary>
        /// ASegment must stay alive and unchanged for this object's life, because every property
        /// reads through its Data pointer on demand.
        /// </summary>
        public NTFSTransport(Segment ASegment, UInt32 AOffset)
        {
            __Segment = ASegment;
            __Offset = AOffset;
            Int32 length = (Int32)ASegment.Size;
            if (!is_valid_attr_type(Type)) throw new NTFSException("Invalid attribute type: " + this.Type);
            // The sum is widened to Int64 so a huge Length cannot wrap around UInt32 and pass the
            // bound. Example: a 1024-byte segment with offset 900 and Length 200 gives 1100, which
            // exceeds 1024 and throws.
            if (((Int64)AOffset + this.Length) > length) throw new NTFSException("Invalid attribute length: " + this.Length);
            // NameLength counts UTF-16 characters, hence the doubling: a 4-character name at
            // NameOffset 24 needs bytes up to offset + 32.
            if ((AOffset + this.NameOffset) + (this.NameLength * 2) > length) throw new NTFSException("Invalid attribute name offset/length: " + this.NameOffset + "/" + this.NameLength);
        }

        /// <summary>
        /// Header layout, relative to __Offset: type at byte 0, total length at 4, non-resident
        /// byte at 8, name length at 9, name offset at 10 and flags at 12.
        /// </summary>
        public ATTR_TYPES Type { get { return (ATTR_TYPES)System.Runtime.InteropServices.Marshal.ReadInt32(__Segment.Data, (int)__Offset + 0); } }
        public ATTR_FLAGS Flags { get { return (ATTR_FLAGS)(System.Runtime.InteropServices.Marshal.ReadInt32(__Segment.Data, (int)__Offset + 12)); } }
        public UInt32 Length { get { return (UInt32)System.Runtime.InteropServices.Marshal.ReadInt32(__Segment.Data, (int)__Offset + 4); } }
        /// <summary>
        /// A zero non-resident byte means the attribute content is stored inside the record itself.
        /// </summary>
        public Boolean Resident { get { return System.Runtime.InteropServices.Marshal.ReadByte(__Segment.Data, (int)__Offset + 8) == 0; } }
        public UInt16 NameOffset { get { return (UInt16)(System.Runtime.InteropServices.Marshal.ReadInt16(__Segment.Data, (int)__Offset + 10)); } }
        public Byte NameLength { get { return System.Runtime.InteropServices.Marshal.ReadByte(__Segment.Data, (int)__Offset + 9); } }

        public String Name
        {
            get
            {
                Int64 segmentPtr = __Segment.Data.ToInt64();
                // Reads exactly NameLength characters, so the name needs no terminator; a
                // NameLength of 0 yields an empty string.
                return System.Runtime.InteropServices.Marshal.PtrToStringUni((IntPtr)(segmentPtr + __Offset + NameOffset), NameLength);
            }
        }

        /// <summary>
        /// Only the enumerated attribute kinds pass, including the AT_UNUSED and AT_END markers;
        /// any other value makes the constructor throw.
        /// </summary>
        public static Boolean is_valid_attr_type(ATTR_TYPES type)
        {
            switch (type)
            {
                case ATTR_TYPES.AT_UNUSED:
                case ATTR_TYPES.AT_STANDARD_INFORMATION:
                case ATTR_TYPES.AT_ATTRIBUTE_LIST:
                case ATTR_TYPES.AT_FILE_NAME:
                case ATTR_TYPES.AT_OBJECT_ID:
                case ATTR_TYPES.AT_SECURITY_DESCRIPTOR:
                case ATTR_TYPES.AT_VOLUME_NAME:
                case ATTR_TYPES.AT_VOLUME_INFORMATION:
                case ATTR_TYPES.AT_DATA:
                case ATTR_TYPES.AT_INDEX_ROOT:
                case ATTR_TYPES.AT_INDEX_ALLOCATION:
                case ATTR_TYPES.AT_BITMAP:
                case ATTR_TYPES.AT_REPARSE_POINT:
                case ATTR_TYPES.AT_EA_INFORMATION:
                case ATTR_TYPES.AT_EA:
                case ATTR_TYPES.AT_PROPERTY_SET:
                case ATTR_TYPES.AT_LOGGED_UTILITY_STREAM:
                case ATTR_TYPES.AT_FIRST_USER_DEFINED_ATTRIBUTE:
                case ATTR_TYPES.AT_END:
                    return true;
            }
            return false;
        }

        public Segment Segment { get { return __Segment; } }
        public UInt32 Offset { get { return __Offset; } }
    }
}
