/*
 * File contract: its names, and its data streams read over a cluster space.
 */
using System.Collections.Generic;
using Common;

namespace NetFSTools
{
    public interface IFSFile
    {
        IEnumerable<IFileNameInfo> EnumFileNames();
        IEnumerable<ILinearSpace> EnumDataStreams(IClusterSpace Space);
    }
}
