/*
 * Reads the blocks of an index allocation attribute. Its extents map volume clusters into one
 * linear byte stream, which is cut into IndexBlockSize pieces, each parsed and fixed up as an
 * NTFSIndexBlock; EnumEntries flattens the entries of every block in order. Both enumerations are
 * lazy, so a bad block throws only when reached.
 */
using System.Collections.Generic;
using Common;

namespace NetFSTools
{
	public class NTFSIndexBlockAttr
	{
		NTFSNonResidentTransport __Transport;

		public NTFSIndexBlockAttr(NTFSNonResidentTransport transport)
		{
			__Transport = transport;
		}

		public IEnumerable<NTFSIndexBlock> EnumIndexBlocks(IClusterSpace VolumeSpace, uint IndexBlockSize, uint SectorSize)
		{
			MappedClusterSpace AllocationClusters = new MappedClusterSpace(VolumeSpace, ExtentList);
			ClusterLinearizer AllocationBytes = new ClusterLinearizer(AllocationClusters);
			ulong pos = 0;
			while (pos < AllocationBytes.Size) {
				Segment Seg = new Segment(IndexBlockSize);
				// Each block gets its own new Segment, so passing false for cloning shares no
				// buffer between blocks.
				AllocationBytes.ReadData(pos, IndexBlockSize, Seg);
				yield return new NTFSIndexBlock(Seg, SectorSize, false);

				pos += IndexBlockSize;
			}
			yield break;
		}

		public IEnumerable<NTFSIndexEntry> EnumEntries(IClusterSpace VolumeSpace, uint IndexBlockSize, uint SectorSize)
		{
			foreach (NTFSIndexBlock blk in EnumIndexBlocks(VolumeSpace , IndexBlockSize, SectorSize)) {
				foreach (NTFSIndexEntry ie in blk.EnumEntries()) {
					yield return ie;
				}
			}
		}

		public string Name
		{
			get
			{
				return __Transport.Name;
			}
		}

		public ExtentList ExtentList
		{
			get
			{
				return __Transport.Extents;
			}
		}
		public NTFSNonResidentTransport Transport
		{
			get
			{
				return __Transport;
			}
		}
	}
}
