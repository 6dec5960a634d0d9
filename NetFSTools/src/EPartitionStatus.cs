namespace NetFSTools
{
    /// <summary> How sure a partition is, from worst to best (finders raise it with ++) </summary>
    public enum EPartitionStatus
    {
        /// <summary>
        /// Keep the order from worst to best, since finders raise a status with ++.
        /// </summary>
        Poor,
        Average,
        LooksGood,
        Good
    }
}
