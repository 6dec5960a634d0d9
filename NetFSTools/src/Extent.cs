/*
 * Extent is an immutable value naming Length virtual clusters from VCN, with range tests used when
 * extents are mapped or merged.
 */
using System;

namespace NetFSTools
{
    /// <summary> A run of Length clusters from VCN, mapped to Tag (an LCN or a sector) </summary>
    [Serializable]
    public struct Extent : ICloneable
    {
        UInt64 __VCN;
        UInt64 __Tag;
        UInt64 __Length;

        public Extent(UInt64 VCN, UInt64 Tag, UInt64 Length)
        {
            __VCN = VCN;
            __Tag = Tag;
            __Length = Length;
        }

        public UInt64 VCN { get { return __VCN; } }
        public UInt64 Tag { get { return __Tag; } }
        public UInt64 Length { get { return __Length; } }

        public bool HasVCN(UInt64 VCN)
        {
            // Subtracting before comparing keeps the test clear of overflow near UInt64.MaxValue;
            // e.g. VCN 10, Length 4 holds 10 to 13 and rejects 14.
            return VCN >= __VCN && VCN - __VCN < __Length;
        }

        public bool Overlaps(Extent E)
        {
            // Half-open ranges intersect when each starts before the other ends; adjacent runs
            // such as 0 to 3 and 4 to 7 do not overlap.
            return E.VCN < __VCN + __Length && __VCN < E.VCN + E.Length;
        }

        public object Clone()
        {
            return new Extent(__VCN, __Tag, __Length);
        }

        public override string ToString()
        {
            return "Extent(VCN: " + ExtentList.VcnToString(__VCN) + "; Tag: " + ExtentList.VcnToString(__Tag) + "; Length: " + __Length + ")";
        }
    }
}
