using System;
using System.Collections.Generic;
using Common;

namespace NetFSTools
{
	/// <summary>
	/// An NTFS file: its base MFT record merged with the extension records that its $ATTRIBUTE_LIST names,
	/// with one descriptor per $DATA stream (resident: small, non-resident: big, its extents merged over the records).
	/// </summary>
	public class NTFSFile
	{
		private Dictionary<ulong, NTFSFileEntry> __Entries = new Dictionary<ulong, NTFSFileEntry>();
		private List<ulong> __MFTRefs = new List<ulong>();
		private List<NTFSAttrListAttr> __AttrLists = new List<NTFSAttrListAttr>();
		private Dictionary<string, NTFSDataStreamDescriptor> __DataStreams = new Dictionary<string, NTFSDataStreamDescriptor>();

		public NTFSFile()
		{
		}

		/// <summary>
		/// Adds the attributes of one MFT record (base or extension) to the file. Space holds the volume's clusters,
		/// for a non-resident attribute list. A fault tolerant call skips the attributes that cannot be read.
		/// </summary>
		public void InitializeWithEntry(NTFSFileEntry Entry, IClusterSpace Space, bool FaultTolerant)
		{
			// A second call for the same MFTRef replaces the earlier record.
			__Entries[Entry.MFTRef] = Entry;
			foreach (NTFSTransport Transport in Entry.AttrTransports)
			{
				try
				{
					// Only attribute lists and $DATA are collected. Other attributes stay in
					// Entries.
					if (Transport.Type == ATTR_TYPES.AT_ATTRIBUTE_LIST)
						__AddAttrList(Transport, Space);
					else if (Transport.Type == ATTR_TYPES.AT_DATA)
						__AddDataStream(Transport);
				}
				catch
				{
					// A fault-tolerant call skips the attribute, but the record is already stored.
					if (!FaultTolerant)
						throw;
				}
			}
		}

		/// <summary> Reads the file from its base record and the extension records its attribute lists name </summary>
		public void Initialize(NTFSFileEntry Entry, IClusterSpace Space, NTFSMFT MFT)
		{
			InitializeWithEntry(Entry, Space, false);
			// An index loop, because __MFTRefs grows while extension records add their own lists.
			// Records already read, the base included, are skipped, so each record is read once.
			for (int i = 0; i < __MFTRefs.Count; i++)
				if (!__Entries.ContainsKey(__MFTRefs[i]))
					InitializeWithEntry(MFT.ReadMFTEntry(__MFTRefs[i]), Space, false);
		}

		private void __AddAttrList(NTFSTransport Transport, IClusterSpace Space)
		{
			NTFSAttrListAttr List;
			NTFSResidentTransport Resident = Transport as NTFSResidentTransport;
			if (Resident != null)
				List = new NTFSAttrListAttr(Resident.Segment, Resident.Offset + Resident.ValueOffset, Resident.ValueLength);
			else
			{
				NTFSNonResidentTransport NonResident = (NTFSNonResidentTransport)Transport;
				// A non-resident list is read from the volume through its extents and limited to
				// DataSize.
				ClusterLinearizer Data = new ClusterLinearizer(new MappedClusterSpace(Space, NonResident.Extents), NonResident.DataSize);
				List = new NTFSAttrListAttr(Data, 0, (uint)NonResident.DataSize);
			}
			__AttrLists.Add(List);
			foreach (NTFSAttrListEntry ListEntry in List)
				if (!__MFTRefs.Contains(ListEntry.MFTReference))
					__MFTRefs.Add(ListEntry.MFTReference);
		}

		private void __AddDataStream(NTFSTransport Transport)
		{
			NTFSResidentTransport Resident = Transport as NTFSResidentTransport;
			if (Resident != null)
			{
				// A resident stream replaces any earlier descriptor of that name.
				__DataStreams[Transport.Name] = new NTFSDataStreamDescriptor(Transport.Name, Resident);
				return;
			}
			NTFSDataStreamDescriptor Found;
			NTFSBigDataStreamDescriptor Big;
			// Non-resident pieces of one name, across records, merge into one descriptor. A
			// resident descriptor of that name is replaced.
			if (__DataStreams.TryGetValue(Transport.Name, out Found) && Found is NTFSBigDataStreamDescriptor)
				Big = (NTFSBigDataStreamDescriptor)Found;
			else
				__DataStreams[Transport.Name] = Big = new NTFSBigDataStreamDescriptor(Transport.Name);
			Big.AddTransport((NTFSNonResidentTransport)Transport);
		}

		public IEnumerable<NTFSAttrListAttr> EnumAttrLists()
		{
			return __AttrLists;
		}

		/// <summary> MFT references of the records that hold the file's attributes, from its attribute lists </summary>
		public IEnumerable<ulong> MFTRefs { get { return __MFTRefs; } }

		/// <summary> The MFT records read so far, by MFT reference </summary>
		public IDictionary<ulong, NTFSFileEntry> Entries { get { return __Entries; } }

		/// <summary> True when every record that the attribute lists name has been read </summary>
		public bool IsCompletellyDefined
		{
			get
			{
				foreach (ulong Ref in __MFTRefs)
					if (!__Entries.ContainsKey(Ref))
						return false;
				return true;
			}
		}

		public NTFSDataStreamDescriptor DataDescriptorForName(string Name)
		{
			NTFSDataStreamDescriptor Descriptor;
			// Null for an unknown name.
			__DataStreams.TryGetValue(Name, out Descriptor);
			return Descriptor;
		}

		public bool HasDataStreamDescriptor(string Name)
		{
			return __DataStreams.ContainsKey(Name);
		}

		/// <summary>
		/// The unnamed (default) stream is keyed by the empty string.
		/// </summary>
		public bool HasDefaultDataStream { get { return HasDataStreamDescriptor(""); } }

		public NTFSDataStreamDescriptor DefaultDataStreamDescriptor { get { return DataDescriptorForName(""); } }

		public bool HasFileName(string Name)
		{
			// Every record read so far is searched. The comparison is exact and case-sensitive.
			foreach (NTFSFileEntry Entry in __Entries.Values)
				foreach (NTFSFileNameAttr FileName in Entry.EnumFileNames())
					if (FileName.FileName == Name)
						return true;
			return false;
		}

		/// <summary> The bytes of a stream: the resident value, or its clusters on the volume Space (decompressed if compressed) </summary>
		public ILinearSpace DataStreamDescToLinearSpace(IClusterSpace Space, NTFSDataStreamDescriptor Descriptor)
		{
			NTFSBigDataStreamDescriptor Big = Descriptor as NTFSBigDataStreamDescriptor;
			if (Big == null)
			{
				NTFSResidentTransport Transport = Descriptor.Transport;
				// A view over the record's segment; no bytes are read from the volume.
				return new Segment(Transport.Segment, Transport.Offset + Transport.ValueOffset, Transport.ValueLength);
			}
			// Every non-resident stream goes through NTFSCompressedSpace, which passes
			// uncompressed units through. DataSize caps the length.
			return new ClusterLinearizer(new NTFSCompressedSpace(Space, Big.ExtentList, Big.CompressionUnit), Big.DataSize);
		}

		public IEnumerable<ILinearSpace> EnumDataStreams(IClusterSpace Space)
		{
			foreach (NTFSDataStreamDescriptor Descriptor in __DataStreams.Values)
				yield return DataStreamDescToLinearSpace(Space, Descriptor);
		}
	}
}
