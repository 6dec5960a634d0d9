/*
 * Directory contract: an IFSFile that also lists its entries within a given file system.
 */
using System.Collections.Generic;

namespace NetFSTools
{
    public interface IFSDirectory : IFSFile
    {
        IEnumerable<IFileNameInfo> EnumDirContents(IFileSystem FileSystem);
    }
}
