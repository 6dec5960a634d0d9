/*
 * Reads the NTFS STANDARD_INFORMATION attribute from a Segment. It picks the older layout when the
 * attribute is 48 bytes long and the newer layout for any other size. Times and flags are present
 * in both layouts. The fields from offset 36 onward belong only to the newer one, so their getters
 * throw on the older layout. Timestamps are returned as raw 64-bit values, with no conversion to
 * DateTime.
 */
namespace NetFSTools
{
	using System;
	using System.Runtime.InteropServices;

	using Common;

	public class NTFSStdInfoAttr
	{
		private Segment __Segment;
		private uint __Offset;
		private uint __AttrSize;
		public enum STD_INFO_VER
		{
			siVER_1_2 = 0,
			siVER_3_0 = 1
		}
		private STD_INFO_VER __Version;
		public NTFSStdInfoAttr(Segment ASegment, uint AOffset, uint AAttrSize)
		{
			this.__Segment = ASegment;
			this.__Offset = AOffset;
			this.__AttrSize = AAttrSize;
			// Only an exact size of 48 selects version 1.2. Any other size, larger or smaller, is
			// treated as 3.0.
			if ( this.__AttrSize == 48 )
				this.__Version = STD_INFO_VER.siVER_1_2;
			else
				this.__Version = STD_INFO_VER.siVER_3_0;
		}
		public long CreationTime
		{
			get
			{
				return Marshal.ReadInt64(__Segment.Data, (int)(__Offset+0));
			}
		}
		public long LastDataChangeTime
		{
			get
			{
				return Marshal.ReadInt64(__Segment.Data, (int)(__Offset+8));
			}
		}
		public long LastMFTChangeTime
		{
			get
			{
				return Marshal.ReadInt64(__Segment.Data, (int)(__Offset+16));
			}
		}
		public long LastAccessTime
		{
			get
			{
				return Marshal.ReadInt64(__Segment.Data, (int)(__Offset+24));
			}
		}
		public FILE_ATTR_FLAGS FileAttributes
		{
			get
			{
				return (FILE_ATTR_FLAGS)Marshal.ReadInt64(__Segment.Data, (int)(__Offset+32));
			}
		}
		public STD_INFO_VER Version
		{
			get
			{
				return this.__Version;
			}
		}
		public uint MaximumVersions
		{
			get
			{
				// Version is 1 only for the 3.0 layout, so this check allows the extended fields
				// only in that version. The getters below apply the same rule.
				if ( (int)this.Version > 0 )
				{
					return (uint)Marshal.ReadInt32(__Segment.Data, (int)(__Offset+36));
				}
				throw new NTFSException(@"Invalid attribute query for given attribute version");
			}
		}
		public uint VersionNumber
		{
			get
			{
				if ( (int)this.Version > 0 )
				{
					return (uint)Marshal.ReadInt32(__Segment.Data, (int)(__Offset+40));
				}
				throw new NTFSException(@"Invalid attribute query for given attribute version");
			}
		}
		public uint ClassId
		{
			get
			{
				if ( (int)this.Version > 0 )
				{
					return (uint)Marshal.ReadInt32(__Segment.Data, (int)(__Offset+44));
				}
				throw new NTFSException(@"Invalid attribute query for given attribute version");
			}
		}
		public uint OwnerId
		{
			get
			{
				if ( (int)this.Version > 0 )
				{
					return (uint)Marshal.ReadInt32(__Segment.Data, (int)(__Offset+48));
				}
				throw new NTFSException(@"Invalid attribute query for given attribute version");
			}
		}
		public uint SecurityId
		{
			get
			{
				if ( (int)this.Version > 0 )
				{
					return (uint)Marshal.ReadInt32(__Segment.Data, (int)(__Offset+52));
				}
				throw new NTFSException(@"Invalid attribute query for given attribute version");
			}
		}
		public ulong QuotaCharged
		{
			get
			{
				if ( (int)this.Version > 0 )
				{
					return (ulong)Marshal.ReadInt64(__Segment.Data, (int)(__Offset+56));
				}
				throw new NTFSException(@"Invalid attribute query for given attribute version");
			}
		}
		public ulong Usn
		{
			get
			{
				if ( (int)this.Version > 0 )
				{
					// The update sequence number is the last field read, at offset 64, so it needs
					// at least 72 bytes of attribute data.
					return (ulong)Marshal.ReadInt64(__Segment.Data, (int)(__Offset+64));
				}
				throw new NTFSException(@"Invalid attribute query for given attribute version");
			}
		}
	}
}
