using System;

namespace Common
{
    public class SpaceException : Exception
    {
        public SpaceException(string Message) : base(Message)
        {

        }

        /// <summary> Checks that [Start, Start + Count) lies in the space and that Buffer holds Count clusters </summary>
        public static void AssertParameters(IClusterSpace Space, UInt64 Start, UInt32 Count, Segment Buffer)
        {
            // The second test catches UInt64 wraparound: a Start near the maximum plus Count wraps
            // below Start.
            if (Start + Count > Space.ClusterCount || Start + Count < Start)
                throw new SpaceAccessViolationException(Start, Count, Space.ClusterCount);
            // The needed size is computed in 64 bits, so 2 clusters of 512 need 1024 bytes without
            // risk of overflow.
            if (Buffer == null || Buffer.Size < (UInt64)Count * Space.ClusterSize)
                throw new SpaceAccessViolationException(0, Count * Space.ClusterSize, Buffer == null ? 0 : Buffer.Size);
        }

        /// <summary> Checks that [Start, Start + Count) lies in the space and that Buffer holds Count bytes </summary>
        public static void AssertParameters(ILinearSpace Space, UInt64 Start, UInt32 Count, Segment Buffer)
        {
            // Here Count is in bytes, and the same wraparound test applies.
            if (Start + Count > Space.Size || Start + Count < Start)
                throw new SpaceAccessViolationException(Start, Count, Space.Size);
            if (Buffer == null || Buffer.Size < Count)
                throw new SpaceAccessViolationException(0, Count, Buffer == null ? 0 : Buffer.Size);
        }
    }
}
