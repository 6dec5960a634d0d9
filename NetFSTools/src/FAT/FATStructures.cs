using System;
using System.Runtime.InteropServices;

namespace NetFSTools.FAT
{
    /// <summary>
    /// BIOS parameter block of a FAT boot sector (offset 0x0B, 25 bytes), as the FAT specification fixes it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BIOS_PARAMETER_BLOCK
    {
        /// <summary>
        /// Pack = 1 keeps the fields at their on-disk offsets; they add up to 25 bytes.
        /// </summary>
        public UInt16 bytes_per_sector;
        public Byte sectors_per_cluster;
        public UInt16 reserved_sectors;
        public Byte fats;
        public UInt16 root_entries;
        /// <summary>
        /// Zero here means the count is held in large_sectors.
        /// </summary>
        public UInt16 sectors;
        public Byte media_type;
        public UInt16 sectors_per_fat;
        public UInt16 sectors_per_track;
        public UInt16 heads;
        public UInt32 hidden_sectors;
        public UInt32 large_sectors;
    }

    /// <summary>
    /// 32-byte short directory entry, as the FAT specification fixes it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct FATDirectoryEntry
    {
        /// <summary>
        /// 11 name bytes, 3 single bytes, seven 16-bit fields and the 32-bit size give the 32-byte
        /// entry.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)] private Byte[] __DIR_Name;
        public Byte DIR_Attr;
        public Byte DIR_NTRes;
        public Byte DIR_CrtTimeTenth;
        public UInt16 DIR_CrtTime;
        public UInt16 DIR_CrtDate;
        public UInt16 DIR_LstAccDate;
        /// <summary>
        /// The first cluster is DIR_FstClusHI &lt;&lt; 16 | DIR_FstClusLO.
        /// </summary>
        public UInt16 DIR_FstClusHI;
        public UInt16 DIR_WrtTime;
        public UInt16 DIR_WrtDate;
        public UInt16 DIR_FstClusLO;
        public UInt32 DIR_FileSize;

        /// <summary>
        /// The 8.3 name, one char per byte (a char[] field would be decoded as UTF-8 under Mono).
        /// </summary>
        public Char[] DIR_Name { get { return Array.ConvertAll(__DIR_Name, b => (Char)b); } }
    }
}
