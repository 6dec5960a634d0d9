using System;

namespace Common
{
    /// <summary> An allocation bitmap viewed as bits </summary>
    public interface IBitSpace {
        UInt64 BitCount { get; }
        /// <summary>
        /// Returns whether a bit equal to Value lies at or after StartPos, and sets Pos to that
        /// bit.
        /// </summary>
        bool FindBitFrom(UInt64 StartPos, bool Value, ref UInt64 Pos);
    }
}
