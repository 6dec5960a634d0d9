using System;

namespace Common
{
    /// <summary> A device read or write failed </summary>
    public class SpaceIOException : SpaceException
    {
        /// <summary>
        /// The message carries the error code and the cluster range as [start, count].
        /// </summary>
        public SpaceIOException(UInt64 StartCluster, UInt32 ClusterCount, int ErrorCode) :
            base("Space IO error " + ErrorCode + " on [" + StartCluster + ", " + ClusterCount + "]")
        {

        }
    }
}
