namespace NetFSTools
{
    /// <summary> The allocation bitmap of a file system, as bytes </summary>
    public interface IFileSystemBitmap : Common.ILinearSpace
    {
    }
}
