/*
 * Parses an NTFS attribute list into a list of entry views, either over an existing Segment or
 * over a buffer read from an ILinearSpace. __Initialize walks the records from the start offset,
 * checks each type and length, and wraps every record in an NTFSAttrListEntry that points back
 * into the same Segment. Count, the indexer and enumeration all read from the collected list.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Common;

namespace NetFSTools
{
	public class NTFSAttrListAttr : IEnumerable<NTFSAttrListEntry>  
	{
		private Segment __Segment;
		private List<NTFSAttrListEntry> __Entries = new List<NTFSAttrListEntry>();
		private void __Initialize(Segment ASegment, uint AOffset, uint ASizeLimit)
		{
			uint BufPos = AOffset;
			uint SizeInfo = 0;
			// The loop needs at least a type and a length ahead of BufPos, and it stops once the
			// consumed byte count reaches ASizeLimit.
			while ( BufPos + 8 < (ASegment.Size)
				&& SizeInfo < ASizeLimit
				)
			{
				ATTR_TYPES AType = (ATTR_TYPES)Marshal.ReadInt32(ASegment.Data, (int)BufPos);
				if ( ! NTFSTransport.is_valid_attr_type(AType) )
				{
					throw new NTFSException(@"Invalid attribute in attribute list");
				}
				uint CurSize = (ushort)Marshal.ReadInt16(ASegment.Data, (int)BufPos + 4);
				if ( AType == ATTR_TYPES.AT_END )
				{
					break;
				}
				// A zero-length record would loop forever, so parsing ends here and keeps whatever
				// entries were already collected.
				if ( CurSize == 0 )
				{
					return;
				}
				if ( CurSize + BufPos > ASegment.Size )
				{
					throw new NTFSException(@"Invalid attribute list content");
				}
				this.__Entries.Add(
					new NTFSAttrListEntry(ASegment, BufPos)
					);
				BufPos += CurSize;
				SizeInfo += CurSize;
			}
		}
		public NTFSAttrListAttr(Segment ASegment, uint AOffset, uint ASizeLimit)
		{
			this.__Segment = ASegment;
			__Initialize(this.__Segment, AOffset, ASizeLimit);
		}
		public NTFSAttrListAttr(ILinearSpace Space, ulong pos, uint SizeLimit)
		{
			// The list is read whole into a fresh Segment, so its size is capped at 256 KiB before
			// the buffer is allocated.
			if ( SizeLimit > 262144 )
			{
				throw new NTFSException(@"Invalid NTFS attribute list - too big");
			}
			Segment sgm = new Segment(SizeLimit);
			Space.ReadData(pos, SizeLimit, sgm);
			__Initialize(sgm, 0, SizeLimit);
		}

		public int Count
		{
			get
			{
				return this.__Entries.Count;
			}
		}
		public NTFSAttrListEntry this[int idx]
		{
			get
			{
				return this.__Entries[idx];
			}
		}

		#region Enumerator support
		public IEnumerator<NTFSAttrListEntry> GetEnumerator()
		{
			return this.__Entries.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return this.__Entries.GetEnumerator();
		}
		
		#endregion
	}
}
