/*
 * Reads an Ext superblock from a cluster space or from a buffer, marshals its common fields and
 * the extended fields that start 84 bytes in, and caches the block size derived from the log
 * field. The space constructor reads two candidate positions, cluster 2 and cluster 0. It keeps
 * the first that passes ExtBootSector.IsExtBootSector, records which one was used, and throws if
 * neither passes. The properties then read these cached values, so nothing is reread after
 * construction.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

using Common;

// This class is a wrapper around read-only Ext partition's superblock.
namespace NetFSTools.Ext
{
    public class ExtSuperblock
    {
        public ExtSuperblock(IClusterSpace space)
        {
            if (space == null)
            {
                throw new ArgumentNullException("ExtSuperblock.IClusterSpace is null");
            }

            Segment superblockWithoutBootSignature = new Segment(1024);

            Segment superblock_s1 = new Segment(1024),
                    superblock_s0 = new Segment(1024);

            // Both candidates are read up front. The one at cluster 2 is checked first, so a valid
            // superblock at cluster 0 is used only when cluster 2 fails the check.
            space.ReadClusters(2, 2, superblock_s1);
            space.ReadClusters(0, 2, superblock_s0);

            ExtSuperblockFields sb_s1 = (ExtSuperblockFields)Marshal.PtrToStructure
                (superblock_s1.Data, typeof(ExtSuperblockFields));

            ExtSuperblockFields sb_s0 = (ExtSuperblockFields)Marshal.PtrToStructure
                (superblock_s0.Data, typeof(ExtSuperblockFields));

            if (ExtBootSector.IsExtBootSector(sb_s1))
            {
                superblockWithoutBootSignature = superblock_s1;
                __CommonFields = sb_s1;
                __SpaceForBootRecordDataSkipped = false;
            }
            else if (ExtBootSector.IsExtBootSector(sb_s0))
            {
                superblockWithoutBootSignature = superblock_s0;
                __CommonFields = sb_s0;
                // True marks that the superblock sat at the very start of the space rather than at
                // the later position.
                __SpaceForBootRecordDataSkipped = true;
            }
            else
            {
                throw new Exception("File system is not valid.");
            }

            // The extended fields are marshalled from byte 84 (48 + 36) of the same buffer the
            // common fields came from, so both views describe one superblock.
            long extendedFieldsAddress = ((long)superblockWithoutBootSignature.Data) + 48 + 36;
            __BlockSize = __ComputeBlockSize(CommonFields);
            __ExtendedFields = (ExtSuperblockExtendedFields)Marshal.PtrToStructure
                (new IntPtr(extendedFieldsAddress), typeof(ExtSuperblockExtendedFields));
        }

        public bool SpaceForBootRecordDataSkipped
        {
            get
            {
                return __SpaceForBootRecordDataSkipped;
            }
        }

        /// <summary>
        /// Expects the superblock at offset 0 of the buffer. There is no null or signature check
        /// here, only the block-size check, and SpaceForBootRecordDataSkipped stays false.
        /// </summary>
        public ExtSuperblock(Segment data)
        {
            __CommonFields = (ExtSuperblockFields)Marshal.PtrToStructure
                (data.Data, typeof(ExtSuperblockFields));

            long extendedFieldsAddress = ((long)data.Data) + 48 + 36;
            __BlockSize = __ComputeBlockSize(CommonFields);
            __ExtendedFields = (ExtSuperblockExtendedFields)Marshal.PtrToStructure
                (new IntPtr(extendedFieldsAddress), typeof(ExtSuperblockExtendedFields));
        }

        public ExtSuperblockFields CommonFields
        {
            get
            {
                return __CommonFields;
            }
        }

        public ExtSuperblockExtendedFields ExtendedFields
        {
            get
            {
                return __ExtendedFields;
            }
        }

        public uint RevisionLevel
        {
            get
            {
                return __CommonFields.s_rev_level;
            }
        }

        public ushort InodeSize
        {
            get
            {
                // Zero in the extended field is treated as absent, which gives the 128-byte
                // default.
                if (__ExtendedFields.s_inode_size != 0)
                {
                    return __ExtendedFields.s_inode_size;
                }
                else
                {
                    return 128;
                }
            }
        }

        // 1024B, 2048B, 4096B
        public uint BlockSize
        {
            get
            {
                return __BlockSize;
            }
        }

        // Ext block sizes range from 1024B (log 0) up to 65536B (log 6).
        private static uint __ComputeBlockSize(ExtSuperblockFields fields)
        {
            // Example: s_log_block_size 2 gives 1024 << 2 = 4096 bytes, and any value above 6
            // throws before the shift.
            uint logBlockSize = (uint)fields.s_log_block_size;
            if (logBlockSize > 6)
            {
                throw new Exception("File system is not valid.");
            }
            return 1024u << (int)logBlockSize;
        }

        private ExtSuperblockFields __CommonFields;
        private ExtSuperblockExtendedFields __ExtendedFields;
        private uint __BlockSize;
        private bool __SpaceForBootRecordDataSkipped;
    }
}
