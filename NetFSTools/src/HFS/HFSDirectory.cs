/*
 * Lists an HFS directory by asking the catalog B-tree for the child records of this directory's ID
 * and wrapping each record as a file name entry.
 */
using System;
using System.Collections.Generic;

namespace NetFSTools.HFS
{
	public class HFSDirectory : HFSFile, IFSDirectory
	{
		private UInt32 __DirectoryID;
		private HFSCatalogBTree __Catalog;

		public HFSDirectory(HFSFileSystem fileSystem, HFSCatalogBTree catalog, DataStructures.HFSCatalogRecord record) : base(fileSystem, record)
		{
			if (catalog == null)
				throw new ArgumentNullException("HFSDirectory c-tor. HFSCatalogBTree is null.");
			if (record == null)
				throw new ArgumentNullException("HFSDirectory c-tor. HFSCatalogRecord is null.");

			__Catalog = catalog;
			__DirectoryID = record.ID;
		}

		public System.Collections.Generic.IEnumerable<IFileNameInfo> EnumDirContents(IFileSystem FileSystem)
		{
			// The FileSystem argument is not used here. Records are yielded lazily as the catalog
			// enumeration produces them.
			foreach (DataStructures.HFSCatalogRecord record in __Catalog.EnumChildRecords(__DirectoryID))
			{
				yield return new HFSFileNameInfo(record);
			}
		}
	}
}
