namespace NetFSTools
{
    /// <summary> The group a scanned structure is stored under </summary>
    public enum EStructureClass
    {
        /// <summary>
        /// Group a scanned structure belongs to; PartitionFS is the zero default.
        /// </summary>
        PartitionFS,
        NTFS,
        Ext,
        HFS,
        FileSignature
    }
}
