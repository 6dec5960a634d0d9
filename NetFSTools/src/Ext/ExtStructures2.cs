using System.Linq;

namespace NetFSTools.Ext
{
    public struct Ext4ExtentIdx
    {
        public uint ei_block;       /* index covers logical blocks from 'block' */
        /// <summary>
        /// The physical block number is 48 bits wide: ei_leaf_hi supplies bits 32-47 above this low
        /// word.
        /// </summary>
        public uint ei_leaf_lo;     /* pointer to the physical block of the next *
                              * level. leaf or next index could be there */
        public ushort ei_leaf_hi;   /* high 16 bits of physical block */
        public ushort ei_unused;
    }

    public struct ExtDescriptor
    {
        public ExtFileNameInfo FileNameInfo;
    }
}
