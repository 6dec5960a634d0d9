/*
 * Names the two access modes, read-only and read-write, for opening files.
 */
namespace NetFSTools
{
    public enum OSFileOpenMode
    {
        ReadOnly,
        ReadWrite
    }
}
