/*
 * Maps a superblock segment to a partition type using the same revision and feature-flag tests as
 * the constructor, but does not validate the superblock first.
 */
using NetFSTools.Ext;

namespace NetFSTools.Ext
{
	public partial class ExtBootSector
	{
		public static EPartitionType GetPartitionType(Common.Segment seg)
		{
			ExtSuperblock sb_ext = new ExtSuperblock(seg);
			
			if(sb_ext.RevisionLevel == 0)
			{ return EPartitionType.Ext2Partition; }
			else if(sb_ext.RevisionLevel == 1)
			{
        bool is_ext4 = ((sb_ext.ExtendedFields.s_feature_incompat & 0x8u) == 0x8u);
        is_ext4 = !is_ext4;
        is_ext4 = is_ext4 && ((sb_ext.ExtendedFields.s_feature_ro_compat & ~0x7u) != 0);       
        is_ext4 = is_ext4 && ((sb_ext.ExtendedFields.s_feature_incompat & ~0x16u) != 0);

        if(is_ext4)
        {
            return EPartitionType.Ext4Partition;
        }
        else
        {
          bool is_ext3 =  ((sb_ext.ExtendedFields.s_feature_compat & 0x4u) == 0x4u);
          is_ext3 = is_ext3 && ((sb_ext.ExtendedFields.s_feature_ro_compat & ~0x7u) == 0);
          is_ext3 = is_ext3 && ((sb_ext.ExtendedFields.s_feature_incompat & ~0x16u) == 0);
				if(is_ext3)
				{
					return EPartitionType.Ext3Partition;
				}
         
        }

			}
			// Revision 0, any revision other than 1, and a revision 1 volume that passes neither
			// feature test all fall back to Ext2.
			return EPartitionType.Ext2Partition;
				
		}
	}
}
