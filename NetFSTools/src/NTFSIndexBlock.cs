/*
 * Wraps one index block buffer. The constructor checks size, sector alignment, magic and
 * update-sequence bounds, then applies the per-sector fixups in place, so with CloneSegment false
 * the caller's buffer changes. The header properties then read fixed offsets live from the
 * segment, and EnumEntries walks the entries.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools
{
	public class NTFSIndexBlock
	{
		private Segment __Segment;

		public NTFSIndexBlock(Segment XSeg, uint SectorSize, bool CloneSegment)
		{
			if (CloneSegment) {
				__Segment = (Segment)XSeg.Clone();
			} else {
				__Segment = XSeg;
			}

			if (( SectorSize & (SectorSize - 1) ) != 0) {
				throw new NTFSException("Invalid sector size for index block: " + SectorSize);
			}
			// The 40-byte minimum covers every header field read below, up to the flags byte at
			// offset 36.
			if (__Segment.Size < SectorSize || __Segment.Size < 40) {
				throw new NTFSException("Invalid index block segment size: " + __Segment.Size);
			}
			if (__Segment.Size % SectorSize != 0) {
				throw new NTFSException("Index block buffer size misalignment: " + __Segment.Size);
			}

			if (Magic != NTFS_RECORD_TYPES.magic_INDX) {
				throw new NTFSException("Invalid indexblock magic number");
			}

			if ( UsaOfs + UsaCount * 2 > (int)__Segment.Size ) {
				throw new NTFSException("Index block usa not in buffer");
			}

			if ( ( EntriesOffset & 7 ) != 0){
				throw new NTFSException("Index block entries misalignment");
			}

         // USN validations

			uint AUsaStreamOffset = SectorSize;
			uint CurrentBlockNum = 1;
			uint AMaxBlockCount = UsaCount;
			uint ASegSize = __Segment.Size;
			uint AUsaOffs  = UsaOfs;
			short alast_2byte = Marshal.ReadInt16(__Segment.Data, (int)AUsaOffs);
			short last_2byte_stream;
			short fixup_value;
			// Same fixup scheme as MFT records: the bytes before each sector boundary must equal
			// array entry 0 and are replaced by entries 1, 2 and so on.
			while (AUsaStreamOffset < ASegSize && CurrentBlockNum < AMaxBlockCount) {

				last_2byte_stream = Marshal.ReadInt16(__Segment.Data, (int)AUsaStreamOffset - 2);
				if (last_2byte_stream != alast_2byte) {
					throw new NTFSException("Index block: USN validation failed");
				}
				fixup_value = Marshal.ReadInt16(__Segment.Data, (int)AUsaOffs + (int)CurrentBlockNum * 2);
				Marshal.WriteInt16(__Segment.Data, (int)AUsaStreamOffset - 2, fixup_value);

				AUsaStreamOffset += SectorSize;
				CurrentBlockNum++;
			}
         
		}

		public IEnumerable<NTFSIndexEntry> EnumEntries()
		{
			// The index header starts at offset 24 and EntriesOffset counts from it, so
			// EntriesOffset 40 puts the first entry at 64.
			uint pos = EntriesOffset + 24;
			while (pos + 16 < __Segment.Size) {
				// Flags are read before building the entry, so the end marker stops the walk
				// without the entry's size checks.
				INDEX_ENTRY_FLAGS F = (INDEX_ENTRY_FLAGS)Marshal.ReadInt16(__Segment.Data, (int)pos + 12);

				if ((F & INDEX_ENTRY_FLAGS.INDEX_ENTRY_END) == INDEX_ENTRY_FLAGS.INDEX_ENTRY_END) {
					yield break;
				}
				NTFSIndexEntry E = new NTFSIndexEntry(__Segment, pos);
				yield return E;
				pos += E.Length;
				// A zero length would leave pos unchanged, so the walk stops after yielding that
				// entry.
				if (E.Length == 0) {
					break;
				}
			}
		}


		public NTFS_RECORD_TYPES Magic
		{
			get
			{
				return (NTFS_RECORD_TYPES) Marshal.ReadInt64(__Segment.Data, 0);
			}
		}
		public UInt16 UsaOfs
		{
			get
			{
				return (UInt16) Marshal.ReadInt16(__Segment.Data, 4);
			}
		}
		public UInt16 UsaCount
		{
			get
			{
				return (UInt16) Marshal.ReadInt16(__Segment.Data, 6);
			}
		}
 
		public ulong Lsn
		{
			get
			{
				return (ulong) Marshal.ReadInt64(__Segment.Data, 8);
			}
		}
		public ulong IndexBlockVCN
		{
			get
			{
				return (ulong) Marshal.ReadInt64(__Segment.Data, 16);
			}
		}
		public uint EntriesOffset
		{
			get
			{
				return (uint) Marshal.ReadInt32(__Segment.Data, 24);
			}
		}
		public uint IndexLength
		{
			get
			{
				return (uint) Marshal.ReadInt32(__Segment.Data, 28);
			}
		}
		public uint AllocatedSize
		{
			get
			{
				return (uint) Marshal.ReadInt32(__Segment.Data, 32);
			}
		}
		public INDEX_HEADER_FLAGS Flags
		{
			get
			{
				return (INDEX_HEADER_FLAGS) Marshal.ReadByte(__Segment.Data, 36);
			}
		}
	}
}
