/*
 * Views a non-resident NTFS attribute header and decodes its mapping pairs into an ExtentList. It
 * reads the header fields from fixed offsets relative to the base transport's Offset. Extents
 * decodes the runs on first access, starting at MappingPairsOffset with LowestVCN as the first
 * VCN, and caches the result. ContentDescriptor and FirstLCN are both built on Extents.
 */
using System;
using System.Runtime.InteropServices;

using Common;

namespace NetFSTools
{
	public class NTFSNonResidentTransport : NTFSTransport
	{
		private ExtentList __CachedExtents;
		
		public	NTFSNonResidentTransport(Segment ASegment, uint AOffset) : base(ASegment, AOffset)
		{
			if ( this.Resident )
			{
				throw new NTFSException(@"Internal parser error");
			}
		}
		public ulong LowestVCN
		{
			get
			{
				return (ulong)Marshal.ReadInt64(this.Segment.Data, (int)this.Offset+16);
			}
		}
		public ulong HighestVCN
		{
			get
			{
				return (ulong)Marshal.ReadInt64(this.Segment.Data, (int)this.Offset+24);
			}
		}
		public ushort MappingPairsOffset
		{
			get
			{
				return (ushort)Marshal.ReadInt16(this.Segment.Data, (int)this.Offset+32);
			}
		}
		public byte CompressionUnit
		{
			get
			{
				return Marshal.ReadByte(this.Segment.Data, (int)this.Offset+34);
			}
		}
		public ulong AllocatedSize
		{
			get
			{
				return (ulong)Marshal.ReadInt64(this.Segment.Data, (int)this.Offset+40);
			}
		}
		public ulong DataSize
		{
			get
			{
				return (ulong)Marshal.ReadInt64(this.Segment.Data, (int)this.Offset+48);
			}
		}
		public ulong InitializedSize
		{
			get
			{
				return (ulong)Marshal.ReadInt64(this.Segment.Data, (int)this.Offset+56);
			}
		}
		public ulong CompressedSize
		{
			get
			{
				// The compressed-size field exists only when the header is longer than 64 bytes
				// and the compressed flag is set. Otherwise the query throws.
				if ( this.Length > 64
					&& this.IsCompressed )
				{
					return (ulong)Marshal.ReadInt64(this.Segment.Data, (int)this.Offset+64);
				}
				throw new NTFSException(@"Invalid attribute query: Compressed size for non-compressed attribute");
			}
		}
		public ExtentList Extents
		{	
			get
			{
				// The runs are decoded once per instance, and later calls return the cached list.
				if ( this.__CachedExtents != null ) return 
						this.__CachedExtents;

				this.__CachedExtents = this.__DecodeExtents(
					(System.IntPtr)((long)this.Segment.Data + (int)this.Offset + this.MappingPairsOffset)
					,this.Length - this.MappingPairsOffset
					,this.LowestVCN);

				return this.__CachedExtents;
			}
		}
		#region Support for extent list decode
		private ExtentList __DecodeExtents(System.IntPtr DataPtr, System.UInt32 DataSize, System.UInt64 LowestVCN)
		{	
			int ByteIndex,DataIndex;
			byte Tmp;
			uint Len,Off;
			ulong RunLength;
			long LCN, PrevLCN;
			ulong VCN= 0;

			ExtentList rVal = new ExtentList();
			DataIndex = 0;
			PrevLCN = 0;
			VCN = LowestVCN;
			while ( true ) 
			{
				Tmp = Marshal.ReadByte(DataPtr, DataIndex);
				DataIndex++;
				if ( Tmp == 0 )
				{
					break;
				}
				// At least one byte must follow the header byte, since the run data or the
				// terminator comes next.
				if ( DataIndex >= DataSize )
				{
					throw new NTFSException(@"Extent-list decode error: invalid extent-list buffer. Stage#1.");
				}
				// The low nibble counts the length bytes and the high nibble counts the offset
				// bytes. Nibbles of 8 or more are rejected.
				if ( (Tmp & 0x88) != 0 )
				{
					throw new NTFSException(@"Extent-list decode error: unsupported structures found.");
				}
				Off = (uint)(Tmp >> 4);
				Len = (uint)(Tmp & 0xf);

				// Uses >= rather than >, so the terminating zero byte must still fit in the buffer
				// after this run.
				if ( DataIndex + Len + Off >= DataSize ) 
				{
					throw new NTFSException(@"Extent-list decode error: invalid extent-list buffer. Stage#2.");
				}
				RunLength = 0;
				if ( Len > 0 ) 
				{
					// Reads the run length little-endian by starting at the highest byte. For
					// example, header 0x21 followed by byte 0x18 gives Len=1 and RunLength=24.
					for ( ByteIndex = (int)Len - 1; ByteIndex >= 0; ByteIndex-- ) 
					{
						RunLength <<= 8;
						Tmp = Marshal.ReadByte(DataPtr, DataIndex + ByteIndex);
						RunLength |= (uint) Tmp;
					}
				}
				DataIndex += (int)Len;

				LCN = 0;
				// When the top offset byte has its high bit set, LCN starts as all ones so the
				// shifts sign-extend it. One byte 0xF0 gives -256 | 0xF0 = -16.
				if ( Off > 0 && Marshal.ReadByte(DataPtr, DataIndex + (int)Off - 1) >= 0x80 )
					LCN = -1;

				if ( Off > 0 )
				{
					for ( ByteIndex = (int)Off-1; ByteIndex >= 0; ByteIndex-- )
					{
						LCN <<= 8;
						Tmp = Marshal.ReadByte(DataPtr, DataIndex + ByteIndex);
						LCN |= (uint) Tmp;
					}
				}
				DataIndex += (int)Off;

				// Offsets are stored relative to the previous run's LCN. For example, a previous
				// LCN of 0x5634 plus -16 gives 0x5624.
				LCN = PrevLCN + LCN;

				PrevLCN = LCN;
				if (Off > 0)
				{
					rVal.AddMapping(VCN, (ulong)LCN, RunLength);
				}
				else
				{
					// A run with no offset bytes is sparse. It is mapped to NONE_CLUSTER and
					// leaves PrevLCN unchanged.
					rVal.AddMapping(VCN, ExtentList.NONE_CLUSTER, RunLength);
				}
				VCN += RunLength;
			}
			return rVal;
		}
		#endregion

		#region Overrides
		public override object  ContentDescriptor
		{
		 	get
			{
				return this.Extents;
			}
		}
		#endregion

		#region Utility functions
		public bool IsCompressed
		{
			get
			{
				return (this.Flags & ATTR_FLAGS.ATTR_IS_COMPRESSED) == ATTR_FLAGS.ATTR_IS_COMPRESSED;
			}
		}

		public ulong FirstLCN
		{
			get
			{
				if ( this.Extents == null) return UInt64.MaxValue;
				// Returns the Tag of the first extent, or UInt64.MaxValue when no runs were
				// decoded.
				if ( this.Extents.Count > 0 ) return this.Extents[0].Tag;
				return UInt64.MaxValue;
			}
		}
		#endregion
	}
}
