/*
 * Reads ext inodes and directory entries from a file system's data space. ExtInode locates an
 * inode by way of its block group's descriptor and the inode table, copies the on-disk record into
 * ExtInodeFields, and answers type questions from the mode and flag bits. ExtFileNameInfo parses
 * one directory entry from a block, loads the ExtInode it names, and exposes that inode's times,
 * size and type through the file-name and attribute interfaces.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
namespace NetFSTools.Ext
{
    public class ExtInode
    {
        ExtInodeFields __InodeFields;
        ExtFileSystem __FileSystem;
        Common.Segment __InodeBlockSegment;

        public ExtInode(ExtFileSystem fileSystem, uint inodeNumber)
        {
            if (fileSystem == null)
                throw new ArgumentNullException("ExtInode.ExtFileSystem is null.");
            // Inode numbers start at 1 and number 1 is refused here, so every number reaching the
            // arithmetic below is at least 2 and inodeNumber - 1 cannot wrap.
            if (inodeNumber < 2)
                throw new ArgumentException("ExtInode.uint cannot be less than 2.");

            __FileSystem = fileSystem;
            // Group descriptors are 32 bytes each, so the group's entry sits at blockGroup * 32
            // bytes into the table, split here into a block index and an offset in that block.
            // Example: with 8192 inodes per group and 4096-byte blocks, inode 8200 is in group 1,
            // at descriptor block 0, offset 32.
            uint blockGroup = (inodeNumber - 1) / (uint)__FileSystem.Superblock.CommonFields.s_inodes_per_group;
            uint blockDescTable = blockGroup * 32 / (uint)__FileSystem.Superblock.BlockSize;
            uint blockGroupOffset = blockGroup * 32 % (uint)__FileSystem.Superblock.BlockSize;

            // Read table block
            Common.Segment blockDescTableSegment = new Common.Segment(__FileSystem.Superblock.BlockSize);
            __FileSystem.DataSpace.ReadClusters(blockDescTable, 1, blockDescTableSegment);

            // Read inode table block
            uint inodeTableBlock = (uint)Marshal.ReadInt32(blockDescTableSegment.Data, (int)((uint)blockGroupOffset + 8));

            // Now read this block to memory and extract information about inode
            uint inodeOffsetBlockCount = ((inodeNumber - 1) % (uint)__FileSystem.Superblock.CommonFields.s_inodes_per_group * (uint)__FileSystem.Superblock.InodeSize) / (uint)__FileSystem.Superblock.BlockSize;
            uint inodesPerBlock = (uint)__FileSystem.Superblock.BlockSize / (uint)__FileSystem.Superblock.InodeSize;
            uint inodeOffset = ((inodeNumber - 1) % inodesPerBlock) * (uint)__FileSystem.Superblock.InodeSize;

            Common.Segment inodesBlockSegment = new Common.Segment(__FileSystem.Superblock.BlockSize);
            // ReadBlockOffset is subtracted so that the block number from the descriptor becomes a
            // cluster index in DataSpace.
            __FileSystem.DataSpace.ReadClusters((ulong)(inodeTableBlock + inodeOffsetBlockCount - __FileSystem.ReadBlockOffset), 1, inodesBlockSegment);

            // Create new segments and try to convert data to inode
            Common.Segment inodeSegment = new Common.Segment(inodesBlockSegment, (uint)inodeOffset);
            // The inode bytes are copied into the managed ExtInodeFields layout, so later changes
            // to the block buffer do not reach __InodeFields.
            __InodeFields = (ExtInodeFields)Marshal.PtrToStructure(inodeSegment.Data, typeof(ExtInodeFields));
            
            // Create inode block pointer segment
            __InodeBlockSegment = new Common.Segment(inodeSegment, 40);
        }

        public bool IsLink
        { get { return ((__InodeFields.i_mode & 0xA000) == 0xA000); } }
        public bool IsBlockDevice
        { get { return ((__InodeFields.i_mode & 0x6000) == 0x6000); } }
        public bool IsCharacterDevice
        { get { return ((__InodeFields.i_mode & 0x2000) == 0x2000); } }
        public bool IsRegularFile
        { get { return ((__InodeFields.i_mode & 0x8000) == 0x8000); } }
        public bool IsDirectory
        {
            get
            {
                // The mode tests only check that the bits are set, and block devices (0x6000) and
                // sockets (0xC000) both contain the 0x4000 directory bit, so they must be ruled
                // out first.
                if ((IsBlockDevice) || (IsCharacterDevice) || (IsSocket))
                    return (false);
                else
                    return ((__InodeFields.i_mode & 0x4000) == 0x4000);
            }
        }
        public bool IsSocket
        { get { return ((__InodeFields.i_mode & 0xC000) == 0xC000); } }
        public bool IsUsingExtents
        { get { return ((__InodeFields.i_flags & 0x00080000) == 0x00080000); } }
        public ExtFileSystem FileSystem
        { get { return __FileSystem; } }
        public ExtInodeFields InodeFields
        { get { return __InodeFields; } }
        public Common.Segment InodeDataSegment
        { get { return __InodeBlockSegment; } }

        //! In the unextended, but not extend inode structure;
        //  i_block is an array of length EXT2_N_BLOCKS of 32bit block numbers. 
        //  Of these, the first EXT2_NDIR_BLOCKS point to data blocks allocated 
        //  for a file; next is a singly indirect block pointer, with the address 
        //  of a block that contains pointer to data blocks; next is a doubly 
        //  indirect block pointer, whose block contains pointers to blocks 
        //  containing pointers to data blocks, and last is a triply indirect 
        //  block pointer.
        public uint GetInodeDataBlock(uint number)
        {
            // number is 1-based, so 1 returns i_block[0] and 13 returns the singly indirect
            // pointer. When IsUsingExtents is true, these words hold extent data rather than block
            // numbers.
            if ((number < 1) || (number > 15))
                throw new ArgumentException("ExtInode.GetInodeDataBlock.uint should be in range from 1 to 15.");
            return (__InodeFields.i_block[number - 1]);
        }
    }

    public class ExtFileNameInfo : IFileNameInfo, IFileAttributes
    {
        private ExtInode __Inode;
        private string __FileName;
        private byte[] __BinaryFileName;
        private ulong __UsedOffset;
        private uint __InodeNumber;
        ExtDescriptor __Descriptor;
        /// <summary>
        /// Parses the directory entry found at byte offset of block blockNumber in space. The
        /// layout is a 4-byte inode number, a 2-byte record length, a 1-byte name length, a 1-byte
        /// file type and then the name bytes.
        /// </summary>
        public ExtFileNameInfo(ExtFileSystem fileSystem, uint blockNumber, Common.IClusterSpace space, ulong offset)
        {
            // Read block
            Common.Segment block = new Common.Segment(space.ClusterSize);
            space.ReadClusters(blockNumber, 1, block);

            int tOffset = (int)offset;

            // Is it the end of the block
            if ( tOffset == (uint)fileSystem.Superblock.BlockSize )
            {
                __UsedOffset = 0;
                return;
            }

            // Read fields
            __InodeNumber = (uint)Marshal.ReadInt32(block.Data, tOffset);
            tOffset += 4;
            UInt16 recordLength = (ushort)Marshal.ReadInt16(block.Data, tOffset);
            tOffset += 2;
            byte nameLength = Marshal.ReadByte(block.Data, tOffset);
            tOffset++;
            byte fileType = Marshal.ReadByte(block.Data, tOffset);
            tOffset++;

            // Read name
            __BinaryFileName = new byte[nameLength];
            for (int i = 0; i < nameLength; i++)
                __BinaryFileName[i] = Marshal.ReadByte(block.Data, tOffset + i);
            // The name is decoded with the file system's configured encoding. The raw bytes are
            // kept in __BinaryFileName for callers that need them unchanged.
            __FileName = fileSystem.Encoding.GetString(__BinaryFileName);

            // Set used offset
            __UsedOffset = recordLength;

            // Create inode
            // (!)(__InodeNumber != 0) : to avoid problem when __InodeNumber is 0, created for revocery.
            if (__InodeNumber != 0)
                __Inode = new ExtInode(fileSystem, __InodeNumber);

            __Descriptor.FileNameInfo = this;
        }
        public uint InodeNumber
        {
            get
            {
                return __InodeNumber;
            }
        }

        public object ParentDirectoryDescriptor
        {
            get { throw new NotSupportedException(); }
        }

        public object Descriptor
        {
            get
            {
                return __Descriptor;
            }
        }

        public DateTime AccessTime
        { get { return (new DateTime(1970, 1, 1).AddSeconds(__Inode.InodeFields.i_atime)); } }

        public FileAttributes Attributes
        {
            get
            {
                FileAttributes attributes = 0;
                // A link's mode (0xA000) also contains the 0x8000 bit tested by IsRegularFile, so
                // a link gets both SymbolicLink and Archive.
                if (__Inode.IsLink)
                    attributes |= FileAttributes.SymbolicLink;
                if (__Inode.IsRegularFile)
                    attributes |= FileAttributes.Archive;
                return (attributes);
            }
        }

        public DateTime CreateTime
        { get { return (new DateTime(1970, 1, 1).AddSeconds(__Inode.InodeFields.i_ctime)); } }

        public string FileName
        { get { return (__FileName); } }

        public byte[] BinaryFileName
        { get { return (__BinaryFileName); } }

        public bool IsAlias
        { get { return (false); } }
        public bool IsDirectory
        { get { return (__Inode.IsDirectory); } }
        public DateTime ModifyTime
        { get { return (new DateTime(1970, 1, 1).AddSeconds(__Inode.InodeFields.i_mtime)); } }
        //! The value of this record should be according to the 'record length' field.
        public ulong UsedOffset
        { get { return (__UsedOffset); } }
        public ulong FileSize
        {
            get
            {
                // Revision 0 file systems and links use only the 32-bit i_size. From revision 1
                // on, a regular file's i_dir_acl holds the upper 32 bits, so i_dir_acl 1 with
                // i_size 16 gives 4294967312. Any other inode type, such as a directory, reports
                // 0.
                if ((__Inode.FileSystem.Superblock.CommonFields.s_rev_level < 1) || (__Inode.IsLink))
                    return (__Inode.InodeFields.i_size);
                else if (__Inode.IsRegularFile)
                    return (((ulong)__Inode.InodeFields.i_dir_acl << 32) + __Inode.InodeFields.i_size);
                return (0);
            }
        }
    }
}
