using System;
using System.Runtime.InteropServices;

namespace Common
{
    /// <summary> A buffer in unmanaged memory; a sub-segment is a view on its parent's memory </summary>
    public class Segment : ILinearSpace, ICloneable {
        private IntPtr __Data;
        private UInt32 __Size;
        private bool __OwnsMemory;
        private Segment __Parent = null;

        public Segment(long Size) {
            __Size = (UInt32)Size;
            // Size must fit in UInt32, since the cast keeps only the low 32 bits. At least one
            // byte is allocated so a zero-size segment still has a pointer to free.
            __Data = Marshal.AllocHGlobal((IntPtr)Math.Max(Size, 1));
            __OwnsMemory = true;
            FillZero();
        }
        /// <summary>
        /// When OwnsMemory is true, the finalizer frees Data with FreeHGlobal, so Data must come
        /// from AllocHGlobal.
        /// </summary>
        public Segment(IntPtr Data, UInt32 Size, bool OwnsMemory) {
            __Data = Data;
            __Size = Size;
            __OwnsMemory = OwnsMemory;
        }
        /// <summary>
        /// If Offset exceeds Parent.Size, the length wraps to a huge value, and the check below
        /// rejects it.
        /// </summary>
        public Segment(Segment Parent, UInt32 Offset) : this(Parent, Offset, Parent.Size - Offset) { }
        public Segment(Segment Parent, UInt32 Offset, UInt32 Size) {
            // The sum is done in 64 bits so that Offset 0xFFFFFFFF plus Size 2 cannot wrap past
            // the check.
            if ((UInt64)Offset + Size > Parent.Size)
                throw new SpaceAccessViolationException(Offset, Size, Parent.Size);
            // A view never owns memory. Holding the parent keeps its finalizer from freeing that
            // memory while the view is alive.
            __Parent = Parent;
            __Data = Parent.Data + (int)Offset;
            __Size = Size;
        }
        ~Segment() {
            if (__OwnsMemory)
                Marshal.FreeHGlobal(__Data);
        }

        public IntPtr Data {
            get {
                return __Data;
            }
        }
        public UInt32 Size {
            get {
                return __Size;
            }
        }
        UInt64 ILinearSpace.Size {
            get {
                return __Size;
            }
        }

        public void ReadData(UInt64 StartPos, UInt32 Size, Segment Destination) {
            SpaceException.AssertParameters(this, StartPos, Size, Destination);
            Destination.FillFrom(this, (UInt32)StartPos, 0, Size);
        }
        public void ReadData(UInt64 StartPos, UInt32 Size, byte[] Destination) {
            SpaceException.AssertParameters(this, StartPos, Size, this);
            if (Destination == null || Destination.Length < Size)
                throw new SpaceAccessViolationException(0, Size, Destination == null ? 0 : (UInt64)Destination.Length);
            Marshal.Copy(__Data + (int)StartPos, Destination, 0, (int)Size);
        }
        public void FillFrom(Segment Source, UInt32 SourceOffset, UInt32 DestinationOffset, UInt32 Length) {
            if ((UInt64)SourceOffset + Length > Source.Size || (UInt64)DestinationOffset + Length > __Size)
                throw new SpaceAccessViolationException(DestinationOffset, Length, __Size);
            // Copying through a managed array reads the whole source before writing, so an overlap
            // such as a segment and its sub-segment copies correctly.
            byte[] tmp = new byte[Length];
            Marshal.Copy(Source.Data + (int)SourceOffset, tmp, 0, (int)Length);
            Marshal.Copy(tmp, 0, __Data + (int)DestinationOffset, (int)Length);
        }
        public void FillZero() {
            Marshal.Copy(new byte[__Size], 0, __Data, (int)__Size);
        }
        public bool IsMemEqual(Segment Other) {
            if (Other.Size != __Size)
                return false;
            for (int i = 0; i < __Size; i++)
                if (Marshal.ReadByte(__Data, i) != Marshal.ReadByte(Other.Data, i))
                    return false;
            return true;
        }
        public object Clone() {
            Segment copy = new Segment(__Size);
            copy.FillFrom(this, 0, 0, __Size);
            return copy;
        }

        /// <summary> Bit BitPos, counted from the low bit of byte 0 </summary>
        public bool BitState(UInt64 BitPos) {
            if (BitPos >= (UInt64)__Size << 3)
                throw new SpaceAccessViolationException(BitPos, 1, (UInt64)__Size << 3);
            // Bit 10, for example, is byte 1 with mask 1 << 2.
            return (Marshal.ReadByte(__Data, (int)(BitPos >> 3)) & (1 << (int)(BitPos & 7))) != 0;
        }
        public bool FindBitFrom(UInt64 StartPos, bool Value, ref UInt64 Pos) {
            // The scan is linear, one bit at a time, and Pos is left untouched when the result is
            // false.
            for (UInt64 bit = StartPos; bit < (UInt64)__Size << 3; bit++) {
                if (BitState(bit) == Value) {
                    Pos = bit;
                    return true;
                }
            }
            return false;
        }
    }
}
