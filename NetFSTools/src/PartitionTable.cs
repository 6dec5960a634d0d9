/*
 * Walks a disk's partition tables through an IClusterSpace, reading one cluster at a time, and
 * turns each MBR, extended boot record or GPT entry into a PartitionInfo with a type and status.
 * Two recursive iterators share the same descent: one yields partitions, the other yields the
 * sector numbers the tables themselves occupy. Both start at sector 0, follow extended entries
 * depth-first into nested boot records, and stop scanning an MBR once a protective 0xEE entry has
 * been handled as a GPT. Type bytes and type GUIDs are mapped to EPartitionType by two helpers,
 * and HFS or ext volumes are refined by probing a header two sectors into the partition.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NetFSTools.HFS;

namespace NetFSTools
{
    public class PartitionTable
    {
        /// <summary>
        /// Any GUID not matched leaves UNKPartition; the journal GUID sets that same value
        /// explicitly, and the EFI system partition is reported as FAT32.
        /// </summary>
        private static void __PartitionGUID2Type(Guid PT, out EPartitionType partitionType)
        {
            partitionType = EPartitionType.UNKPartition;

            if (PT == GPT.GPTTypes.M_HFS_PARTITION)
            {
                partitionType = EPartitionType.HFSPartition;
                return;
            }

            if (PT == GPT.GPTTypes.EFI_SYSTEM_PARTITION)
            {
                partitionType = EPartitionType.FAT32Partition;
                return;
            }

            if (PT == GPT.GPTTypes.W_BASIC_DATA_PARTITION)
            {
                partitionType = EPartitionType.NTFSPartition;
                return;
            }

            if (PT == GPT.GPTTypes.M_JOURNAL_PARTITION)
            {
                partitionType = EPartitionType.UNKPartition;
                return;
            }
        }

        private static void __PartitionByte2TypeStatus(byte PT, out EPartitionType PartitionType, out EPartitionStatus Status)
        {
            // Status stays Good for every byte except 0xC7, which is NTFS with Average status; a
            // byte outside all cases gives UNKPartition with Good status.
            Status = EPartitionStatus.Good;
            PartitionType = EPartitionType.UNKPartition;

            switch (PT)
            {
                // Classic DOS FAT12
                case 0x01:
                case 0x11:
                    PartitionType = EPartitionType.FAT12Partition;
                    break;

                // Classic & Extended DOS FAT16
                case 0x04:
                case 0x06:
                case 0x14:
                case 0x16:
                case 0x1E:
                case 0x24:
                case 0x86:
                case 0x90:
                case 0x92:
                case 0x9A:
                case 0xDE:
                    PartitionType = EPartitionType.FAT16Partition;
                    break;

                // Windows NT/2000/XP/2003 NTFS
                case 0x07:
                case 0x87:
                    PartitionType = EPartitionType.NTFSPartition;
                    break;

                // Windows FAT32
                case 0x0B:
                case 0x0C:
                case 0x1B:
                case 0x1C:
                case 0x8B:
                case 0x8C:
                case 0x97:
                case 0x98:
                case 0xDD:
                    PartitionType = EPartitionType.FAT32Partition;
                    break;

                // Linux Standart EXT2
                case 0x83:
                    PartitionType = EPartitionType.Ext2Partition;
                    break;

                // Mac OS HFS & HFS+ & HFSx Classic/Extended
                case 0xAF:
                    PartitionType = EPartitionType.HFSPartition;
                    break;

                // Untested NTFS Variant
                case 0xC7:
                    PartitionType = EPartitionType.NTFSPartition;
                    Status = EPartitionStatus.Average;
                    break;
            }
        }

        /// <summary>
        /// Tells the recursion which base an extended entry's starting_sector is relative to:
        /// pasStandard adds it to the sector of the record being read, pas0F adds it to
        /// ExtendedBaseSector, the start of the outermost extended partition.
        /// </summary>
        private enum PartitionAddressScheme : int
        {
            pasStandard = 0,
            pas0F = 1
        }

        /// <summary>
        /// Reads the boot record at AbsoluteMbrSector and yields one PartitionInfo per used entry,
        /// descending into extended entries so their logical partitions follow the extended entry
        /// itself. Being an iterator it reads nothing until enumerated, and an invalid record
        /// throws PartitionTableError at that point of the enumeration.
        /// </summary>
        private static IEnumerable<PartitionInfo> __EnumPartitionsRecursive(Common.IClusterSpace DiskSpace, UInt32 AbsoluteMbrSector, UInt32 ExtendedBaseSector, PartitionAddressScheme AddressScheme)
        {
            Common.Segment MBRBuf = new Common.Segment(DiskSpace.ClusterSize);
            DiskSpace.ReadClusters(AbsoluteMbrSector, 1, MBRBuf);

            MBR mbr = new MBR(MBRBuf);

            if (!mbr.IsValidMBR())
                throw new PartitionTableError("Invalid MBR/EBR sector " + AbsoluteMbrSector);

            // Loop Throught 4 MBR Table Entries
            for (int PartitionIndex = 0; PartitionIndex < 4; ++PartitionIndex)
            {
                MBR.SPartitionEntry part_rec = mbr.Entries[PartitionIndex];

                // Check for Extended Partition Entry
                if (part_rec.partition_type == MBR.PARTITION_EXTENDED)
                {
                    // For an MBR at sector 0 with an extended entry at starting_sector 2048, the
                    // extended partition starts at 2048 and the recursion reads the record there
                    // with base 2048 under pas0F; at the top level AbsoluteMbrSector is 0, so the
                    // base passed equals the absolute start.
                    if (AddressScheme == PartitionAddressScheme.pasStandard)
                    {
                        PartitionInfo partitionInfo = new PartitionInfo();
                        // Fill Partition Extended Info
                        partitionInfo.StartingSector = AbsoluteMbrSector + part_rec.starting_sector;
                        partitionInfo.RealStartingSector = partitionInfo.StartingSector;
                        partitionInfo.SectorCount = part_rec.sectors_count;
                        partitionInfo.PartitionType = EPartitionType.ExtendedPartition;
                        partitionInfo.Status = EPartitionStatus.Good;

                        yield return partitionInfo;

                        // Recursively Parse All Extended Partitions
                        foreach (PartitionInfo part in __EnumPartitionsRecursive(DiskSpace, partitionInfo.StartingSector, part_rec.starting_sector, PartitionAddressScheme.pas0F))
                        {
                            yield return part;
                        }
                    }
                    else
                    {
                        // Inside the chain a nested extended entry is relative to the outermost
                        // base: with base 2048 and starting_sector 1000 the next record is read at
                        // 3048, and the base stays 2048 for every later link.
                        PartitionInfo partitionInfo = new PartitionInfo();
                        // Fill Partition Extended Info
                        partitionInfo.StartingSector = ExtendedBaseSector + part_rec.starting_sector;
                        partitionInfo.RealStartingSector = partitionInfo.StartingSector;
                        partitionInfo.SectorCount = part_rec.sectors_count;
                        partitionInfo.PartitionType = EPartitionType.ExtendedPartition;
                        partitionInfo.Status = EPartitionStatus.Good;

                        yield return partitionInfo;

                        // Logical Partition In Extended Partition Case MBC1
                        foreach (PartitionInfo part in __EnumPartitionsRecursive(DiskSpace, ExtendedBaseSector + part_rec.starting_sector, ExtendedBaseSector, AddressScheme))
                        {
                            yield return part;
                        }
                    }
                }
                else if (part_rec.partition_type == MBR.PARTITION_XINT13_EXTENDED)
                {
                    // Type 0x0F entries are taken relative to the current record whatever the
                    // scheme, and the sector they point to becomes both the next record and the
                    // new base.
                    PartitionInfo partitionInfo = new PartitionInfo();
                    // Fill Partition Extended Info
                    partitionInfo.SectorCount = part_rec.sectors_count;
                    partitionInfo.PartitionType = EPartitionType.ExtendedPartition;
                    partitionInfo.StartingSector = AbsoluteMbrSector + part_rec.starting_sector;
                    partitionInfo.RealStartingSector = partitionInfo.StartingSector;
                    partitionInfo.Status = EPartitionStatus.Good;

                    yield return partitionInfo;
                    // Recursively Parse All Extended Partitions
                    foreach (PartitionInfo part in __EnumPartitionsRecursive(DiskSpace, AbsoluteMbrSector + part_rec.starting_sector, AbsoluteMbrSector + part_rec.starting_sector, PartitionAddressScheme.pas0F))
                    {
                        yield return part;
                    }
                }
                else if (part_rec.partition_type == 0xEE)
                {
                    // Read Header Sector
                    Common.Segment partitionHdrBuf = new Common.Segment(DiskSpace.ClusterSize);
                    // The GPT header is read from cluster 1, the one right after the protective
                    // MBR.
                    DiskSpace.ReadClusters(1, 1, partitionHdrBuf);

                    // EFI Part Index
                    GPT.GPTHeader gpt_hdr = (GPT.GPTHeader)System.Runtime.InteropServices.Marshal.PtrToStructure(partitionHdrBuf.Data, typeof(GPT.GPTHeader));
                    // Loop Thought All Sectors Of The Partition Table Entries
                    for (int i = 0; (ulong)i * DiskSpace.ClusterSize < (ulong)gpt_hdr.number_of_partition_entries * gpt_hdr.size_of_partition_entry; ++i)
                    {
                        // Found Unused Entry, Break Off Now!
                        Boolean foundUnusedEntry = false;

                        // Partition New Info
                        PartitionInfo partitionInfo = new PartitionInfo();
                        // Partition Type
                        EPartitionType partitionType = EPartitionType.UNKPartition;
                        // The outer loop reads one cluster of the entry array per pass until the
                        // array's byte size is covered: 128 entries of 128 bytes with 512-byte
                        // clusters make 16384 bytes, so clusters 0 to 31 past
                        // partition_entries_starting_lba.
                        Common.Segment PartBuf = new Common.Segment(DiskSpace.ClusterSize);
                        // Read EFI Partition Entry
                        DiskSpace.ReadClusters(gpt_hdr.partition_entries_starting_lba + (UInt64)i, 1, PartBuf);

                        Int64 EntryRecAddr = PartBuf.Data.ToInt64();

                        // GPT Entries Per Cluster
                        for (int GPTSecIdx = 0; (GPTSecIdx + 1) * gpt_hdr.size_of_partition_entry <= DiskSpace.ClusterSize; ++GPTSecIdx)
                        {
                            // The inner loop takes as many whole entries as fit in the cluster,
                            // four 128-byte entries in 512 bytes, with EntryRecAddr stepping
                            // through them in the buffer.
                            GPT.GPTEntry gpt_rec = (GPT.GPTEntry)System.Runtime.InteropServices.Marshal.PtrToStructure(new IntPtr(EntryRecAddr), typeof(GPT.GPTEntry));
                            // The first entry with the unused type GUID ends the whole GPT scan:
                            // foundUnusedEntry carries the stop out of the inner loop so the outer
                            // loop breaks too, and entries after a gap are not read.
                            if (gpt_rec.type_guid == GPT.GPTTypes.UNUSED_ENTRY)
                            {
                                // Found Unused Entry, Done!
                                foundUnusedEntry = true;
                                break;
                            }

                            // Parse EFI Partition Entry
                            partitionInfo.SectorCount = (UInt32)(gpt_rec.last_lba - gpt_rec.first_lba) + 1;
                            // GPT LBAs are inclusive at both ends, so first_lba 2048 and last_lba
                            // 4095 give 2048 sectors.
                            partitionInfo.StartingSector = (UInt32)gpt_rec.first_lba;

                            // EFI Partition Type
                            __PartitionGUID2Type(gpt_rec.type_guid, out partitionType);

                            // For an HFS GUID the volume header is probed two sectors in; when
                            // recognised, the HFS flavour replaces the type, RealStartingSector is
                            // moved two sectors past the start after the read, and any exception
                            // during this turns the type into UNKPartition.
                            if (partitionType == EPartitionType.HFSPartition)
                            {
                                // Parse HFS Volumes
                                try
                                {
                                    Common.Segment HFSVolHeadBuff = new Common.Segment(DiskSpace.ClusterSize);
                                    DiskSpace.ReadClusters(gpt_rec.first_lba + 2, 1, HFSVolHeadBuff);
                                    if (HFSVolumeHeader.IsHFSVolumeHeader(HFSVolHeadBuff))
                                        partitionType = HFSVolumeHeader.GetPartitionType(HFSVolHeadBuff);

                                    partitionInfo.RealStartingSector = partitionInfo.StartingSector + 2;
                                }
                                catch { partitionType = EPartitionType.UNKPartition; }
                            }
                            else
                            {
                                partitionInfo.RealStartingSector = partitionInfo.StartingSector;
                            }

                            partitionInfo.PartitionType = partitionType;
                            partitionInfo.Status = EPartitionStatus.Good;

                            yield return partitionInfo;

                            // Advances by size_of_partition_entry from the header, so the step
                            // follows the on-disk entry size.
                            EntryRecAddr += gpt_hdr.size_of_partition_entry;
                        }

                        if (foundUnusedEntry)
                            break;
                    }

                    // The remaining entries of this MBR are not examined once the GPT has been
                    // walked.
                    yield break;
                }
                /* END EFI GPT Partition Entry Processing */
                else
                {
                    // Empty Partition Entry, Skip Forth, Nothing To See Here...
                    if (part_rec.sectors_count == 0) continue;

                    // Read Classic MBR Partition Entry
                    PartitionInfo partitionInfo = new PartitionInfo();
                    // Fill Partition Info
                    partitionInfo.StartingSector = AbsoluteMbrSector + part_rec.starting_sector;
                    // Classic entries are relative to the record holding them, so a logical
                    // partition with starting_sector 63 in an EBR at 3048 starts at 3111.
                    partitionInfo.RealStartingSector = partitionInfo.StartingSector;
                    partitionInfo.SectorCount = part_rec.sectors_count;

                    // Partition Type & Partition Status
                    EPartitionType PartitionType; EPartitionStatus Status;
                    // Convert Partition Type To Enum, Works For Classic MBR
                    __PartitionByte2TypeStatus(part_rec.partition_type, out PartitionType, out Status);
                    // Handle Extended Partitions & HFS
                    if (PartitionType == EPartitionType.Ext2Partition || PartitionType == EPartitionType.HFSPartition)
                    {
                        // Read Extended Boot Sector (EXT2) & HFS Volume Header
                        Common.Segment VolumeHeaderBuff = new Common.Segment(DiskSpace.ClusterSize);
                        // Linux and HFS type bytes are both probed at the partition start plus two
                        // sectors; the detection calls sit inside the try, and a failure there
                        // leaves UNKPartition.
                        DiskSpace.ReadClusters(partitionInfo.StartingSector + 2, 1, VolumeHeaderBuff);

                        try
                        {
                            if (PartitionType == EPartitionType.HFSPartition)
                            {
                                // Parse HFS Partition & Detect If HFSX Or HFS Or HFS+
                                if (HFSVolumeHeader.IsHFSVolumeHeader(VolumeHeaderBuff))
                                {
                                    PartitionType = HFSVolumeHeader.GetPartitionType(VolumeHeaderBuff);

                                    partitionInfo.RealStartingSector += 2;
                                }
                            }
                            else if (PartitionType == EPartitionType.Ext2Partition)
                            {
                                // Parse EXT(2/3/4) Partition. 
                                if (HFSVolumeHeader.IsHFSVolumeHeader(VolumeHeaderBuff))
                                {
                                    // A Linux type byte is checked for an HFS header first and
                                    // only then for an ext boot sector, so an HFS volume under
                                    // that byte is still reported as HFS; when neither matches,
                                    // the type stays Ext2Partition and RealStartingSector is not
                                    // moved.
                                    PartitionType = HFSVolumeHeader.GetPartitionType(VolumeHeaderBuff);

                                    partitionInfo.RealStartingSector += 2;
                                }
                                else if (NetFSTools.Ext.ExtBootSector.IsExtBootSector(VolumeHeaderBuff))
                                {
                                    PartitionType = NetFSTools.Ext.ExtBootSector.GetPartitionType(VolumeHeaderBuff);

                                    partitionInfo.RealStartingSector += 2;
                                }
                            }
                        }
                        catch { PartitionType = EPartitionType.UNKPartition; }
                    }

                    partitionInfo.PartitionType = PartitionType;
                    // Status comes from the type byte alone; probing never changes it.
                    partitionInfo.Status = Status;

                    yield return partitionInfo;
                }
            }
        }

        /// <summary>
        /// Starts the descent at sector 0 with base 0 in the standard scheme; partitions are
        /// yielded lazily, in table order, with each extended chain expanded where its entry
        /// appears.
        /// </summary>
        public static IEnumerable<PartitionInfo> EnumPartitions(Common.IClusterSpace DiskSpace)
        {
            foreach (PartitionInfo info in __EnumPartitionsRecursive(DiskSpace, 0, 0, PartitionAddressScheme.pasStandard))
                yield return info;
        }

        /// <summary>
        /// Repeats the partition descent but yields the sector of each nested boot record instead
        /// of partition info; the record at AbsoluteMbrSector itself is not yielded, only the ones
        /// it points to, and ordinary entries add nothing. Records are read and validated the same
        /// way, so both iterators follow the same chain.
        /// </summary>
        private static IEnumerable<UInt64> __EnumPartitionTableOccupiedSectors(Common.IClusterSpace DiskSpace, UInt32 AbsoluteMbrSector, UInt32 ExtendedBaseSector, PartitionAddressScheme AddressScheme)
        {
            // MBR Or Extended Logical Partition Boot Record Should At Least Occupy Sector #0
            Common.Segment MBRBuf = new Common.Segment(DiskSpace.ClusterSize);
            DiskSpace.ReadClusters(AbsoluteMbrSector, 1, MBRBuf);

            MBR mbr = new MBR(MBRBuf);

            if (!mbr.IsValidMBR())
                throw new PartitionTableError("Invalid MBR/EBR sector 0");

            // Loop Throught 4 MBR Table Entries
            for (int EntryIdx = 0; EntryIdx < 4; ++EntryIdx)
            {
                MBR.SPartitionEntry part_rec = mbr.Entries[EntryIdx];

                if (part_rec.partition_type == MBR.PARTITION_EXTENDED)
                {
                    if (AddressScheme == PartitionAddressScheme.pasStandard)
                    {
                        yield return AbsoluteMbrSector + part_rec.starting_sector;

                        foreach (UInt64 sect in __EnumPartitionTableOccupiedSectors(DiskSpace, AbsoluteMbrSector + part_rec.starting_sector, part_rec.starting_sector, PartitionAddressScheme.pas0F))
                            yield return sect;
                    }
                    else
                    {
                        yield return ExtendedBaseSector + part_rec.starting_sector;

                        foreach (UInt64 sect in __EnumPartitionTableOccupiedSectors(DiskSpace, ExtendedBaseSector + part_rec.starting_sector, ExtendedBaseSector, AddressScheme))
                            yield return sect;
                    }
                }
                else if (part_rec.partition_type == MBR.PARTITION_XINT13_EXTENDED)
                {
                    yield return AbsoluteMbrSector + part_rec.starting_sector;

                    foreach (UInt64 sect in __EnumPartitionTableOccupiedSectors(DiskSpace, AbsoluteMbrSector + part_rec.starting_sector, AbsoluteMbrSector + part_rec.starting_sector, PartitionAddressScheme.pas0F))
                        yield return sect;
                }
                else if (part_rec.partition_type == 0xEE)
                {
                    // Enum GPT Partition Table Entry Space Occupied Clusters
                    Common.Segment GPTBuf = new Common.Segment(DiskSpace.ClusterSize);
                    DiskSpace.ReadClusters(1, 1, GPTBuf);

                    // The primary header and entry array are taken as sectors 1 to 33, cut short
                    // by first_usable_lba: with first_usable_lba 34 this yields 1 through 33, with
                    // 20 it yields 1 through 19.
                    GPT.GPTHeader gpt_hdr = (GPT.GPTHeader)Marshal.PtrToStructure(GPTBuf.Data, typeof(GPT.GPTHeader));

                    for (UInt64 i = 1; i < 34 && i < gpt_hdr.first_usable_lba; ++i)
                        yield return i;

                    // The backup copy is taken as the 33 sectors ending at backup_lba, clipped to
                    // the disk's cluster count: backup_lba 1000 yields 968 through 1000.
                    for (UInt64 i = gpt_hdr.backup_lba - 32; i <= gpt_hdr.backup_lba && i < DiskSpace.ClusterCount; ++i)
                        yield return i;

                    // As with partition enumeration, a GPT ends the scan of this MBR.
                    yield break;
                }
            }
        }

        /// <summary>
        /// Yields the first 64 sectors unconditionally, then only those table sectors from the
        /// helper that lie above 63, so none is repeated; a GPT's primary header and array fall
        /// inside the first block and are dropped by the filter, while its backup range passes
        /// through.
        /// </summary>
        public static IEnumerable<UInt64> EnumPartitionTableOccupiedSectors(Common.IClusterSpace DiskSpace)
        {
            // Mark As Occupied To Keep Intact Pre Header Info
            for (UInt64 i = 0; i < 64; ++i) yield return i;

            // Some Partition Info Are Stored After Sector 64 & Before EOP 
            // It Should Not Be Re-Writed By IBuilder & IBuilder Cannot Add
            // Partitions There
            foreach (UInt64 startSector in __EnumPartitionTableOccupiedSectors(DiskSpace, 0, 0, PartitionAddressScheme.pasStandard))
                if (startSector > 63)
                    yield return startSector;
        }
    }
}
