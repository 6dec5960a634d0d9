using System;
using NetFSTools.HFS.Utils;
using Common;
using NetFSTools.HFS.DataStructures.Native;

namespace NetFSTools.HFS
{
	/// <summary>
	/// HFS Volume header
	/// </summary>
	public class HFSVolumeHeader
	{
		HFSType __HFSType;
		long __NumberOfSectors;
		uint __BlockSize;
		ushort __Version;
		ushort __FirstAllocationBlock;
		ExtentList __CatalogFile;
		ExtentList __ExtentsOverflowFile;
		ExtentList __AllocationFile;

		/// <summary>
		/// Gets EPartitionType based on Segment data.
		/// </summary>
		/// <param name="seg">Segment with signature and version</param>
		/// <returns>EPartitionType</returns>
		public static EPartitionType GetPartitionType(Segment seg)
		{
			if (seg == null)
				throw new ArgumentNullException("GetPartitionType method. Segment is null.");

			// The signature is read at offset 0 and the version at offset 2, so seg.Data must hold
			// at least four bytes.
			short signature = CustomMarshaler.ReadInt16(seg.Data);
			short version = CustomMarshaler.ReadInt16(seg.Data, 2);

			// This must accept the same signature and version pairs as IsHFSVolumeHeader(short,
			// short). The 0x4244 signature is accepted with any version.
			if (signature == 0x482B)
				if (version == 4)
					return EPartitionType.HFSPlusPartition;
				else
					return EPartitionType.UNKPartition;
			else if (signature == 0x4858)
				if (version == 5)
					return EPartitionType.HFSXPartition;
				else
					return EPartitionType.UNKPartition;
			else if (signature == 0x4244)
				return EPartitionType.HFSPartition;
			else
				return EPartitionType.UNKPartition;
		}

		/// <summary>
		/// Check if Segment contains valid HFS volume header
		/// </summary>
		/// <param name="seg">Segment contains valid HFS volume header</param>
		/// <returns>true if Segment is valid HFS volume header, othervise false</returns>
		public static bool IsHFSVolumeHeader(Segment seg)
		{
			if (seg == null) 
				throw new ArgumentNullException("IsHFSVolumeHeader method. Segment is null.");

			short signature = CustomMarshaler.ReadInt16(seg.Data);
			short version = CustomMarshaler.ReadInt16(seg.Data, 2);
			
			return IsHFSVolumeHeader(signature, version);
		}

		/// <summary>
		/// Check if combinaton of Signature and Version is known
		/// </summary>
		/// <param name="signature">Signature</param>
		/// <param name="version">Version</param>
		/// <returns>true if the combination is known, othervise false</returns>
		public static bool IsHFSVolumeHeader(short signature, short version)
		{
			if (signature == 0x482B) //H+
				if (version == 4)
					return true;
				else
					return false;
			else if (signature == 0x4858) //HX
				if (version == 5)
					return true;
				else
					return false;
			else if (signature == 0x4244) //BD
				return true;
			else
				return false;
		}

		/// <summary>
		/// cTor
		/// </summary>
		/// <param name="seg">Segment</param>
		public HFSVolumeHeader(Segment seg)
		{
			if (seg == null)
				throw new ArgumentNullException("HFSVolumeHeader c-tor. Segment is null.");

			// Only the signature is checked here, and any value other than the two handled cases
			// is parsed as plain HFS. Callers should test IsHFSVolumeHeader first.
			short signature = CustomMarshaler.ReadInt16(seg.Data);

			switch (signature)
			{
				case 0x482B: //H+
					__HFSType = HFSType.HFSPlus;
					break;

				case 0x4858: //HX
					__HFSType = HFSType.HFSX;
					break;

				default: //BD
					__HFSType = HFSType.HFS;
					break;
			}

			if (__HFSType == HFSType.HFSPlus || __HFSType == HFSType.HFSX)
			{
				NetFSTools.HFS.DataStructures.Native.HFSPlusVolumeHeaderFields volHeader =
					(NetFSTools.HFS.DataStructures.Native.HFSPlusVolumeHeaderFields)CustomMarshaler.PtrToStructure(seg.Data,
					typeof(NetFSTools.HFS.DataStructures.Native.HFSPlusVolumeHeaderFields));
				// The cast to long happens before the multiply. For example, 1000 blocks of 4096
				// bytes give 1000 × 8 = 8000 sectors. Integer division makes a block size below
				// 512 yield zero sectors.
				__NumberOfSectors = (long)volHeader.totalBlocks * (volHeader.blockSize / 512);
				__BlockSize = volHeader.blockSize;
				__Version = volHeader.version;
				// For this layout Get receives no allocation-block offset, so 0 keeps the property
				// consistent with the extents built below.
				__FirstAllocationBlock = 0;
				__CatalogFile = ExtentListFromHeader.Get(volHeader.catalogFile, __BlockSize);
				__ExtentsOverflowFile = ExtentListFromHeader.Get(volHeader.extentsFile, __BlockSize);
				__AllocationFile = ExtentListFromHeader.Get(volHeader.allocationFile, __BlockSize);
			}
			else if (__HFSType == HFSType.HFS)
			{
				NetFSTools.HFS.DataStructures.Native.HFSVolumeHeaderFields volHeader =
					(NetFSTools.HFS.DataStructures.Native.HFSVolumeHeaderFields)CustomMarshaler.PtrToStructure(seg.Data,
					typeof(NetFSTools.HFS.DataStructures.Native.HFSVolumeHeaderFields));
				// One extra block is counted when firstAllocationBlock is nonzero. For example,
				// 1000 blocks of 1024 bytes with firstAllocationBlock 5 give 1001 × 2 = 2002
				// sectors.
				__NumberOfSectors = (volHeader.totalBlocks +
					(volHeader.firstAllocationBlock > 0 ? 1 : 0)) * (volHeader.blockSize / 512);
				__BlockSize = volHeader.blockSize;
				// No version field is read for plain HFS, so Version is always 0 here.
				__Version = 0;
				__FirstAllocationBlock = volHeader.firstAllocationBlock;
				__CatalogFile = ExtentListFromHeader.Get(volHeader.catalogFile, __BlockSize, 
					__FirstAllocationBlock);
				__ExtentsOverflowFile = ExtentListFromHeader.Get(volHeader.extentsOverflowFile, __BlockSize, 
					__FirstAllocationBlock);
				// Only the bitmap's first block is passed; neither the block size nor the
				// allocation-block offset is applied, unlike the catalog and extents lists above.
				__AllocationFile = ExtentListFromHeader.Get(volHeader.volumeBitmapFirstBlock);
			}
		}

		#region properties

		/// <summary>
		/// Gets HFS partition type
		/// </summary>
		public HFSType HFSType { get { return __HFSType; } }

		/// <summary>
		/// Gets Partition size [Sector count]
		/// </summary>
		public long NumberOfSectors { get { return __NumberOfSectors; } }

		/// <summary>
		/// Gets Block size
		/// </summary>
		public uint BlockSize { get { return __BlockSize; } }

		/// <summary>
		/// Gets Version
		/// </summary>
		public ushort Version { get { return __Version; } }

		/// <summary>
		/// Gets First allocation block
		/// </summary>
		public ushort FirstAllocationBlock { get { return __FirstAllocationBlock; } }

		/// <summary>
		/// Gets Catalog file extents
		/// </summary>
		public ExtentList CatalogFile { get { return __CatalogFile; } }

		/// <summary>
		/// Gets Extents overflow file extents
		/// </summary>
		public ExtentList ExtentsOverflowFile { get { return __ExtentsOverflowFile; } }

		/// <summary>
		/// Gets Allocation file extents
		/// </summary>
		public ExtentList AllocationFile { get { return __AllocationFile; } }

		#endregion
	}
}
