using System;

namespace Common
{
    /// <summary> A device or a volume as numbered clusters of one size (sectors at disk level) </summary>
    public interface IClusterSpace {
        UInt32 ClusterSize { get; }
        UInt64 ClusterCount { get; }
        /// <summary>
        /// Start and count are in clusters, and the buffer must hold ClusterCount × ClusterSize
        /// bytes.
        /// </summary>
        void ReadClusters(UInt64 StartCluster, UInt32 ClusterCount, Segment Destination);
        void WriteClusters(UInt64 StartCluster, UInt32 ClusterCount, Segment DataToWrite);
    }
}
