/*
 * Base for FAT boot sectors that holds the FAT type and a sector count. The factory picks the
 * subclass from the FAT type detected in the boot sector.
 */
using NetFSTools.FAT;

namespace NetFSTools
{
	public class FATBootSector
	{
		private long __NumberOfSectors;
		private FATType __FATType;

		// Create the most suitable FAT file boot sector instance
		public static FATBootSector CreateFATBootSector(Common.Segment bootSector)
		{
			FATType fatType = FATType.FAT12;
			// Returns null when detection fails or the type has no case. Subclass constructors can
			// still throw on invalid data.
			if (!FATStruc.DetermineFatType(bootSector, ref fatType))
				return null;

			switch (fatType)
			{
				case FATType.FAT12: return new FAT12BootSector(bootSector);
				case FATType.FAT16: return new FAT16BootSector(bootSector);
				case FATType.FAT32: return new FAT32BootSector(bootSector);
				default: return null;
			}
		}

		public FATBootSector(FATType fatType)
		{
			__FATType = fatType;
		}

		public virtual void Initialize()
		{
		}

		/// <summary>
		/// NumberOfSectors stays 0 until a subclass's Initialize calls this.
		/// </summary>
		protected void SetGeneralParameters(long numberOfSectors)
		{
			__NumberOfSectors = numberOfSectors;
		}

		public FATType FATType
		{
			get { return __FATType; }
		}

		public long NumberOfSectors
		{
			get{ return __NumberOfSectors; }
		}
	}
}
