namespace NetFSTools
{
    /// <summary> How hard a structure is to find by chance, from lowest to highest </summary>
    public enum EStructureComplexity
    {
        /// <summary>
        /// Simple is the zero value, so an unset complexity reads as lowest.
        /// </summary>
        Simple,
        Medium,
        Hard
    }
}
