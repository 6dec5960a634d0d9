/*
 * Parses a master boot record held in a Segment and checks its basic consistency. The constructor
 * copies the first 512 bytes into a sequentially laid-out struct that mirrors the sector: 446
 * bytes of boot code, four 16-byte partition entries and a 2-byte signature. ValidateMBR throws
 * PartitionException at the first broken rule, IsValidMBR turns any exception into false, and
 * Entries exposes the four parsed entries. The constants name values of each entry's
 * partition_type byte.
 */
using System;
using System.Runtime.InteropServices;

using Common;

namespace NetFSTools
{
	public class MBR
	{
		/// <summary>
		/// These are values of SPartitionEntry.partition_type. ValidateMBR consults only
		/// PARTITION_EXTENDED and PARTITION_XINT13_EXTENDED, which may not be marked bootable.
		/// </summary>
		public const byte PARTITION_ENTRY_UNUSED = 0x00;
		public const byte PARTITION_FAT12 = 0x01;
		public const byte PARTITION_XENIX_ROOT = 0x02;
		public const byte PARTITION_XENIX_USR = 0x03;
		public const byte PARTITION_FAT16 = 0x04;
		public const byte PARTITION_EXTENDED = 0x05;
		public const byte PARTITION_HUGE = 0x06;
		public const byte PARTITION_IFS = 0x07;
		public const byte PARTITION_08 = 0x08;
		public const byte PARTITION_09 = 0x09;
		public const byte PARTITION_0A = 0x0A;
		public const byte PARTITION_FAT32 = 0x0B;
		public const byte PARTITION_FAT32_XINT13 = 0x0C;
		public const byte PARTITION_XINT13 = 0x0E;
		public const byte PARTITION_XINT13_EXTENDED = 0x0F;
		public const byte PARTITION_10 = 0x10;
		public const byte PARTITION_HIDDEN_FAT12 = 0x11;
		public const byte PARTITION_EISA = 0x12;
		public const byte PARTITION_HIDDEN_FAT16 = 0x14;
		public const byte PARTITION_HIDDEN_FAT16_16 = 0x16;
		public const byte PARTITION_HIDDEN_IFS = 0x17;
		public const byte PARTITION_18 = 0x18;
		public const byte PARTITION_19 = 0x19;
		public const byte PARTITION_HIDDEN_FAT32 = 0x1B;
		public const byte PARTITION_HIDDEN_FAT32_LBA = 0x1C;
		public const byte PARTITION_HIDDEN_FAT16_LBA = 0x1E;
		public const byte PARTITION_20 = 0x20;
		public const byte PARTITION_21 = 0x21;
		public const byte PARTITION_23 = 0x23;
		public const byte PARTITION_HIDDEN_FAT16_24 = 0x24;
		public const byte PARTITION_26 = 0x26;
		public const byte PARTITION_2B = 0x2B;
		public const byte PARTITION_31 = 0x31;
		public const byte PARTITION_32 = 0x32;
		public const byte PARTITION_33 = 0x33;
		public const byte PARTITION_34 = 0x34;
		public const byte PARTITION_35 = 0x35;
		public const byte PARTITION_36 = 0x36;
		public const byte PARTITION_38 = 0x38;
		public const byte PARTITION_39 = 0x39;
		public const byte PARTITION_3A = 0x3A;
		public const byte PARTITION_3B = 0x3B;
		public const byte PARTITION_3C = 0x3C;
		public const byte PARTITION_HIDDEN_NETWARE = 0x3D;
		public const byte PARTITION_40 = 0x40;
		public const byte PARTITION_41 = 0x41;
		public const byte PARTITION_42 = 0x42;
		public const byte PARTITION_LINUX_NATIVE_43 = 0x43;
		public const byte PARTITION_44 = 0x44;
		public const byte PARTITION_45 = 0x45;
		public const byte PARTITION_46 = 0x46;
		public const byte PARTITION_47 = 0x47;
		public const byte PARTITION_48 = 0x48;
		public const byte PARTITION_4A = 0x4A;
		public const byte PARTITION_4C = 0x4C;
		public const byte PARTITION_QNX4 = 0x4D;
		public const byte PARTITION_QNX4_2 = 0x4E;
		public const byte PARTITION_QNX4_3 = 0x4F;
		/// <summary>
		/// PARTITION_QNX4_3 and PARTITION_4F share 0x4F, so both cannot label cases in one switch
		/// statement.
		/// </summary>
		public const byte PARTITION_4F = 0x4F;
		public const byte PARTITION_50 = 0x50;
		public const byte PARTITION_51 = 0x51;
		public const byte PARTITION_52 = 0x52;
		public const byte PARTITION_53 = 0x53;
		public const byte PARTITION_54 = 0x54;
		public const byte PARTITION_55 = 0x55;
		public const byte PARTITION_56 = 0x56;
		public const byte PARTITION_57 = 0x57;
		public const byte PARTITION_5C = 0x5C;
		public const byte PARTITION_61 = 0x61;
		public const byte PARTITION_UNIX = 0x63;
		public const byte PARTITION_64 = 0x64;
		public const byte PARTITION_NOVELL_65 = 0x65;
		public const byte PARTITION_NOVELL_66 = 0x66;
		public const byte PARTITION_NOVELL_67 = 0x67;
		public const byte PARTITION_NOVELL_68 = 0x68;
		public const byte PARTITION_NOVELL_69 = 0x69;
		public const byte PARTITION_70 = 0x70;
		public const byte PARTITION_71 = 0x71;
		public const byte PARTITION_73 = 0x73;
		public const byte PARTITION_74 = 0x74;
		public const byte PARTITION_75 = 0x75;
		public const byte PARTITION_76 = 0x76;
		public const byte PARTITION_77 = 0x77;
		public const byte PARTITION_78 = 0x78;
		public const byte PARTITION_7E = 0x7E;
		public const byte PARTITION_7F = 0x7F;
		public const byte PARTITION_MINIX_80 = 0x80;
		public const byte PARTITION_MINIX_81 = 0x81;
		public const byte PARTITION_LINUX_SWAP = 0x82;
		public const byte PARTITION_LINUX_NATIVE_83 = 0x83;
		public const byte PARTITION_OS2_84 = 0x84;
		public const byte PARTITION_LINUX_EXTENDED = 0x85;
		public const byte PARTITION_LEGACY_FT_FAT16 = 0x86;
		public const byte PARTITION_LEGACY_FT_NTFS = 0x87;
		public const byte PARTITION_88 = 0x88;
		public const byte PARTITION_8A = 0x8A;
		public const byte PARTITION_LEGACY_FT_FAT32 = 0x8B;
		public const byte PARTITION_LEGACY_FT_FAT3213H = 0x8C;
		public const byte PARTITION_8D = 0x8D;
		public const byte PARTITION_8E = 0x8E;
		public const byte PARTITION_HIDDEN_FAT16_90 = 0x90;
		public const byte PARTITION_HIDDEN_DOS_EXT_90 = 0x91;
		public const byte PARTITION_HIDDEN_FAT16_92 = 0x92;
		public const byte PARTITION_HIDDEN_LINUX_NATIVE = 0x93;
		public const byte PARTITION_94 = 0x94;
		public const byte PARTITION_95 = 0x95;
		public const byte PARTITION_HIDDEN_FAT32_97 = 0x97;
		public const byte PARTITION_HIDDEN_FAT32_98 = 0x98;
		public const byte PARTITION_99 = 0x99;
		public const byte PARTITION_HIDDEN_FAT16_9A = 0x9A;
		public const byte PARTITION_HIDDEN_EXT_9B = 0x9B;
		public const byte PARTITION_BSD_9F = 0x9F;
		public const byte PARTITION_A0 = 0xA0;
		public const byte PARTITION_A1 = 0xA1;
		public const byte PARTITION_A3 = 0xA3;
		public const byte PARTITION_A4 = 0xA4;
		public const byte PARTITION_BSD_A5 = 0xA5;
		public const byte PARTITION_BSD_A6 = 0xA6;
		public const byte PARTITION_A7 = 0xA7;
		public const byte PARTITION_MACOSX = 0xA8;
		public const byte PARTITION_NETBSD = 0xA9;
		public const byte PARTITION_FAT12_AA = 0xAA;
		public const byte PARTITION_MACOS_BOOT = 0xAB;
		public const byte PARTITION_AE = 0xAE;
		public const byte PARTITION_MACOS_HFS = 0xAF;
		public const byte PARTITION_B0 = 0xB0;
		public const byte PARTITION_B1 = 0xB1;
		public const byte PARTITION_B3 = 0xB3;
		public const byte PARTITION_B4 = 0xB4;
		public const byte PARTITION_B6 = 0xB6;
		public const byte PARTITION_B7 = 0xB7;
		public const byte PARTITION_BSD_B8 = 0xB8;
		public const byte PARTITION_BB = 0xBB;
		public const byte PARTITION_SOLARIS8 = 0xBE;
		public const byte PARTITION_SOLARIS = 0xBF;
		public const byte PARTITION_NTFT = 0xC0;
		public const byte PARTITION_FAT12_C1 = 0xC1;
		public const byte PARTITION_C2 = 0xC2;
		public const byte PARTITION_HIDD_LINUX_SWAP_C3 = 0xC3;
		public const byte PARTITION_FAT16_C4 = 0xC4;
		public const byte PARTITION_EXTENDED_C5 = 0xC5;
		public const byte PARTITION_FAT16_C6 = 0xC6;
		public const byte PARTITION_NTFS_CORRUPTED = 0xC7;
		public const byte PARTITION_C8 = 0xC8;
		public const byte PARTITION_C9 = 0xC9;
		public const byte PARTITION_CA = 0xCA;
		public const byte PARTITION_FAT32_CB = 0xCB;
		public const byte PARTITION_FAT32_CC = 0xCC;
		public const byte PARTITION_CD = 0xCD;
		public const byte PARTITION_FAT16_CE = 0xCE;
		public const byte PARTITION_CF = 0xCF;
		public const byte PARTITION_FAT_D0 = 0xD0;
		public const byte PARTITION_FAT12_D1 = 0xD1;
		public const byte PARTITION_FAT16_D4 = 0xD4;
		public const byte PARTITION_EXTENDED_D5 = 0xD5;
		public const byte PARTITION_FAT16_D6 = 0xD6;
		public const byte PARTITION_D8 = 0xD8;
		public const byte PARTITION_DA = 0xDA;
		public const byte PARTITION_DB = 0xDB;
		public const byte PARTITION_DD = 0xDD;
		public const byte PARTITION_DE = 0xDE;
		public const byte PARTITION_DF = 0xDF;
		public const byte PARTITION_E0 = 0xE0;
		public const byte PARTITION_FAT12_E1 = 0xE1;
		public const byte PARTITION_E3 = 0xE3;
		public const byte PARTITION_FAT16_E4 = 0xE4;
		public const byte PARTITION_FAT_E5 = 0xE5;
		public const byte PARTITION_E6 = 0xE6;
		public const byte PARTITION_BEOS_BFS = 0xEB;
		public const byte PARTITION_EC = 0xEC;
		public const byte PARTITION_ED = 0xED;
		public const byte PARTITION_EE = 0xEE;
		public const byte PARTITION_EF = 0xEF;
		public const byte PARTITION_F0 = 0xF0;
		public const byte PARTITION_F1 = 0xF1;
		public const byte PARTITION_F2 = 0xF2;
		public const byte PARTITION_F3 = 0xF3;
		public const byte PARTITION_F4 = 0xF4;
		public const byte PARTITION_F5 = 0xF5;
		public const byte PARTITION_F6 = 0xF6;
		public const byte PARTITION_F7 = 0xF7;
		public const byte PARTITION_F9 = 0xF9;
		public const byte PARTITION_FA = 0xFA;
		public const byte PARTITION_VMWARE_SWAP = 0xFC;
		public const byte PARTITION_FD = 0xFD;
		public const byte PARTITION_FE = 0xFE;
		public const byte PARTITION_FF = 0xFF;

		/// <summary>
		/// Pack = 1 removes padding, so the struct is exactly 446 + 4*16 + 2 = 512 bytes.
		/// ByValArray with SizeConst makes the marshaller copy fixed-length inline arrays rather
		/// than pointers.
		/// </summary>
		[StructLayout (LayoutKind.Sequential, Pack = 1)]
		struct SMBR
		{
			[MarshalAs (UnmanagedType.ByValArray, SizeConst = 446)]
			public byte[] boot_code;
			[MarshalAs (UnmanagedType.ByValArray, SizeConst = 4)]
			public SPartitionEntry[] Entries;
			/// <summary>
			/// The signature is read in host byte order; on a little-endian machine, bytes 0x55 at
			/// offset 510 and 0xAA at offset 511 give 0xAA55.
			/// </summary>
			public UInt16 Signature;
		};

		/// <summary>
		/// Each entry is sixteen bytes: eight single-byte fields followed by two 32-bit values.
		/// </summary>
		[StructLayout (LayoutKind.Sequential, Pack = 1)]
		public struct SPartitionEntry
		{
			/// <summary>
			/// ValidateMBR accepts only 0x00 and 0x80 here, and 0x80 in at most one entry.
			/// </summary>
			public byte boot_state;
			public byte begin_head;
			public byte begin_sector;
			public byte begin_cylinder;
			public byte partition_type;
			public byte end_head;
			public byte end_sector;
			public byte end_cylinder;
			/// <summary>
			/// The start and count are read in host byte order and are not examined by ValidateMBR.
			/// </summary>
			public uint starting_sector;
			public uint sectors_count;
		}

		/// <summary>
		/// This managed copy is filled once by the constructor, so later changes to the segment's
		/// memory are not seen.
		/// </summary>
		SMBR __MBR;

		/// <summary>
		/// Data must hold at least 512 bytes; a smaller segment throws before any memory is read,
		/// and bytes past 512 are ignored.
		/// </summary>
		public MBR (Segment Data)
		{
			if (Data.Size < 512) {
				throw new InvalidOperationException ("Invalid master boot sector buffer size");
			}
			// PtrToStructure copies the bytes into a new SMBR and allocates its boot_code and
			// Entries arrays, so nothing here refers to the segment afterwards.
			__MBR = (SMBR)Marshal.PtrToStructure (Data.Data, typeof (SMBR));
		}

		/// <summary>
		/// Any exception from ValidateMBR, not only PartitionException, yields false.
		/// </summary>
		public bool IsValidMBR ()
		{
			try {
				ValidateMBR ();
				return true;
			} catch {
				return false;
			}
		}
	
		/// <summary>
		/// Rules are checked in order: the signature first, then entries 0 to 3, throwing at the
		/// first that fails. For example, boot_state values 0x80, 0x00, 0x80, 0x00 pass entries 0
		/// and 1 and throw "too many active partitions" at entry 2, while a value 0x01 throws
		/// "invalid boot-partition flag" when its entry is reached.
		/// </summary>
		public void ValidateMBR ()
		{
			if (__MBR.Signature != 0xAA55)
				throw new PartitionException ("invalid signature");
		
			// This counts bootable entries seen so far; because a second one throws, it is only
			// ever 0 or 1.
			uint boot_partitions = 0;
			for (uint i = 0; i < 4; i++) {
#region Basic tests
				if (__MBR.Entries [i].boot_state != 0x00 &&
				    __MBR.Entries [i].boot_state != 0x80)
					throw new PartitionException ("invalid boot-partition flag");
				if (__MBR.Entries [i].boot_state == 0x80) {
					if (boot_partitions == 0) {
						// Only the first bootable entry has its type checked, since a second
						// bootable entry throws before this test.
						if (__MBR.Entries [i].partition_type == MBR.PARTITION_EXTENDED)
							throw new PartitionException ("extended partition marked as bootable");
						if (__MBR.Entries [i].partition_type == MBR.PARTITION_XINT13_EXTENDED)
							throw new PartitionException ("extended partition marked as bootable");
						boot_partitions++;
					} else {
						throw new PartitionException ("too many active partitions");
					}
				}
#endregion
			}
		}

		/// <summary>
		/// The getter returns the struct's own array, not a copy, so assigning to an element such
		/// as Entries[0].partition_type changes the record that ValidateMBR later checks.
		/// </summary>
		public SPartitionEntry[] Entries {
			get { return __MBR.Entries; }
		}
	}		
}
