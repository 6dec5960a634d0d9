/*
 * Parses an NTFS boot sector once in the constructor and exposes the values read-only, after
 * rejecting a cluster size that is zero or not a power of two.
 */
using System;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools
{
	/// <summary>
	/// NTFS boot sector: geometry of the volume and where its $MFT and $MFTMirr start.
	/// Throws NTFSException if the sector is not an NTFS boot sector.
	/// </summary>
	public class NTFSBootSector
	{
		private uint __ClusterSize;
		private ulong __NumberOfSectors;
		private ulong __MFTlcn;
		private ulong __MFTMirrLcn;
		private uint __IndexRecordSize;
		private ulong __VolumeSerialNumber;

		public NTFSBootSector(Segment Sector)
		{
			uint Tag = 0;
			// A null context runs the validator without scanner state; LooksLike passes as well as
			// Valid.
			if (new NTFSBootSectorValidator().Validate(Sector, null, ref Tag) == EStructureValidationStatus.Invalid)
				throw new NTFSException("Not an NTFS boot sector");
			uint BytesPerSector = (UInt16)Marshal.ReadInt16(Sector.Data, 0x0B);
			uint SectorsPerCluster = Marshal.ReadByte(Sector.Data, 0x0D);
			__ClusterSize = BytesPerSector * SectorsPerCluster;
			// x & (x - 1) clears the lowest set bit, so it is zero only for powers of two: 512 * 8
			// = 4096 passes, 512 * 3 = 1536 fails.
			if (__ClusterSize == 0 || (__ClusterSize & (__ClusterSize - 1)) != 0)
				throw new NTFSException("Invalid NTFS cluster size: " + __ClusterSize);
			__NumberOfSectors = (ulong)Marshal.ReadInt64(Sector.Data, 0x28);
			__MFTlcn = (ulong)Marshal.ReadInt64(Sector.Data, 0x30);
			__MFTMirrLcn = (ulong)Marshal.ReadInt64(Sector.Data, 0x38);
			sbyte ClustersPerIndexRecord = (sbyte)Marshal.ReadByte(Sector.Data, 0x44);
			// A positive byte counts clusters per index record; a negative one gives 2^-n bytes,
			// e.g. 0xF6 is -10, so 1024 bytes.
			__IndexRecordSize = ClustersPerIndexRecord > 0 ? (uint)ClustersPerIndexRecord * __ClusterSize : 1u << -ClustersPerIndexRecord;
			__VolumeSerialNumber = (ulong)Marshal.ReadInt64(Sector.Data, 0x48);
		}

		public uint ClusterSize { get { return __ClusterSize; } }
		public ulong NumberOfSectors { get { return __NumberOfSectors; } }
		public ulong MFTlcn { get { return __MFTlcn; } }
		public ulong MFTMirrLcn { get { return __MFTMirrLcn; } }
		public uint IndexRecordSize { get { return __IndexRecordSize; } }
		public ulong VolumeSerialNumber { get { return __VolumeSerialNumber; } }
	}
}
