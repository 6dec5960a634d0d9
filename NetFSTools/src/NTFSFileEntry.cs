/*
 * Parses one MFT record held in a Segment. The constructor checks sizes and header fields, applies
 * the update-sequence fixups in place, then walks the attribute headers, wrapping each in a
 * resident or non-resident transport and sorting it into the lists below. Every other member reads
 * the parsed header copy or searches those lists, so nothing is usable unless construction
 * finished without an exception. Records with the BAAD or NULL magic stop after the header checks
 * and keep empty lists.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools
{
	public class NTFSFileEntry
	{
		/// <summary>
		/// Header copy marshalled once at construction; flags, link count and base reference come
		/// from it, not from the live bytes.
		/// </summary>
		private MFT_RECORD __mft_record;
		private Segment __Segment;
		private ulong __MFTRef;
		private ulong __Tag;
		/// <summary>
		/// True only for a base record with no attribute list.
		/// </summary>
		private bool __IsCompleteDescriptor;
		private bool __HasAttrLists;
		private bool __HasNonResidentAttrLists;

		/// <summary>
		/// BAAD and NULL pass here, but the constructor stops parsing them right after the header
		/// checks.
		/// </summary>
		static internal bool is_valid_mft_magic(NTFS_RECORD_TYPES magic)
		{
			return
				magic == NTFS_RECORD_TYPES.magic_FILE ||
				magic == NTFS_RECORD_TYPES.magic_INDX ||
				magic == NTFS_RECORD_TYPES.magic_HOLE ||
				magic == NTFS_RECORD_TYPES.magic_RSTR ||
				magic == NTFS_RECORD_TYPES.magic_RCRD ||
				magic == NTFS_RECORD_TYPES.magic_CHKD ||
				magic == NTFS_RECORD_TYPES.magic_BAAD ||
				magic == NTFS_RECORD_TYPES.magic_NULL;
		}

		/// <summary>
		/// Every parsed attribute in record order; each one also lands in exactly one of the two
		/// lists below.
		/// </summary>
		private List<NTFSTransport> __AttrTransports = new List<NTFSTransport>();
		private List<NTFSResidentTransport> __ResidentTransports = new List<NTFSResidentTransport>();
		private List<NTFSNonResidentTransport> __NonResidentTransports = new List<NTFSNonResidentTransport>();

		public NTFSFileEntry(Segment XSegment, uint ASectorSize, bool CloneSegment, ulong AMFTRef)
		{
			__MFTRef = AMFTRef;
			// Without cloning, the fixup pass below writes into the caller's buffer.
			if (CloneSegment) {
				__Segment = (Segment)XSegment.Clone();
			} else {
				__Segment = XSegment;
			}

			uint ArecordSize = __Segment.Size;
			IntPtr recordData = __Segment.Data;
         
			// The power-of-two test rejects sizes such as 768; with the 512 minimum, a record must
			// be 512, 1024, 2048 bytes and so on.
			if (( ArecordSize & (ArecordSize - 1) ) != 0 || ArecordSize < 512) {
				throw new NTFSException("Invalid MFT record size: " + ArecordSize);
			}
			if ( (ASectorSize & (ASectorSize - 1) ) != 0) {
				throw new NTFSException("Invalid sector size: " + ASectorSize);
			}
         

			__mft_record = (MFT_RECORD)Marshal.PtrToStructure(recordData, typeof(MFT_RECORD));
			NTFS_RECORD_TYPES ATypes = __mft_record.magic;

			if (!is_valid_mft_magic(ATypes)) {
				throw new NTFSException("Invalid MFT file entry type: " + __mft_record.magic);
			}

			if (( __mft_record.attrs_offset & 7 ) != 0) {
				throw new NTFSException("Invalid attribute offset in MFT entry: " + __mft_record.attrs_offset);
			}
			if (( __mft_record.bytes_in_use & 7 ) != 0) {
				throw new NTFSException("Invalid 'bytes_in_use' field in MFT entry: " + __mft_record.bytes_in_use);
			}

			uint AUsaOffset = __mft_record.usa_ofs;
			uint AUsaCount = __mft_record.usa_count;

			// The update sequence array of usa_count two-byte entries must lie inside the record;
			// offset 48 with 3 entries ends at byte 54.
			if (AUsaOffset + AUsaCount * 2 > ArecordSize) {
				throw new NTFSException("Invalid usa_ofs/usa_count: " + __mft_record.usa_ofs + "/" + __mft_record.usa_count);
			}

			if (ATypes == NTFS_RECORD_TYPES.magic_BAAD || ATypes == NTFS_RECORD_TYPES.magic_NULL) {
				return;
			}

			/* store last_2bytes and check header corruption */
			uint AUsaStreamOffset = ASectorSize;
			uint Acurrent_block_no = 1;
			uint AMaxBlockCount = __mft_record.usa_count;
			// Array entry 0 is the value expected at the end of each sector; entries 1 onward hold
			// the bytes it stands in for.
			short alast_2bytes = Marshal.ReadInt16(recordData, (int)AUsaOffset);
			short last_2bytes_stream = 0, fixup_value = 0;
			// Each pass checks the two bytes just before the next multiple of the sector size,
			// starting at ASectorSize - 2, and restores them from the next array entry; the loop
			// ends when the offset reaches the record size or the array runs out.
			while (AUsaStreamOffset < ArecordSize && Acurrent_block_no < AMaxBlockCount) {
				last_2bytes_stream = Marshal.ReadInt16(recordData, (int)AUsaStreamOffset - 2);
				if (last_2bytes_stream != alast_2bytes) {
					throw new NTFSException("USN validation failed");
				}
				fixup_value = Marshal.ReadInt16(recordData, (int)AUsaOffset + (int)Acurrent_block_no * 2);
				Marshal.WriteInt16(recordData, (int)AUsaStreamOffset - 2, fixup_value);

				AUsaStreamOffset += ASectorSize;
				Acurrent_block_no++;
			}

			uint attr_offset = __mft_record.attrs_offset;
			// Set before the walk so an attribute list found later can clear it.
			if (IsBaseEntry) {
				__IsCompleteDescriptor = true;
			}
			// Inspect attribute entries

			ATTR_TYPES AAtrType;
			byte attr_nonres;

			NTFSTransport CurTransport;
			
	
			do {
				// Only the four-byte type is needed to spot the end marker, so a shorter bound
				// applies before the 24-byte header check.
				if (attr_offset + 4 > ArecordSize) {
					throw new NTFSException("Invalid attribute sequence in MFT-entry");
				}
				AAtrType = (ATTR_TYPES) Marshal.ReadInt32(recordData, (int)attr_offset);

				if (AAtrType == ATTR_TYPES.AT_END) {
					return;
				}

				if (AAtrType == ATTR_TYPES.AT_ATTRIBUTE_LIST) {
					__IsCompleteDescriptor = false;
					__HasAttrLists = true;
				}

				if (attr_offset + 24 > ArecordSize) {
					throw new NTFSException("Invalid attribute offset in MFT entry: " + attr_offset);
				}

				// Byte 8 of an attribute header is the non-resident flag; any non-zero value
				// selects the non-resident layout.
				attr_nonres = Marshal.ReadByte(recordData, (int)attr_offset + 8);

				if (attr_nonres != 0) {
					CurTransport = new NTFSNonResidentTransport(__Segment, attr_offset);
					__NonResidentTransports.Add((NTFSNonResidentTransport) CurTransport);
					if (AAtrType == ATTR_TYPES.AT_ATTRIBUTE_LIST) {
						__HasNonResidentAttrLists = true;
					}
				} else {
					CurTransport = new NTFSResidentTransport(__Segment, attr_offset);
					__ResidentTransports.Add((NTFSResidentTransport) CurTransport);
				}


				// The transport's Length moves to the next header; a zero length ends the loop
				// after this attribute is added.
				attr_offset += CurTransport.Length;
				__AttrTransports.Add(CurTransport);
			} while (CurTransport.Length > 0);
		}

		/// <summary>
		/// Uses the first non-resident, uncompressed attribute starting at VCN 0: allocated size
		/// divided by cluster count, e.g. 8192 bytes with HighestVCN 1 gives 4096. A
		/// non-power-of-two result yields CLUSTER_SIZE_UNKNOWN without trying later attributes. The
		/// MaxValue check keeps HighestVCN + 1 from wrapping.
		/// </summary>
		public uint DetermineClusterSize()
		{
         // find lowest LVCN==0 with LDataSize!=0 (self-contained non-compressed stream that has data):
			if (__NonResidentTransports.Count > 0) {
				foreach (NTFSNonResidentTransport ntr in __NonResidentTransports) {
					if (ntr.LowestVCN == 0 && !ntr.IsCompressed && ntr.HighestVCN != ulong.MaxValue) {
						uint AClusterSize  = (uint)(ntr.AllocatedSize / (ntr.HighestVCN + 1));
						if ((AClusterSize & (AClusterSize - 1)) != 0) {
							return NetFSConstants.CLUSTER_SIZE_UNKNOWN;
						}
						return AClusterSize;
					}
				}
				return NetFSConstants.CLUSTER_SIZE_UNKNOWN;
			} else {
				return NetFSConstants.CLUSTER_SIZE_UNKNOWN;
			}
		}

		public Segment Segment
		{
			get { return __Segment; }
		}

		public NTFS_RECORD_TYPES Magic
		{
			get
			{
				return __mft_record.magic;
			}
		}

		public List<NTFSTransport> AttrTransports
		{
			get
			{
				return __AttrTransports;
			}
		}

		public List<NTFSNonResidentTransport> NonResidents
		{
			get
			{
				return __NonResidentTransports;
			}
		}

		public List<NTFSResidentTransport> Residents
		{
			get
			{
				return __ResidentTransports;
			}
		}
		public ulong MFTRef
		{
			get
			{
				return __MFTRef;
			}
		}	
		public bool IsBaseEntry
		{
			get
			{
				return __mft_record.base_mft_record == 0;
			}
		}

		public ulong BaseMFTRef
		{
			get
			{
				return __mft_record.base_mft_record;
			}
		}

		public bool IsCompleteDescriptor
		{
			get
			{
				return __IsCompleteDescriptor;
			}
		}

		public bool HasAttrLists
		{
			get
			{
				return __HasAttrLists;
			}
		}

		public bool HasNonResidentAttrLists
		{
			get
			{
				return __HasNonResidentAttrLists;
			}
		}

		public bool IsDeleted
		{
			get
			{
				return ( __mft_record.flags & MRF_FLAGS.MFT_RECORD_IN_USE) == 0;
			}
		}

		public bool IsDirectoryEntry
		{
			get
			{
				return ( __mft_record.flags & MRF_FLAGS.MFT_RECORD_IS_DIRECTORY) != 0;
			}
		}

		public UInt16 LinkCount
		{
			get
			{
				return __mft_record.link_count;
			}
		}

		/// <summary>
		/// Returns the first non-alias FILE_NAME among resident attributes, else the last alias
		/// seen, else null. Unlike EnumFileNames, the name objects get 0 as their MFT reference.
		/// </summary>
		public string DetermineFileName()
		{
			string AAlias = null;
			foreach (NTFSResidentTransport rt in __ResidentTransports) {
				if (rt.Type == ATTR_TYPES.AT_FILE_NAME) {
					NTFSFileNameAttr fnattr = new NTFSFileNameAttr(rt.Segment, rt.Offset + rt.ValueOffset, rt.ValueLength, 0);
					if (!fnattr.IsAlias) {
						return fnattr.FileName;
					} else {
						AAlias = fnattr.FileName;
					}
				}
			}
			return AAlias;

		}
		/// <summary>
		/// Returns the Tag of the first extent of the unnamed non-resident data stream starting at
		/// VCN 0, or ulong.MaxValue when there is an attribute list, no such stream, or that extent
		/// isn't at VCN 0.
		/// </summary>
		public ulong DetermineDataStartCluster() 
		{
			if (!__HasAttrLists) {
				////// lookup the unnamed AT_DATA attribute (loaded from transport list)
				if (__NonResidentTransports.Count > 0) {
					foreach (NTFSNonResidentTransport ntr in __NonResidentTransports) {
						if (ntr.Type == ATTR_TYPES.AT_DATA && ntr.Name == "" && ntr.LowestVCN == 0) {
							Extent extent = ntr.Extents[0];
							if (extent.VCN == 0) {
								return extent.Tag;
							}
						}
					}
               return ulong.MaxValue;
				} else {
					return ulong.MaxValue;
				}
			} else {
				return ulong.MaxValue;
			}
		}

		public ulong DetermineINDXStartCluster() 
		{
			if (!__HasAttrLists) {
				////// lookup the $I30 AT_INDEX_ALLOCATION attribute (loaded from transport list)
				if (__NonResidentTransports.Count > 0) {
					foreach (NTFSNonResidentTransport ntr in __NonResidentTransports) {
						if (ntr.Type == ATTR_TYPES.AT_INDEX_ALLOCATION && ntr.Name == "$I30" && ntr.LowestVCN == 0) {
							Extent extent = ntr.Extents[0];
							if (extent.VCN == 0) {
								return extent.Tag;
							}
						}
					}
               return ulong.MaxValue;
				} else {
					return ulong.MaxValue;
				}
			} else {
				return ulong.MaxValue;
			}
		}

		public ulong Tag
		{
			get
			{
				return __Tag;
			}
			set
			{
				__Tag = value;
			}
		}


		/// <summary>
		/// Non-resident matches win over resident ones; null when no data attribute has this name.
		/// </summary>
		public NTFSTransport DataAttrForName(string Name) 
		{
			foreach (NTFSTransport tr in __NonResidentTransports) {
				if (tr.Type == ATTR_TYPES.AT_DATA && tr.Name == Name) {
					return tr;
				}
			}
			foreach (NTFSTransport tr in __ResidentTransports) {
				if (tr.Type == ATTR_TYPES.AT_DATA && tr.Name == Name) {
					return tr;
				}
			}
			return null;
		}

		public bool HasDataAttrs()
		{
			foreach (NTFSResidentTransport rt in __ResidentTransports) {
				if (rt.Type == ATTR_TYPES.AT_DATA) {
					return true;
				}
			}
			foreach (NTFSNonResidentTransport nrt in __NonResidentTransports) {
				if (nrt.Type == ATTR_TYPES.AT_DATA) {
					return true;
				}
			}
			return false;
		}

		public IEnumerable<NTFSFileNameAttr> EnumFileNames()
		{
			foreach (NTFSResidentTransport rt in __ResidentTransports) {
				if (rt.Type == ATTR_TYPES.AT_FILE_NAME) {
					yield return new NTFSFileNameAttr(Segment, rt.Offset + rt.ValueOffset, rt.ValueLength, MFTRef);
				}
			}
		}

		public IEnumerable<NTFSIndexRootAttr> EnumIndexRoots()
		{
			foreach (NTFSResidentTransport rt in __ResidentTransports) {
				if (rt.Type == ATTR_TYPES.AT_INDEX_ROOT) {
					yield return new NTFSIndexRootAttr(Segment, rt.Offset + rt.ValueOffset, rt.ValueLength, rt);
				}
			}
		}

		public IEnumerable<NTFSIndexBlockAttr> EnumIndexBlocks()
		{
			foreach (NTFSNonResidentTransport nrt in __NonResidentTransports) {
				if (nrt.Type == ATTR_TYPES.AT_INDEX_ALLOCATION) {
					yield return new NTFSIndexBlockAttr(nrt);
				}
			}
		}

		/// <summary>
		/// First a non-alias name, else the first name of any kind, else null; each pass builds new
		/// name objects.
		/// </summary>
		public NTFSFileNameAttr FindPreferredFileName()
		{
			////
			/// First pass try to find non-8.3 alias
			///
			foreach (NTFSFileNameAttr attr in EnumFileNames()) {
				if (!attr.IsAlias) {
					return attr;
				}
			}
			///
			/// no such attribute, just take the first item
			///
			foreach (NTFSFileNameAttr attr in EnumFileNames()) {
				return attr;
			}
			return null;
		}

		
	}
}
