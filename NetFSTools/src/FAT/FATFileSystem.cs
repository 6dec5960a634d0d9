using System;
using System.Collections.Generic;
using System.Text;
using Common;

namespace NetFSTools.FAT
{
    /// <summary>
    /// FATFileSystem class is descendant of IFileSystem interface for use with standard FAT files.
    /// </summary>
    public class FATFileSystem : IFileSystem
    {
        /// <summary>
        /// System data associated with this FAT File System.
        /// </summary>
        private FATSystemData __SystemData;

        /// <summary>
        /// Whole data space of this FAT File System.
        /// </summary>
        private IClusterSpace __Space;

        /// <summary>
        /// Data space - in this space, FAT's system data is not included.
        /// </summary>
        private IClusterSpace __DataSpace;

        /// <summary>
        /// Root directory of this FAT.
        /// </summary>
        private FATDirectory __RootDirectory;

        /// <summary>
        /// Bitmap for this FAT.
        /// </summary>
        private IFileSystemBitmap __Bitmap;

        /// <summary>
        /// System encoding (Unicode by default).
        /// </summary>
        private System.Text.Encoding __Encoding;

        /// <summary>
        /// Creates FAT File System on the given space.
        /// </summary>
        /// <param name="space">Space containing the FAT File System.</param>
        public FATFileSystem(IClusterSpace space)
        {
            if (space == null)
                throw new ArgumentNullException("FATFileSystem.IClusterSpace");

            // The check runs synchronously before any parsing: construction blocks until it ends,
            // and mismatched FAT copies make it throw FATTablesDifferentException.
            FATCheckerJob checker = new FATCheckerJob(space, 0);
            checker.Start();
            checker.WaitCompletion();
            if (!checker.IsPartitionOK)
                throw new FATTablesDifferentException("FAT Tables are different.");

            __Space = space;
            __SystemData = new FATSystemData(space, 0);
            // The data area is the part of the whole space from StartDataSector to its end, so the
            // whole space is addressed in sectors here; SectorsPerCluster is handed to
            // ClusterMultiplier.
            __DataSpace = new ClusterMultiplier(new BoundedClusterSpace(__Space, __SystemData.StartDataSector, __Space.ClusterCount - __SystemData.StartDataSector), __SystemData.SectorsPerCluster);

            // FAT12 is rejected only after the system data is read, since the entry size comes
            // from it.
            if (__SystemData.FATEntrySize == 12)
                throw new NotImplementedException("FAT 12 not supported.");

            // On FAT32 the root is a cluster chain in the data area. On FAT16, RootClusterNumber
            // holds the first sector of the fixed root region, so the chain is built over the
            // whole space and the directory gets cluster 0.
            FATChain rootChain = new FATChain(this, (uint)__SystemData.RootClusterNumber);
            IClusterSpace rootSpace = new FATClusterSpace(__SystemData.FATType == FATType.FAT32 ? __DataSpace : __Space, rootChain);
            FATFileNameInfo rootInfo = new FATFileNameInfo(uint.MaxValue, rootSpace, 0, false);
            __RootDirectory = new FATDirectory(this, rootInfo, __SystemData.FATType == FATType.FAT32 ? (uint)__SystemData.RootClusterNumber : 0);
            __Bitmap = new FATBitmap(this);
            __Encoding = System.Text.Encoding.Unicode;
        }

        /// <summary>
        /// Gets the first sector of the data area.
        /// </summary>
        public ulong StartDataSector
        {
            get { return __SystemData.StartDataSector; }
        }

        /// <summary>
        /// Gets or sets whether the whole space is cached.
        /// </summary>
        public bool Cached
        {
            get { return __Space is CachedSpace; }
            // Wraps the space only once; assigning false leaves it as it is.
            set
            {
                if (value && !(__Space is CachedSpace))
                    __Space = new CachedSpace(__Space, 7, 128);
            }
        }

        public IClusterSpace DataSpace
        {
            get { return __DataSpace; }
        }

        public FATSystemData SystemData
        {
            get { return __SystemData; }
        }

        public ulong DataSpaceClusterCount
        {
            get { return __DataSpace.ClusterCount; }
        }

        public IFSDirectory RootDirectory
        {
            get { return __RootDirectory; }
        }

        public IClusterSpace Space
        {
            get { return __Space; }
        }

        public string FSTypeName
        {
            get { return __SystemData.FATType.ToString(); }
        }

        public string FSVersion
        {
            get { throw new NotImplementedException(); }
        }

        public bool IsFSCaseSensitive
        {
            get { return false; }
        }

        public IFileSystemBitmap Bitmap
        {
            get { return __Bitmap; }
        }

        public ulong SectorsPerCluster
        {
            get { return __SystemData.SectorsPerCluster; }
        }

        public System.Text.Encoding Encoding
        {
            get { return __Encoding; }
            set { __Encoding = value; }
        }

        public void Verify(VerifyLevel Level)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The flag of the last name the file enumerates wins; a file with no names gives false.
        /// </summary>
        public bool IsDirectory(object descriptor)
        {
            if (descriptor == null)
                throw new ArgumentNullException("FATFileSystem.IsDirectory");

            IFSFile file = FSObjectForDescriptor(descriptor);
            bool isDirectory = false;
            foreach (IFileNameInfo fileName in file.EnumFileNames())
                isDirectory = fileName.IsDirectory;

            return isDirectory;
        }

        public IFSFile FileForDescriptor(object descriptor)
        {
            return FSObjectForDescriptor(descriptor);
        }

        public IFSDirectory DirectoryForDescriptor(object descriptor)
        {
            if (descriptor == null)
                throw new ArgumentNullException("FATFileSystem.DirectoryForDescriptor");

            // Unboxing throws InvalidCastException for anything but a FATDescriptor.
            FATDescriptor fatDescriptor = (FATDescriptor)descriptor;
            // A parent cluster of uint.MaxValue marks the root, which is returned as the shared
            // instance rather than built anew.
            if (fatDescriptor.ParentDirectoryClusterNumber == uint.MaxValue)
                return __RootDirectory;

            FATDirectory directory = new FATDirectory(this, fatDescriptor.FileNameInfo, fatDescriptor.ClusterNumber);
            return directory;
        }

        public IFSFile FSObjectForDescriptor(object descriptor)
        {
            if (descriptor == null)
                throw new ArgumentNullException("FATFileSystem.FSObjectForDescriptor");

            FATDescriptor fatDescriptor = (FATDescriptor)descriptor;
            FATFile file = new FATFile(this, fatDescriptor.FileNameInfo, fatDescriptor.ClusterNumber);
            return file;
        }

        public IEnumerable<IFileNameInfo> EnumDirContents(IFSDirectory directory)
        {
            if (directory == null)
                throw new ArgumentNullException("FATFileSystem.EnumDirContents");

            foreach (FATFileNameInfo fni in directory.EnumDirContents(this))
                yield return fni;
        }

        public bool IsRootDirDescriptor(object descriptor)
        {
            if (descriptor == null)
                throw new ArgumentNullException("FATFileSystem.IsRootDirDescriptor");

            // Goes through FATDescriptor.Equals, so only the cluster and offset numbers are
            // compared.
            return __RootDirectory.Descriptor.Equals(descriptor);
        }

        /// <summary>
        /// Data clusters are numbered from 2, so logical cluster 2 is data cluster 0 and 5 is 3;
        /// inputs below 2 wrap around in ulong.
        /// </summary>
        public static ulong GetRealClusterNumber(ulong logicalClusterNumber)
        {
            return logicalClusterNumber - 2;
        }
    }

    /// <summary>
    /// FAT descriptor is used for referencing with FAT files and descriptors.
    /// </summary>
    public struct FATDescriptor
    {
        /// <summary>
        /// Number of cluster containing this directory.
        /// </summary>
        public UInt32 ParentDirectoryClusterNumber;
        /// <summary>
        /// Offset of this file/directory within control directory.
        /// </summary>
        public UInt32 DirectoryEntryOffset;
        /// <summary>
        /// Number of first cluster associated with a file/directory.
        /// </summary>
        public UInt32 ClusterNumber;

        public FATFileNameInfo FileNameInfo;

        /// <summary>
        /// FileNameInfo is left out; two descriptors match when first cluster, entry offset and
        /// parent cluster all agree.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is FATDescriptor)
                return (((FATDescriptor)obj).ClusterNumber == this.ClusterNumber && ((FATDescriptor)obj).DirectoryEntryOffset == this.DirectoryEntryOffset && ((FATDescriptor)obj).ParentDirectoryClusterNumber == this.ParentDirectoryClusterNumber);
            else
                return false;
        }
    }
}
