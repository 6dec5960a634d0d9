using Common;
using System;
using System.Runtime.InteropServices;

namespace NetFSTools
{
    /// <summary>
    /// This class is used for reading information from a boot sector of FAT16.
    /// </summary>
    public class FAT16BootSector : FATBootSector
    {
        private FATStruc.SFAT16BootSector __FAT16BootSector;

        /// <summary>
        /// Creates new FAT16 boot sector from segment.
        /// </summary>
        /// <param name="bootSector">Segment containing FAT16 boot sector.</param>
        public FAT16BootSector(Segment bootSector) : base(NetFSTools.FAT.FATType.FAT16)
        {
            // Validated before marshalling, so the struct is only filled from segments the
            // validator did not reject.
            if (IsValid(bootSector) == false)
                throw new Exception("Boot sector is not a valid FAT16 boot sector");

            __FAT16BootSector = (FATStruc.SFAT16BootSector)Marshal.PtrToStructure(bootSector.Data, typeof(FATStruc.SFAT16BootSector));
        }

        /// <summary>
        /// Determines if segment is valid FAT16 boot sector. 
        /// </summary>
        /// <param name="bootSector">Segment containing possible FAT16 boot sector.</param>
        /// <returns>True if segment is valid FAT16 boot sector, false otherwise.</returns>
        public static bool IsValid(Segment bootSector)
        {
            // Only an Invalid status rejects; any other status counts as valid. The tag value is
            // not used.
            FAT16BootSectorValidator validator = new FAT16BootSectorValidator();
            UInt32 tagValue = 0;
            if (EStructureValidationStatus.Invalid == validator.Validate(bootSector, null, ref tagValue))
                return false;
            else
                return true;
        }

        /// <summary>
        /// Must be called after construction; NumberOfSectors stays 0 until then. A zero 16-bit
        /// count means the 32-bit large_sectors holds it.
        /// </summary>
        public override void Initialize()
        {
            
            if (__FAT16BootSector.bpb.sectors != 0)
                SetGeneralParameters(__FAT16BootSector.bpb.sectors);
            else
                SetGeneralParameters(__FAT16BootSector.bpb.large_sectors);

        }
    }
}
