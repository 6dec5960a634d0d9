using System;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools
{
	/// <summary>
   /// Implements NTFS boot sector validation based on Segment content.
   /// 
	/// Checks the 8-byte OEM id at offset 3 (ASCII string NTFS followed by four spaces)
   /// and signature (the last 2 bytes of the sector == 0xAA55)
   /// 
   /// Validation status semantics:
   /// Valid - boot sector bit pattern found.
   /// Invalid - probably not a boot sector
   /// Questionable - not defined(IMHO insufficient data)
	/// </summary>
	[Serializable()]
	public class NTFSBootSectorValidator : FSStructureValidator
	{
		public NTFSBootSectorValidator()
		{
		}
		
		public NTFSBootSectorValidator(System.Runtime.Serialization.SerializationInfo info,
		                               System.Runtime.Serialization.StreamingContext context) : base()
		{
		}

		public override EStructureClass Class
		{
			get {
				return EStructureClass.PartitionFS;
			}
		}
		public override EStructureComplexity Complexity
		{
			get {
				return EStructureComplexity.Hard; // Easy to find/hard to find 
			}
		}
		public override EStructureValidationStatus Validate(Segment Data,
		                                                    FSScannerContext Context,
		                                                    ref uint TagValue)
		{
			// Throws rather than returning Invalid, since the signature is read at 0x1FE and needs
			// a full 512-byte sector.
			if (Data.Size < 512) {
				throw new Exception("Invalid validator usage: data size must be at least 512 bytes");
			}

			// The read is little-endian, so the OEM id bytes "NTFS" plus four spaces appear
			// reversed in this constant.
			if (Marshal.ReadInt64(Data.Data, 0x03) != 0x202020205346544EL) {
				return EStructureValidationStatus.Invalid;
			}
			// Without the UInt16 cast the signed value would be negative and never equal 0xAA55.
			if ((UInt16)Marshal.ReadInt16(Data.Data, 0x1FE) != 0xAA55) {
				return EStructureValidationStatus.Invalid;
			}
			return EStructureValidationStatus.Valid;
		}
	}
}
