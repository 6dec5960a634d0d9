/*
 * Checks whether a superblock describes an ext file system. For a valid one, it records the size
 * in 512-byte sectors and an ext generation chosen from the revision level and feature flags. The
 * static checks and the constructor both parse the segment through ExtSuperblock, and the
 * constructor throws when the checks fail.
 */
using System;

namespace NetFSTools.Ext
{
	public partial class ExtBootSector
	{
		private long __NumberOfSectors;
		private ExtType __EXTType;

		public static bool IsExtBootSector(Common.Segment seg)
		{
			if(seg == null)
		  { throw new System.ArgumentNullException("IsExtBootSector() method. Segment is null"); }
		
			ExtSuperblock sb_ext = new ExtSuperblock(seg);
			return IsExtBootSector(sb_ext.CommonFields);
		}

		public static bool IsExtBootSector(ExtSuperblockFields superblock)
		{
			
			double blockGroupCount = (double)superblock.s_blocks_count / (double)superblock.s_blocks_per_group;
			// The block size is 1024 shifted by the log field, so 0 gives 1024 and 2 gives 4096.
			// The first data block must then be 1 for 1024-byte blocks and 0 for larger ones.
			uint BlockSize = 1024u << (int)superblock.s_log_block_size ;
			if( superblock.s_blocks_count > (superblock.s_blocks_per_group * blockGroupCount))
			{ return false; }

			if(BlockSize == 1024)
			{
				if(superblock.s_first_data_block != 1)
				{ return false; }
			}
			else if(BlockSize > 1024)
			{
				if(superblock.s_first_data_block != 0)
				{
					return false;
				}
			}
			
			if(superblock.s_magic != 0xEF53)
			{ return false; }

			return true;
		}

		public ExtBootSector(Common.Segment seg)
		{
			if(seg == null)
			{
				throw new System.ArgumentNullException("ExtBootSector.Segment is null");
			}

			ExtSuperblock sb_ext = new ExtSuperblock(seg);
			if(!IsExtBootSector(sb_ext.CommonFields))
			{
				throw new System.Exception("Boot sector of the Ext partition is not valid.");
			}
			// For example, 65536 blocks of 4096 bytes give 268435456 bytes, or 524288 sectors.
			__NumberOfSectors = (long)((ulong)sb_ext.CommonFields.s_blocks_count * (uint)(1024 << (int)sb_ext.CommonFields.s_log_block_size)) / 512;
			// Revision levels other than 0 and 1 leave the type at the enum's default value.
			if(sb_ext.RevisionLevel == 0)
      {
        __EXTType = ExtType.Ext2;
      }
      else if(sb_ext.RevisionLevel == 1)
      {
          // Ext4 is chosen when incompat bit 0x8 is clear and both ro_compat and incompat have
          // bits outside the masks 0x7 and 0x16. Otherwise Ext3 needs compat bit 0x4 and no bits
          // outside those masks.
          bool is_ext4 = ((sb_ext.ExtendedFields.s_feature_incompat & 0x8u) == 0x8u);
          is_ext4 = !is_ext4;
          is_ext4 = is_ext4 && ((sb_ext.ExtendedFields.s_feature_ro_compat & ~0x7u) != 0);       
          is_ext4 = is_ext4 && ((sb_ext.ExtendedFields.s_feature_incompat & ~0x16u) != 0);

          if(is_ext4)
          {
            __EXTType = ExtType.Ext4;
          }
          else
          {
            bool is_ext3 =  ((sb_ext.ExtendedFields.s_feature_compat & 0x4u) == 0x4u);
            is_ext3 = is_ext3 && ((sb_ext.ExtendedFields.s_feature_ro_compat & ~0x7u) == 0);
            is_ext3 = is_ext3 && ((sb_ext.ExtendedFields.s_feature_incompat & ~0x16u) == 0);
          if(is_ext3)
          {
            __EXTType = ExtType.Ext3;
          }
          else
          {
            __EXTType = ExtType.Ext2;
          }

          }

      }
		}

		public long NumberOfSectors
		{
			get{ return __NumberOfSectors; }
		}

		public ExtType ExtType 
		{
			get { return __EXTType; }
		}
	}
}
