using System;
using Common;

namespace NetFSTools
{
	/// <summary>
	/// An NTFS volume opened from its partition's sectors: boot sector, $MFT, root directory and $Bitmap.
	/// Space holds the volume's clusters (LCNs).
	/// </summary>
	public class NTFS_FS
	{
		private IClusterSpace __Space;
		private uint __SectorSize;
		private NTFSBootSector __BootSector;
		private NTFSMFT __MFT;
		private NTFSDirectory __Root;
		private NTFSBitmap __Bitmap;

		/// <summary> Opens the volume whose sectors are PartitionSpace's clusters (sector 0 is the boot sector) </summary>
		public NTFS_FS(IClusterSpace PartitionSpace)
		{
			// PartitionSpace clusters are sectors. Sector 0 must parse as an NTFS boot sector or
			// construction throws.
			__SectorSize = PartitionSpace.ClusterSize;
			Segment Sector = new Segment(__SectorSize);
			PartitionSpace.ReadClusters(0, 1, Sector);
			__BootSector = new NTFSBootSector(Sector);
			// This groups ClusterSize / sector size sectors into one volume cluster; 4096 / 512 =
			// 8.
			__Space = new ClusterMultiplier(PartitionSpace, __BootSector.ClusterSize / __SectorSize);
			// The MFT gets the sector size, not the cluster size, as its last size argument.
			__MFT = new NTFSMFT(__Space, NetFSConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE, __BootSector.MFTlcn, __BootSector.MFTMirrLcn, __SectorSize, false);
		}

		public IClusterSpace Space { get { return __Space; } }

		public uint SectorSize { get { return __SectorSize; } }

		public NTFSBootSector BootSector { get { return __BootSector; } }

		public NTFSMFT MFT { get { return __MFT; } }

		/// <summary> The root directory (MFT record 5), read on first use </summary>
		public NTFSDirectory Root
		{
			get
			{
				// The root directory is built once on first read and then reused.
				if (__Root == null)
				{
					NTFSDirectory Root = new NTFSDirectory(__BootSector.IndexRecordSize, __SectorSize);
					Root.Initialize(__MFT.ReadMFTEntry(5), __Space, __MFT);
					__Root = Root;
				}
				return __Root;
			}
		}

		/// <summary> The $Bitmap metafile (MFT record 6), read on first use </summary>
		public NTFSBitmap Bitmap
		{
			get
			{
				if (__Bitmap == null)
				{
					NTFSBitmap Bitmap = new NTFSBitmap();
					Bitmap.Initialize(__MFT.ReadMFTEntry(6), __Space, __MFT);
					__Bitmap = Bitmap;
				}
				return __Bitmap;
			}
		}
	}
}
