/*
 * Presents the byte range [Offset, Offset+Size) of another linear space as a space of its own. The
 * constructor rejects ranges past the parent's end, and each read is checked against this subrange
 * before being shifted by Offset into the parent.
 */
using System;

using Common;

namespace NetFSTools
{
	public class LinearSubSpace : ILinearSpace
	{
		ILinearSpace __Space;

		UInt64 __Offset;
		UInt64 __Size;

		public LinearSubSpace (ILinearSpace Space, UInt64 Offset, UInt64 Size)
		{
			__Space = Space;
			__Offset = Offset;
			__Size = Size;
			if (__Offset + __Size > Space.Size)
				throw new SpaceException (string.Format ("Subspace [{0}:{1}) is invalid in space: [{2}:{3})"
				                                         , Offset, Size, 0, __Space.Size));
		}

		public void ReadData (UInt64 StartPos, UInt32 Size, Segment Destination)
		{
			SpaceException.AssertParameters (this, StartPos, Size, Destination);
			__Space.ReadData (StartPos + __Offset, Size, Destination);	
		}

		public UInt64 Size {
			get { return __Size; }
		}
	}	// class LinearSubSpace
}
