/*
 * Keeps a list of extents, each mapping a run of VCNs onto tags, sorted by VCN with no overlaps,
 * and builds such lists from bitmaps and from HFS fork and extent records. AddMapping is the
 * single insertion path for Extend, MergeExtentLists, CreateReversedByTag, ExtentsFromBitSpace and
 * the header readers. It places each extent by VCN, rejects overlaps and zero lengths, and updates
 * the cached lowest and highest VCN, fragment count and total length. MappingIndexFor searches the
 * sorted list, and TagForVCN turns a VCN into its tag by offset. Clone and the serialization
 * members copy the cached counters directly rather than recomputing them.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace NetFSTools
{
    [Serializable]
    public class ExtentList : IEnumerable<Extent>, ICloneable, ISerializable
    {
        /// <summary>
        /// Sentinel values. INVALID_CLUSTER is the LowestVCN and HighestVCN of a list that has
        /// never held an extent, and VcnToString prints both sentinels by name.
        /// </summary>
        public const UInt64 INVALID_CLUSTER = 0xFFFFFFFFFFFFFFFF;
        public const UInt64 NONE_CLUSTER = 0xFFFFFFFFFFFFFFFE;

        public ExtentList()
        {
            __Extents = new List<Extent>();
        }

        /// <summary>
        /// Creates an extent list in which the VCN and the tag of every extent are swapped.
        /// </summary>
        public ExtentList CreateReversedByTag()
        {
            // Each swapped extent goes through AddMapping, so the result is sorted by the old tags
            // and throws ExtentException if two tag ranges overlap.
            ExtentList EL = new ExtentList();
            foreach (Extent E in __Extents)
            {
                EL.AddMapping(new Extent(E.Tag, E.VCN, E.Length));
            }

            return EL;
        }

        public void AddMapping(UInt64 vcn, UInt64 tag, UInt64 length)
        {
            AddMapping(new Extent(vcn, tag, length));
        }

        /// <summary>
        /// Inserts one extent, keeping the list sorted by VCN, and throws ExtentException on a zero
        /// length or an overlap with a neighbour. FragmentCount counts runs of contiguous VCNs: a
        /// new extent touching neither neighbour adds one run, touching both joins two runs into
        /// one, and touching one leaves the count unchanged. Contiguous extents are still stored
        /// separately, so Count can exceed FragmentCount.
        /// </summary>
        public void AddMapping(Extent extent)
        {
            if (extent.Length == 0)
            {
                throw new ExtentException("Invalid extent: " + extent);
            }
            if (Count > 0)
            {
                int foundIndex = Count - 1;

                // Walks back from the end to the last extent whose VCN is not greater than the new
                // one, so appending in VCN order costs one comparison. An equal VCN stops the walk
                // and is then rejected as an overlap.
                while (foundIndex >= 0 && extent.VCN < __Extents[foundIndex].VCN)
                {
                    foundIndex--;
                }
                foundIndex++; // past the extent with lower VCN or 0 to insert first
                if (foundIndex == 0)
                {
                    // Only the new extent's end needs checking against the first extent; a gap
                    // before it starts a new run.
                    UInt64 EVCN = extent.VCN + extent.Length;
                    Extent E = __Extents[0];
                    if (EVCN > E.VCN)
                    {
                        throw new ExtentException("Overlapping extents: " + extent + " and " + __Extents[0]);
                    }
                    __Extents.Insert(0, extent);
                    if (EVCN != E.VCN) // there's a gap between the newly inserted extent and E
                    {
                        __FragmentCount++;
                    }
                    __LowestVCN = extent.VCN;
                }
                else if (foundIndex >= Count) // just append
                {
                    Extent E = __Extents[foundIndex - 1];
                    UInt64 EEndVCN = E.VCN + E.Length;
                    if (EEndVCN > extent.VCN)
                    {
                        throw new ExtentException("Overlapping extents: " + extent + " and " + E);
                    }
                    __Extents.Add(extent);
                    if (EEndVCN != extent.VCN) // there's a gap between the newly inserted extent and E
                    {
                        __FragmentCount++;
                    }
                    // Bounds change only when an extent goes before the first or after the last
                    // one; middle inserts lie inside them.
                    __HighestVCN = extent.VCN + extent.Length - 1;
                }
                else // in between
                {
                    // Example: with [VCN 0, length 10] and [VCN 20, length 10], adding VCN 10 with
                    // length 10 gives foundIndex 1. Both ends match (10 == 10 and 20 == 20), so
                    // both merge flags are set and FragmentCount drops from 2 to 1.
                    bool mergeLower = false;
                    bool mergeHigher = false;
                    Extent E = __Extents[foundIndex - 1];
                    UInt64 EEndVCN = E.VCN + E.Length;
                    if (EEndVCN > extent.VCN)
                    {
                        throw new ExtentException("Overlapping extents: " + extent + " and " + E);
                    }
                    if (EEndVCN == extent.VCN)
                    {
                        mergeLower = true;
                    }
                    E = __Extents[foundIndex];
                    EEndVCN = extent.VCN + extent.Length;
                    if (EEndVCN > E.VCN)
                    {
                        throw new ExtentException("Overlapping extents: " + extent + " and " + E);
                    }
                    if (EEndVCN == E.VCN)
                    {
                        mergeHigher = true;
                    }
                    __Extents.Insert(foundIndex, extent);
                    if (mergeLower && mergeHigher)
                    {
                        __FragmentCount--;
                    }
                    else if (!mergeLower && !mergeHigher)
                    {
                        __FragmentCount++;
                    }
                }
            }
            else
            {
                // The first extent alone sets both bounds and forms one fragment.
                __Extents.Add(extent);
                __LowestVCN = extent.VCN;
                __HighestVCN = extent.VCN + extent.Length - 1;
                __FragmentCount = 1;
            }

            // Reached only after every check has passed, so a rejected extent leaves the list
            // unchanged.
            __MappingLength += extent.Length;
        }

        public void Extend(ExtentList EL)
        {
            // An overlap throws partway through, leaving the extents already added in place.
            foreach (Extent E in EL)
            {
                AddMapping(E);
            }
        }

        /// <summary>
        /// returns the index of the extent holding the VCN or -1
        /// </summary>
        public int MappingIndexFor(UInt64 VCN)
        {
            // Each round tests both ends, then halves by the middle extent while also moving the
            // far end in by one. When left and right are adjacent, the middle equals one of them,
            // which was already tested, so the loop stops with -1. A VCN in a gap between extents
            // or outside the list also gives -1.
            int left = 0;
            int right = Count - 1;

            while (left <= right)
            {
                if (__Extents[left].HasVCN(VCN))
                {
                    return left;
                }
                if (__Extents[right].HasVCN(VCN))
                {
                    return right;
                }
                int middle = (left + right) >> 1;
                if (middle == left || middle == right)
                {
                    break;
                }
                if (VCN > __Extents[middle].VCN)
                {
                    if (VCN < __Extents[middle].VCN + __Extents[middle].Length)
                    {
                        return middle;
                    }
                    left = middle;
                    right--;
                }
                else if (VCN < __Extents[middle].VCN)
                {
                    right = middle;
                    left++;
                }
                else
                {
                    return middle;
                }
            }

            return -1;
        }

        public UInt64 TagForVCN(UInt64 vcn)
        {
            // Works from the VCN's offset inside the holding extent: VCN 105 in an extent at VCN
            // 100 with tag 800 gives 805. The VCN must lie inside some extent.
            int index = MappingIndexFor(vcn);
            return __Extents[index].Tag + (vcn - __Extents[index].VCN);
        }

        /// <summary>
        /// Number of runs of contiguous VCNs, kept up to date by AddMapping.
        /// </summary>
        int __FragmentCount = 0;
		public int FragmentCount
		{
			get
			{
				return (__FragmentCount);
			}
		}

		UInt64 __LowestVCN = INVALID_CLUSTER;
		public UInt64 LowestVCN
		{
			get
			{
				return (__LowestVCN);
			}
		} // LowestVCN

		UInt64 __HighestVCN = INVALID_CLUSTER;
		public UInt64 HighestVCN
		{
			get
			{
				return (__HighestVCN);
			}
		} // HighestVCN

		/// <summary>
		/// Sum of all extent lengths; when there are gaps it is less than HighestVCN - LowestVCN +
		/// 1.
		/// </summary>
		UInt64 __MappingLength = 0;
		public UInt64 MappingLength
		{
			get
			{
				return (__MappingLength);
			}
		} // MappingLength

		public static string VcnToString(UInt64 vcn)
		{
			if (vcn == INVALID_CLUSTER)
			{
				return ("INVALID_CLUSTER");
			}
			if (vcn == NONE_CLUSTER)
			{
				return ("NONE_CLUSTER");
			}
			return (vcn.ToString());
		} // VcnToString

		public override string ToString()
		{
			return ("ExtentList(Count: " + Count + "; Fragments: " + FragmentCount + "; LVCN: " + VcnToString(LowestVCN) + "; HVCN: " + VcnToString(HighestVCN) + ")");
		}

        public int Count
        {
            get
            {
                return __Extents.Count;
            }
        }

        public Extent this[int index]
        {
            get
            {
                return __Extents[index];
            }
        }

		public static ExtentList MergeExtentLists(ExtentList A, ExtentList B)
		{
			// Clones A so that neither input changes, then adds B's extents one by one; any
			// overlap between A and B throws ExtentException.
			ExtentList DstExtent		= (ExtentList)A.Clone();
			
			foreach(Extent E in B)
			{
				DstExtent.AddMapping(E);
			}
			return (DstExtent);
		} // MergeExtentLists

		public static ExtentList operator+(ExtentList A, ExtentList B)
		{
			return (MergeExtentLists(A, B));
		} // operator +

		/// <summary>
		/// Linear scan using Extent.Overlaps. The list overload below calls this for each extent of
		/// EL, so it costs Count times EL.Count checks.
		/// </summary>
		public bool Overlaps(Extent E)
		{
			foreach(Extent Extent1 in __Extents)
			{
				if(Extent1.Overlaps(E))
				{
					return (true);
				}
			}
			return (false);
		} // Overlaps

		public bool Overlaps(ExtentList EL)
		{
			foreach(Extent Ext in EL)
			{
				if(Overlaps(Ext))
				{
					return (true);
				}
			}
			return (false);
		} // Overlaps

		public static bool IsOverlapped(ExtentList A, ExtentList B)
		{
			return (A.Overlaps(B));
		} // IsOverlapped

		/// <summary>
		/// Turns each run of consecutive bits equal to FilterValue into one extent, whose VCN is
		/// the run's first bit index and whose length is the run's length. Every extent gets the
		/// same TagValue. Example: bits 0011100 with FilterValue true give one extent at VCN 2 with
		/// length 3.
		/// </summary>
		public static ExtentList ExtentsFromBitSpace(Common.IBitSpace BitSpace, bool FilterValue, UInt64 TagValue)
		{
			ExtentList	Extents		= new ExtentList();

			UInt64	Bit			= 0;
			UInt64	BitEnd		= BitSpace.BitCount;
			UInt64	BitExtent;

			while(Bit < BitEnd)
			{
				if(!BitSpace.FindBitFrom(Bit, FilterValue, ref Bit))
				{
					break;
				}
				BitExtent	= 0;
				// When no opposite bit follows, the run extends to the end of the bit space.
				if(!BitSpace.FindBitFrom(Bit, !FilterValue, ref BitExtent))
				{
					BitExtent		= BitSpace.BitCount;
				}
				Extents.AddMapping(new Extent(Bit, TagValue, (BitExtent - Bit)));
				Bit				= BitExtent;
			}
			return (Extents);
		} // ExtentsFromBitSpace

		public override bool Equals(object obj)
		{
			ExtentList EL = obj as ExtentList;
			// The summary fields are compared first; the extents are compared pairwise in order
			// only when all of these match.
			if (
				EL == null ||
				EL.LowestVCN != LowestVCN ||
				EL.HighestVCN != HighestVCN ||
				EL.Count != Count ||
				EL.FragmentCount != FragmentCount ||
				EL.MappingLength != MappingLength
				)
			{
				return false;
			}

			for (int i = 0; i < Count; i++)
			{
				Extent a = this[i];
				Extent b = EL[i];
				if (!a.Equals(b))
				{
					return false;
				}
			}
			return true;
		} // Equals

        #region IEnumerable<Extent> Members

        public IEnumerator<Extent> GetEnumerator()
        {
            return __Extents.GetEnumerator();
        }

        #endregion
        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return __Extents.GetEnumerator();
        }

        #endregion

        #region ICloneable Members

        public object Clone()
        {
            // Copies the extents and cached counters directly instead of replaying AddMapping, so
            // the copy keeps the same fragment count and bounds.
            ExtentList EL = new ExtentList();
            foreach (Extent E in __Extents)
            {
                EL.__Extents.Add((Extent)E.Clone());
            }
            EL.__FragmentCount = __FragmentCount;
            EL.__HighestVCN = __HighestVCN;
            EL.__LowestVCN = __LowestVCN;
            EL.__MappingLength = __MappingLength;

            return EL;
        }

        #endregion
        private List<Extent> __Extents;

        #region ISerializable Members
        public ExtentList(SerializationInfo information, StreamingContext context)
        {
            // Keys must match those written by GetObjectData. The restored counters are used as
            // stored, not recomputed from the extents.
            __FragmentCount = information.GetInt32("frgc");
            __HighestVCN = information.GetUInt64("hiv");
            __LowestVCN = information.GetUInt64("lov");
            __MappingLength = information.GetUInt64("mpln");
            __Extents = (List<Extent>)information.GetValue("extz", typeof(List<Extent>));
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("frgc", __FragmentCount);
            info.AddValue("hiv", __HighestVCN);
            info.AddValue("lov", __LowestVCN);
            info.AddValue("mpln", __MappingLength);
            info.AddValue("extz", __Extents);
        }

        #endregion
    }

	namespace HFS.Utils
	{
		/// <summary>
		/// Builds extent lists from HFS on-disk records, converting allocation blocks into 512-byte
		/// units by multiplying by blockSize / 512.
		/// </summary>
		public class ExtentListFromHeader
		{
			public static ExtentList Get(
				DataStructures.Native.HFSPlusForkData data,
				UInt32 blockSize)
			{
				ExtentList	EL			= new ExtentList();

				// Reads up to 8 extent descriptors and stops at the first entry whose start and
				// count are both zero. Extents get consecutive VCNs from 0, so the list has no
				// gaps. Example: blockSize 4096 gives a factor of 8, so startBlock 10 with
				// blockCount 3 becomes tag 80 and length 24, and the next extent starts at VCN 24.
				for(int Cntr = 0; Cntr < 8; Cntr++)
				{
					if (
						data.extents[Cntr].startBlock == 0 &&
						data.extents[Cntr].blockCount == 0)
					{
						break;
					}
					EL.AddMapping(
						EL.Count == 0 ? 0 : (EL.HighestVCN + 1),
						(UInt64)(data.extents[Cntr].startBlock) * (blockSize / 512),
						(UInt64)(data.extents[Cntr].blockCount) * (blockSize / 512));
				}
				return (EL);
			} // Get

			public static ExtentList Get(
				DataStructures.Native.HFSExtentRecord data,
				UInt32 blockSize,
				UInt16 firstAllocationBlock)
			{
				ExtentList EL			= new ExtentList();

				// Same as the fork variant but with 3 descriptors, and firstAllocationBlock is
				// added to each tag without scaling. Example: blockSize 1024, startBlock 5 and
				// firstAllocationBlock 16 give tag 26.
				for(int Cntr = 0; Cntr < 3; Cntr++)
				{
					if (
						data.extents[Cntr].startBlock == 0 &&
						data.extents[Cntr].blockCount == 0)
					{
						break;
					}
					EL.AddMapping(
						EL.Count == 0 ? 0 : (EL.HighestVCN + 1),
						((UInt64)(data.extents[Cntr].startBlock) * (blockSize / 512)) + firstAllocationBlock,
						((UInt64)(data.extents[Cntr].blockCount) * (blockSize / 512)));
				}
				return (EL);
			} // Get

			public static ExtentList Get(Int16 firstBitmapBlock)
			{
				ExtentList	EL			= new ExtentList();

				// Builds a single extent at VCN 0 with tag firstBitmapBlock and length 16.
				EL.AddMapping(0, (UInt64)(firstBitmapBlock), 16);

				return (EL);
			} // Get
		} // ExtentListFromHeader
	} // Utils
} // NetFSTools
