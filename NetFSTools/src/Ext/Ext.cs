/*
 * Gives cluster access to the data of one ext inode. The constructor loads the inode and builds an
 * ExtentList that maps each logical block (VCN) to a physical block. The list comes from the ext4
 * extent tree or from the direct and indirect block pointers. Symlink, device and socket inodes
 * get only a placeholder. The list is wrapped in a MappedClusterSpace over the file system's data
 * space, which serves reads and writes. Symlink reads skip it and copy the link text straight into
 * the destination.
 */
using System;
using System.Runtime.InteropServices;
using Common;
using System.Collections.Generic;

namespace NetFSTools.Ext
{

    /// <summary>
    /// Each physical block number taken from the inode is reduced by ReadBlockOffset before it is
    /// used as a cluster of the file system's DataSpace.
    /// </summary>
    public class ExtClusterSpace : IClusterSpace
    {
        ExtInode __Inode;
        MappedClusterSpace __MappedClusterSpace;
        ExtentList __ExtentList;
        ExtFileSystem __FileSystem;
        public ExtClusterSpace(ExtFileSystem fileSystem, uint startInodeNumber)
        {
            if (fileSystem == null) throw new ArgumentNullException("ExtClusterSpace.ExtFileSystem is null.");
            // Inode numbers 0 and 1 are rejected before any inode is read.
            if (startInodeNumber < 2) throw new ArgumentException("ExtClusterSpace.uint cannot be less than 2.");

            __ExtentList = new ExtentList();


            __FileSystem = fileSystem;
            __Inode = new ExtInode(fileSystem, startInodeNumber);


            // These kinds are tested before the extents flag, so their data area is never parsed
            // as a block map.
            if (__Inode.IsLink || __Inode.IsCharacterDevice || __Inode.IsBlockDevice || __Inode.IsSocket)
            {
                MapNothing();
            }
            else if (__Inode.IsUsingExtents)
            {
                ReadExtent(__Inode.InodeDataSegment);
            }
            else
            {
                ReadIndirectBlocks();
            }

            // Both sides are in bytes. Example: with block size 4096, i_size 20480 and 3 blocks
            // mapped, 12288 < 20480. If HighestVCN is 2, an unmapped tail is added at VCN 3 with
            // length 20480/4096 - 2 = 3.
            if ((__ExtentList.MappingLength * __FileSystem.Superblock.BlockSize < __Inode.InodeFields.i_size) && __Inode.IsRegularFile)
            {
                __ExtentList.AddMapping(__ExtentList.HighestVCN + 1, ExtentList.NONE_CLUSTER, (__Inode.InodeFields.i_size / __FileSystem.Superblock.BlockSize) - __ExtentList.HighestVCN);
            }

            // Must come last, after every mapping, including the tail, has been added.
            __MappedClusterSpace = new MappedClusterSpace(__FileSystem.DataSpace, __ExtentList);
        }

        private void MapNothing()
        {
            // One unmapped block at VCN 0 means the list is never empty for these inode kinds.
            __ExtentList.AddMapping(0, ExtentList.NONE_CLUSTER, 1);
        }

        /// <summary>
        /// Reads a single pointer block and returns all BlockSize/4 of its 32-bit entries, which is
        /// 1024 for 4096-byte blocks. Block number 0 returns an empty list without reading
        /// anything.
        /// </summary>
        private List<uint> GetIndirectBlockValues(uint blockNo)
        {
            List<uint> values = new List<uint>();
            if (blockNo == 0)
            {
                return values;
            }
            Segment block = new Segment(__FileSystem.Superblock.BlockSize);
            __FileSystem.DataSpace.ReadClusters(blockNo - __FileSystem.ReadBlockOffset, 1, block);
            for (int i = 0; i < __FileSystem.Superblock.BlockSize / 4; i++)
            {
                // a zero pointer is a hole: it stays in the list so that the blocks after it keep their place
                int indir = Marshal.ReadInt32(block.Data, i * 4);
                values.Add((uint)indir);
            }

            return values;
        }

        /// <summary>
        /// Walks the classic block map in logical order. Every nonzero pointer becomes a one-block
        /// mapping at the current vcn. Zero entries still advance vcn, so a hole does not shift the
        /// blocks after it.
        /// </summary>
        private void ReadIndirectBlocks()
        {
            uint vcn = 0;

            // Slots 1 to 12 of GetInodeDataBlock are the direct pointers, so they cover VCNs 0 to
            // 11.
            for (uint i = 1; i < 13; i++)
            {
                if (__Inode.GetInodeDataBlock(i) == 0)
                {
                    vcn++;
                    continue;
                }

                __ExtentList.AddMapping(vcn++, __Inode.GetInodeDataBlock(i) - __FileSystem.ReadBlockOffset, 1);
            }

            // Slot 13 is the single-indirect block. With 4096-byte blocks it maps the next 1024
            // VCNs.
            if (__Inode.GetInodeDataBlock(13) != 0)
            {
                foreach (uint bl in GetIndirectBlockValues(__Inode.GetInodeDataBlock(13)))
                {
                    if (bl != 0)
                    {
                        __ExtentList.AddMapping(vcn, bl - __FileSystem.ReadBlockOffset, 1);
                    }
                    vcn++;
                }
            }

            // Slot 14 is double-indirect: each entry names a pointer block, whose entries are the
            // data blocks.
            if (__Inode.GetInodeDataBlock(14) != 0)
            {
                foreach (uint bx in GetIndirectBlockValues(__Inode.GetInodeDataBlock(14)))
                {
                    foreach (uint bl in GetIndirectBlockValues(bx))
                    {
                        if (bl != 0)
                        {
                            __ExtentList.AddMapping(vcn, bl - __FileSystem.ReadBlockOffset, 1);
                        }
                        vcn++;
                    }

                }
            }

            // Slot 15 is triple-indirect, one more level of pointer blocks than slot 14.
            if (__Inode.GetInodeDataBlock(15) != 0)
            {
                foreach (uint bx in GetIndirectBlockValues(__Inode.GetInodeDataBlock(15)))
                {
                    foreach (uint by in GetIndirectBlockValues(bx))
                    {
                        foreach (uint bl in GetIndirectBlockValues(by))
                        {
                            if (bl != 0)
                            {
                                __ExtentList.AddMapping(vcn, bl - __FileSystem.ReadBlockOffset, 1);
                            }
                            vcn++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Parses one extent-tree node that starts at the segment's first byte. Offset advances by
        /// 12 before each read, so the 12-byte header is skipped and entry n is read at byte 12*n.
        /// Leaf nodes (depth 0) add mappings. Index nodes load each child block and recurse, and
        /// the recursion appends to the same list.
        /// </summary>
        private void ReadExtent(Segment data)
        {
            uint offset = 0;

            Ext4ExtentHeader extExtentHeader = (Ext4ExtentHeader)Marshal.PtrToStructure(data.Data, typeof(Ext4ExtentHeader));

            if (extExtentHeader.eh_depth == 0)
            {
                for (int i = 1; i <= extExtentHeader.eh_entries; i++)
                {
                    offset += 12;
                    Segment dataSegment = new Segment(data, offset);
                    Ext4Extent extent = (Ext4Extent)Marshal.PtrToStructure(dataSegment.Data, typeof(Ext4Extent));

                    // Joins the high 16-bit and low 32-bit halves into one physical block number.
                    ulong nBlockStart = ((ulong)extent.ee_start_hi << 32) + extent.ee_start_lo;


                    // An extent whose start block is 0 is skipped and adds no mapping.
                    if (nBlockStart != 0)
                    {
                        // There is an unused extent before THIS extent

                        if (__ExtentList.Count != 0)
                        {
                            Extent lastExt = __ExtentList[__ExtentList.Count - 1];
                            // Example: the last mapping covers VCN 0 with length 4 and this extent
                            // begins at ee_block 10. An unmapped run is then added at VCN 4 with
                            // length 6.
                            if (lastExt.VCN + lastExt.Length < extent.ee_block)
                            {
                                __ExtentList.AddMapping(lastExt.VCN + lastExt.Length, ExtentList.NONE_CLUSTER, extent.ee_block - (lastExt.VCN + lastExt.Length));
                            }
                        }

                        __ExtentList.AddMapping(extent.ee_block, nBlockStart - __FileSystem.ReadBlockOffset, extent.ee_len);
                    }
                }

                // A leading hole: if the first mapping starts after VCN 0, VCNs 0 up to that start
                // are added as unmapped.
                if (__ExtentList.Count > 0)
                {
                    if (__ExtentList[0].VCN > 0)
                    {
                        __ExtentList.AddMapping(0, ExtentList.NONE_CLUSTER, __ExtentList[0].VCN);
                    }
                }
            }
            else
            {
                for (int i = 1; i <= extExtentHeader.eh_entries; i++)
                {
                    offset += 12;
                    Segment dataSegment = new Segment(data, offset);
                    Ext4ExtentIdx extent = (Ext4ExtentIdx)Marshal.PtrToStructure(dataSegment.Data, typeof(Ext4ExtentIdx));

                    ulong nBlockStart = (((ulong)extent.ei_leaf_hi) << 32) + extent.ei_leaf_lo;
                    Segment newSegmentData = new Segment(__FileSystem.Superblock.BlockSize);
                    // One block is read for the child node, and it is parsed with the same
                    // routine.
                    __FileSystem.DataSpace.ReadClusters(nBlockStart - __FileSystem.ReadBlockOffset, 1, newSegmentData);

                    ReadExtent(newSegmentData);


                }
            }
        }

        #region IClusterSpace Members

        public uint ClusterSize
        {
            get { return __MappedClusterSpace.ClusterSize; }
        }

        public ulong ClusterCount
        {
            get { return __MappedClusterSpace.ClusterCount; }
        }

        /// <summary>
        /// StartCluster and ClusterCount only matter for non-symlinks. For a symlink, i_size bytes
        /// of link text are always copied to the start of Destination, so Destination needs room
        /// for i_size bytes.
        /// </summary>
        public void ReadClusters(ulong StartCluster, uint ClusterCount, Segment Destination)
        {

            if (__Inode.IsLink)
            {
                // When i_blocks is 0, the link text sits in the inode's own block area. Otherwise
                // it is in the block named by i_block[0].
                if (__Inode.InodeFields.i_blocks == 0)
                {
                    for (int i = 0; i < __Inode.InodeFields.i_size; i++)
                    {
                        Marshal.WriteByte(Destination.Data, i, Marshal.ReadByte(__Inode.InodeDataSegment.Data, i));
                    }
                }
                else
                {
                    uint blockOffset = __Inode.InodeFields.i_block[0];
                    Segment tempSeg = new Segment(__FileSystem.Superblock.BlockSize);
                    __FileSystem.DataSpace.ReadClusters(blockOffset - __FileSystem.ReadBlockOffset, 1, tempSeg);

                    for (int i = 0; i < __Inode.InodeFields.i_size; i++)
                    {
                        Marshal.WriteByte(Destination.Data, i, Marshal.ReadByte(tempSeg.Data, i));
                    }
                }
            }
            else
            {
                __MappedClusterSpace.ReadClusters(StartCluster, ClusterCount, Destination);
            }

        }

        /// <summary>
        /// Writes go straight to the mapped space, with no special case for symlinks.
        /// </summary>
        public void WriteClusters(ulong StartCluster, uint ClusterCount, Segment DataToWrite)
        {
            __MappedClusterSpace.WriteClusters(StartCluster, ClusterCount, DataToWrite);
        }

        /// <summary>
        /// Returns the list built by the constructor.
        /// </summary>
        public ExtentList ExtentList
        {
            get { return __ExtentList; }
        }



        #endregion
    }







}
