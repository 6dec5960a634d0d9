using System;
using System.Runtime.InteropServices;

namespace NetFSTools.GPT
{
    /// <summary>
    /// The fields are marshalled in declaration order. Their sizes of 16+16+8+8+8+72 bytes make a
    /// 128-byte entry, so don't reorder or resize them. The name holds 36 UTF-16 code units.
    /// </summary>
    public struct GPTEntry
    {
        /// <summary>
        /// EFI type GUID (GUID that identifies purpose)
        /// </summary>
        public Guid type_guid;
        /// <summary>
        /// Unique GUID for this partition
        /// </summary>
        public Guid unique_guid;
        /// <summary>
        /// First usable LBA
        /// </summary>
        public ulong first_lba;
        /// <summary>
        /// Last usable LBA (inclusive)
        /// </summary>
        public ulong last_lba;
        /// <summary>
        /// Attribute bits (defined by<see cref="http://msdn.microsoft.com/en-gb/library/windows/desktop/dd361921(v=vs.85).aspx"/>)
        /// </summary>
        public ulong attributes;

        /// <summary>
        /// 72 bytes, UTF-16 null terminated string
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 72)]
        public byte[] name;
    }

    
}
