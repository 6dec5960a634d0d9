/*
 * Checks a FAT partition in two steps: it reads the boot sector from cluster 0 of the space and
 * validates it with FATStruc.DetermineFatType. It then compares the FAT copies against each other
 * at sampled sector positions. IsPartitionOK becomes true only when no sampled read failed and the
 * average number of matching copy pairs per sample was not below MIN_FAT_EQUAL. Progress and
 * errors go out through SetupActionAndIncrement, SetupPercent and Emit.
 */
using System;
using Common;
using System.Runtime.InteropServices;
using NetFSTools.FAT;

namespace NetFSTools
{
    public class FATCheckerJob : BaseSpaceCheckerJob
    {
        public FATCheckerJob(IClusterSpace Space, int ReportPeriod) : base(Space, 2, ReportPeriod) { }

        protected override void JobProc(object Context)
        {
            this.SetupActionAndIncrement("Checking FAT boot sector...");
            this.Emit(ESpaceCheckerMessageType.fscmtNotify, "Checking FAT boot sector...");
            this.SetupPercent(0);

            FATType FatType = FATType.FAT12;
            Segment Buf = new Segment(Space.ClusterSize);
            try
            {
                // If the boot sector cannot be read, the job ends with the partition marked not OK
                // and the progress is never set to 100 percent.
                Space.ReadClusters(0, 1, Buf);
            }
            catch
            {
                Emit(ESpaceCheckerMessageType.fscmtError, "Fat boot sector read error");
                this.__PartitionOK = false;
                return;
            }

            if (FATStruc.DetermineFatType(Buf, ref FatType))
            {
                SetupActionAndIncrement("Checking main FAT structures...");
                Emit(ESpaceCheckerMessageType.fscmtNotify, "Checking main FAT structures...");

                // Both layouts are marshaled from the same buffer; the FAT32 one is consulted only
                // when the FAT16 sectors-per-FAT field is zero.
                FATStruc.SFAT16BootSector FAT16 = (FATStruc.SFAT16BootSector)Marshal.PtrToStructure(
                    Buf.Data, 
                    typeof(FATStruc.SFAT16BootSector));
                FATStruc.SFAT32BootSector FAT32 = (FATStruc.SFAT32BootSector)Marshal.PtrToStructure(
                    Buf.Data,
                    typeof(FATStruc.SFAT32BootSector));

                // Most of the FAT partitions must have two or more copies of FAT structures. Otherwise the space can
                // hardly be recognized as FAT - the situation is absurd.
                if (FAT16.bpb.fats != 0)
                {
                    int nSectorsPerFAT = FAT16.bpb.sectors_per_fat;

                    if (nSectorsPerFAT == 0)
                        nSectorsPerFAT = (int)FAT32.ebpb.fat_size_in_sectors;

                    // FAT length can be huge and the copy operation would take a lot of time if executed sequentially
                    // in full length. Considering the fact that all the fat copies are available to us, we can check them at intervals.

                    int nReadStep = 1;

                    // Sampling keeps the number of reads per copy near CHECK_MAX_FAT_SECTORS; e.g.
                    // 1001 sectors per FAT gives a step of 10 and samples at 0, 10, ..., 990. At
                    // 100 or fewer sectors every sector except the last is read.
                    if (nSectorsPerFAT > CHECK_MAX_FAT_SECTORS)
                        nReadStep = (nSectorsPerFAT - 1) / CHECK_MAX_FAT_SECTORS;

                    // Configure how many sectors to read from the very beginning to the end to cover more or less
                    // all sectors.

                    int[] nFATLBAs = new int[FAT16.bpb.fats];
                    Segment[] Data = new Segment[FAT16.bpb.fats];
                    for (int FAT = 0; FAT < FAT16.bpb.fats; FAT++)
                    {
                        // The copies lie back to back after the reserved sectors, so copy n starts
                        // at reserved_sectors + n * sectors per FAT; these sector numbers are
                        // passed directly to ReadClusters.
                        nFATLBAs[FAT] = FAT16.bpb.reserved_sectors + FAT * nSectorsPerFAT;
                        Data[FAT] = new Segment(Space.ClusterSize);
                    }

                    int LBA = 0;
                    float nEqualFATSectors = 0;
                    int nReadOperations = 0;
                    bool bErrorOccurred = false;

                    // With one sector per FAT the loop body never runs. The ratio below then
                    // becomes 0/0 (NaN), the comparison is false, and the partition is marked OK.
                    while (LBA < nSectorsPerFAT - 1)
                    {
                        SetupPercent((UInt32)(LBA * 100 / nSectorsPerFAT));
                        for (int FAT = 0; FAT < FAT16.bpb.fats; FAT++)
                        {
                            try
                            {
                                this.Space.ReadClusters((UInt64)(nFATLBAs[FAT] + LBA), 1, Data[FAT]);
                            }
                            catch (Exception)
                            {
                                Emit(ESpaceCheckerMessageType.fscmtError, 
                                    "Fat copy #" + (FAT + 1) + " read error");
                                // A read error stops reading the remaining copies for this sample
                                // only. Comparison and sampling continue, but the flag forces a
                                // not-OK result at the end.
                                bErrorOccurred = true;
                                break;
                            }
                        }

                        // Check all the copies against each other

                        int nProbableEqualFATs = 0;
                        // Counts equal pairs: two copies give at most 1 per sample and three
                        // copies up to 3, so with more than two copies the ratio can exceed 1.
                        for (int FAT = 0; FAT < FAT16.bpb.fats - 1; FAT++)
                        {
                            for (int CheckWith = FAT + 1; CheckWith < FAT16.bpb.fats; CheckWith++)
                            {
                                if (Data[FAT].IsMemEqual(Data[CheckWith]))
                                    nProbableEqualFATs++;
                            }
                        }

                        // Accumulate
                        nEqualFATSectors += nProbableEqualFATs;

                        // Scan the next sectors
                        LBA += nReadStep;
                        nReadOperations++;
                    }

                    // The result is reset before judging, so it stays false whenever a read error
                    // occurred.
                    this.__PartitionOK = false;
                    if (!bErrorOccurred)
                    {
                        // E.g. two copies and 100 samples of which 80 matched gives 0.8, which is
                        // not below 0.75, so the partition is OK.
                        if ((nEqualFATSectors * 1.0 / nReadOperations) < MIN_FAT_EQUAL)
                            Emit(ESpaceCheckerMessageType.fscmtError, "Fat copies are different");
                        else
                            this.__PartitionOK = true;
                    }
                }

                SetupPercent(100);
            }
            else
                Emit(
                    ESpaceCheckerMessageType.fscmtError,
                    "Invalid FAT boot sector"
                    );
        }

        public bool IsPartitionOK { get { return __PartitionOK; } }

        /// <summary>
        /// Target number of samples per FAT copy; MIN_FAT_EQUAL is the lowest accepted average of
        /// equal pairs per sample.
        /// </summary>
        private static int CHECK_MAX_FAT_SECTORS = 100;
        private static float MIN_FAT_EQUAL = 0.75f;
        private bool __PartitionOK = false;
    }
}
