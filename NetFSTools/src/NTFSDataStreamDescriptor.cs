using System;
using Common;

namespace NetFSTools
{
	/// <summary> A $DATA stream of an NTFS file; this small one is resident: its value is in the MFT record </summary>
	public class NTFSDataStreamDescriptor
	{
		private string __Name;
		private NTFSResidentTransport __Transport;

		public NTFSDataStreamDescriptor(string Name, NTFSResidentTransport Transport)
		{
			__Name = Name;
			__Transport = Transport;
		}

		public string Name { get { return __Name; } }

		public NTFSResidentTransport Transport { get { return __Transport; } }
	}

	/// <summary> A non-resident $DATA stream: the extents of all its attribute pieces, merged over the MFT records of the file </summary>
	public class NTFSBigDataStreamDescriptor : NTFSDataStreamDescriptor
	{
		private ExtentList __ExtentList = new ExtentList();
		private ulong __DataSize;
		private byte __CompressionUnit;

		/// <summary>
		/// No resident value; the bytes come from ExtentList.
		/// </summary>
		public NTFSBigDataStreamDescriptor(string Name) : base(Name, null)
		{
		}

		/// <summary> Adds a piece of the stream; the one starting at VCN 0 gives the size and the compression unit </summary>
		public void AddTransport(NTFSNonResidentTransport Transport)
		{
			// Extents are appended in the order the pieces are added.
			__ExtentList.Extend(Transport.Extents);
			// Only the piece at VCN 0 sets the size and the compression unit. Without such a piece
			// DataSize stays 0.
			if (Transport.LowestVCN == 0)
			{
				__DataSize = Transport.DataSize;
				__CompressionUnit = Transport.CompressionUnit;
			}
		}

		public ExtentList ExtentList { get { return __ExtentList; } }

		public ulong DataSize { get { return __DataSize; } }

		public byte CompressionUnit { get { return __CompressionUnit; } }
	}
}
