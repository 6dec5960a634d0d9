using System.Collections.Generic;
using Common;

namespace NetFSTools
{
    /// <summary> Gives the content of the files of a file system block built from a scan </summary>
    public interface FSProvider
    {
        /// <summary>
        /// Builds the state that GetFileSpace receives as RecoverContext for the given files.
        /// </summary>
        object PrepareRecoverContext(FileSystemBlock FSBlock, IEnumerable<FSFileItem> FilesToRecover);
        ILinearSpace GetFileSpace(FSFileItem Item, FileSystemBlock FSBlock, object RecoverContext);
    }
}
