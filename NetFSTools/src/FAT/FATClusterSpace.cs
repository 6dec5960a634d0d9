/*
 * Presents a file's clusters as a contiguous virtual cluster space. An ExtentList maps virtual
 * cluster numbers (VCNs) to clusters of the underlying space, and a MappedClusterSpace serves all
 * reads, writes and sizes through that list. The list comes either from an explicit FAT chain, one
 * cluster per mapping, or from a first cluster plus file size, as one contiguous run.
 */
using System;
using Common;
namespace NetFSTools.FAT
{
	/// <summary>
	/// Provides FS clusters as chain space
	/// </summary>
	public class FATClusterSpace : IClusterSpace
	{
		private MappedClusterSpace __MappedClusterSpace;
		private FATFileSystem __FS;
		private FATChain __FATChain;
		private ExtentList __ExtentList;
		public FATClusterSpace(IClusterSpace space, FATChain chain) 
		{
			if (space == null)
				throw new ArgumentNullException("FATClusterSpace.ICusterSpace");
			if (chain == null)
				throw new ArgumentNullException("FATClusterSpace.FATChain");

			ExtentList extList = new ExtentList();
			__FATChain = chain;
			__FS = chain.FileSystem;
			UInt64 virtualCluster = 0;
			// Index 0 of the data space is FAT cluster 2, so 2 is subtracted only for DataSpace.
			// For example, chain 5, 6, 9 maps VCN 0, 1, 2 to 3, 4, 7.
			uint minimumClusterNumber = (uint)(space.Equals(__FS.DataSpace) ? 2 : 0);
			foreach (uint realCluster in chain.Chain)
				extList.AddMapping(virtualCluster++, realCluster - minimumClusterNumber, 1);
			__MappedClusterSpace = new MappedClusterSpace(space, extList);
			__ExtentList = extList;
		}		

		public FATClusterSpace(IClusterSpace space, FATFileSystem fileSystem, uint firstCluster, UInt64 fileSize)
		{
			if (space == null)
				throw new ArgumentNullException("FATClusterSpace.ICusterSpace");
			if (fileSystem == null)
				throw new ArgumentNullException("FATClusterSpace.IFileSystem");
			__FS = fileSystem;
			ExtentList extList = new ExtentList();
			// Rounds up to whole clusters: 5000 bytes with 4096-byte clusters gives 1 + 1 = 2
			// clusters; a zero size gives 0 and no mapping.
			UInt64 totalClusters = fileSize / __FS.SystemData.BytesPerCluster;
			totalClusters += (UInt64)(fileSize % __FS.SystemData.BytesPerCluster == 0 ? 0 : 1);
			// With ClusterCount 100, first cluster 98 and 5 clusters, the overlap is 3: VCN 0 and
			// 1 map to real clusters, and VCN 2 to 4 map to NONE_CLUSTER.
			if (firstCluster + totalClusters > space.ClusterCount) // may be overlapped on root dir
			{
				UInt64 overlap = firstCluster + totalClusters - space.ClusterCount;
				totalClusters = space.ClusterCount - firstCluster;
				extList.AddMapping(0, FATFileSystem.GetRealClusterNumber(firstCluster), totalClusters);
				extList.AddMapping(extList.HighestVCN + 1, ExtentList.NONE_CLUSTER, overlap);
			}
			else 
			{
				if (totalClusters > 0)
					extList.AddMapping(0, FATFileSystem.GetRealClusterNumber(firstCluster), totalClusters);				
			}
			__MappedClusterSpace = new MappedClusterSpace(space, extList);
			__ExtentList = extList;
		}

		#region IClusterSpace Members

		public uint ClusterSize
		{
			get { return __MappedClusterSpace.ClusterSize; }
		}

		public UInt64 ClusterCount
		{
			get { return __MappedClusterSpace.ClusterCount; }
		}

		public void ReadClusters(UInt64 StartCluster, UInt32 ClusterCount, Segment Destination)
		{
			__MappedClusterSpace.ReadClusters(StartCluster, ClusterCount, Destination);
		}

		public void WriteClusters(UInt64 StartCluster, UInt32 ClusterCount, Segment DataToWrite)
		{
			__MappedClusterSpace.WriteClusters(StartCluster, ClusterCount, DataToWrite);
		}

		#endregion

		public ExtentList ExtentList { get { return __ExtentList; } }
	}
}
