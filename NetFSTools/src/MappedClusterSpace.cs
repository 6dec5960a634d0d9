/*
 * Implements a cluster space by translating each virtual cluster through the extent list to the
 * target space; reads split at extent boundaries, and writing throws.
 */
using System;

using Common;

namespace NetFSTools
{
	/// <summary> Virtual clusters mapped to the clusters of a target space through an extent list (VCN to Tag); NONE_CLUSTER runs and gaps read as zeros </summary>
	public class MappedClusterSpace : IClusterSpace
	{
		IClusterSpace __Target;
		ExtentList __Mapping;

		public MappedClusterSpace(IClusterSpace Target, ExtentList Mapping)
		{
			__Target = Target;
			__Mapping = Mapping;
		}

		public ExtentList Mapping { get { return __Mapping; } }

		public uint ClusterSize { get { return __Target.ClusterSize; } }

		/// <summary>
		/// Count is one past the highest mapped VCN, so gaps below it count as clusters; an empty
		/// list gives 0.
		/// </summary>
		public ulong ClusterCount { get { return __Mapping.Count == 0 ? 0 : __Mapping.HighestVCN + 1; } }

		public void ReadClusters(ulong StartCluster, uint ClusterCount, Segment Destination)
		{
			SpaceException.AssertParameters(this, StartCluster, ClusterCount, Destination);
			uint Done = 0;
			while (Done < ClusterCount)
			{
				ulong VCN = StartCluster + Done;
				// Inside a mapped run, read as far as the run or the request goes; an unmapped VCN
				// is read one cluster at a time.
				int Index = __Mapping.MappingIndexFor(VCN);
				uint Count = 1;
				if (Index >= 0)
					Count = (uint)Math.Min(ClusterCount - Done, __Mapping[Index].VCN + __Mapping[Index].Length - VCN);
				Segment Part = new Segment(Destination, Done * ClusterSize, Count * ClusterSize);
				if (Index < 0 || __Mapping[Index].Tag == ExtentList.NONE_CLUSTER)
					Part.FillZero();
				else
					__Target.ReadClusters(__Mapping[Index].Tag + (VCN - __Mapping[Index].VCN), Count, Part);
				Done += Count;
			}
		}

		public void WriteClusters(ulong StartCluster, uint ClusterCount, Segment DataToWrite)
		{
			throw new Exception("Not implemented");
		}
	}
}
