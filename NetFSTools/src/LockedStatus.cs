namespace NetFSTools
{
    /// <summary> ATA security lock state (IDENTIFY word 128) </summary>
    public enum LockedStatus
    {
        /// <summary>
        /// lsUnknown is 0, so a default LockedStatus reads as unknown.
        /// </summary>
        lsUnknown,
        lsNotLocked,
        lsLockedHigh,
        lsLockedMaximum
    }
}
