/*
 * Exposes the FileAttributes flags of a file system object.
 */
namespace NetFSTools
{
    public interface IFileAttributes
    {
        FileAttributes Attributes { get; }
    }
}
