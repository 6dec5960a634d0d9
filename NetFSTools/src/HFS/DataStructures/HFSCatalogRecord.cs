/*
 * Turns native HFS or HFS+ catalog structures, passed in as plain objects, into one
 * HFSCatalogRecord by reading their fields by name through reflection, so the same code serves
 * both on-disk formats. ParseFolder builds a directory entry with an empty extent list. The
 * shorter ParseFile builds a file entry with no extent list. The longer ParseFile maps the data
 * fork's inline extents and, when they cover less than the logical size, appends the rest from the
 * extents overflow B-tree. The format is chosen from the declared type of the record's dataFork
 * field, and times are kept as the record's raw 32-bit values.
 */
using System;

using NetFSTools.HFS.DataStructures.Native;
using NetFSTools.HFS.Utils;

namespace NetFSTools.HFS.DataStructures
{
    public class HFSCatalogRecord
    {
        /// <summary>
        /// The native descriptor the record was parsed from, kept so callers can read fields this
        /// class does not copy.
        /// </summary>
        private Object __Descriptor;
        private Boolean __IsDirectory;
        private UInt32 __AccessTime;
        private UInt32 __CreateTime;
        private UInt32 __ModifyTime;
        private String __Name;
        private UInt32 __ID;
        private ExtentList __DataStream;
        private UInt64 __Size;
        private Boolean __IsLink;

        /// <summary>
        /// File constructor; dataStream is null when the caller did not ask for an extent mapping.
        /// </summary>
        private HFSCatalogRecord(Object descriptor, UInt32 accessTime, UInt32 createTime, UInt32 modifyTime, String name,
                                 UInt32 id, ExtentList dataStream, UInt64 size, Boolean isLink)
        {
            __Descriptor = descriptor;
            __IsDirectory = false;
            __AccessTime = accessTime;
            __CreateTime = createTime;
            __ModifyTime = modifyTime;
            __Name = name;
            __ID = id;
            __DataStream = dataStream;
            __Size = size;
            __IsLink = isLink;
        }

        /// <summary>
        /// Directory constructor: a folder gets an empty, non-null extent list and size 0, and
        /// __IsLink keeps its default of false.
        /// </summary>
        private HFSCatalogRecord(Object descriptor, UInt32 accessTime, UInt32 createTime, UInt32 modifyTime, String name, UInt32 id)
        {
            __Descriptor = descriptor;
            __IsDirectory = true;
            __AccessTime = accessTime;
            __CreateTime = createTime;
            __ModifyTime = modifyTime;
            __Name = name;
            __ID = id;
            __DataStream = new ExtentList();
            __Size = 0;
        }

        public static HFSCatalogRecord ParseFolder(Object record, Object descriptor)
        {
            if (record == null) throw new ArgumentNullException("HFSCatalogRecord.ParseFolder method. Record is null.");
            if (descriptor == null) throw new ArgumentNullException("HFSCatalogRecord.ParseFolder method. Descriptor is null.");

            // Fields are looked up by name with GetField, which finds only public fields, so a
            // record type lacking accessDate, createDate, contentModDate or ID makes GetField
            // return null and this line throw NullReferenceException.
            UInt32 accessTime = Convert.ToUInt32(record.GetType().GetField("accessDate").GetValue(record));
            UInt32 createTime = Convert.ToUInt32(record.GetType().GetField("createDate").GetValue(record));
            UInt32 modifyTime = Convert.ToUInt32(record.GetType().GetField("contentModDate").GetValue(record));
            // The descriptor's nodeName is converted to text and passed through
            // TrimIllegalCharacters.Trim before it becomes Name.
            String name = TrimIllegalCharacters.Trim(descriptor.GetType().GetField("nodeName").GetValue(descriptor).ToString());
            UInt32 id = Convert.ToUInt32(record.GetType().GetField("ID").GetValue(record));

            return new HFSCatalogRecord(descriptor, accessTime, createTime, modifyTime, name, id);
        }

        /// <summary>
        /// Lighter variant: it yields the name, times, ID and data-fork size but leaves DataStream
        /// null, so callers that need block locations must use the overload that takes the overflow
        /// tree.
        /// </summary>
        public static HFSCatalogRecord ParseFile(Object record, Object descriptor)
        {
            if (record == null) throw new ArgumentNullException("HFSCatalogRecord.ParseFile method. Record is null.");
            if (descriptor == null) throw new ArgumentNullException("HFSCatalogRecord.ParseFile method. Descriptor is null.");

            UInt32 accessTime = Convert.ToUInt32(record.GetType().GetField("accessDate").GetValue(record));
            UInt32 createTime = Convert.ToUInt32(record.GetType().GetField("createDate").GetValue(record));
            UInt32 modifyTime = Convert.ToUInt32(record.GetType().GetField("contentModDate").GetValue(record));
            String name = TrimIllegalCharacters.Trim(descriptor.GetType().GetField("nodeName").GetValue(descriptor).ToString());
            UInt32 id = Convert.ToUInt32(record.GetType().GetField("ID").GetValue(record));

            Boolean isLink = false;
            UInt64 size = 0;

            // A dataFork of type HFSPlusForkData marks an HFS+ record; any other type is handled
            // as classic HFS, which keeps the size in a separate dataForkLogicalEOF field.
            if (record.GetType().GetField("dataFork").FieldType == typeof(HFSPlusForkData))
            {
                // 0xA000 is the POSIX symbolic-link file type in the BSD mode bits, so the file is
                // flagged as a link when both of those bits are set.
                isLink = (((HFSPlusBSDInfo)record.GetType().GetField("permissions").GetValue(record)).fileMode & 0xA000) == 0xA000;
                HFSPlusForkData plusDataFork = ((HFSPlusForkData)record.GetType().GetField("dataFork").GetValue(record));
                size = plusDataFork.logicalSize;
                return new HFSCatalogRecord(descriptor, accessTime, createTime, modifyTime, name, id, null, plusDataFork.logicalSize, isLink);
            }

            // On classic HFS no link detection is done, so isLink stays false.
            size = Convert.ToUInt64(record.GetType().GetField("dataForkLogicalEOF").GetValue(record));

            return new HFSCatalogRecord(descriptor, accessTime, createTime, modifyTime, name, id, null, size, isLink);
        }

        /// <summary>
        /// blockSize is the allocation block size in bytes; it is used only to judge whether the
        /// inline extents cover the whole data fork.
        /// </summary>
        public static HFSCatalogRecord ParseFile(Object record, Object descriptor, UInt32 blockSize, HFSExtentOverflowBTree extentsOverflow)
        {
            if (record == null) throw new ArgumentNullException("HFSCatalogRecord.ParseFile method. Record is null.");
            if (descriptor == null) throw new ArgumentNullException("HFSCatalogRecord.ParseFile method. Descriptor is null.");
            if (extentsOverflow == null) throw new ArgumentNullException("HFSCatalogRecord.ParseFile method. HFSExtentOverflowBTree is null.");

            UInt32 accessTime = Convert.ToUInt32(record.GetType().GetField("accessDate").GetValue(record));
            UInt32 createTime = Convert.ToUInt32(record.GetType().GetField("createDate").GetValue(record));
            UInt32 modifyTime = Convert.ToUInt32(record.GetType().GetField("contentModDate").GetValue(record));
            String name = TrimIllegalCharacters.Trim(descriptor.GetType().GetField("nodeName").GetValue(descriptor).ToString());
            UInt32 id = Convert.ToUInt32(record.GetType().GetField("ID").GetValue(record));

            Boolean isLink = false;
            ExtentList dataStream = new ExtentList();
            UInt64 size = 0;

            if (record.GetType().GetField("dataFork").FieldType == typeof(HFSPlusForkData))
            {
                isLink = (((HFSPlusBSDInfo)record.GetType().GetField("permissions").GetValue(record)).fileMode & 0xA000) == 0xA000;
                HFSPlusForkData plusDataFork = (HFSPlusForkData)record.GetType().GetField("dataFork").GetValue(record);
                size = plusDataFork.logicalSize;
                // The first all-zero descriptor ends the list. The first extent maps logical block
                // 0, and each later one starts at the VCN after the list's current HighestVCN,
                // which places the extents end to end.
                foreach (HFSPlusExtentDescriptor desc in plusDataFork.extents)
                {
                    if (desc.blockCount == 0 && desc.startBlock == 0) break;
                    dataStream.AddMapping(dataStream.Count == 0 ? 0 : dataStream.HighestVCN + 1, desc.startBlock, desc.blockCount);
                }
                // Example: with blockSize 4096 and a MappingLength of 7, the inline extents cover
                // 28672 bytes. A logical size of 40000 is larger, so the remaining extents are
                // fetched by file ID from the overflow tree and appended.
                if (dataStream.MappingLength * blockSize < size) dataStream.Extend(extentsOverflow.GetAdditionalDataStream(id));

                return new HFSCatalogRecord(descriptor, accessTime, createTime, modifyTime, name, id, dataStream, size, isLink);
            }

            // Classic HFS path: the same walk runs over HFSExtentDescriptor entries, with the size
            // taken from dataForkLogicalEOF.
            HFSExtentRecord dataExtents = (HFSExtentRecord)record.GetType().GetField("dataFork").GetValue(record);
            size = Convert.ToUInt64(record.GetType().GetField("dataForkLogicalEOF").GetValue(record));
            foreach (HFSExtentDescriptor desc in dataExtents.extents)
            {
                if (desc.blockCount == 0 && desc.startBlock == 0) break;
                dataStream.AddMapping(dataStream.Count == 0 ? 0 : dataStream.HighestVCN + 1, desc.startBlock, desc.blockCount);
            }
            if (dataStream.MappingLength * blockSize < size) dataStream.Extend(extentsOverflow.GetAdditionalDataStream(id));

            return new HFSCatalogRecord(descriptor, accessTime, createTime, modifyTime, name, id, dataStream, size, isLink);
        }

        public Object Descriptor
        {
            get
            {
                return __Descriptor;
            }
        }

        public Boolean IsDirectory
        {
            get
            {
                return __IsDirectory;
            }
        }

        public UInt32 AccessTime
        {
            get
            {
                return __AccessTime;
            }
        }

        public UInt32 CreateTime
        {
            get
            {
                return __CreateTime;
            }
        }

        public UInt32 ModifyTime
        {
            get
            {
                return __ModifyTime;
            }
        }

        public String Name
        {
            get
            {
                return __Name;
            }
        }

        public UInt32 ID
        {
            get
            {
                return __ID;
            }
        }

        public ExtentList DataStream
        {
            get
            {
                return __DataStream;
            }
        }

        public UInt64 Size
        {
            get
            {
                return __Size;
            }
        }

        public Boolean IsLink
        {
            get
            {
                return __IsLink;
            }
        }
    }
}
