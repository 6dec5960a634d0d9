using System;

namespace Common
{
    /// <summary> The data of a device or a volume as a stream of bytes </summary>
    public interface ILinearSpace {
        UInt64 Size { get; }
        /// <summary>
        /// Reads Size bytes from byte offset StartPos into the start of Destination.
        /// </summary>
        void ReadData(UInt64 StartPos, UInt32 Size, Segment Destination);
    }
}
