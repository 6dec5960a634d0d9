/*
 * Enum naming the three ext filesystem generations, valued 0, 1 and 2.
 */
namespace NetFSTools.Ext
{
    public enum ExtType
    {
        Ext2,
        Ext3,
        Ext4
    }
}
