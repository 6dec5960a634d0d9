/*
 * Defines the fixed NTFS values and the MFT record header layout that record-parsing code compares
 * against: four-byte record magics, flag sets and attribute type codes as typed enums, and a
 * packed struct whose fields follow the header's bytes in order.
 */
using System;
using System.Runtime.InteropServices;

namespace NetFSTools
{
	/// <summary> Magic of an NTFS record (the first 4 bytes, little-endian ASCII) </summary>
	public enum NTFS_RECORD_TYPES : uint
	{
		/// <summary>
		/// The bytes F, I, L, E (0x46 0x49 0x4C 0x45) read as a little-endian uint give 0x454c4946;
		/// the other magics are built the same way from their names, and magic_NULL is all ones.
		/// </summary>
		magic_FILE = 0x454c4946,
		magic_INDX = 0x58444e49,
		magic_HOLE = 0x454c4f48,
		magic_RSTR = 0x52545352,
		magic_RCRD = 0x44524352,
		magic_CHKD = 0x444b4843,
		magic_BAAD = 0x44414142,
		magic_NULL = 0xffffffff
	}

	[Flags]
	public enum MRF_FLAGS : ushort
	{
		MFT_RECORD_IN_USE = 0x0001,
		MFT_RECORD_IS_DIRECTORY = 0x0002
	}

	public enum ATTR_TYPES : uint
	{
		AT_UNUSED = 0,
		AT_STANDARD_INFORMATION = 0x10,
		AT_ATTRIBUTE_LIST = 0x20,
		AT_FILE_NAME = 0x30,
		AT_OBJECT_ID = 0x40,
		AT_SECURITY_DESCRIPTOR = 0x50,
		AT_VOLUME_NAME = 0x60,
		AT_VOLUME_INFORMATION = 0x70,
		AT_DATA = 0x80,
		AT_INDEX_ROOT = 0x90,
		AT_INDEX_ALLOCATION = 0xa0,
		AT_BITMAP = 0xb0,
		AT_REPARSE_POINT = 0xc0,
		AT_EA_INFORMATION = 0xd0,
		AT_EA = 0xe0,
		AT_PROPERTY_SET = 0xf0,
		AT_LOGGED_UTILITY_STREAM = 0x100,
		AT_FIRST_USER_DEFINED_ATTRIBUTE = 0x1000,
		AT_END = 0xffffffff
	}

	[Flags]
	public enum ATTR_FLAGS
	{
		ATTR_IS_COMPRESSED = 0x0001
	}

	[Flags]
	public enum FILE_ATTR_FLAGS : uint
	{
		FILE_ATTR_READONLY = 0x0001,
		FILE_ATTR_HIDDEN = 0x0002,
		FILE_ATTR_SYSTEM = 0x0004,
		FILE_ATTR_DIRECTORY = 0x0010,
		FILE_ATTR_ARCHIVE = 0x0020,
		FILE_ATTR_TEMPORARY = 0x0100,
		FILE_ATTR_I30_INDEX_PRESENT = 0x10000000
	}

	[Flags]
	public enum FILE_NAME_TYPE_FLAGS
	{
		FILE_NAME_POSIX = 0x00,
		FILE_NAME_WIN32 = 0x01,
		FILE_NAME_DOS = 0x02
	}

	[Flags]
	public enum INDEX_HEADER_FLAGS : byte
	{
	}

	[Flags]
	public enum INDEX_ENTRY_FLAGS : ushort
	{
		INDEX_ENTRY_END = 0x0002
	}

	public enum COLLATION_RULES : uint
	{
	}

	/// <summary> Header of an MFT record (48 bytes) </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct MFT_RECORD
	{
		/// <summary>
		/// Pack = 1 leaves no padding, so the fields start at offsets 0, 4, 6, 8, 16, 18, 20, 22,
		/// 24, 28, 32, 40, 42 and 44, and the last one ends at byte 48.
		/// </summary>
		public NTFS_RECORD_TYPES magic;
		public ushort usa_ofs;
		public ushort usa_count;
		public ulong lsn;
		public ushort sequence_number;
		public ushort link_count;
		public ushort attrs_offset;
		public MRF_FLAGS flags;
		public uint bytes_in_use;
		public uint bytes_allocated;
		public ulong base_mft_record;
		public ushort next_attr_instance;
		public ushort reserved;
		public uint mft_record_number;
	}
}
