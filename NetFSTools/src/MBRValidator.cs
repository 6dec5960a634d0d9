/*
 * Recognizes a master boot record by the boot signature 0xAA55 in bytes 510 and 511. A match is
 * reported as LooksLike, not as a certain result.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace NetFSTools
{
	[Serializable]
	public class MBRValidator : FSStructureValidator
	{
		public MBRValidator() : base() { }
		public MBRValidator(SerializationInfo info, StreamingContext context) : base() { }

		public override EStructureClass Class
		{
			get { return EStructureClass.PartitionFS; }
		}

		public override EStructureComplexity Complexity
		{
			get { return EStructureComplexity.Simple; }
		}

		public override EStructureValidationStatus Validate(Common.Segment Data, FSScannerContext Context, ref UInt32 TagValue)
		{
			if (Data.Size < 512)
				throw new Exception("Invalid validator usage: data size must be at least 512 bytes");

			// Marshal.ReadInt16 uses the machine's byte order, so on little-endian hosts this
			// matches 0x55 at byte 510 and 0xAA at byte 511.
			if((UInt16)(Marshal.ReadInt16(Data.Data, 510)) != 0xAA55)
				return EStructureValidationStatus.Invalid;
			return EStructureValidationStatus.LooksLike;
		}
	}
}
