/*
 * Recognises FAT boot sectors for the partition scanner. The abstract base checks the 0xAA55
 * signature and basic boot-sector sanity, then derives the data-area cluster count into the
 * FATClusters field. Each subclass calls the base Validate first and classifies the volume by that
 * count, using the thresholds in the header comment. FAT12 relies on the count alone and reports
 * Valid. FAT16 and FAT32 also require an extended boot signature and report only LooksLike.
 */
using System;

using Common;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace NetFSTools
{
    public abstract class FATBootSectorValidator : FSStructureValidator
    {
/* http://www.omegahg.com/download/fatspec_1.03.pdf
		Bytes per sector common values:	512,1024,2048,4096.
		Cluster totals of 4084 and fewer indicate FAT12.
		Cluster totals that are greater than 4084 but less than 65525 indicate FAT16.
		Cluster totals that are 65525 and greater indicate FAT32.
 */
        protected uint FATClusters;

        public override EStructureClass Class
        {
            get
            {
                return EStructureClass.PartitionFS;
            }
        }

        public override EStructureComplexity Complexity
        {
            get
            {
                return EStructureComplexity.Hard;
            }
        }

        /// <summary>
        /// All fields are read with Marshal at fixed offsets of the first sector. The 16-bit totals
        /// at 0x13 and 0x16 take priority, and the 32-bit fields at 0x20 and 0x24 are used only
        /// when those are zero.
        /// </summary>
        public override EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref uint TagValue)
        {
            if ((UInt16)Marshal.ReadInt16(Data.Data, 0x1FE) != 0xAA55) return EStructureValidationStatus.Invalid;
            Byte FATCount = Marshal.ReadByte(Data.Data, 0x10);
            if (FATCount == 0) return EStructureValidationStatus.Invalid;     // FAT count always >= 1.

            uint SectorSize = (UInt16)Marshal.ReadInt16(Data.Data, 0x0B);
            uint SectorsPerCluster = Marshal.ReadByte(Data.Data, 0x0D);

            uint ClusterSize = SectorSize * SectorsPerCluster;
            // The zero checks guard the two divisions below. Example: 512 × 128 = 65536 passes,
            // while 512 × 255 is over the limit and is rejected.
            if (ClusterSize > 65536 || SectorSize == 0 || SectorsPerCluster == 0) return EStructureValidationStatus.Invalid;

            UInt32 RootDirEntryCount = (UInt16)Marshal.ReadInt16(Data.Data, 0x11);
            // The root directory size is rounded up to whole sectors and is zero when the entry
            // count is 0, as on FAT32. Example: 512 entries × 32 bytes with 512-byte sectors gives
            // 32 sectors.
            UInt32 RootDirSize = (RootDirEntryCount * 32 + SectorSize - 1) / SectorSize;

            UInt32 ReservedSectors = (UInt16)Marshal.ReadInt16(Data.Data, 0xE);
            UInt32 PartitionSectorsOld = (UInt16)Marshal.ReadInt16(Data.Data, 0x13);
            UInt32 SectorsPerFATOld = (UInt16)Marshal.ReadInt16(Data.Data, 0x16);
            UInt32 PartitionSectors;
            if (PartitionSectorsOld != 0) PartitionSectors = PartitionSectorsOld; else PartitionSectors = (UInt32)Marshal.ReadInt32(Data.Data, 0x20);

            UInt32 SectorsPerFAT;
            if (SectorsPerFATOld != 0) SectorsPerFAT = SectorsPerFATOld; else SectorsPerFAT = (UInt32)Marshal.ReadInt32(Data.Data, 0x24);

            // Example: 100000 sectors minus (1 reserved + 2 × 200 FAT + 32 root) leaves 99567, and
            // with 4 sectors per cluster FATClusters is 24891, which is in the FAT16 range.
            UInt32 FileArea = PartitionSectors - (ReservedSectors + FATCount * SectorsPerFAT + RootDirSize);
            this.FATClusters = FileArea / SectorsPerCluster;

            return EStructureValidationStatus.LooksLike;
        }

        protected bool CheckBootSignature(Segment segment)
        {
            // Accepts the extended boot signature 0x29 at either place: 0x26, where the FAT12/16
            // layout keeps it, or 0x42, where the FAT32 layout does.
            return Marshal.ReadByte(segment.Data, 0x42) == 0x29 || Marshal.ReadByte(segment.Data, 0x26) == 0x29;
        }
    }

    [Serializable]
    public class FAT12BootSectorValidator : FATBootSectorValidator
    {
        public FAT12BootSectorValidator() : base()
        {
        }

        /// <summary>
        /// Nothing is restored from info, because FATClusters is recomputed on every Validate.
        /// </summary>
        public FAT12BootSectorValidator(SerializationInfo info, StreamingContext context) : base()
        {
        }

        public override EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref uint TagValue)
        {
            // A count of 0 is rejected, so a sector whose data area holds no whole cluster never
            // counts as FAT12. No boot signature is required for this type.
            if (base.Validate(Data, Context, ref TagValue) == EStructureValidationStatus.LooksLike && this.FATClusters != 0)
            {
                // We're basing our identification solely of the FATClusters < 4085 heuristic.
                if (this.FATClusters >= 4085) return EStructureValidationStatus.Invalid;
                return EStructureValidationStatus.Valid;
            }

            return EStructureValidationStatus.Invalid;
        }
    }
    [Serializable]
    public class FAT16BootSectorValidator : FATBootSectorValidator
    {
        public FAT16BootSectorValidator() : base()
        {
        }

        public FAT16BootSectorValidator(SerializationInfo info, StreamingContext context) : base()
        {
        }

        public override EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref uint TagValue)
        {
            // Example: 24891 clusters with 0x29 at 0x26 or 0x42 gives LooksLike, while 4084 fails
            // here and falls in the FAT12 range.
            if (base.Validate(Data, Context, ref TagValue) == EStructureValidationStatus.LooksLike && this.FATClusters >= 4085 && this.FATClusters < 65525 && this.CheckBootSignature(Data))
            {
                return EStructureValidationStatus.LooksLike;
            }
            return EStructureValidationStatus.Invalid;
        }
    }
    [Serializable]
    public class FAT32BootSectorValidator : FATBootSectorValidator
    {
        public FAT32BootSectorValidator() : base()
        {
        }

        public FAT32BootSectorValidator(SerializationInfo info, StreamingContext context) : base()
        {
        }

        public override EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref uint TagValue)
        {
            // There is no upper bound, so every count from 65525 up qualifies when a boot
            // signature is present.
            if (base.Validate(Data, Context, ref TagValue) == EStructureValidationStatus.LooksLike && this.FATClusters >= 65525 && this.CheckBootSignature(Data))
            {
                return EStructureValidationStatus.LooksLike;
            }
            return EStructureValidationStatus.Invalid;
        }
    }
}
