/*
 * Gives field-by-field access to one attribute list record, reading each value on demand from
 * fixed byte offsets relative to the record start in a shared Segment. Nothing is copied, so the
 * values follow the Segment's current contents.
 */
using System;
using System.Runtime.InteropServices;

using Common;

namespace NetFSTools
{
	public class NTFSAttrListEntry
	{
		private Segment __Segment;
		private uint __Offset;

		public NTFSAttrListEntry(Segment ASegment, uint AOffset)
		{
			this.__Segment = ASegment;
			this.__Offset = AOffset;
		}
		public ATTR_TYPES Type
		{
			get
			{
				return (ATTR_TYPES)Marshal.ReadInt32(__Segment.Data, (int)(__Offset));
			}
		}
		public UInt16 Length
		{
			get
			{
				return (UInt16)Marshal.ReadInt16(__Segment.Data, (int)(__Offset + 4));
			}
		}
		public byte NameLength
		{
			get
			{
				return Marshal.ReadByte(__Segment.Data, (int)(__Offset + 6));
			}
		}
		public byte NameOffset
		{
			get
			{
				return Marshal.ReadByte(__Segment.Data, (int)(__Offset + 7));
			}
		}
		public UInt64 LowestVCN
		{
			get
			{
				return (UInt64)Marshal.ReadInt64(__Segment.Data, (int)(__Offset + 8));
			}
		}
		public UInt64 MFTReference
		{
			get
			{
				// The raw 64-bit value is masked with NTFS_MFT_REF_MASK before it is returned.
				return (UInt64)Marshal.ReadInt64(__Segment.Data, (int)(__Offset + 16)) & NetFSConstants.NTFS_MFT_REF_MASK;
			}
		}
		public UInt16 Instance
		{
			get
			{
				return (UInt16)Marshal.ReadInt16(__Segment.Data, (int)(__Offset + 24));
			}
		}
		public string Name
		{
			get
			{
				// NameLength counts UTF-16 characters, not bytes, and NameOffset is measured from
				// the start of the record.
				return Marshal.PtrToStringUni(
					(System.IntPtr)((long)this.__Segment.Data + (int)__Offset + this.NameOffset),(int)this.NameLength
					);
			}
		}
	}

}
