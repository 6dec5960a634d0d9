/*
 * Views one index entry at an offset in a shared segment. The constructor checks that the 16-byte
 * header fits, that Length is a multiple of 8 and that the whole entry fits; the properties then
 * read fixed header offsets from the live bytes.
 */
using System;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools
{
	public class NTFSIndexEntry
	{
		private Segment __Segment;
		private uint __Offset;

		public NTFSIndexEntry(Segment Seg, uint AOffset)
		{
			__Segment = Seg;
			__Offset  = AOffset;
			if (AOffset + 16 > Seg.Size) {
				throw new NTFSException("Not enough buffer for index entry");
			}
			// A zero length passes these checks; the walkers in NTFSIndexBlock and
			// NTFSIndexRootAttr stop on it.
			if (( Length & 7 ) != 0) {
				throw new NTFSException("'Invalid NTFS index entry");
			}
			if (AOffset + Length > Seg.Size) {
				throw new NTFSException("Not enough buffer for index entry. Stage#2");
			}
		}
		public ulong IndexedFileMFTRef
		{
			get {
				return (ulong)Marshal.ReadInt64(__Segment.Data, (int)__Offset);
			}
		}
		public UInt16 DataOffset
		{
			get {
				return (UInt16)Marshal.ReadInt16(__Segment.Data, (int)__Offset);
			}
		}
		public UInt16 DataLength
		{
			get {
				return (UInt16)Marshal.ReadInt16(__Segment.Data, (int)__Offset + 2);
			}
		}
		public UInt16 Length
		{
			get {
				return (UInt16)Marshal.ReadInt16(__Segment.Data, (int)__Offset + 8);
			}
		}
		public UInt16 KeyLength
		{
			get {
				return (UInt16)Marshal.ReadInt16(__Segment.Data, (int)__Offset + 10);
			}
		}
		public INDEX_ENTRY_FLAGS Flags
		{
			get {
				return (INDEX_ENTRY_FLAGS)Marshal.ReadInt16(__Segment.Data, (int)__Offset + 12);
			}
		}
		public Segment Key
		{
			get {
				// The key follows the 16-byte header directly, KeyLength bytes long, built on the
				// same segment.
				return new Segment(__Segment, __Offset + 16, KeyLength);
			}
		}
		public Segment Segment
		{
			get
			{
				return __Segment;
			}
		}

		public uint Offset
		{
			get
			{
				return __Offset;
			}
		}
	}
}
