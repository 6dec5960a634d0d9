/*
 * Reads from a linear space straight into a managed byte array. It pins the array and wraps its
 * memory in a temporary Segment for the duration of the read.
 */
using System;
using Common;

namespace NetFSTools
{
    /// <summary>
    /// Helpers for linear spaces.
    /// </summary>
    public static class LinearSpaceHelpers
    {
        public const UInt64 LINEAR_SIZE_NO_LIMIT = UInt64.MaxValue;

        public static unsafe void ReadData(ILinearSpace space, UInt64 StartPos, UInt32 Size, byte[] Destination)
        {
            fixed (byte* ptr = &(Destination[0]))
            {
                Segment tmpSegm = new Segment(new IntPtr(ptr), (uint)Destination.Length, false);
                try
                {
                    space.ReadData(StartPos, Size, tmpSegm);
                }
                finally
                {
                    // Suppresses the temporary Segment's finalizer once the read ends, whether or
                    // not the read threw.
                    GC.SuppressFinalize(tmpSegm);
                }
            }
        }
    }
}
