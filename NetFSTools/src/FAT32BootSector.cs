/*
 * Validates a FAT32 boot sector, copies its bytes into the SFAT32BootSector structure, and on
 * Initialize stores its sector count in the base class.
 */
using System;
using System.Runtime.InteropServices;

namespace NetFSTools
{
	public class FAT32BootSector : FATBootSector
	{
		FATStruc.SFAT32BootSector __FAT32BootSector;

		public FAT32BootSector(Common.Segment bootSector)
			: base(NetFSTools.FAT.FATType.FAT32)
		{
			if (!IsValid(bootSector))
				throw new System.Exception("Specified FAT32 boot sector is not valid");

			
			__FAT32BootSector = (FATStruc.SFAT32BootSector)Marshal.PtrToStructure(bootSector.Data,
				typeof(FATStruc.SFAT32BootSector));
		}

		public static bool IsValid(Common.Segment bootSector)
		{
			FAT32BootSectorValidator validator = new FAT32BootSectorValidator();
			UInt32 tagValue = 0;
			// Only an Invalid status rejects the sector; any other status is accepted.
			if (validator.Validate(bootSector, null, ref tagValue) == EStructureValidationStatus.Invalid)
				return false;

			return true;
		}

		public override void Initialize()
		{
			// A zero 16-bit count means the total is stored in large_sectors.
			if (__FAT32BootSector.bpb.sectors != 0)
			{
				this.SetGeneralParameters(__FAT32BootSector.bpb.sectors);
			}
			else
			{
				this.SetGeneralParameters(__FAT32BootSector.bpb.large_sectors);
			}
		}

	}
}
