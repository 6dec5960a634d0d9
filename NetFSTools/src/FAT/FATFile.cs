/*
 * Presents one FAT directory entry as a file object that holds its name info and first cluster,
 * and builds its cluster space lazily. Initialize must run before __ObjectSpace or __Extents are
 * read, and EnumDataStreams and GetUsedSectors call it first. Deleted non-directory entries are
 * mapped from the first cluster and FileSize. Every other entry follows a FATChain from the first
 * cluster.
 */
using System;
using System.Collections.Generic;
using Common;

namespace NetFSTools.FAT
{
    public class FATFile : IFSFile
    {
        private IFileNameInfo __FileNameInfo;
        private FATDescriptor __Descriptor;
        private FATClusterSpace __ObjectSpace;
        private uint __FirstCluster;
        private FATFileSystem __FileSystem;
        private ExtentList __Extents;

        public FATFile(FATFileSystem fileSystem, FATFileNameInfo fileNameInfo, uint firstCluster)
        {
            if (fileSystem == null)
                throw new ArgumentNullException("FATFile.FATFileSystem");
            if (fileNameInfo == null)
                throw new ArgumentNullException("FATFile.FATFileNameInfo");

            // The cast throws InvalidCastException if the name info carries any descriptor other
            // than a FATDescriptor.
            __Descriptor = (FATDescriptor)fileNameInfo.Descriptor;
            __FirstCluster = firstCluster;
            __FileNameInfo = fileNameInfo;
            __FileSystem = fileSystem;
            // Stays null until Initialize runs, so the ObjectSpace property returns null before
            // any stream or sector query.
            __ObjectSpace = null;
        }
        public IClusterSpace ObjectSpace
        {
            get { return __ObjectSpace; }
        }
        public uint FirstCluster
        {
            get { return __FirstCluster; }
        }
        protected void Initialize()
        {
            if (__ObjectSpace == null)
            {
                FATFileNameInfo finfo = __FileNameInfo as FATFileNameInfo;
                if (finfo.IsDeleted && !finfo.IsDirectory)
                    __ObjectSpace = new FATClusterSpace(__FileSystem.DataSpace, __FileSystem, __FirstCluster,
                        finfo.FileSize);
                else
                    __ObjectSpace = new FATClusterSpace(__FileSystem.DataSpace, new FATChain(__FileSystem, __FirstCluster));

                __Extents = __ObjectSpace.ExtentList;
            }
        }

        public Object Descriptor
        {
			get { return __FileNameInfo.Descriptor; }
        }

        public IEnumerable<Common.ILinearSpace> EnumDataStreams(IClusterSpace Space)
        {
			Initialize();

			// The linearizer is limited to FileSize, so clusters past the file's logical end are
			// not read.
			yield return new ClusterLinearizer(__ObjectSpace, ((FATFileNameInfo)__FileNameInfo).FileSize);
		}

        public System.Collections.Generic.IEnumerable<NetFSTools.IFileNameInfo> EnumFileNames()
        {
            yield return __FileNameInfo;
        }
        public override bool Equals(object obj)
        {
            // Two files are equal when their descriptors are equal, whatever their first clusters
            // are.
            FATFile file = (FATFile)obj;
            if (!file.Descriptor.Equals(Descriptor))
                return false;
            return true;
        }
		/*
		 * Provide sector list of current file:
		 * every cluster of the file is expanded into its sectors (offset by StartDataSector),
		 * the sectors are sorted and merged into contiguous extents.
		 */
		public ExtentList GetUsedSectors()
		{
		    Initialize();
		    List<ulong> arLba = new List<ulong>();
            ExtentList extentList = new ExtentList();

		    for(int iExtent = 0; iExtent < __Extents.Count; ++iExtent)
			{
				Extent extent = __Extents[iExtent];

				for(ulong iCluster = 0; iCluster < extent.Length; ++iCluster)
				{
					// Tag is the extent's first cluster in the data area. Example: Tag 5, iCluster
					// 1, 8 sectors per cluster and StartDataSector 100 give startSector 48 and
					// LBAs 148 to 155.
					ulong startSector = (extent.Tag + iCluster) * __FileSystem.SectorsPerCluster;
					// adding clustered lba array to common array of lba
					for(ulong iSector = 0; iSector < __FileSystem.SectorsPerCluster; ++iSector)
					{
						arLba.Add(startSector + iSector + __FileSystem.StartDataSector);
					}
				}
			}

			// An empty file returns an empty list here, before arLba[0] is read.
			if(arLba.Count == 0)
				return extentList;

			// Sorting lets sectors from separate but touching extents merge into one run.
			arLba.Sort();

			ulong dLength = 1;
			ulong dStartLba = arLba[0];
			// Each gap closes a run. Example: LBAs 148 to 155 and then 160 give runs (148, 8) and
			// (160, 1), and each new run's VCN continues after the previous HighestVCN.
			for(int i = 1; i < arLba.Count; ++i)
			{
				if(arLba[i] == arLba[i - 1] + 1)
				{
					++dLength;
				}
				else
				{
					extentList.AddMapping(extentList.Count == 0 ? 0 : extentList.HighestVCN + 1, dStartLba, dLength);
					dLength = 1;
					dStartLba = arLba[i];
				}
			}
			// Adds the last open run, which the loop never flushes.
			extentList.AddMapping(extentList.Count == 0 ? 0 : extentList.HighestVCN + 1, dStartLba, dLength);

            return extentList;
		} //GetUsedSectors()
    }
}
