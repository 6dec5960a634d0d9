/*
 * Presents the ext block allocation bitmaps of all block groups as one byte stream, with one bit
 * per block. ReadData walks the requested byte range one byte at a time. Whenever a byte falls in
 * a block group other than the cached one, ReadBlockBitmap looks up that group's bitmap block in
 * the group descriptor table and loads the bitmap into __BlockBitmap. Each later byte in the same
 * group then comes from that cache.
 */
using System;
using System.Runtime.InteropServices;

namespace NetFSTools.Ext
{
  public class ExtBitmap : IFileSystemBitmap
    {
       private ExtFileSystem __FileSystem;
       private ulong __BlockGroupDescriptorTableSize;
       private Int64 __CurrentBlockGroup;
       private Common.Segment __BlockBitmap;

       public ExtBitmap(ExtFileSystem fileSystem)
       {
         __FileSystem = fileSystem;
         // Counts the blocks the descriptor table fills at 32 bytes per group. For example, 65536
         // blocks in groups of 8192 give 8 groups and 256 bytes, which is one block when blocks
         // are 1024 bytes.
         __BlockGroupDescriptorTableSize = (ulong)Math.Round(Math.Ceiling((32.0 *
                                      ((double)__FileSystem.Superblock.CommonFields.s_blocks_count /
                                      (double)__FileSystem.Superblock.CommonFields.s_blocks_per_group)) /
                                      __FileSystem.Superblock.BlockSize), MidpointRounding.AwayFromZero);
          
          // -1 matches no group, so the first ReadData call always loads a bitmap.
          __CurrentBlockGroup = -1;
       }

       public void ReadData(ulong startPos, uint size, Common.Segment destination)
      {
				if(!__FileSystem.Cached)
				{
					__FileSystem.Cached = true;
				}
				// byte offset of startPos inside its block group's bitmap
				int bitmapOffset = (int)(startPos % (__FileSystem.Superblock.CommonFields.s_blocks_per_group / 8));
				ulong index = 0;
				
        for(ulong counter = startPos; counter < startPos + (ulong)size; counter++)
				{
          // Each bitmap byte covers 8 blocks. With 8192 blocks per group, byte 1500 covers blocks
          // 12000 to 12007, which is group 1, and the byte sits at offset 1500 % 1024 = 476 in
          // that group's bitmap.
          ulong block_group = (counter * 8) / __FileSystem.Superblock.CommonFields.s_blocks_per_group;
					if(((long)block_group) != __CurrentBlockGroup)
					{
						ReadBlockBitmap(block_group);
						bitmapOffset = (int)(counter % (__FileSystem.Superblock.CommonFields.s_blocks_per_group / 8));
					}
					byte bitmapByte = Marshal.ReadByte(__BlockBitmap.Data, bitmapOffset);
					Marshal.WriteByte(destination.Data, (int)index, bitmapByte);
					bitmapOffset ++;
					index++;
				}

      }

      private void ReadBlockBitmap(ulong blockGroupNumber)
			{
				Common.Segment descriptorTable = new Common.Segment((uint)(__BlockGroupDescriptorTableSize * __FileSystem.Superblock.BlockSize));
				__FileSystem.DataSpace.ReadClusters(0, (uint)__BlockGroupDescriptorTableSize, descriptorTable);
        ulong block_no			 = (ulong)(uint)Marshal.ReadInt32(descriptorTable.Data, 
				                                                                  (int)(32 * blockGroupNumber));	
				__BlockBitmap = new Common.Segment(__FileSystem.Superblock.CommonFields.s_blocks_per_group / 8);
        
					__FileSystem.DataSpace.ReadClusters(
					block_no - __FileSystem.ReadBlockOffset,
        ((__FileSystem.Superblock.CommonFields.s_blocks_per_group / 8) / 
				 __FileSystem.Superblock.BlockSize),
				__BlockBitmap);
				__CurrentBlockGroup = ((Int64)blockGroupNumber);
			}

     // Size in bytes
     public ulong Size
      {
        get { 
                // Uses one bit per block, rounded up, so 8193 blocks with no read offset need 1025
                // bytes.
                return (ulong)(Math.Ceiling(((__FileSystem.DataSpace.ClusterCount + __FileSystem.ReadBlockOffset) / 8.0)));
            }
      }
  }
}
