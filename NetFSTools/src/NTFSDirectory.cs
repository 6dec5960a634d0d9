using System;
using System.Collections.Generic;
using Common;

namespace NetFSTools
{
	/// <summary> An NTFS directory: the file names in its $I30 index (root and allocation blocks) </summary>
	public class NTFSDirectory : NTFSFile
	{
		private uint __IndexRecordSize;
		private uint __SectorSize;

		public NTFSDirectory(uint IndexRecordSize, uint SectorSize)
		{
			__IndexRecordSize = IndexRecordSize;
			__SectorSize = SectorSize;
		}

		/// <summary> The $FILE_NAME keys of the directory's index; Space holds the volume's clusters </summary>
		public IEnumerable<NTFSFileNameAttr> EnumDirContents(IClusterSpace Space)
		{
			// Entries holds the base and extension records. Dictionary order is not defined.
			foreach (NTFSFileEntry Entry in Entries.Values)
			{
				// Only $I30 is read. In each record, index root entries come before allocation
				// block entries.
				foreach (NTFSIndexRootAttr Root in Entry.EnumIndexRoots())
					if (Root.Transport.Name == "$I30")
						foreach (NTFSIndexEntry IndexEntry in Root.EnumEntries())
							yield return new NTFSFileNameAttr(IndexEntry.Key, 0, IndexEntry.KeyLength, IndexEntry.IndexedFileMFTRef);
				foreach (NTFSIndexBlockAttr Blocks in Entry.EnumIndexBlocks())
					if (Blocks.Name == "$I30")
						foreach (NTFSIndexEntry IndexEntry in Blocks.EnumEntries(Space, __IndexRecordSize, __SectorSize))
							yield return new NTFSFileNameAttr(IndexEntry.Key, 0, IndexEntry.KeyLength, IndexEntry.IndexedFileMFTRef);
			}
		}
	}
}
