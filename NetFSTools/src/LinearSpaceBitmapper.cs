/*
 * Exposes a linear byte space as a read-only array of bits, eight per byte, cached through one
 * reusable window of up to 64 KiB. __LoBufferedBit and __BufferedBits give the window's first bit
 * and length, and a length of zero means nothing is cached, as at construction. Every lookup
 * checks the window first and reloads it around the wanted bit on a miss, so sequential scans read
 * each window once. Call InvalidateCache after the underlying bytes change, since a window that is
 * still cached is otherwise reused.
 */
using System;

using Common;

namespace NetFSTools
{
	public class LinearSpaceBitmapper : IBitSpace
	{
		ILinearSpace __TargetSpace;
		Segment __BufferedSegment;
		UInt64 __LoBufferedBit;
		UInt64 __BufferedBits;
	
		public LinearSpaceBitmapper (ILinearSpace TargetSpace)
		{ 
			__TargetSpace = TargetSpace;
			__BufferedSegment = new Segment (0x10000);
		}

		public void InvalidateCache () {
			__LoBufferedBit = 0;
			__BufferedBits = 0;
		}

		public UInt64 BitCount {
			get { return __TargetSpace.Size << 3; }
		}

		/// <summary>
		/// The window starts at BitPos rounded down to a 4096-byte boundary. For BitPos 100000:
		/// 100000 &gt;&gt; 15 = 3, giving byte 12288 and first bit 98304. Up to 65536 bytes are
		/// read, clamped at the end of the space.
		/// </summary>
		void __BufferizeBulk (UInt64 BitPos)
		{
			// Buffer in 64 Kb
			UInt64 RoundedOffset = (BitPos >> 15)*4096;
			__LoBufferedBit = RoundedOffset << 3;
			UInt32 BytesToRead = 1024 * 64;
			if (RoundedOffset + BytesToRead > __TargetSpace.Size)
				BytesToRead = (UInt32)(__TargetSpace.Size - RoundedOffset);
			__BufferedBits = BytesToRead << 3;
			__TargetSpace.ReadData (RoundedOffset, BytesToRead, __BufferedSegment);
		}

		public bool BitState (UInt64 BitPos)
		{
			if (BitPos >= BitCount)
				throw new SpaceAccessViolationException (BitPos, 1, BitCount);
			if (BitPos >= __LoBufferedBit && BitPos < __LoBufferedBit + __BufferedBits)
				return __BufferedSegment.BitState (BitPos - __LoBufferedBit);
			__BufferizeBulk(BitPos);
			return __BufferedSegment.BitState (BitPos - __LoBufferedBit);
		}
	
		public bool FindBitFrom (UInt64 StartPos, bool Value, ref UInt64 Pos)
		{
			if (StartPos >= BitCount)
				throw new SpaceAccessViolationException (StartPos, 1, BitCount);
			
			while (true)
			{
				if (StartPos >= __LoBufferedBit && StartPos < __LoBufferedBit + __BufferedBits) {
					// Found good position
					UInt64 FoundPos = 0;
					// FoundPos must also lie below __BufferedBits because near the end of the
					// space fewer bytes are read than the segment holds, and bits past that point
					// do not come from this window.
					if (__BufferedSegment.FindBitFrom (StartPos - __LoBufferedBit, Value, ref FoundPos) && FoundPos < __BufferedBits) {
						Pos = FoundPos + __LoBufferedBit;
						return true;
					}
					// There is no match in this window, so the search continues at the window's
					// end. The reload rounds that position down to a 4 KiB boundary again.
					StartPos = __LoBufferedBit + __BufferedBits;
					if (StartPos >= BitCount)
						return false;
					__BufferizeBulk(StartPos);
				} else {
					__BufferizeBulk(StartPos);
				}
			}
		}
	
		public bool FindBitFromTo (UInt64 StartPos, UInt64 MaxBits, bool Value, ref UInt64 Pos)
		{
			if (StartPos >= BitCount)
				throw new SpaceAccessViolationException (StartPos, 1, BitCount);
			
			while (true)
			{
				if (StartPos >= __LoBufferedBit && StartPos < __LoBufferedBit + __BufferedBits) {
					// Found good position
					UInt64 FoundPos = 0;
					if (__BufferedSegment.FindBitFrom (StartPos - __LoBufferedBit, Value, ref FoundPos) && FoundPos < __BufferedBits) {
						Pos = FoundPos + __LoBufferedBit;
						// MaxBits is compared with absolute bit positions and is inclusive; a
						// first match beyond it ends the search with false.
						if (Pos <= MaxBits)
							return true;
						return false;
					}
					StartPos = __LoBufferedBit + __BufferedBits;
					if (StartPos > MaxBits)
						return false;
					__BufferizeBulk (StartPos);
				} else {
					__BufferizeBulk (StartPos);
				}
			}
		}

		public void SetBitState (UInt64 BitPos, bool BitState)
		{
			throw new Exception ("Not implemented");
		}
	}	// class LinearSpaceBitmapper
}
