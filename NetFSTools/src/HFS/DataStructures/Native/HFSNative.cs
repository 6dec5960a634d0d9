using System;
using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native
{
    #region HFS Natives
    /// <summary>
    /// With Pack = 1 these fields add up to 162 bytes with no padding, so each field's offset is
    /// the sum of the sizes before it. Reordering or retyping any field moves every later offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HFSVolumeHeaderFields
    {
        public Int16 signature;
        public Int32 createDate;
        public Int32 modDate;
        public Int16 attributes;
        public Int16 filesInRootDirectory;
        public Int16 volumeBitmapFirstBlock;
        public Int16 nextAllocationSearchStart;
        public UInt16 totalBlocks;
        public UInt32 blockSize;
        public Int32 defaultClumpSize;
        public UInt16 firstAllocationBlock;
        public Int32 nextCatalogNodeID;
        public Int16 unusedAllocationBlocks;
        /// <summary>
        /// The volume name is inline, fixed at 28 bytes. When marshaling back to memory, the array
        /// must hold exactly 28 elements.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 28)]
        public byte[] volumeName;
        public Int32 backupDate;
        public Int16 backupSequenceNumber;
        public Int32 writeCount;
        public Int32 extentsClumpSize;
        public Int32 catalogClumpSize;
        public Int16 directoriesInRootDirectory;
        public Int32 filesInVolume;
        public Int32 directoriesInVolume;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public Int32[] finderInfo;
        public Int16 volumeCache;
        public Int16 volumeBitmapCache;
        public Int16 commonVolumeCache;
        public Int32 extentsOverflowFileSize;
        public HFSExtentRecord extentsOverflowFile;
        public Int32 catalogFileSize;
        public HFSExtentRecord catalogFile;
    }

    /// <summary>
    /// The descriptor is 14 bytes (4 + 4 + 1 + 1 + 2 + 2). The B-tree reader relies on this: the
    /// header record starts at offset 14 of node 0.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BTNodeDescriptor
    {
        public uint fLink;
        public uint bLink;
        public byte kind;
        public byte height;
        public ushort numRecords;
        public ushort reserved;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HFSCatalogKey
    {
        /// <summary>
        /// Number of bytes remaining in key
        /// </summary>
        public byte keyLength;
        public byte reserved;
        public uint parentID;

        /// <summary>
        /// First byte holds length
        /// </summary>
        public string nodeName;
    }

    /// <summary>
    /// The fields total 8 bytes. The extents tree reads fileID, forkType and startBlock by
    /// reflection using these exact names, so renaming them breaks key comparison.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HFSExtentKey
    {
        public byte keyLength;
        public byte forkType;
        public uint fileID;
        public ushort startBlock;
    }

    /// <summary>
    /// Field 161, Catalogue data record
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HFSCatalogFolder
    {
        /// <summary>
        /// Either <see cref="HFSConstants.kHFSFolderRecord"/> or
        /// <see cref="HFSConstants.kHFSFolderThreadRecord"/>
        /// </summary>
        public byte recordType;
        /// <summary>
        /// Because of this byte, flags sits at offset 2. The whole record is 70 bytes: 22 of
        /// scalars plus two 16-byte Finder blocks.
        /// </summary>
        public byte reserved;

        // Field 162
        public ushort flags;

        // Field 163, number of acual items in directory not counting subdirs
        public ushort valence;

        // Field 164
        public uint ID;

        // Field 165
        public uint createDate;

        // Field 166
        public uint contentModDate;

        // Field 167
        public uint accessDate;

        /// <summary>
        /// Field 168
        /// Information used by the Finder
        /// </summary>
        public FolderInfo userInfo;

        /// <summary>
        /// Field 169
        /// Additional information for the Finder
        /// </summary>
        public ExtendedFolderInfo finderInfo;
    }

    /// <summary>
    /// Field 170, Catalogue data record
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HFSCatalogFile
    {
        /// <summary>
        /// Either <see cref="HFSConstants.kHFSFileRecord"/> or
        /// <see cref="HFSConstants.kHFSFileThreadRecord"/>
        /// </summary>
        public byte recordType;
        public byte reserved;

        // Field 171, bitfields for flags
        public byte flags;

        // Field 172
        public byte type;
        /// <summary>
        /// Field order must follow the on-disk record exactly, because marshaling is sequential and
        /// unpadded.
        /// </summary>
        public FileInfo userInfo;
        public uint ID;

        // Expected to be zero for non-alias records
        public ushort firstDataBlock;

        // Field 173
        public uint dataForkLogicalEOF;

        // Field 174
        public uint dataForkPhysicalEOF;

        // => 0
        public ushort firstResourceBlock;

        // Field 175
        public uint resourceForkLogicalEOF;

        // => 0
        public uint resourceForkPhysicalEOF;

        // Field 176
        public uint createDate;
        public uint contentModDate;
        public uint accessDate;

        // Field 177
        public ExtendedFileInfo finderInfo;

        /// <summary>
        /// Usually 0
        /// </summary>
        public ushort clumpSize;

        // Field 178
        public HFSExtentRecord dataFork;
        public HFSExtentDescriptor firstResourceFork;
    }

    /// <summary>
    /// The record is three 4-byte descriptors, 12 bytes in all. Readers stop at the first
    /// descriptor whose start and count are both zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HFSExtentRecord
    {
        /// <summary>
        /// Field 179
        /// First three extents in file/overflow list, 0 = not used
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public HFSExtentDescriptor[] extents;
    }

    /// <summary>
    /// Both fields are 16-bit, so a single extent covers at most 65535 blocks.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HFSExtentDescriptor
    {
        /// <summary>
        /// If this blockCount is zero then startBlock is undefined
        /// </summary>
        public ushort startBlock;
        public ushort blockCount;
    }

    /// <summary>
    /// Field 185
    /// FInder point - big endian
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    
    public struct Point
    {
        // vertical
        public short v;

        // horizontal
        public short h;
    }

    /// <summary>
    /// Field 187
    /// FInder rectangle - big endian
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Rect
    {
        /// <summary>
        /// The order is top, left, bottom, right, giving 8 bytes. Swapping fields changes which
        /// on-disk short lands in each.
        /// </summary>
        public short top;
        public short left;
        public short bottom;
        public short right;
    }

    /// <summary>
    /// Field 183
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FolderInfo
    {
        /// <summary>
        /// Directory's window bounding rectangle
        /// </summary>
        public Rect windowBounds;

        /// <summary>
        /// Used by Finder
        /// </summary>
        public ushort finderFlags;

        /// <summary>
        /// Directory's location in window
        /// </summary>
        public Point location;

        /// <summary>
        /// Should be zero
        /// </summary>
        public ushort reservedField;
    }

    /// <summary>
    /// Field 184, additional information for the Finder
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ExtendedFolderInfo
    {
        /// <summary>
        /// Scroll position (for icon views)
        /// </summary>
        public Point scrollPosition;
        /// <summary>
        /// The reserved fields keep this structure at 16 bytes (4 + 4 + 2 + 2 + 4), so fields after
        /// it stay aligned with the disk layout.
        /// </summary>
        public int reserved1;
        public ushort extendedFinderFlags;
        public short reserved2;

        /// <summary>
        /// Objects folder has been put away into
        /// </summary>
        public int putAwayFolderID;
    }

    /// <summary>
    /// Field 180
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FileInfo
    {
        /// <summary>
        /// Type of file used by finder
        /// </summary>
        public uint fileType;

        /// <summary>
        /// file creator used by finder
        /// </summary>
        public uint fileCreator;

        /// <summary>
        /// Flag bits (see definition below)
        /// </summary>
        public ushort finderFlags;

        /// <summary>
        /// File's location in folder
        /// </summary>
        public Point location;
        public ushort reservedField;
    }

    /// <summary>
    /// Field 181
    /// Available for Finder use
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ExtendedFileInfo
    {
        /// <summary>
        /// Four shorts make 8 bytes, so the structure totals 16 bytes, the same as
        /// ExtendedFolderInfo.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public short[] reserved1;
        public ushort extendedFinderFlags;
        public short reserved2;

        // Used only for icl4 and icl8 icons
        public int putAwayFolderID;
    }
    #endregion
    #region HFSPlus Natives

    /// <summary>
    /// Field 210
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HFSPlusBSDInfo
    {
        /// <summary>
        /// User ID of owner
        /// </summary>
        public uint ownerID;
        public uint groupID;

        /// <summary>
        /// Super user changable flags
        /// </summary>
        public byte adminFlags;

        /// <summary>
        /// Owner changable flags
        /// </summary>
        public byte ownerFlags;

        /// <summary>
        /// File type and permission bits
        /// </summary>
        public ushort fileMode;
        /// <summary>
        /// With Pack = 1 the permission block is 16 bytes (4 + 4 + 1 + 1 + 2 + 4).
        /// </summary>
        public uint iNodeNum;
    }

    /// <summary>
    /// Field 203
    /// Catalogue data record, HFS+
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HFSPlusCatalogFile
    {
        /// <summary>
        /// Either <see cref="HFSConstants.kHFSFileRecord"/> or
        /// <see cref="HFSConstants.kHFSFileThreadRecord"/>
        /// </summary>
        public Int16 recordType;

        // Field 204
        public ushort flags;
        /// <summary>
        /// The reserved word keeps ID at offset 8. The full record is 248 bytes: 88 of header
        /// fields plus two 80-byte forks.
        /// </summary>
        public uint reserved1;

        // Field 205
        public uint ID;

        // Field 206, seconds since midnight 1st Jan 1904, GMT
        public uint createDate;
        public uint contentModDate;
        public uint attributeModDate;
        public uint accessDate;
        public uint backupDate;

        public HFSPlusBSDInfo permissions;

        public FileInfo userInfo;
        public ExtendedFileInfo finderInfo;

        public uint textEncoding;
        public uint reserved2;

        // Field 215, size in bytes
        // Field 216, dataClumpSize and rsrcClumpSize not used in HFS+
        public HFSPlusForkData dataFork;
        public HFSPlusForkData resourceFork;
    }

    /// <summary>
    /// Each fork is 80 bytes: an 8-byte size, two 4-byte counts, and eight 8-byte extents.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HFSPlusForkData
    {
        public ulong logicalSize;
        public uint clumpSize;
        public uint totalBlocks;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public HFSPlusExtentDescriptor[] extents;
    }

    /// <summary>
    /// This descriptor uses 32-bit fields, unlike the 16-bit HFS descriptor, and is 8 bytes long.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HFSPlusExtentDescriptor
    {
        public uint startBlock;
        public uint blockCount;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HFSPlusCatalogFolder
    {
        /// <summary>
        /// The folder record is 88 bytes, with permissions at offset 32 and the Finder blocks right
        /// after it.
        /// </summary>
        public short recordType;
        public ushort flags;
        public uint valence;
        public uint ID;

        // Seconds since midnight 1st Jan 1904, GMT
        public uint createDate;
        public uint contentModDate;
        public uint attributeModDate;
        public uint accessDate;
        public uint backupDate;
        public HFSPlusBSDInfo permissions;
        public FolderInfo userInfo;
        public ExtendedFolderInfo finderInfo;
        public uint textEncoding;
        public uint reserved;
    }

    /// <summary>
    /// Eight 8-byte descriptors make 64 bytes. As with HFS, an all-zero descriptor ends the used
    /// entries.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HFSPlusExtentRecord
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public HFSPlusExtentDescriptor[] extents;
    }

    /// <summary>
    /// The key is 12 bytes. fileID, forkType and startBlock are read by reflection using these
    /// names, so keep them unchanged.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HFSPlusExtentKey
    {
        public ushort keyLength;
        public byte forkType;

        /// <summary>
        /// must be zero
        /// </summary>
        public byte pad;
        public uint fileID;
        public uint startBlock;
    }
    /// <summary>
    /// HFS+ / HFSX volume header (TN1150), at byte 1024 of the volume; big endian
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HFSPlusVolumeHeaderFields
    {
        /// <summary>
        /// This totals 512 bytes: 80 bytes of scalars up to encodingsBitmap, 32 of finderInfo, and
        /// five 80-byte forks.
        /// </summary>
        public ushort signature;
        public ushort version;
        public uint attributes;
        public uint lastMountedVersion;
        public uint journalInfoBlock;
        public uint createDate;
        public uint modifyDate;
        public uint backupDate;
        public uint checkedDate;
        public uint fileCount;
        public uint folderCount;
        public uint blockSize;
        public uint totalBlocks;
        public uint freeBlocks;
        public uint nextAllocation;
        public uint rsrcClumpSize;
        public uint dataClumpSize;
        public uint nextCatalogID;
        public uint writeCount;
        public ulong encodingsBitmap;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public uint[] finderInfo;
        public HFSPlusForkData allocationFile;
        public HFSPlusForkData extentsFile;
        public HFSPlusForkData catalogFile;
        public HFSPlusForkData attributesFile;
        public HFSPlusForkData startupFile;
    }
    #endregion
}
