/*
 * Presents a window of another cluster space as a space of its own, beginning at a chosen cluster
 * of the target and holding a fixed number of clusters. The cluster size is the target's. Reads
 * and writes are checked by SpaceException.AssertParameters against this window, then passed to
 * the target with the window's start added.
 */
using System;

using Common;

namespace NetFSTools
{
    public class BoundedClusterSpace : IClusterSpace
    {
        //---------------
        //The base target space
        IClusterSpace __Target = null;
        
        //---------------
        //The cluster to start the bound view at
        ulong __StartCluster = 0;

        //---------------
        //The amount of clusters in this space
        ulong __ClusterCount = 0;

        //---------------
        //Initialize a new space with a custom size
        public BoundedClusterSpace(IClusterSpace Target, ulong StartCluster, ulong ClusterCount)
        {
            // The window must fit inside the target and hold at least one cluster. For example, a
            // 100-cluster target accepts start 90 with count 10 but refuses count 11 or count 0.
            if ((StartCluster + ClusterCount) > Target.ClusterCount || (ClusterCount == 0))
                throw new InvalidOperationException("Invalid cluster bounds");
            __Target = Target;
            __StartCluster = StartCluster;
            __ClusterCount = ClusterCount;
        }
        //----------------
        public uint ClusterSize
        {
            get
            {
                return __Target.ClusterSize;
            }
        }
        public ulong ClusterCount
        {
            get
            {
                return __ClusterCount;
            }
        }
        //---------
        //Standard IO Read
        public void ReadClusters(ulong StartCluster, uint ClusterCount, Segment Destination)
        {
            SpaceException.AssertParameters(this, StartCluster, ClusterCount, Destination);
            // Window cluster 0 is target cluster __StartCluster, so with a start of 90 a read of
            // window cluster 3 reads target cluster 93.
            __Target.ReadClusters(StartCluster + __StartCluster, ClusterCount, Destination);
        }
        //---------
        //Standard IO Write
        public void WriteClusters(ulong StartCluster, uint ClusterCount, Segment DataToWrite)
        {
            SpaceException.AssertParameters(this, StartCluster, ClusterCount, DataToWrite);
            __Target.WriteClusters(StartCluster + __StartCluster, ClusterCount, DataToWrite);
        }
    }
}
