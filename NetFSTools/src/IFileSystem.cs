using System.Collections.Generic;
using Common;

namespace NetFSTools
{
    /// <summary> A mounted file system: its root, its objects by descriptor and its directory listings </summary>
    public interface IFileSystem
    {
        bool IsFSCaseSensitive { get; }
        IFSDirectory RootDirectory { get; }
        IClusterSpace Space { get; }
        /// <summary>
        /// Descriptor arguments here are the same opaque values IFileNameInfo exposes.
        /// </summary>
        bool IsDirectory(object Descriptor);
        bool IsRootDirDescriptor(object Descriptor);
        IFSFile FileForDescriptor(object Descriptor);
        IFSDirectory DirectoryForDescriptor(object Descriptor);
        IFSFile FSObjectForDescriptor(object Descriptor);
        IEnumerable<IFileNameInfo> EnumDirContents(IFSDirectory Directory);
    }
}
