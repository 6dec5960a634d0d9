/*
 * Lists the entries of a FAT directory by parsing name records one after another from the
 * directory's cluster space. On FAT12 and FAT16 volumes, the root directory is read through a
 * chain built from the root cluster number. Other directories use their own object space,
 * initialized first.
 */
using System;
using System.Collections.Generic;

namespace NetFSTools.FAT
{
	public class FATDirectory : FATFile, IFSDirectory
	{
		public FATDirectory(FATFileSystem fileSystem, FATFileNameInfo fileNameInfo, UInt32 firstCluster)
			: base(fileSystem, fileNameInfo, firstCluster)
		{ 
		}

		public System.Collections.Generic.IEnumerable<IFileNameInfo> EnumDirContents(IFileSystem fileSystem)
		{
			// The method is an iterator, so this check runs only when enumeration starts.
			if (fileSystem == null)
				throw new ArgumentNullException("FATDirectory.EnumDirContents");
			Common.IClusterSpace space = null;
			if (fileSystem.IsRootDirDescriptor(this.Descriptor) && ((FATFileSystem)(fileSystem)).SystemData.FATType != FATType.FAT32)
			{
        FATChain chain = new FATChain(fileSystem as FATFileSystem, (uint)((FATFileSystem)(fileSystem)).SystemData.RootClusterNumber);
        space = new FATClusterSpace(fileSystem.Space, chain);
			}
			else
			{
				this.Initialize();
				space = this.ObjectSpace;
			}
			UInt64 offset = 0;
			FATFileNameInfo currentNameInfo;
			while (offset < space.ClusterCount * space.ClusterSize)
			{
				currentNameInfo = new FATFileNameInfo(this.FirstCluster, space, offset,
					((FATDescriptor)Descriptor).FileNameInfo.IsDeleted && !fileSystem.IsRootDirDescriptor(this.Descriptor));
				// A name whose first character is 0 ends the listing. Otherwise offset moves
				// forward by the UsedOffset reported for the parsed record, and volume labels and
				// dot entries are skipped.
				if (currentNameInfo.FileName[0] == 0)
					yield break;
				offset += currentNameInfo.UsedOffset;
				if (currentNameInfo.FATAttributes == FATFileAttibutes.VolumeID)
					continue;
				if (currentNameInfo.FileName == "." || currentNameInfo.FileName == "..")
					continue;
				yield return currentNameInfo;
			}
		}
	}
}
