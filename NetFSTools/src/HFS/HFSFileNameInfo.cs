/*
 * Adapts one HFS catalog record to the file-name and attribute interfaces. It copies the record's
 * fields once in the constructor, and every property afterwards returns those copies. HFS
 * timestamps are seconds since 1 January 1904, so each is added to that epoch; for example, 86400
 * becomes 2 January 1904 00:00.
 */
using System;
using Common;
using NetFSTools.HFS.DataStructures;

namespace NetFSTools.HFS
{
    public class HFSFileNameInfo : IFileNameInfo, IFileAttributes
    {
        // Extract offsets from BTreeNode.
        public HFSFileNameInfo(HFSCatalogRecord record)
        {
            if (record == null)
            {
                throw new ArgumentNullException("HFSFileNameInfo c-tor. HFSCatalogRecord is null.");
            }
            // DateTime(1904, 1, 1) has unspecified kind, so no time-zone conversion is applied to
            // the stored seconds.
            __AccessTime = new DateTime(1904, 1, 1).AddSeconds(record.AccessTime);
            __CreateTime = new DateTime(1904, 1, 1).AddSeconds(record.CreateTime);
            __ModifyTime = new DateTime(1904, 1, 1).AddSeconds(record.ModifyTime);
            __FileName = record.Name;
            // The descriptor is kept as an opaque object and handed back unchanged through the
            // Descriptor property.
            __Descriptor = record.Descriptor;
            __IsDirecory = record.IsDirectory;
            __ID = record.ID;
            __DataStream = record.DataStream;
            __FileSize = record.Size;
            __IsLink = record.IsLink;
        }

        #region IFileNameInfo interface implementation.
        public FileAttributes Attributes
        {
            get
            {
                // Only two values are produced: SymbolicLink for links and Archive for everything
                // else, directories included.
                if (__IsLink)
                {
                    return FileAttributes.SymbolicLink;
                }
                return FileAttributes.Archive;
            }
        }
        #endregion

        #region IFileAttributes interface implementation.
        public ulong FileSize
        {
            get
            {
                return __FileSize;
            }
        }

        public ExtentList DataStream
        {
            get
            {
                return __DataStream;
            }
        }

        public uint ID
        {
            get
            {
                return __ID;
            }
        }

        public object ParentDirectoryDescriptor
        {
            get
            {
                // A catalog record gives no parent descriptor here, so any read of this property
                // throws.
                throw new NotSupportedException();
            }
        }

        public object Descriptor
        {
            get
            {
                return __Descriptor;
            }
        }

        public DateTime AccessTime
        {
            get
            {
                return __AccessTime;
            }
        }

        public DateTime CreateTime
        {
            get
            {
                return __CreateTime;
            }
        }

        public string FileName
        {
            get
            {
                return __FileName;
            }
        }

        public bool IsAlias
        {
            get
            {
                // Always false, whatever the record holds.
                return false;
            }
        }

        public bool IsDirectory
        {
            get
            {
                return __IsDirecory;
            }
        }

        public DateTime ModifyTime
        {
            get
            {
                return __ModifyTime;
            }
        }
        #endregion

        private object __Descriptor;

        private DateTime __AccessTime;
        private DateTime __CreateTime;
        private DateTime __ModifyTime;

        private string __FileName;
        private bool __IsDirecory;

        private uint __ID;
        private ExtentList __DataStream;
        private ulong __FileSize;
        private bool __IsLink;
        
    }
}
