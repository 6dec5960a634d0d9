/*
 * Reads an index header once at construction: entries offset, index length and allocated size at
 * offsets 0, 4 and 8, each required to be a multiple of 8, plus a flags byte at 12. Later changes
 * to the segment's bytes are not seen by its properties.
 */
using System;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools
{
	public class NTFSIndexHeader
	{
		private Segment __Segment;
		private uint __Offset;

		private uint __EntriesOffset;
		private uint __IndexLength;
		private uint __AllocatedSize;

		private INDEX_HEADER_FLAGS __Flags;

		public NTFSIndexHeader(Segment Seg, uint Offset, uint SizeLimit)
		{
			// SizeLimit must be at least 16 bytes, enough for the flags byte at 12, and the range
			// must lie inside the segment.
			if (Offset + SizeLimit > Seg.Size || SizeLimit < 16) {
				throw new NTFSException("Invalid Index header");
			}

			__Segment = Seg;
			__Offset  = Offset;

			__EntriesOffset = (uint)Marshal.ReadInt32(Seg.Data, (int)Offset);
			if ((__EntriesOffset & 7) != 0) {
				throw new NTFSException("Invalid index header: entries offset invalid value");
			}
			__IndexLength =   (uint)Marshal.ReadInt32(Seg.Data, (int)Offset + 4);
			if ((__IndexLength & 7) != 0) {
				throw new NTFSException("Invalid index header: entries offset invalid value");
			}
			__AllocatedSize = (uint)Marshal.ReadInt32(Seg.Data, (int)Offset + 8);
			if ((__AllocatedSize & 7) != 0) {
				throw new NTFSException("Invalid index header: entries offset invalid value");
			}

			__Flags = (INDEX_HEADER_FLAGS)Marshal.ReadByte(Seg.Data, (int)Offset + 12);


		}

		public uint EntriesOffset
		{
			get
			{
				return __EntriesOffset;
			}
		}

		public uint IndexLength
		{
			get
			{
				return __IndexLength;
			}
		}

		public uint AllocatedSize
		{
			get
			{
				return __AllocatedSize;
			}
		}

		public uint Offset
		{
			get
			{
				return __Offset;
			}
		}

		public Segment Segment
		{
			get
			{
				return __Segment;
			}
		}
	}
}
