/*
 * Views a resident NTFS attribute, whose value is stored inside the record at ValueOffset for
 * ValueLength bytes. The constructor checks that this range fits inside the Segment, and Value
 * copies those bytes into a new array.
 */
namespace NetFSTools
{
	using System;
	using System.Runtime.InteropServices;

	using Common;

	public class NTFSResidentTransport : NTFSTransport
	{
		public NTFSResidentTransport(Segment ASegment, uint AOffset) : base(ASegment,AOffset)
		{
			if (! this.Resident)
			{
				throw new NTFSException(@"Internal parser error");
			}
			// The sum is widened to long so that a large offset plus a large length cannot wrap
			// around the check.
			if ((long)AOffset + this.ValueOffset + this.ValueLength > ASegment.Size)
			{
				throw new NTFSException("Invalid attribute value offset/length: " + this.ValueOffset + "/" + this.ValueLength);
			}
		}

		#region Overrides
		public override object ContentDescriptor
		{
			get
			{
				// A resident attribute has no extents to describe, so this returns null.
				return null;
			}
		}
		#endregion

		public uint ValueLength
		{	
			get
			{
				return (uint) (Marshal.ReadInt32(Segment.Data, (int)Offset + 16));
			}
		}
		public ushort ValueOffset
		{
			get
			{
				return (ushort) Marshal.ReadInt16(Segment.Data, (int)Offset + 20);
			}
		}

		public Byte[] Value
		{
			get
			{
				uint LVl = ValueLength;
				byte[] RVal = new byte[LVl];

				Marshal.Copy((IntPtr)((long)Segment.Data + Offset + ValueOffset), RVal, 0, (int)LVl);
				return RVal;
			}
		}
	}
	
}
