/*
 * Rebuilds an NTFS directory tree from the MFT records the scanner found, as a pausable and
 * stoppable job of four ordered phases. The MFT phase reads each record in range, turns data
 * attributes into file items, defers directory records and tallies cluster-size guesses. The
 * chosen cluster size then converts cluster-counted fragments to bytes and initialises the cluster
 * space. The index phase rereads the deferred records, collects directory items from their index
 * entries and fills in unknown file sizes. Finally directories are linked to their parents by MFT
 * reference, and files are attached to their parent, the root or the lost directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;

namespace NetFSTools
{
    [ManageableJobPausableAttribute]
    [ManageableJobStopableAttribute]
    public class NTFSBlockBuilder : FSBlockBuilder
    {
        #region internal
        /// <summary>
        /// A dictionary key under which two file items are equal when they share name and parent
        /// reference. It matches index entries to the unknown-size items made from MFT records.
        /// </summary>
        internal class UniqueFileItem
        {
            public UniqueFileItem(FSFileItem Item) { __Item = Item; }

            public override bool Equals(object obj)
            {
                UniqueFileItem ufi = (UniqueFileItem)obj;
                ulong IParent = (ulong)ufi.Item.FSDependedParentTag;
                ulong ThisParent = (ulong)__Item.FSDependedParentTag;
                return IParent == ThisParent && ufi.Item.Name == __Item.Name;
            }

            public override int GetHashCode()
            {
                return __Item.GetHashCode();
            }

            private FSFileItem __Item;
            public FSFileItem Item { get { return __Item; } set { __Item = value; } }
        }
        #endregion

        /// <summary>
        /// Holds every directory item made from an index entry, including several for one MFT
        /// reference. Its keys drive the tree-building phase.
        /// </summary>
        private Dictionary<FSDirectoryItem, ulong> __MFTRefsByDirItem = new Dictionary<FSDirectoryItem, ulong>();
        /// <summary>
        /// Keeps one directory item per MFT reference. When a reference repeats, the item with the
        /// later modify date wins.
        /// </summary>
        private Dictionary<ulong, FSDirectoryItem> __DirItemsByMFTRefs = new Dictionary<ulong, FSDirectoryItem>();

        /// <summary>
        /// Every file item produced from MFT records, with the sector of the record it came from.
        /// The last phase attaches each key.
        /// </summary>
        private Dictionary<FSFileItem, uint> __FileItems = new Dictionary<FSFileItem, uint>();
        /// <summary>
        /// Items created without a size, keyed by name and parent so that an index entry can supply
        /// the size later.
        /// </summary>
        private Dictionary<UniqueFileItem, FSFileItem> __UnknownSizedFiles = new Dictionary<UniqueFileItem, FSFileItem>();
        /// <summary>
        /// A reused lookup key: its Item is set just before a lookup in __UnknownSizedFiles and
        /// cleared right after.
        /// </summary>
        private UniqueFileItem __TmpUniqueFileItem = new UniqueFileItem(null);

        /// <summary>
        /// Fragments whose SizeValue holds a cluster count until __DeterminePreferredClusterSize
        /// multiplies it by the chosen cluster size.
        /// </summary>
        private List<FSFileItem> __UnknownSizedAnonymousBlocks = new List<FSFileItem>();

        /// <summary>
        /// Directory records are not processed in the MFT phase. Their sectors are queued here and
        /// reread in __ProcessINDXBlocks.
        /// </summary>
        private List<uint> __SectorsOfMFTRecordsWithIndexBlocks = new List<uint>();

        /// <summary>
        /// Counts how many records suggested each cluster size. The most frequent size wins unless
        /// the user chose one.
        /// </summary>
        private Dictionary<uint, uint> __ClusterSizeStatistics = new Dictionary<uint,uint>();

        public NTFSBlockBuilder(int ReportingInterval) : base(4, ReportingInterval)
        {
        }

        private FSItem NTFSFileName2FSItem(NTFSFileNameAttr fna)
        {
            // Directories become FSDirectoryItem and everything else FSFileItem, sized from the
            // name attribute. Both tags carry MFT references so parents can be matched later.
            FSItem Result;
            if (fna.IsDirectory)
            { Result = new FSDirectoryItem(); }
            else
            { Result = new FSFileItem() { SizeValue = fna.FileSize }; }

            Result.CreateDate = fna.CreateTime;
            Result.ModifyDate = fna.ModifyTime;
            Result.Name = fna.FileName;
            Result.Attributes = fna.Attributes;
            Result.FSDependedTag = fna.MFTRef;
            Result.FSDependedParentTag = fna.ParentDirectoryMFTRef;
            return Result;
        }

        /// <summary>
        /// Processes NTFS FileRecord
        /// </summary>
        /// <param name="fe">NTFS file entry for processing</param>
        private void __ProcessNTFSFileEntry(NTFSFileEntry fe, uint sector)
        {
            // For each non-alias file name, every data attribute becomes one item named after the
            // file, with :stream appended for named streams. Non-resident sizes use DataSize and
            // resident sizes ValueLength, and items are tagged with the record's sector rather
            // than an MFT reference.
            bool AtLeastOneStreamProcessed = false;
            bool DefaultStreamProcessed = false;

            foreach (NTFSFileNameAttr fna in fe.EnumFileNames())
            {
                if (!fna.IsAlias)
                {
                    foreach (NTFSNonResidentTransport nr in fe.NonResidents)
                    {
                        if (nr.Type == ATTR_TYPES.AT_DATA)
                        {
                            FSFileItem NewItem = new FSFileItem();
                            NewItem.SizeValue = nr.DataSize;
                            NewItem.CreateDate = fna.CreateTime;
                            NewItem.ModifyDate = fna.ModifyTime;
                            NewItem.Name = fna.FileName;
                            if (nr.Name != "")
                            {
                                NewItem.Name = NewItem.Name + ":" + nr.Name;
                            }
                            else
                            {
                                DefaultStreamProcessed = true;
                            }
                            NewItem.Attributes = fna.Attributes;
                            NewItem.FSDependedTag = sector;
                            NewItem.IsDeleted = fe.IsDeleted;
                            NewItem.FSDependedParentTag = fna.ParentDirectoryMFTRef;
                            __FileItems[NewItem] = sector;

                            AtLeastOneStreamProcessed = true;
                        }
                    }
                    foreach (NTFSResidentTransport rs in fe.Residents)
                    {
                        if (rs.Type == ATTR_TYPES.AT_DATA)
                        {
                            FSFileItem NewItem = new FSFileItem();
                            NewItem.SizeValue = rs.ValueLength;
                            NewItem.CreateDate = fna.CreateTime;
                            NewItem.ModifyDate = fna.ModifyTime;
                            NewItem.Name = fna.FileName;
                            if (rs.Name != "")
                            {
                                NewItem.Name = NewItem.Name + ":" + rs.Name;
                            }
                            else
                            {
                                DefaultStreamProcessed = true;
                            }
                            NewItem.Attributes = fna.Attributes;
                            NewItem.FSDependedTag = sector;
                            NewItem.IsDeleted = fe.IsDeleted;
                            NewItem.FSDependedParentTag = fna.ParentDirectoryMFTRef;
                            __FileItems[NewItem] = sector;

                            AtLeastOneStreamProcessed = true;
                        }
                    }

                    // This flag is not reset between file names, so once any unnamed data stream
                    // has been seen, later names of the record get no placeholder. Otherwise an
                    // UNKNOWN_SIZE placeholder is added and registered, so an index entry with the
                    // same name and parent can supply its size.
                    if (!DefaultStreamProcessed)
                    {
                        FSFileItem NewItem = new FSFileItem();
                        NewItem.SizeValue = NetFSConstants.UNKNOWN_SIZE;
                        NewItem.CreateDate = fna.CreateTime;
                        NewItem.ModifyDate = fna.ModifyTime;
                        NewItem.Name = fna.FileName;
                        NewItem.Attributes = fna.Attributes;
                        NewItem.FSDependedTag = sector;
                        NewItem.IsDeleted = fe.IsDeleted;
                        NewItem.FSDependedParentTag = fna.ParentDirectoryMFTRef;
                        __FileItems[NewItem] = sector;

                        AtLeastOneStreamProcessed = true;

                        // Unkown sized file found, for later fixups
                        __UnknownSizedFiles[new UniqueFileItem(NewItem)] = NewItem;
                    }
                }
            }

            // Every non-alias file name sets AtLeastOneStreamProcessed, either through a data
            // attribute or through the placeholder. This fallback therefore runs only for records
            // with no non-alias name, and their data becomes anonymous items whose parent is
            // NTFS_MFT_REF_UNKNOWN.
            if (!AtLeastOneStreamProcessed)
            {
                foreach (NTFSNonResidentTransport nr in fe.NonResidents)
                {
                    if (nr.Type == ATTR_TYPES.AT_DATA)
                    {
                        FSFileItem NewItem = new FSFileItem();
                        // The size starts as a cluster count: VCNs 0 to 9 give 10, which becomes
                        // 40960 bytes once a 4096-byte cluster size is chosen.
                        NewItem.SizeValue = nr.HighestVCN - nr.LowestVCN + 1;
                        NewItem.CreateDate = DateTime.Now;
                        NewItem.ModifyDate = DateTime.Now;
                        NewItem.Name = "Unk data bulk at " + sector;
                        if (nr.Name != "")
                        {
                            NewItem.Name = NewItem.Name + ":" + nr.Name;
                        }
                        NewItem.Attributes = 0;
                        NewItem.FSDependedTag = sector;
                        NewItem.IsDeleted = fe.IsDeleted;
                        NewItem.FSDependedParentTag = NetFSConstants.NTFS_MFT_REF_UNKNOWN;

                        // The VCN range goes with the item in RecoverInformation.
                        NTFSDataBulkInformation dbi;
                        dbi.LowestVCN = nr.LowestVCN;
                        dbi.HighestVCN = nr.HighestVCN;
                        NewItem.RecoverInformation = dbi;
                        
                        __FileItems[NewItem] = sector;
                        __UnknownSizedAnonymousBlocks.Add(NewItem);
                    }
                }
                foreach (NTFSResidentTransport rs in fe.Residents)
                {
                    if (rs.Type == ATTR_TYPES.AT_DATA)
                    {
                        FSFileItem NewItem = new FSFileItem();
                        // Resident data size is already in bytes, so these items are not queued
                        // for cluster scaling.
                        NewItem.SizeValue = rs.ValueLength;
                        NewItem.CreateDate = DateTime.Now;
                        NewItem.ModifyDate = DateTime.Now;
                        NewItem.Name = "Unk small data bulk at " + sector;
                        if (rs.Name != "")
                        {
                            NewItem.Name = NewItem.Name + ":" + rs.Name;
                        }
                        NewItem.Attributes = 0;
                        NewItem.FSDependedTag = sector;
                        NewItem.IsDeleted = fe.IsDeleted;
                        NewItem.FSDependedParentTag = NetFSConstants.NTFS_MFT_REF_UNKNOWN;
                        __FileItems[NewItem] = sector;
                    }
                }
            }
        }

        private void __AddRelation(NTFSFileNameAttr fna)
        {
            // Every directory item goes into __MFTRefsByDirItem, but only the newest per reference
            // into __DirItemsByMFTRefs. Example: two entries for reference R modified at T1 < T2
            // leave the T2 item in the lookup map, while both stay keys to be placed in the tree.
            FSDirectoryItem Item = (FSDirectoryItem)NTFSFileName2FSItem(fna);
            __MFTRefsByDirItem[Item] = fna.MFTRef;
            FSDirectoryItem FoundItem;
            if (__DirItemsByMFTRefs.TryGetValue(fna.MFTRef, out FoundItem))
            {
                if (Item.ModifyDate > FoundItem.ModifyDate)
                {
                    __DirItemsByMFTRefs[fna.MFTRef] = Item;
                }
            }
            else
            { __DirItemsByMFTRefs[fna.MFTRef] = Item; }
        }

        private void __RecursiveAddWithParents(FileSystemBlock FSBlock, FSDirectoryItem Item, HashSet<FSDirectoryItem> Chain)
        {
            // MFT record 5 is the NTFS root directory, which is represented by
            // FSBlock.RootDirectory and never added as a child.
            if (((ulong)Item.FSDependedTag & NetFSConstants.NTFS_MFT_REF_MASK) == 5) return;
            // Chain holds the directories on the current path. A parent already in it marks a
            // cycle, and the item goes to the lost directory instead of recursing again.
            Chain.Add(Item);
            FSDirectoryItem Parent = FSBlock.DirectoryItemByFSDependedTag(Item.FSDependedParentTag);

            // A parent already present in the block is used directly.
            if (Parent != null)
            { FSBlock.AddItem(Item, Parent); return; }

            if (((ulong)Item.FSDependedParentTag & NetFSConstants.NTFS_MFT_REF_MASK) == 5)
            { FSBlock.AddItem(Item, FSBlock.RootDirectory); return; }

            FSDirectoryItem OuterParent;
            // This lookup uses the full parent reference, while the root test above compares only
            // the masked record number.
            if (__DirItemsByMFTRefs.TryGetValue((ulong)Item.FSDependedParentTag, out OuterParent) && !Chain.Contains(OuterParent))
            {
                // The missing ancestor is attached first, so the path exists before this item is
                // added under it.
                __RecursiveAddWithParents(FSBlock, OuterParent, Chain);
                FSBlock.AddItem(Item, OuterParent);
            }
            else
            { FSBlock.AddItem(Item, FSBlock.LostDirectory); }
        }

        /// <summary>
        /// Process NTFS indexes entries
        /// </summary>
        private void __ProcessIndexEntries(IEnumerable<NTFSIndexEntry> Entries)
        {
            foreach (NTFSIndexEntry entry in Entries)
            {
                // Each index key is parsed as a file-name attribute carrying the indexed record's
                // MFT reference, and alias names are ignored.
                NTFSFileNameAttr fna = new NTFSFileNameAttr(entry.Key, 0, entry.KeyLength, entry.IndexedFileMFTRef);
                if (fna.IsDirectory && !fna.IsAlias)
                {
                    __AddRelation(fna);
                }
                else if (!fna.IsDirectory && !fna.IsAlias)
                {
                    FSFileItem Item, FoundItem;
                    // The temporary item only serves as a lookup key; any size is written to the
                    // item found from the MFT phase.
                    __TmpUniqueFileItem.Item = Item = (FSFileItem)NTFSFileName2FSItem(fna);
                    if (__UnknownSizedFiles.TryGetValue(__TmpUniqueFileItem, out FoundItem))
                    {
                        if (FoundItem.SizeValue != fna.FileSize)
                        {
                            if (FoundItem.SizeValue == NetFSConstants.UNKNOWN_SIZE)
                            {
                                FoundItem.SizeValue = fna.FileSize;
                            }
                            else
                            {
                                // Only placeholders enter __UnknownSizedFiles, so a known size
                                // here came from an earlier index entry for the same name and
                                // parent. It is replaced only when this entry's modify or create
                                // time is not older.
                                if (fna.ModifyTime >= FoundItem.ModifyDate || fna.CreateTime >= FoundItem.CreateDate)
                                {
                                    FoundItem.SizeValue = fna.FileSize;
                                }
                            }
                        }
                    }
                    __TmpUniqueFileItem.Item = null;
                    // The probe item is never stored, and its finalizer is suppressed.
                    GC.SuppressFinalize(Item);
                }
            }
        }

        private void __ProcessMFTEntries(FSBlockBuilderParameters Params)
        {
            uint DriveFSStart = Params.FSBlock.PartitionInfo.StartingSector;
            // Bounds are inclusive: a partition starting at 2048 with 1000 sectors covers sectors
            // 2048 to 3047.
            uint DriveFSEnd = Params.FSBlock.PartitionInfo.StartingSector + Params.FSBlock.PartitionInfo.SectorCount - 1;

            uint TotalRecords = 0;

            uint ClusterSize = Params.FSBlock.DiskSpace.ClusterSize;

            SetupActionAndIncrement("Scanning MFT entries");

            Segment RecordData = new Segment(NetFSConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE);
            uint CurrentRecordNumber = 0;

            // This first pass only counts records in range, so that progress can be shown as a
            // percentage.
            foreach (FSStructure fss in Params.Context.EnumStructures(EStructureClass.NTFS))
            {
                if (fss.Sector >= DriveFSStart && fss.Sector <= DriveFSEnd)
                { TotalRecords++; }
            }

            foreach (FSStructure fss in Params.Context.EnumStructures(EStructureClass.NTFS))
            {
                // Stopping ends the scan between records, and _BuilderThreadProc checks IsStopping
                // after the phase.
                if (IsStopping) break;

                EnterPausableSection();
                try
                {
                    // A continue inside this try still runs LeavePausableSection in the finally
                    // block.
                    if (fss.Sector < DriveFSStart) continue;
                    if (fss.Sector > DriveFSEnd) continue;

                    NTFSFileEntry fe = null;
                    SetupPercent(100 * CurrentRecordNumber / TotalRecords);
                    CurrentRecordNumber++;

                    try
                    {
                        // Only structures recognised by MFTRecordValidator are parsed. A record
                        // that fails to read or parse is skipped, after the progress counter has
                        // already advanced.
                        if (fss.GetValidator(Params.Context) is MFTRecordValidator)
                        {
                            // Widening before the multiply keeps large offsets: sector 10,000,000
                            // × 512 is 5,120,000,000, beyond uint range.
                            ulong ByteAddress = (ulong)fss.Sector;
                            ByteAddress *= ClusterSize;
                            Params.Context.Space.ReadData(ByteAddress, RecordData.Size, RecordData);
                            fe = new NTFSFileEntry(RecordData, ClusterSize, true, NetFSConstants.NTFS_MFT_REF_UNKNOWN);
                            fe.Tag = fss.Sector;
                        }
                        else
                        { continue; }
                    }
                    catch
                    { continue; }

                    try
                    {
                        // Each record votes for a cluster size. Records that return
                        // CLUSTER_SIZE_UNKNOWN are not counted.
                        uint DeterminedClusterSize = fe.DetermineClusterSize();
                        if (DeterminedClusterSize != NetFSConstants.CLUSTER_SIZE_UNKNOWN)
                        {
                            uint Counter;
                            if (__ClusterSizeStatistics.TryGetValue(DeterminedClusterSize, out Counter))
                            {
                                __ClusterSizeStatistics[DeterminedClusterSize] = Counter + 1;
                            }
                            else
                            {
                                __ClusterSizeStatistics[DeterminedClusterSize] = 1;
                            }
                        }
                        // Directory records are deferred because their index blocks are read
                        // through FSBlock.ClusterSpace. _BuilderThreadProc initialises that space
                        // only after the cluster size is chosen.
                        if (fe.IsDirectoryEntry)
                        {
                            __SectorsOfMFTRecordsWithIndexBlocks.Add(fss.Sector);
                        }
                        else
                        {
                            __ProcessNTFSFileEntry(fe, (uint)fe.Tag);
                        }
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    LeavePausableSection();
                }
            }
        }

        private uint __DeterminePreferredClusterSize(FSBlockBuilderParameters Params)
        {
            uint PreferredClusterSize;
            // With no user choice, the default is 2048 below 2 GiB (2147483648 bytes) and
            // NTFS_DEFAULT_CLUSTER_SIZE otherwise, and the most-voted size overrides it. On a tie
            // the size reached first in dictionary order stays, since only a strictly larger count
            // replaces it.
            if (Params.UserManuallySelectedClusterSize == NetFSConstants.CLUSTER_SIZE_UNKNOWN)
            {
                if (Params.FSBlock.PartitionSpace.ClusterCount * Params.FSBlock.PartitionSpace.ClusterSize < 2147483648UL)
                    PreferredClusterSize = 2048;
                else
                    PreferredClusterSize = NetFSConstants.NTFS_DEFAULT_CLUSTER_SIZE;

                uint MaxFoundCount = 0;
                foreach (uint cs in __ClusterSizeStatistics.Keys)
                {
                    uint FoundCount = __ClusterSizeStatistics[cs];
                    if (FoundCount > MaxFoundCount)
                    {
                        PreferredClusterSize = cs;
                        MaxFoundCount = FoundCount;
                    }
                }
            }
            else
            {
                PreferredClusterSize = Params.UserManuallySelectedClusterSize;
            }

            // Converts cluster counts to bytes, so this must run only once: 10 clusters at 2048
            // bytes become 20480.
            foreach (FSFileItem fsi in __UnknownSizedAnonymousBlocks)
            {
                fsi.SizeValue = fsi.SizeValue * PreferredClusterSize;
            }

            return PreferredClusterSize;
        }

        private void __ProcessINDXBlocks(FSBlockBuilderParameters Params)
        {
            uint ClusterSize = Params.FSBlock.DiskSpace.ClusterSize;
            Segment RecordData = new Segment(NetFSConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE);

            SetupActionAndIncrement("Scanning index blocks");

            uint CounterOfProcessedIndexRecords = 0;

            foreach (uint MFTSector in __SectorsOfMFTRecordsWithIndexBlocks)
            {
                if (IsStopping) break;

                EnterPausableSection();
                try
                {
                    ulong ByteAddress = (ulong)MFTSector;
                    ByteAddress *= ClusterSize;
                    Params.Context.Space.ReadData(ByteAddress, RecordData.Size, RecordData);
                    NTFSFileEntry fe = new NTFSFileEntry(RecordData, ClusterSize, true, NetFSConstants.NTFS_MFT_REF_UNKNOWN);

                    // Used for index blocks only when no file-name index root in the record sets
                    // IndexBlockSize.
                    uint DefaultIndexBlockSize = NetFSConstants.NTFS_DEFAULT_CLUSTER_SIZE;

                    #region Process index root
                    foreach (NTFSIndexRootAttr attr in fe.EnumIndexRoots())
                    {
                        // Only indexes over file names are read. Their root entries are processed
                        // directly, and the root's IndexBlockSize sizes the allocation blocks.
                        if (attr.AttrTypes == ATTR_TYPES.AT_FILE_NAME)
                        {
                            __ProcessIndexEntries(attr.EnumEntries());
                            DefaultIndexBlockSize = attr.IndexBlockSize;
                        }
                    }
                    #endregion

                    #region Process index blocks
                    foreach (NTFSIndexBlockAttr attr in fe.EnumIndexBlocks())
                    {
                        // Reads through FSBlock.ClusterSpace, which must already be initialised
                        // with the preferred cluster size.
                        foreach (NTFSIndexBlock indx in attr.EnumIndexBlocks(Params.FSBlock.ClusterSpace, DefaultIndexBlockSize, ClusterSize))
                        {
                            __ProcessIndexEntries(indx.EnumEntries());
                        }
                    }
                    #endregion
                }
                catch
                {
                }
                // A record that fails anywhere is skipped, and the empty catch lets this call
                // still run.
                LeavePausableSection();

                // Progress is computed before the counter increments, so with 4 records the
                // reports are 0, 25, 50 and 75.
                SetupPercent((uint)(100.0 * CounterOfProcessedIndexRecords / __SectorsOfMFTRecordsWithIndexBlocks.Count));
                CounterOfProcessedIndexRecords++;
            }
        }

        private void __BuildDirectoryTree(FSBlockBuilderParameters Params)
        {
            SetupActionAndIncrement("Building directory tree");

            uint TotalDirectories = (uint)__MFTRefsByDirItem.Keys.Count;
            uint CurrentDirectory = 0;

            foreach (FSDirectoryItem DirItem in __MFTRefsByDirItem.Keys)
            {
                if (IsStopping) break;

                EnterPausableSection();
                try
                {
                    // Directories that already have a Parent are skipped, and the root record
                    // itself is never attached.
                    if (DirItem.Parent == null)
                    {
                        if (((ulong)DirItem.FSDependedTag & NetFSConstants.NTFS_MFT_REF_MASK) == 5)
                        {
                            continue;
                        }

                        if (((ulong)DirItem.FSDependedParentTag & NetFSConstants.NTFS_MFT_REF_MASK) == 5)
                        { Params.FSBlock.AddItem(DirItem, Params.FSBlock.RootDirectory); }
                        else
                        { __RecursiveAddWithParents(Params.FSBlock, DirItem, new HashSet<FSDirectoryItem>()); }
                    }
                }
                finally
                {
                    LeavePausableSection();
                }
                // TotalDirectories is at least 1 whenever this loop body runs, so the division
                // never sees zero.
                SetupPercent(CurrentDirectory * 100 / TotalDirectories);
                CurrentDirectory++;
            }
        }

        private void __BuildFileRelations(FSBlockBuilderParameters Params)
        {
            SetupActionAndIncrement("Building file relations");

            uint TotalFiles = (uint)__FileItems.Keys.Count;
            uint CurrentFile = 0;
            foreach (FSFileItem FileItem in __FileItems.Keys)
            {
                if (IsStopping) break;

                EnterPausableSection();
                try
                {
                    // A file goes under the root when the masked parent is record 5, and under a
                    // directory whose tag matches the full parent reference when one was added.
                    // Otherwise it goes under the lost directory.
                    ulong Parent = (ulong)(FileItem.FSDependedParentTag);
                    FSDirectoryItem ParentDirectory = Params.FSBlock.LostDirectory;
                    if ((Parent & NetFSConstants.NTFS_MFT_REF_MASK) == 5)
                    {
                        ParentDirectory = Params.FSBlock.RootDirectory;
                    }
                    else
                    {
                        FSDirectoryItem FoundParentDirectory = Params.FSBlock.DirectoryItemByFSDependedTag(Parent);
                        if (FoundParentDirectory != null)
                        {
                            ParentDirectory = FoundParentDirectory;
                        }
                    }

                    Params.FSBlock.AddItem(FileItem, ParentDirectory);

                    SetupPercent(CurrentFile * 100 / TotalFiles);
                    CurrentFile++;
                }
                finally
                {
                    LeavePausableSection();
                }
            }

            // Reports completion even when the loop stopped early.
            SetupPercent(100);
        }

        protected override void _BuilderThreadProc(FSBlockBuilderParameters Params)
        {
            // The phases must run in this order. The MFT scan feeds the cluster-size vote,
            // InitClusterSpace must come before index reading, and directories must exist before
            // files look up their parents. InitClusterSpace runs even when a stop was requested
            // during the MFT scan.
            __ProcessMFTEntries(Params);
            uint PreferredClusterSize = __DeterminePreferredClusterSize(Params);
            Params.FSBlock.InitClusterSpace(PreferredClusterSize);
            if (IsStopping) return;

            __ProcessINDXBlocks(Params);
            if (IsStopping) return;

            __BuildDirectoryTree(Params);
            if (IsStopping) return;

            __BuildFileRelations(Params);
            if (IsStopping) return;
        }

        /// <summary>
        /// The non-resident VCN range of an anonymous data fragment, stored in
        /// FSFileItem.RecoverInformation.
        /// </summary>
        public struct NTFSDataBulkInformation
        {
            public ulong HighestVCN;
            public ulong LowestVCN;
        }
    }
}
