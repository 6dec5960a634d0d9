/*
 * Wraps a FAT12 boot sector. The constructor throws unless IsValid accepts the segment, and
 * Initialize passes a sector count of zero.
 */
using System;

namespace NetFSTools
{
	public class FAT12BootSector : FATBootSector
	{
		public FAT12BootSector(Common.Segment bootSector)
			: base (NetFSTools.FAT.FATType.FAT12)
		{
			if (!IsValid(bootSector))
				throw new System.Exception("Boot sector is not a valid FAT12 boot sector");
		}

		public override void Initialize()
		{
			this.SetGeneralParameters(0);
		}

		public static bool IsValid(Common.Segment bootSector)
		{
			return false;
		}
	}
}
