using System.Runtime.InteropServices;

namespace NetFSTools.Ext
{
    /// <summary>
    /// Pack = 1 keeps each marshalled field at its on-disk byte offset with no padding. The fields
    /// total 128 bytes, which is the inode size used when the superblock gives none.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ExtInodeFields
    {
        public ushort i_mode;
        public ushort i_uid;
        public uint i_size;
        public uint i_atime;
        public uint i_ctime;
        public uint i_mtime;
        public uint i_dtime;
        public ushort i_gid;
        public ushort i_links_count;
        public uint i_blocks;
        public uint i_flags;
        // Specifies OS-dependent value
        public uint i_osd1;

        /// <summary>
        /// There are fifteen block pointers. In ext2 the first twelve are direct, then come single,
        /// double and triple indirect.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)]
        public uint[] i_block;
        public uint i_generation;
        public uint i_file_acl;
        public uint i_dir_acl;
        public uint i_faddr;
        
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public byte[] i_osd2;
    }

    /// <summary> The first 84 bytes of the ext2 superblock (the extended fields follow) </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ExtSuperblockFields
    {
        /// <summary>
        /// These widths put s_magic at byte offset 56 and make the struct 84 bytes long.
        /// ExtSuperblock adds those 84 bytes to find the extended fields.
        /// </summary>
        public uint s_inodes_count;
        public uint s_blocks_count;
        public uint s_r_blocks_count;
        public uint s_free_blocks_count;
        public uint s_free_inodes_count;
        public uint s_first_data_block;
        public uint s_log_block_size;
        public uint s_log_frag_size;
        public uint s_blocks_per_group;
        public uint s_frags_per_group;
        public uint s_inodes_per_group;
        public uint s_mtime;
        public uint s_wtime;
        public ushort s_mnt_count;
        public ushort s_max_mnt_count;
        public ushort s_magic;
        public ushort s_state;
        public ushort s_errors;
        public ushort s_minor_rev_level;
        public uint s_lastcheck;
        public uint s_checkinterval;
        public uint s_creator_os;
        public uint s_rev_level;
        public ushort s_def_resuid;
        public ushort s_def_resgid;
    }

    /// <summary>
    /// Read from byte 84 of the superblock. The fields span 120 bytes, so they end at byte 204.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ExtSuperblockExtendedFields
    {
        // First non-reserved inode
        public uint s_first_ino;
        // Size of inode structure, in bytes
        public ushort s_inode_size;
        // Block group # of this superblock.
        public ushort s_block_group_nr;
        // Compatible feature set flags.  Kernel can still read/write this fs even if 
        // it doesn't understand a flag; e2fsck should not do any fixups if these are set.
        public uint s_feature_compat;
        // Incompatible feature set.
        public uint s_feature_incompat;
        // Readonly-compatible feature set.
        // If it can't read the fs, e2fsck must not do any fixups.
        public uint s_feature_ro_compat;
        // 128-bit uuid for volume
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] s_uuid;
        // volume name
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] s_volume_name;
        // directory where last mounted
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] s_last_mounted;
        // For compression
        public uint s_algo_bitmap;
    }
}
