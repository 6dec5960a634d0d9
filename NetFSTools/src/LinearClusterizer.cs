/*
 * Presents a linear byte space as fixed-size clusters, where cluster n starts at byte n times the
 * cluster size.
 */
using System;

namespace NetFSTools
{
	public class LinearClusterizer : Common.IClusterSpace
	{
		private UInt32 __ClusterSize;
		private Common.ILinearSpace __Target;

		public LinearClusterizer(Common.ILinearSpace Target, UInt32 ClusterSize)
		{
			__Target = Target;
			__ClusterSize = ClusterSize;
		}

		public UInt32 ClusterSize { get { return __ClusterSize; } }

		/// <summary>
		/// Rounds down, so 10000 bytes in 4096-byte clusters give 2 clusters and leave the last
		/// 1808 bytes outside any cluster.
		/// </summary>
		public UInt64 ClusterCount { get { return __Target.Size / __ClusterSize; } }

		public void ReadClusters(UInt64 StartCluster, UInt32 ClusterCount, Common.Segment Destination)
		{
			Common.SpaceException.AssertParameters(this, StartCluster, ClusterCount, Destination);
			// For example, cluster 3 with count 2 and size 4096 reads 8192 bytes starting at
			// offset 12288.
			__Target.ReadData(StartCluster * __ClusterSize, ClusterCount * __ClusterSize, Destination);
		}
		public void WriteClusters(UInt64 StartCluster, UInt32 ClusterCount, Common.Segment DataToWrite)
		{
			throw new Exception("Not implemented");
		}

	}
}
