/*
 * Holds the byte codes for HFS B-tree node types and the file-mode value that marks a symbolic
 * link.
 */
namespace NetFSTools.HFS.DataStructures
{
    public class HFSConstants
    {
        //HFS Specific Constants
        public const byte BT_LEAF_NODE = 0xFF;
        public const byte BT_INDEX_NODE = 0x00;
        public const byte BT_HEADER_NODE = 0x01;
        public const byte BT_MAP_NODE = 0x02;

        public const uint S_IFLNK = 0xA000;  //Symbolic link
    }
}
