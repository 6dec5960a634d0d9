/*
 * Declares byte-exact boot sector layouts for FAT12/16 and FAT32 and decides the FAT type of a
 * boot sector. DetermineFatType checks that the segment is 512 bytes. It then gets the data
 * cluster count from __GetFatClusters and chooses FAT12, FAT16 or FAT32 from that count plus a
 * signature byte. Any failed check returns false.
 */
using System;
using System.Runtime.InteropServices;
using NetFSTools.FAT;
using Common;
namespace NetFSTools
{
	public class FATStruc
	{
		/// <summary>
		/// Pack = 1 removes padding, and Char arrays use the default Ansi charset, so each char
		/// takes one byte. If BIOS_PARAMETER_BLOCK marshals to 25 bytes, each boot sector struct
		/// totals 512 bytes.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct SCommonBootSector
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public Char[] jump_code;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public Char[] oem_id;
			public BIOS_PARAMETER_BLOCK bpb;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 474)] public Char[] boot_code;
			public UInt16        signature;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct SFAT16BootSector
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public Char[] jump_code;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public Char[] oem_id;
			public BIOS_PARAMETER_BLOCK bpb;
			public SFAT16EBPB   ebpb;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 448)]  public char[] boot_code;
			public UInt16       signature;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct SFAT16EBPB
		{
			public Byte drive_number;
			public Byte reserved_1;
			/// <summary>
			/// Byte offset 38 (0x26) of the sector, the byte that DetermineFatType checks for
			/// FAT16.
			/// </summary>
			public Byte boot_signature;
			public UInt32 volume_id;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)] public Char[] volume_label;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public Char[] file_system_type;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct SFAT32BootSector
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public Char[] jump_code;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public Char[] oem_id;
			public BIOS_PARAMETER_BLOCK bpb;
			public SFAT32EBPB ebpb;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 420)] public Char[] boot_code;
			public UInt16 signature;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct SFAT32EBPB
		{
			public UInt32 fat_size_in_sectors;
			public UInt16 extended_flags;
			public UInt16 version;
			public UInt32 root_cluster;
			public UInt16 fs_info_sector;
			public UInt16 boot_record_copy;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)] public Char[] reserved0;
			public Byte   drive_number;
			public Byte   reserved1;
			/// <summary>
			/// Byte offset 66 (0x42) of the sector, the byte that DetermineFatType checks for
			/// FAT32.
			/// </summary>
			public Byte   boot_signature;
			public UInt32 volume_id;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)] public Char[] volume_label;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public Char[] file_system_type;
		}

        /// <summary>
        /// Returns the data cluster count from the BPB fields at fixed offsets, or 0 if the
        /// signature, FAT count, sector size or cluster size is invalid.
        /// </summary>
        private static uint __GetFatClusters(Segment Sector)
        {
            if ((UInt16)Marshal.ReadInt16(Sector.Data, 510) != 0xAA55)
                return 0;
            byte fatCount = Marshal.ReadByte(Sector.Data, 16); 
            if (fatCount == 0)
                return 0;
            UInt32 bytesPerSector = (UInt16)Marshal.ReadInt16(Sector.Data, 11); // word
            // x & (x-1) is zero only for powers of two and for zero; zero sizes are rejected two
            // checks later.
            if ((bytesPerSector & (bytesPerSector - 1)) != 0)
                return 0;
            byte sectorsPerCluster = Marshal.ReadByte(Sector.Data, 13);
            if ((sectorsPerCluster & (sectorsPerCluster - 1)) != 0)
                return 0;
            UInt32 bytesPerCluster = bytesPerSector * (UInt32)sectorsPerCluster;
            if (bytesPerCluster > 65536u || bytesPerSector == 0 || sectorsPerCluster == 0)
                return 0;
            UInt32 totalRootEntries = (UInt16)Marshal.ReadInt16(Sector.Data, 17); // word
            // Root directory entries are 32 bytes each, rounded up to whole sectors: 512 entries
            // at 512 bytes per sector gives 32 sectors.
            UInt32 rootDirectorySectors = ((totalRootEntries * 32) + (bytesPerSector - 1)) / bytesPerSector;
            UInt32 reservedSectors = (UInt16)Marshal.ReadInt16(Sector.Data, 14); // word
            UInt32 smallSectors = (UInt16)Marshal.ReadInt16(Sector.Data, 19); // word
            UInt32 fatSize16 = (UInt16)Marshal.ReadInt16(Sector.Data, 22); // word
            UInt32 fatSize;
            if (fatSize16 != 0)
                fatSize = fatSize16;
            else
                fatSize = (UInt32)Marshal.ReadInt32(Sector.Data, 36); // longword
            UInt32 totalPartitionSectors;
            if (smallSectors != 0)
                totalPartitionSectors = smallSectors;
            else
                totalPartitionSectors = (UInt32)Marshal.ReadInt32(Sector.Data, 32); // dword
            // Example: 60000 sectors, 1 reserved, 2 FATs of 200 sectors and 32 root sectors leave
            // 59567 data sectors; with 4 sectors per cluster that is 14891 clusters.
            UInt32 dataSectors = totalPartitionSectors - (reservedSectors + fatCount * fatSize + rootDirectorySectors);
            UInt32 clusters = dataSectors / sectorsPerCluster;
            return clusters;
        }

		public static bool DetermineFatType(Segment sector, ref FATType FatType)
        {			
			// FatType is set only on a true return; when the method returns false, the caller's
			// value is left unchanged.
			if (sector.Size == 512)
			{
				uint clusters = __GetFatClusters(sector);
				if (clusters == 0)
					return false;
				else if (clusters < 4085)
					FatType = FATType.FAT12;
				else if (clusters >= 4085 && clusters < 65525 && Marshal.ReadByte(sector.Data, 0x26) == 0x29)
					FatType = FATType.FAT16;
				else if (clusters >= 65525 && Marshal.ReadByte(sector.Data, 0x42) == 0x29)
					FatType = FATType.FAT32;
				else
					return false;
				return true;
			}
			return false;
		}
	}
}
