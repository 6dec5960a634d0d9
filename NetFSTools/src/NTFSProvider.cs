using System;
using System.Collections.Generic;
using System.Linq;
using Common;

namespace NetFSTools
{
    /// <summary>
    /// This class provides capabilities for reading and writing NTFS.
    /// </summary>
    public class NTFSProvider : FSProvider
    {
        public NTFSProvider()
        {
        }

        /// <summary>
        /// Reads file entry of the desired file:
        /// </summary>
        /// <param name="Item">File item</param>
        /// <param name="Blk">File system block</param>
        /// <returns>NTFS file entry
        /// </returns>
        private NTFSFileEntry ReadEntryFor(FSFileItem Item, FileSystemBlock Blk)
        {
            // FSDependedTag is taken as the cluster where the file's MFT entry starts. The same
            // number is kept as the returned entry's Tag.
            uint entryCluster = (uint)Item.FSDependedTag;
            uint clusterSize = Blk.DiskSpace.ClusterSize;
            // This is the number of clusters one MFT entry spans. A cluster larger than the entry
            // size makes the division 0, so one whole cluster is read instead.
            uint nsectorsPerEntry = NetFSConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE / clusterSize;
            uint entrySize = NetFSConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE;

            if (nsectorsPerEntry == 0)
            {
                entrySize = clusterSize;
                nsectorsPerEntry = 1;
            }

            Segment entryData = new Segment(entrySize);
            Blk.DiskSpace.ReadClusters(entryCluster, nsectorsPerEntry, entryData);
            return new NTFSFileEntry(entryData, clusterSize, false, NetFSConstants.NTFS_MFT_REF_UNKNOWN) { Tag = entryCluster };
        }

        /// <summary>
        /// Returns data transport for the file
        /// </summary>
        /// <param name="E">Entry</param>
        /// <param name="Item">File item</param>
        /// <param name="Blk">File system block</param>
        /// <returns>Data attribute, if found.</returns>
        private NTFSTransport GetDataAttr(NTFSFileEntry E, FSFileItem Item, FileSystemBlock Blk)
        {
            // Callers treat a null result as meaning this entry holds no data attribute for the
            // stream.
            return E.DataAttrForName(Item.StreamName);
        }

        /// <summary>
        /// Returns file extent mapping for the desired file. If the file is a resident file, returns null.
        /// </summary>
        /// <param name="Item">File to read mapping from.</param>
        /// <returns>File's ExtentList.</returns>
        public ExtentList GetFileMapping(FSFileItem Item, FileSystemBlock FSBlock)
        {
            NTFSFileEntry entry = ReadEntryFor(Item, FSBlock);

            NTFSTransport DataAttr = GetDataAttr(entry, Item, FSBlock);
            // Resident data and a missing data attribute both give null.
            if (DataAttr is NTFSNonResidentTransport)
                return (DataAttr as NTFSNonResidentTransport).Extents;

            return null;
        }

        /// <summary>
        /// True only when the list starts at VCN 0, reaches DataSize, and is a single fragment.
        /// Example: with 4096-byte clusters and HighestVCN 2, 3 * 4096 = 12288 covers a 12000-byte
        /// file.
        /// </summary>
        private bool IsExtentListFull(ExtentList E, uint ClusterSize, UInt64 DataSize)
        {
            if (E.LowestVCN == 0 && (E.HighestVCN + 1) * ClusterSize >= DataSize)
                if (E.FragmentCount == 1)
                    return true;

            return false;
        }

        /// <summary>
        /// Yields the LowestVCN of every $DATA attribute-list entry with the item's stream name, in
        /// list order. The caller sorts them.
        /// </summary>
        private IEnumerable<ulong> __EnumLowestVCNs(NTFSFileEntry E, FileSystemBlock FSBlk, FSFileItem Item)
        {
            //build all extents
            NTFSFile file = new NTFSFile();
            file.InitializeWithEntry(E, FSBlk.ClusterSpace, true);

            foreach (NTFSAttrListAttr attrList in file.EnumAttrLists())
                foreach (NTFSAttrListEntry attr in attrList)
                    if (attr.Type == ATTR_TYPES.AT_DATA && attr.Name == Item.StreamName)
                        yield return attr.LowestVCN;
        }

        /// <summary>
        /// Completes BaseExtentList from recovered data-bulk items, one bulk per missing VCN run.
        /// If several bulks fit one run, the whole file is rebuilt from the MFT in Context instead.
        /// Any gap throws.
        /// </summary>
        private ExtentList __BuildBaseExtentList(List<FSFileItem> DataBulks, FileSystemBlock FSBlk, FSFileItem Item, ExtentList BaseExtentList, NTFSFileEntry RelatedEntry, NTFSProvider.NTFSRecoverContext Context)
        {
            if (IsExtentListFull(BaseExtentList, FSBlk.ClusterSpace.ClusterSize, Item.SizeValue))
                return BaseExtentList;

            // The size is needed below to locate the file's last cluster. A list that already
            // covers the file was returned above.
            if (Item.SizeValue == NetFSConstants.UNKNOWN_SIZE)
                throw new Exception("File " + Item.Name + " cannot be automatually-recovered: size for this file not detected");

            // This rounds up to whole clusters. 10000 bytes with 4096-byte clusters gives 2 + 1 =
            // 3, so the last VCN is 2.
            UInt64 clusterCount = (Item.SizeValue) / FSBlk.ClusterSpace.ClusterSize;
            if ((Item.SizeValue) % FSBlk.ClusterSpace.ClusterSize != 0)
                clusterCount++;

            List<UInt64> lowestVCNs = new List<ulong>();

            foreach (ulong lowestVCN in __EnumLowestVCNs(RelatedEntry, FSBlk, Item))
                lowestVCNs.Add(lowestVCN);

            // Sorted order lets lowestVCNs[i + 1] - 1 stand for the highest VCN of run i.
            lowestVCNs.Sort();

            Dictionary<UInt64, List<FSFileItem>> fileBulks = new Dictionary<ulong, List<FSFileItem>>();

            bool UnresolvedCollisionsExist = false;

            //now for all vcns in lowestVCNs write the following cluster numbers:
            for (int i = 0; i < lowestVCNs.Count; i++)
            {
                UInt64 vcn = lowestVCNs[i];
                //if the BaseExtentList doesn't have an extent for that vcn, it needs to be recovered (not yet made):
                if (BaseExtentList.MappingIndexFor(vcn) < 0)
                {
                    List<FSFileItem> extendItems = new List<FSFileItem>();
                    // The key is registered even when no bulk matches. An empty list then aborts
                    // the recovery below.
                    fileBulks[vcn] = extendItems;

                    foreach (FSFileItem blk in DataBulks)
                    {
                        NTFSBlockBuilder.NTFSDataBulkInformation info = (NTFSBlockBuilder.NTFSDataBulkInformation)blk.RecoverInformation;

                        //List of extents which cover current lowestVCN
                        if (info.LowestVCN == vcn)
                        {
                            if (i < lowestVCNs.Count - 1)
                            {
                                // A middle run must end just before the next run starts. With runs
                                // at 0 and 16, a bulk must have HighestVCN 15.
                                if (info.HighestVCN == lowestVCNs[i + 1] - 1)
                                    extendItems.Add(blk);
                            }
                            else //i == count - 1
                            {
                                // The last run must end at the file's last cluster, clusterCount -
                                // 1.
                                if (i == lowestVCNs.Count - 1 && info.HighestVCN != clusterCount - 1)
                                    continue;
                                extendItems.Add(blk);
                            }
                        }
                    }

                    // A single uncovered run aborts the whole file.
                    if (extendItems.Count == 0)
                        throw new Exception("File cannot be completelly recovered: cannot find some file blocks");

                    //if an extent has no fragments, it cannot be completelly recovered

                    if (extendItems.Count > 1)
                        UnresolvedCollisionsExist = true; //if some collisions are unresolved - we have to load the system structures.
                }
            }

            #region building ExtentList for only one fragment per vcn

            // Every missing run here has exactly one candidate bulk.
            if (!UnresolvedCollisionsExist)
            {
                //No unresolved collisions, all vnc are covered uniqually here.
                foreach (ulong vcn in fileBulks.Keys)
                {
                    List<FSFileItem> items = fileBulks[vcn];
                    if (items.Count == 1)
                    {
                        // Each bulk's own MFT entry supplies the extents appended to
                        // BaseExtentList.
                        NTFSFileEntry entry = ReadEntryFor(items[0], FSBlk);

                        NTFSTransport tr = GetDataAttr(entry, items[0], FSBlk);
                        if (tr is NTFSNonResidentTransport)
                            BaseExtentList.Extend((tr as NTFSNonResidentTransport).Extents);
                        else
                            throw new Exception("Cannot recover file: data attribute read error #1"); //Data attribute is null for the bulk data file
                    }
                }
                return BaseExtentList;
            }
            #endregion

            #region unresolved collisions handling

            //If there exist unresolved collisions
            //then MFTContext cannot be null:
            NTFSFile MFTFile;
            // MFTTable is null when PrepareRecoverContext could not read the boot sector.
            // Collisions cannot be settled without it.
            if (Context.MFTTable != null)
            {
                MFTFile = new NTFSFile();

                bool loadSparseEntries = false;

                //first of all, rebuild MFTTable to the MFT of the ReferredEntry
                if (!RelatedEntry.IsBaseEntry)
                {
                    // An extension record is not used directly. The file is rebuilt from the base
                    // record it refers to.
                    NTFSFileEntry baseEntry = Context.MFTTable.ReadMFTEntry(RelatedEntry.BaseMFTRef);
                    MFTFile.InitializeWithEntry(baseEntry, FSBlk.ClusterSpace, loadSparseEntries);
                }
                else
                    MFTFile.InitializeWithEntry(RelatedEntry, FSBlk.ClusterSpace, loadSparseEntries);

                // This loads every further record the file refers to. It skips unknown references,
                // records already loaded, and base records.
                foreach (ulong entryId in MFTFile.MFTRefs)
                    if (entryId != NetFSConstants.NTFS_MFT_REF_UNKNOWN && !(MFTFile.Entries.ContainsKey(entryId)))
                    {
                        NTFSFileEntry fileEntry = Context.MFTTable.ReadMFTEntry(entryId);
                        if (!fileEntry.IsBaseEntry)
                            MFTFile.InitializeWithEntry(fileEntry, FSBlk.ClusterSpace, loadSparseEntries);
                    }

                // This descriptor is built from all the records loaded above, not from the bulks.
                var descriptor = MFTFile.DataDescriptorForName(Item.StreamName);
                
                //if the descriptor is small, it is essentially the same one as 
                //the one we alreay got. The descriptor should be big:
                if (descriptor is NTFSBigDataStreamDescriptor)
                {
                    ExtentList MFTExtentList = (descriptor as NTFSBigDataStreamDescriptor).ExtentList;

                    // The MFT-built list is accepted only if it covers the whole file as one
                    // fragment.
                    if (IsExtentListFull(MFTExtentList, FSBlk.ClusterSpace.ClusterSize, Item.SizeValue))
                        return MFTExtentList;
                    else
                        throw new Exception("File " + Item.Name + " cannot be automatually-recovered: not enough system data");
                }
                else
                    throw new Exception("File "+Item.Name+" cannot be automatually-recovered: internal error");
                
            }
            else
                throw new Exception("File " + Item.Name + " cannot be automatually-recovered: not enough data descriptors");
            #endregion
        }

        /// <summary>
        /// Returns file space for the desired file
        /// </summary>
        /// <param name="Item">File to obtain space for.</param>
        /// <returns>Space in which the file is placed.</returns>
        public ILinearSpace GetFileSpace(FSFileItem Item, FileSystemBlock FSBlock, object RecoverContext)
        {
            // RecoverContext must be the object PrepareRecoverContext returned; any other type
            // fails this cast.
            NTFSProvider.NTFSRecoverContext context = ((NTFSProvider.NTFSRecoverContext)RecoverContext);
            List<FSFileItem> DataBulks = context.DataBulks;
            NTFSFileEntry entry = ReadEntryFor(Item, FSBlock);
            NTFSTransport DataAttr = GetDataAttr(entry, Item, FSBlock);
            // An extension record may lack the data attribute. In that case its base record is
            // searched, which is possible only when the MFT could be read.
            if (DataAttr == null && !entry.IsBaseEntry && context.MFTTable != null)
            {
                entry = context.MFTTable.ReadMFTEntry(entry.BaseMFTRef);
                DataAttr = GetDataAttr(entry, Item, FSBlock);
            }

            ExtentList extl;

            if (DataAttr is NTFSResidentTransport)
            {
                NTFSResidentTransport trp = DataAttr as NTFSResidentTransport;
                // Resident data lies inside the entry itself: ValueLength bytes starting at the
                // attribute's offset plus ValueOffset.
                return new Segment(trp.Segment, trp.Offset + trp.ValueOffset, trp.ValueLength);
            }

            // A data-bulk item maps only its own VCN range, not the whole file.
            if (Item.RecoverInformation is NTFSBlockBuilder.NTFSDataBulkInformation)
            {
                NTFSNonResidentTransport trp = DataAttr as NTFSNonResidentTransport;
                if (trp == null)
                    throw new Exception("Internal error: RecoverInformation conflicts with data description attribute.");

                extl = trp.Extents;
                NTFSCompressedSpace clSpace = new NTFSCompressedSpace(FSBlock.ClusterSpace, extl, NetFSConstants.NTFS_DEFAULT_COMPRESSION_UNIT);
                // This limits the space to the bulk's VCNs. LowestVCN 16 and HighestVCN 31 give 16
                // clusters starting at VCN 16.
                BoundedClusterSpace boundedSpace = new BoundedClusterSpace(clSpace, extl.LowestVCN, extl.HighestVCN - extl.LowestVCN + 1);
                
                return new ClusterLinearizer(boundedSpace, Item.SizeValue);
            }

            // With no data attribute, every run must come from data bulks, starting from an empty
            // list.
            if (DataAttr != null)
                extl = (DataAttr as NTFSNonResidentTransport).Extents;
            else
                extl = new ExtentList();

            extl = __BuildBaseExtentList(DataBulks, FSBlock, Item, extl, entry, context);

            NTFSCompressedSpace fileSpace = new NTFSCompressedSpace(FSBlock.ClusterSpace, extl, NetFSConstants.NTFS_DEFAULT_COMPRESSION_UNIT);
            return new ClusterLinearizer(fileSpace, Item.SizeValue);
        }

        /// <summary>
        /// Determines if file US'es non-resident for its data.
        /// </summary>
        /// <param name="Item">File to check.</param>
        /// <returns>True if file has non-resident data,
        /// false otherwise.
        /// </returns>
        public bool HasFileMapping(FSFileItem Item, FileSystemBlock FSBlock)
        {
            NTFSTransport DataAttr = GetDataAttr(ReadEntryFor(Item, FSBlock), Item, FSBlock);
            if (DataAttr is NTFSNonResidentTransport)
                return true;
            return false;
        }

        /// <summary>
        /// Prepares context in whick FSProvider works whilst recoveringthe file.
        /// </summary>
        /// <param name="FSBlk">FileSystemBlock, in which file is located.</param>
        /// <param name="FilesToRecover">Files which will be recovered by this FSProvider.</param>
        /// <returns>RecoverContext object</returns>
        public object PrepareRecoverContext(FileSystemBlock FSBlk, IEnumerable<FSFileItem> FilesToRecover)
        {
            // MFTTable stays null if any step below throws; the exception is swallowed and the
            // context is still returned.
            NTFSProvider.NTFSRecoverContext context = new NTFSProvider.NTFSRecoverContext();
            context.DataBulks = new List<FSFileItem>();
            context.MFTTable = null;

            // Data bulks are collected from every item in the block, not only from FilesToRecover.
            foreach (FSFileItem item in FSBlk.EnumFileItems())
                if (item.RecoverInformation is NTFSBlockBuilder.NTFSDataBulkInformation)
                    context.DataBulks.Add(item);

            try
            {
                Segment sect = new Segment(FSBlk.DiskSpace.ClusterSize);
                FSBlk.PartitionSpace.ReadClusters(0, 1, sect);
                // Only the first 512 bytes are handed to the boot sector parser.
                if (sect.Size > 512)
                    sect = new Segment(sect, 0, 512);

                NTFSBootSector BootSector;
                BootSector = null;

                try
                {
                    BootSector = new NTFSBootSector(sect);
                }
                catch
                {
                    // If sector 0 does not parse, the sector at StartingSector + SectorCount is
                    // read from DiskSpace and parsed instead.
                    FSBlk.DiskSpace.ReadClusters(FSBlk.PartitionInfo.StartingSector + FSBlk.PartitionInfo.SectorCount, 1, sect);
                    BootSector = new NTFSBootSector(sect);
                }

                // A boot sector cluster size that differs from the block's leaves MFTTable null.
                if (BootSector.ClusterSize != FSBlk.ClusterSpace.ClusterSize)
                    throw new Exception("Cluster sizes mismatch: boot_sector=" + BootSector.ClusterSize + " preferred CS=" + FSBlk.ClusterSpace.ClusterSize);

                context.MFTTable = new NTFSMFT(FSBlk.ClusterSpace, NetFSConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE, BootSector.MFTlcn, BootSector.MFTMirrLcn, FSBlk.DiskSpace.ClusterSize, false);
            }
            catch (Exception)
            {
            }
            return context;
        }

        /// <summary>
        /// This is passed around boxed as object. Copies share the same DataBulks list.
        /// </summary>
        internal struct NTFSRecoverContext
        {
            public List<FSFileItem> DataBulks;
            public NTFSMFT MFTTable;
        }
    }
}
