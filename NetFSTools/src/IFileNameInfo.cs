namespace NetFSTools
{
    /// <summary> One name of a file system object, as its directory lists it </summary>
    public interface IFileNameInfo
    {
        /// <summary>
        /// Descriptors are opaque values, handed back to the IFileSystem methods that take a
        /// descriptor.
        /// </summary>
        object Descriptor { get; }
        object ParentDirectoryDescriptor { get; }
        string FileName { get; }
        bool IsAlias { get; }
        bool IsDirectory { get; }
    }
}
