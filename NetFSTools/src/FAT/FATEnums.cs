/*
 * Flag values for FAT entry attributes, and the FAT variant names.
 */
namespace NetFSTools.FAT
{
    public enum FATFileAttibutes
    {
        ReadOnly  = 0x01,
        Hidden    = 0x02,
        System    = 0x04,
        VolumeID  = 0x08,
        Directory = 0x10,
        Archive   = 0x20,
        /// <summary>
        /// 0x0F equals ReadOnly, Hidden, System and VolumeID combined.
        /// </summary>
        LongName  = 0x0F,
    }

    public enum FATType
    {
        FAT12,
        FAT16,
        FAT32
    }
}
