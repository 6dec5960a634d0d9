/*
 * Views an index root value: type, collation rule, block size and clusters per block at offsets 0,
 * 4, 8 and 12, with the index header at 16. EnumEntries walks the entries after that header up to
 * the end flag.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools
{
	public class NTFSIndexRootAttr
	{
		private Segment __Segment;
		private uint __Offset;
		private uint __SizeLimit;
		private NTFSIndexHeader __IndexHeader;
		private NTFSTransport __Transport;

		public NTFSIndexRootAttr(Segment Seg, uint AOffset, uint ASizeLimit, NTFSTransport ATransport)
		{
			// 32 bytes are the 16 root bytes plus the 16 handed to NTFSIndexHeader.
			if (ASizeLimit < 32) {
				throw new NTFSException("Invalid index-root attribute size: " + ASizeLimit);
			}

			__Segment = Seg;
			__Offset = AOffset;
			__IndexHeader = new NTFSIndexHeader(Seg, AOffset + 16, 16);

			__SizeLimit = ASizeLimit;

			__Transport = ATransport;
		}

		public NTFSTransport Transport
		{
			get
			{
				return __Transport;
			}
		}

		public IEnumerable<NTFSIndexEntry> EnumEntries()
		{
			// EntriesOffset counts from the header at 16, so EntriesOffset 16 puts the first entry
			// 32 bytes in.
			uint pos = IndexHeader.EntriesOffset + 16;
			while (pos + 16 < __SizeLimit) {
				NTFSIndexEntry E = new NTFSIndexEntry(__Segment, __Offset + pos);

				if ((E.Flags & INDEX_ENTRY_FLAGS.INDEX_ENTRY_END) == INDEX_ENTRY_FLAGS.INDEX_ENTRY_END) {
					yield break;
				} else {
					// An entry of zero length, or one reaching SizeLimit, throws instead of ending
					// the walk.
					if (E.Length != 0 && pos + E.Length < __SizeLimit) {
						yield return E;
						pos += E.Length;
					} else {
						throw new NTFSException("Invalid indexEntry");
					}
				}
			}
			yield break;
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

		public NTFSIndexHeader IndexHeader
		{
			get
			{
            return __IndexHeader;
			}
		}

		public ATTR_TYPES AttrTypes
		{
			get
			{
				return (ATTR_TYPES)Marshal.ReadInt32(__Segment.Data, (int)__Offset);
			}
		}
		public COLLATION_RULES CollationRules
		{
			get
			{
				return (COLLATION_RULES)Marshal.ReadInt32(__Segment.Data, (int)__Offset + 4);
			}
		}
		public uint IndexBlockSize
		{
			get
			{
				return (uint)Marshal.ReadInt32(__Segment.Data, (int)__Offset + 8);
			}
		}
		public uint ClustersPerIndexBlock
		{
			get
			{
				// Positive values are used as is; otherwise the result is 2 to the negated value,
				// e.g. -12 gives 1 << 12 = 4096, and 0 gives 1.
				sbyte v = (sbyte)Marshal.ReadByte(__Segment.Data, (int)__Offset + 12);
				if (v > 0) {
					return (uint) v;
				} else {
					return ((uint)1 << -v);
				}
			}
		}
		
	}
}
