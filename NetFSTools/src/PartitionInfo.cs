using System;

namespace NetFSTools
{
    /// <summary>
    /// Information about disk partition
    /// </summary>
    [Serializable]
    public struct PartitionInfo
    {
        /// <summary>
        /// Sector size used for size calculations.
        /// </summary>
        private const int DefaultSectorSize = 512;

        public override string ToString()
        {
            // Reports StartingSector, not RealStartingSector.
            return "Partition at " + __StartingSector + " size: " + __SectorCount + " secs " + __PartitionType + " status: " + __Status;
        }

        /// <summary>
        /// Partition status.
        /// </summary>
        private EPartitionStatus __Status;
        /// <summary>
        /// Partition type.
        /// </summary>
        private EPartitionType __PartitionType;
        /// <summary>
        /// Start sector of the partition
        /// </summary>
        private UInt32 __StartingSector;
        /// <summary>
        /// sector count of this partition.
        /// </summary>
        private UInt32 __SectorCount;
        /// <summary>
        /// Partition's real physical starting sector, related to beginning of the disk.
        /// </summary>
        private UInt32 __RealStartingSector;

        /// <summary>
        /// Gets or sets partition type.
        /// </summary>
        public EPartitionType PartitionType
        {
            get { return __PartitionType; }
            set { __PartitionType = value; }
        }

        /// <summary>
        /// Every type not listed here, including newly added enum values, shows as "Unknown".
        /// </summary>
        public string FriendlyPartitionType
        {
            get
            {
                switch (__PartitionType)
                {
                    case EPartitionType.FAT12Partition: return "FAT 12";
                    case EPartitionType.FAT16Partition: return "FAT 16";
                    case EPartitionType.FAT32Partition: return "FAT 32";
                    case EPartitionType.NTFSPartition: return "NTFS";
                    case EPartitionType.Ext2Partition: return "ext2";
                    case EPartitionType.Ext3Partition: return "ext3";
                    case EPartitionType.Ext4Partition: return "ext4";
                    case EPartitionType.HFSPartition: return "HFS";
                    case EPartitionType.HFSPlusPartition: return "HFS+";
                    case EPartitionType.HFSXPartition: return "HFSX";
                    case EPartitionType.ExtendedPartition: return "Extended partition";
                    default: return "Unknown";
                }
            }
        }

        public string FriendlyPartitionStatus
        {
            get
            {
                switch (__Status)
                {
                    case EPartitionStatus.Good: return "Good";
                    case EPartitionStatus.Average: return "Average";
                    case EPartitionStatus.LooksGood: return "Looks good";
                    case EPartitionStatus.Poor: return "Poor";
                    default: return "Unknown health";
                }
            }
        }

        public string FriendlyPartitionSize
        {
            get
            {
                // Starting from a UInt64 keeps sector count × 512 from overflowing 32 bits.
                UInt64 size = DefaultSectorSize;
                size *= SectorCount;

                // Units are decimal and truncated, and the checks are strict. Exactly 1,000,000
                // bytes shows as "1000 KB". 2,000,000 sectors (1,024,000,000 bytes) shows as "1
                // GB".
                if (size > 1000000000)
                    return string.Format("{0} GB", size / 1000000000);

                if (size > 1000000)
                    return string.Format("{0} MB", size / 1000000);

                if (size > 1000)
                    return string.Format("{0} KB", size / 1000);

                return string.Format("{0} B", size);
            }
        }

        /// <summary>
        /// Gets partition size in bytes.
        /// </summary>
        public UInt64 Size
        {
            // The cast comes before the multiply. Otherwise 8,388,608 sectors (4 GiB) would wrap
            // to 0 in UInt32.
            get { return (UInt64)SectorCount * DefaultSectorSize; }
        }

        /// <summary>
        /// Gets or sets partition's starting sector.
        /// </summary>
        public UInt32 StartingSector
        {
            get { return __StartingSector; }
            set { __StartingSector = value; }
        }

        /// <summary>
        /// Gets partition's ending sector.
        /// </summary>
        public UInt32 EndingSector
        {
            // Returns the last sector, inclusive. A zero-length partition at sector 10 reports 9,
            // and one at sector 0 reports 0. The sum is UInt32 and wraps if it passes
            // UInt32.MaxValue.
            get { return (__StartingSector + __SectorCount) > 0 ? (__StartingSector + __SectorCount) - 1 : 0; }
        }

        /// <summary>
        /// Gets or sets partition's sector count.
        /// </summary>
        public UInt32 SectorCount
        {
            get { return __SectorCount; }
            set { __SectorCount = value; }
        }

        /// <summary>
        /// Gets or sets partition status.
        /// </summary>
        public EPartitionStatus Status
        {
            get { return __Status; }
            set { __Status = value; }
        }

        /// <summary>
        /// Gets or sets partitions starting sector, related to beginning of the disk;
        /// </summary>
        public UInt32 RealStartingSector
        {
            // StartingSector and RealStartingSector are stored independently. Setting one never
            // updates the other.
            get { return __RealStartingSector; }
            set { __RealStartingSector = value; }
        }
    }
}
