using System;

namespace NetFSTools
{
	/// <summary> The bytes of a cluster space, optionally cut to a given size (the inverse of LinearClusterizer) </summary>
	public class ClusterLinearizer : Common.ILinearSpace
	{
		private Common.IClusterSpace __Target;
		private UInt64 __Size;
		private bool __WholeSpace;

		public ClusterLinearizer(Common.IClusterSpace Target)
		{
			__Target = Target;
			__WholeSpace = true;
		}

		public ClusterLinearizer(Common.IClusterSpace Target, UInt64 Size)
		{
			__Target = Target;
			__Size = Size;
		}

		/// <summary>
		/// With the one-argument constructor, the size is the whole target in bytes and __Size is
		/// not used.
		/// </summary>
		public UInt64 Size { get { return __WholeSpace ? __Target.ClusterCount * __Target.ClusterSize : __Size; } }

		public void ReadData(UInt64 StartPos, UInt32 Size, Common.Segment Destination)
		{
			Common.SpaceException.AssertParameters(this, StartPos, Size, Destination);
			UInt32 ClusterSize = __Target.ClusterSize;
			UInt64 FirstCluster = StartPos / ClusterSize;
			UInt32 Skip = (UInt32)(StartPos % ClusterSize);
			// Cluster-aligned requests are read straight into the destination. Others read the
			// covering clusters into a temporary buffer, then copy out the wanted bytes.
			if (Skip == 0 && Size % ClusterSize == 0)
			{
				__Target.ReadClusters(FirstCluster, Size / ClusterSize, Destination);
				return;
			}
			// For example, cluster size 512, StartPos 700 and Size 400 give clusters 1 and 2,
			// Count 2 and Skip 188.
			UInt32 Count = (UInt32)((StartPos + Size + ClusterSize - 1) / ClusterSize - FirstCluster);
			Common.Segment Clusters = new Common.Segment((long)Count * ClusterSize);
			__Target.ReadClusters(FirstCluster, Count, Clusters);
			Destination.FillFrom(Clusters, Skip, 0, Size);
		}
	}
}
