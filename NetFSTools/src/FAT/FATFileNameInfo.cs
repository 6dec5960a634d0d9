/*
 * Turns one 32-byte FAT directory entry into names, attributes, times, size and a descriptor,
 * exposed through IFileNameInfo and IFileAttributes. The entry is read from a directory's cluster
 * space at a byte offset. The constructor loads the cluster holding that offset and gathers any
 * long-name entries that come before the short entry, possibly crossing into the next cluster. It
 * then marshals the short entry and derives the display name, deleted state, timestamps and first
 * cluster from it. All parsing happens in the constructor, and UsedOffset tells a caller how many
 * bytes of entries were consumed so it can step to the next one.
 */
using System;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools.FAT
{
    /// <summary>
    /// FileNameInfo for FAT
    /// </summary>
    public class FATFileNameInfo : IFileNameInfo, IFileAttributes
    {
        #region Private variables

        private FATDescriptor __Descriptor;
        private string __FileName;
        private string __LongFileName;
        private DateTime __AccessTime;
        private DateTime __CreateTime;
        private DateTime __ModifyTime;
        private FATFileAttibutes __FATAttributes;
        private bool __IsDeleted;
        /// <summary>
        /// Bytes of directory entries consumed by this object: 32 for each long-name entry plus 32
        /// for the short entry.
        /// </summary>
        private ulong __UsedOffset;
        private ulong __FileSize;
        private FATDirectoryEntry __DirectoryEntry;
        /// <summary>
        /// Cluster index within __DirectoryInfoSpace of the segment currently loaded; ReadLongName
        /// increments it when a long-name run crosses a cluster boundary.
        /// </summary>
        private ulong __LogicalClusterNumber;
        private IClusterSpace __DirectoryInfoSpace;

        #endregion Variables

        #region cTors

        /// <summary>
        /// cTor
        /// </summary>
        public FATFileNameInfo(uint dirInfoClusterNumber, IClusterSpace dirInfoSpace, ulong offset, bool parentDirectoryIsDeleted)
        {
            if (dirInfoSpace == null)
                throw new ArgumentNullException("FATFileNameInfo.IClusterSpace");

            __LongFileName = "";
            __IsDeleted = false;
            __DirectoryInfoSpace = dirInfoSpace;

            // The field starts at zero, so this sets it to the cluster that contains offset; e.g.
            // with 4096-byte clusters, offset 4160 gives cluster 1 and a localOffset of 64.
            __LogicalClusterNumber += offset / dirInfoSpace.ClusterSize;

            Segment segment = new Segment(dirInfoSpace.ClusterSize);
            ulong localOffset = offset % dirInfoSpace.ClusterSize;
            __DirectoryInfoSpace.ReadClusters(__LogicalClusterNumber, 1, segment);

            // The all-0xFF check on the first entry of the loaded cluster runs only when the
            // parent cluster number is UInt32.MaxValue. On a match IsFilesystemCorrupted has
            // already filled every field, so the rest is skipped.
            if (dirInfoClusterNumber == UInt32.MaxValue &&
                this.IsFilesystemCorrupted(segment))
            {
                return;
            }

            // Byte 11 of an entry is its attribute byte. A LongName value means long-name entries
            // come first, and ReadLongName returns the offset of the short entry that follows
            // them, which may lie in a newly loaded cluster.
            if ((FATFileAttibutes)Marshal.ReadByte(segment.Data, (int)localOffset + 11) == FATFileAttibutes.LongName)
                localOffset = ReadLongName(localOffset, segment);

            // The short entry is marshaled straight from the segment buffer at the local offset,
            // which ReadLongName may have moved.
            IntPtr ptr = (IntPtr)((long)segment.Data + (long)localOffset);
            __DirectoryEntry = (FATDirectoryEntry)Marshal.PtrToStructure(ptr, typeof(FATDirectoryEntry));
            localOffset += 32;
            __UsedOffset += 32;
            __FileName = new string(__DirectoryEntry.DIR_Name);
            __FATAttributes = (FATFileAttibutes)(__DirectoryEntry.DIR_Attr);

            // A first name byte of 0x00 ends the directory. The constructor returns with only the
            // name, attributes, any long name and UsedOffset set, leaving times, size and
            // descriptor at their defaults.
            if (Marshal.ReadByte(segment.Data, (int)localOffset - 32) == 0x00)
                return;

            // IsDeleted must be set before ParseLongName runs, because ParseLongName replaces the
            // first character of a deleted name with '?'.
            if (Marshal.ReadByte(segment.Data, (int)localOffset - 32) == 0xE5)
                __IsDeleted = true;
            else if (Marshal.ReadByte(segment.Data, (int)localOffset - 32) == 0x05) // a live name whose first byte is 0xE5
                __FileName = (Char)0xE5 + __FileName.Substring(1);

            // The short name is formatted into __LongFileName only when no long-name entries
            // supplied one.
            if (string.IsNullOrEmpty(__LongFileName))
                this.ParseLongName();

            // This covers the first entry of a directory's first cluster when its name is not '.'
            // and the parent cluster number is not UInt32.MaxValue. In that case a deleted parent
            // makes the entry unparseable.
            if (__LogicalClusterNumber == 0 && (offset == 0x00 || offset == 32 * 0) &&
                __LongFileName !=  "." &&
                dirInfoClusterNumber != uint.MaxValue)
            {
                if (parentDirectoryIsDeleted)
                    throw new FATParseDirectoryInfoException("Directory entry cannot be parsed. It seems that there is a deleted entry.");
            }

            this.ParseCreateTime();
            this.ParseModifyTime();
            this.ParseAccessTime();
            __FileSize = __DirectoryEntry.DIR_FileSize;
            // The first cluster is stored as high and low 16-bit halves; e.g. HI 1 and LO 2 give 1
            // * 65536 + 2 = 65538.
            __Descriptor.ClusterNumber = __DirectoryEntry.DIR_FstClusHI;
            __Descriptor.ClusterNumber *= 65536;
            __Descriptor.ClusterNumber += __DirectoryEntry.DIR_FstClusLO;
            __Descriptor.ParentDirectoryClusterNumber = dirInfoClusterNumber;
            // This records the caller's offset, which points at the first long-name entry when
            // there is one, not at the short entry.
            __Descriptor.DirectoryEntryOffset = (uint)offset;
            __Descriptor.FileNameInfo = this;
        }

        #endregion cTors

        #region Properties

        /// <summary>
        /// Gets File size
        /// </summary>
        public ulong FileSize { get { return __FileSize; } }

        /// <summary>
        /// Gets IsDeleted attribute
        /// </summary>
        public bool IsDeleted { get { return __IsDeleted; } }

        /// <summary>
        /// Gets FAT attribute
        /// </summary>
        public FATFileAttibutes FATAttributes { get { return __FATAttributes; } }

        /// <summary>
        /// Gets LongFileName
        /// </summary>
        public string LongFileName { get { return __LongFileName; } }

        /// <summary>
        /// Gets UsedOffset
        /// </summary>
        public ulong UsedOffset { get { return __UsedOffset; } }

        #endregion Properties

        #region private methods

        /// <summary>
        /// Check if the first directory entry is filled with 0xFF values.
        /// Corrupted filesystem can be simulated with such values
        /// </summary>
        /// <param name="segment">Data being checked for corrupted filesystem</param>
        /// <returns>If the filesystem isn't corrupted, return false</returns>
        private bool IsFilesystemCorrupted(Segment segment)
        {
            // Reads the entry at the very start of the cluster, not at the requested offset, and
            // leaves it in __DirectoryEntry whether or not the pattern matches.
            __DirectoryEntry = (FATDirectoryEntry)Marshal.PtrToStructure(segment.Data, typeof(FATDirectoryEntry));
            if (__DirectoryEntry.DIR_FileSize == 0xFFFFFFFF &&
                __DirectoryEntry.DIR_WrtDate == 0xFFFF && __DirectoryEntry.DIR_WrtTime == 0xFFFF &&
                __DirectoryEntry.DIR_FstClusHI == 0xFFFF && __DirectoryEntry.DIR_LstAccDate == 0xFFFF &&
                __DirectoryEntry.DIR_CrtDate == 0xFFFF && __DirectoryEntry.DIR_CrtTime == 0xFFFF)
            {
                // On a match the entry becomes a placeholder: size and cluster zero, default
                // times, and a descriptor pointing at offset 32 under parent UInt32.MaxValue.
                __UsedOffset += 32;
                __FileName = new string(__DirectoryEntry.DIR_Name);
                __FATAttributes = (FATFileAttibutes)(__DirectoryEntry.DIR_Attr);

                if (string.IsNullOrEmpty(__LongFileName))
                    this.ParseLongName();

                __CreateTime = new DateTime();
                __AccessTime = new DateTime();
                __ModifyTime = new DateTime();
                __FileSize = 0;
                __Descriptor.ClusterNumber = 0;
                __Descriptor.ParentDirectoryClusterNumber = UInt32.MaxValue;
                __Descriptor.DirectoryEntryOffset = 32 * 1;
                __Descriptor.FileNameInfo = this;

                return true;
            }
            return false;
        }

        /// <summary>
        /// A FAT date packs the day in bits 0-4, the month in bits 5-8 and years since 1980 in bits
        /// 9-15. A FAT time packs seconds/2 in bits 0-4, minutes in bits 5-10 and hours in bits
        /// 11-15. A zero day or month leaves the default DateTime, and so does any value DateTime
        /// rejects, because the empty catch swallows the exception. DIR_CrtTimeTenth is passed as
        /// the millisecond argument.
        /// </summary>
        private void ParseCreateTime()
        {
            try
            {
                int Month = this.GetDataFromBits(__DirectoryEntry.DIR_CrtDate, 5, 4);
                int Day = this.GetDataFromBits(__DirectoryEntry.DIR_CrtDate, 0, 5);

                if (Day <= 0 || Month <= 0)
                    return;

                __CreateTime = new DateTime(
                    this.GetDataFromBits(__DirectoryEntry.DIR_CrtDate, 9, 7) + 1980,
                    Month,
                    Day,
                    this.GetDataFromBits(__DirectoryEntry.DIR_CrtTime, 11, 5),
                    this.GetDataFromBits(__DirectoryEntry.DIR_CrtTime, 5, 6),
                    this.GetDataFromBits(__DirectoryEntry.DIR_CrtTime, 0, 5) * 2,
                    __DirectoryEntry.DIR_CrtTimeTenth
                    );
            }
            catch
            {
            }
        }

        /// <summary>
        /// Decodes the write date and time the same way as ParseCreateTime, but with no sub-second
        /// part.
        /// </summary>
        private void ParseModifyTime()
        {
            try
            {
                int Month = this.GetDataFromBits(__DirectoryEntry.DIR_WrtDate, 5, 4);
                int Day = this.GetDataFromBits(__DirectoryEntry.DIR_WrtDate, 0, 5);

                if (Day <= 0 || Month <= 0)
                    return;

                __ModifyTime = new DateTime(
                    this.GetDataFromBits(__DirectoryEntry.DIR_WrtDate, 9, 7) + 1980,
                    Month,
                    Day,
                    this.GetDataFromBits(__DirectoryEntry.DIR_WrtTime, 11, 5),
                    this.GetDataFromBits(__DirectoryEntry.DIR_WrtTime, 5, 6),
                    this.GetDataFromBits(__DirectoryEntry.DIR_WrtTime, 0, 5) * 2
                    );
            }
            catch
            {
            }
        }

        /// <summary>
        /// The access stamp holds a date only, so the result is midnight of that day; a zero day or
        /// month, or an invalid date, leaves the default.
        /// </summary>
        private void ParseAccessTime()
        {
            try
            {
                int Month = this.GetDataFromBits(__DirectoryEntry.DIR_LstAccDate, 5, 4);
                int Day = this.GetDataFromBits(__DirectoryEntry.DIR_LstAccDate, 0, 5);

                if (Day <= 0 || Month <= 0)
                    return;

                __AccessTime = new DateTime(
                    this.GetDataFromBits(__DirectoryEntry.DIR_LstAccDate, 9, 7) + 1980,
                    Month,
                    Day
                    );
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a display name by walking the short name backwards and dropping spaces. After
        /// index 8, the first extension character, a '.' is prepended if anything was collected.
        /// E.g. 'README  TXT' yields 'TXT', then '.TXT', then 'README.TXT', while an all-space
        /// extension gets no dot. For deleted entries index 0 becomes '?'.
        /// </summary>
        private void ParseLongName()
        {
            string longname = "";
            
            for (int i = __FileName.Length - 1; i >= 0; i--)
            {
                if (__IsDeleted == true && i == 0)
                    longname = longname.Insert(0, "?");
                else if (__FileName[i] != 0x20)
                    longname = longname.Insert(0, __FileName[i].ToString());

                if (i == 8 && longname.Length > 0)
                    longname = longname.Insert(0, ".");
            }
            __LongFileName = longname;
        }

        /// <summary>
        /// Each long-name entry holds 13 UTF-16 units at bytes 1-10, 14-25 and 28-31, and 0xFFFF
        /// padding and 0x0000 terminators are skipped. Entries are stored last part first, so each
        /// chunk is prepended. When the offset reaches the end of the segment, the next logical
        /// cluster is read into the same segment and the offset restarts at 0. The caller must
        /// therefore parse the short entry from this segment at the returned offset.
        /// </summary>
        private ulong ReadLongName(ulong currentOffset, Segment segment)
        {
            ulong _offset = currentOffset;

            while ((FATFileAttibutes)Marshal.ReadByte(segment.Data, (int)_offset + 11) == FATFileAttibutes.LongName)
            {
                string tempName = "";
                for (int i = 1; i < 11; i += 2)
                {
                    UInt16 dataInt16 = (UInt16)Marshal.ReadInt16(segment.Data, (int)_offset + i);
                    if (dataInt16 != UInt16.MaxValue && dataInt16 != 0x00)
                        tempName = tempName + Convert.ToChar(dataInt16);
                }
                for (int i = 14; i < 26; i += 2)
                {
                    UInt16 dataInt16 = (UInt16)Marshal.ReadInt16(segment.Data, (int)_offset + i);
                    if (dataInt16 != UInt16.MaxValue && dataInt16 != 0x00)
                        tempName = tempName + Convert.ToChar(dataInt16);
                }
                for (int i = 28; i < 32; i += 2)
                {
                    UInt16 dataInt16 = (UInt16)Marshal.ReadInt16(segment.Data, (int)_offset + i);
                    if (dataInt16 != UInt16.MaxValue && dataInt16 != 0x00)
                        tempName = tempName + Convert.ToChar(dataInt16);
                }
                __LongFileName = __LongFileName.Insert(0, tempName);

                __UsedOffset += 32;
                _offset += 32;

                if (_offset == segment.Size)
                {
                    __LogicalClusterNumber++;
                    __DirectoryInfoSpace.ReadClusters(__LogicalClusterNumber, 1, segment);
                    _offset = 0;
                }
            }
            return _offset;
        }

        /// <summary>
        /// Extracts count bits starting at bit offset; subtraction binds tighter than &amp;, so the
        /// mask is (1 &lt;&lt; count) - 1. E.g. data 0x0065 (101) with offset 5 and count 4: 101
        /// &gt;&gt; 5 = 3, and 3 &amp; 15 = 3.
        /// </summary>
        private Int32 GetDataFromBits(UInt16 data, int offset, int count)
        {
            return (data >> offset) & (1 << count) - 1;
        }

        #endregion private methods

        #region IFileNameInfo Members

        /// <summary>
        /// Gets ParentDirectoryDescriptor
        /// </summary>
        public object ParentDirectoryDescriptor
        {
            // This class cannot supply the parent directory descriptor; the getter always throws
            // NotSupportedException.
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Gets FileDescriptor
        /// </summary>
        public object Descriptor
        {
            get { return __Descriptor; }
        }

        /// <summary>
        /// Gets AccessTime
        /// </summary>
        public DateTime AccessTime
        {
            get { return __AccessTime; }
        }

        /// <summary>
        /// Gets Attributes
        /// </summary>
        public FileAttributes Attributes
        {
            get
            {
                // Only Archive, Hidden, ReadOnly and System are copied from the FAT flags, and
                // Deleted comes from IsDeleted; the directory flag is reported through IsDirectory
                // instead.
                FileAttributes fileAttributes = new FileAttributes();
                if ((__FATAttributes & FATFileAttibutes.Archive) == FATFileAttibutes.Archive)
                    fileAttributes |= FileAttributes.Archive;
                if (this.IsDeleted == true)
                    fileAttributes |= FileAttributes.Deleted;
                if ((__FATAttributes & FATFileAttibutes.Hidden) == FATFileAttibutes.Hidden)
                    fileAttributes |= FileAttributes.Hidden;
                if ((__FATAttributes & FATFileAttibutes.ReadOnly) == FATFileAttibutes.ReadOnly)
                    fileAttributes |= FileAttributes.ReadOnly;
                if ((__FATAttributes & FATFileAttibutes.System) == FATFileAttibutes.System)
                    fileAttributes |= FileAttributes.System;

                return fileAttributes;
            }
        }

        /// <summary>
        /// Gets Create time
        /// </summary>
        public DateTime CreateTime
        {
            get { return __CreateTime; }
        }

        /// <summary>
        /// Gets File name
        /// </summary>
        public string FileName
        {
            get 
            {
                // Prefers the long or formatted name. The raw short name is returned only when
                // that is empty, e.g. after the end-of-directory return when there were no
                // long-name entries.
                if (!string.IsNullOrEmpty(__LongFileName))
                    return __LongFileName;

                return __FileName; 
            }
        }

        /// <summary>
        /// Gets IsAlias
        /// </summary>
        public bool IsAlias
        {
            get { return false; }
        }

        /// <summary>
        /// Gets IsDirectory
        /// </summary>
        public bool IsDirectory
        {
            get { return (__FATAttributes & FATFileAttibutes.Directory) == FATFileAttibutes.Directory; }
        }

        /// <summary>
        /// Gets Modify time
        /// </summary>
        public DateTime ModifyTime
        {
            get { return __ModifyTime; }
        }

        #endregion
    }
}
