using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Common;
using NetFSTools;

namespace NetFSTools
{
	/// <summary>
	/// Block of abilities bound to partition's filesystem. Interface for UI.
	/// </summary>
	public sealed class FileSystemBlock
	{
		/// <summary>
		/// Every directory that may receive children must be a key here. Each list stays sorted by
		/// __NameStrItemsCompare, because AddItem always inserts at the binary-search position.
		/// </summary>
		private Dictionary<FSDirectoryItem, List<FSItem>>     __Relations;                      // relations FSItem to FSDirectoryItem child on their keys.
		private Dictionary<object, FSDirectoryItem>           __DirectoryItemsByFSDependedTag;  // directory items keyed by their FSTag
		private FSDirectoryItem                               __RootDirectory;                  // root directory object
		private FSDirectoryItem                               __LostDirectory;                  // All lost data placed into this directory.
		private FSProvider                                    __Provider;                       // Filesystem provider operated this partition
		private PartitionInfo                                 __PartitionInfo;                  // Information about partition in the disk
		private IClusterSpace                                 __DiskSpace;                      // Cluster map for disk
		private IClusterSpace                                 __PartitionSpace;                 // Cluster map for partition
		private IClusterSpace                                 __ClusterSpace;                   // Cluster map for user data
		private ILinearSpace                                  __LinearSpace;                    // Data map for user data
		private UInt32                                        __PreferredClusterSize;           // File system cluster size in bytes.

		/// <summary>
		/// Standard constructor
		/// </summary>
		/// <param name="Provider">Provider to open this filesystem</param>
		/// <param name="Info">Partition information</param>
		/// <param name="DiskSpace">Map of all logical disk sectors into clusters</param>
		public FileSystemBlock(FSProvider Provider, PartitionInfo Info, IClusterSpace DiskSpace)
		{
		    __Provider = Provider;
			__PartitionInfo = Info;
			__DiskSpace = DiskSpace;
			// Restricts the disk cluster map to this partition's sectors.
			__PartitionSpace = new BoundedClusterSpace(__DiskSpace, __PartitionInfo.StartingSector, __PartitionInfo.SectorCount);
			__Relations = new Dictionary<FSDirectoryItem, List<FSItem>>();
			__DirectoryItemsByFSDependedTag = new Dictionary<object,FSDirectoryItem>();
			__RootDirectory = new FSDirectoryItem();
			__RootDirectory.CreateDate = DateTime.Now;
			__RootDirectory.ModifyDate = DateTime.Now;
			__RootDirectory.Name = ".";
			__LostDirectory = new FSDirectoryItem();
			__LostDirectory.CreateDate = DateTime.Now;
			__LostDirectory.ModifyDate = DateTime.Now;
			__LostDirectory.Name = "Lost files and folders";
			// The lost directory hangs under root. Root's Parent is never set, so the upward walks
			// in UserSelectItem stop there.
			__LostDirectory.IsDeleted = true;
			__LostDirectory.Parent = __RootDirectory;
			__Relations[__RootDirectory] = new List<FSItem>();
			__Relations[__LostDirectory] = new List<FSItem>();
			__Relations[__RootDirectory].Add(__LostDirectory);
		}

		private void FileSystemBlock_OnAutoCheck(FSItem Item)
		{	
		}

		/// <summary>
		/// Enumerates all file system's file items. 
		/// Is useful to run needed criteria for signatures serching only for files. 
		/// Deleted files included.
		/// </summary>
		public IEnumerable<FSFileItem> EnumFileItems()
		{
			// Lazy iteration over the dictionary; calling AddItem while this is enumerated makes
			// the Dictionary enumerator throw.
			foreach (FSDirectoryItem Dir in __Relations.Keys)
			{
				List<FSItem> Items = __Relations[Dir];
				foreach (FSItem Item in Items)
					if (Item is FSFileItem)
						yield return Item as FSFileItem;
			}
		}

		/// <summary>
		/// Initializes cluster space for user data representation.
		/// </summary>
		/// <param name="PreferredClusterSize">The preffered in bytes (is a multiple of cluster space's size) cluster size.</param>
		public void InitClusterSpace(uint PreferredClusterSize)
		{
			// The size must be a whole multiple, e.g. disk cluster 512 and preferred 4096 give
			// mult 8. ClusterSpace and LinearSpace stay null until this call succeeds.
			if (PreferredClusterSize % __DiskSpace.ClusterSize != 0)
				throw new InvalidOperationException("Invalid cluster size in InitClusterSpace: " + PreferredClusterSize);
			__PreferredClusterSize = PreferredClusterSize;			
			uint mult = PreferredClusterSize / __DiskSpace.ClusterSize;
			__ClusterSpace = new ClusterMultiplier(__PartitionSpace, mult);
			__LinearSpace = new ClusterLinearizer(__ClusterSpace);
		}

		/// <summary>
		/// The root directory object in the file system.
		/// </summary>
		public FSDirectoryItem RootDirectory { get { return __RootDirectory; } }

		/// <summary>
		/// Special directory for holding lost data.
		/// </summary>
		public FSDirectoryItem LostDirectory { get { return __LostDirectory; } }

		/// <summary>
		/// Directories sort before all other items; items of the same kind are ordered by NameStr.
		/// </summary>
		private int __NameStrItemsCompare(FSItem Item1, FSItem Item2)
		{
			if (Item1 is FSDirectoryItem && !(Item2 is FSDirectoryItem))
				return -1;
			else if (!(Item1 is FSDirectoryItem) && Item2 is FSDirectoryItem)
				return 1;
			else
				return Item1.NameStr.CompareTo(Item2.NameStr);
		}

		/// <summary>
		/// Binary search that returns an index where Item keeps the list sorted, or the index of an
		/// equal item. E.g. [a,c,e] with d: Mid 1 gives Begin 1, End 2, the loop stops, and d &lt;=
		/// e returns 2.
		/// </summary>
		private int __FindPlaceToInsertSortedItem(List<FSItem> FileList, FSItem Item)
		{
			if (FileList.Count == 0)
				return 0;			
			int Begin = 0;
			int End = FileList.Count - 1;
			int Mid = 0;
			int C;
			do
			{
				Mid = (Begin + End) >> 1;
				C = __NameStrItemsCompare(Item, FileList[Mid]);
				if (C == 0)
					return Mid;
				else if (C < 0)
					End = Mid;
				else
					Begin = Mid;
			} while (Begin + 1 != End && Begin != End);
			if (__NameStrItemsCompare(Item, FileList[Begin]) <= 0)
				return Begin;
			else if (__NameStrItemsCompare(Item, FileList[End]) <= 0)
				return End;
			else
				return End + 1;
		}

		/// <summary>
		/// Finds item needs multiple enumeration.
		/// </summary>
		/// <param name="Item">The item for search a match.</param>
		/// <param name="Items">List of items to find out</param>
		/// <param name="Older">Matched items modified more early then it.</param>
		/// <param name="Newer">Matched items modified later then it.</param>
		/// <returns>Is matches.</returns>
		private bool __GetMatchNamedFSItems(FSItem Item, List<FSItem> Items, out List<FSItem> Older, out List<FSItem> Newer)
		{			
			int Index = __FindPlaceToInsertSortedItem(Items, Item);
			if (Index >= 0 && Index < Items.Count)
			{
				// Equal names can form a run, and the search may land inside it, so step back to
				// its first entry.
				while (Index > 0 && Items[Index - 1].Name == Item.Name)
					Index--;
				if (Items[Index].Name == Item.Name)
				{
					List<FSItem> tolder = new List<FSItem>();
					List<FSItem> tnewer = new List<FSItem>();
					while (Index < Items.Count)
					{
						if (Items[Index].Name != Item.Name)
							break;
						// Strictly earlier dates go to Older; an equal or later date counts as
						// Newer.
						if (Items[Index].ModifyDate < Item.ModifyDate)
							tolder.Add(Items[Index]);
						else
							tnewer.Add(Items[Index]);
						Index++;
					}
					Older = tolder;
					Newer = tnewer;
					return true;
				}
				Older = null;
				Newer = null;
				return false;
			}
			Older = null;
			Newer = null;
			return false;
		}

		/// <summary>
		/// Divides list by two parts, containing items with equal name and 
		/// assigns them sequenced numbers. Backward ones, got zero number.
		/// </summary>
		/// <param name="Item">The item which joins by with items in provided list.</param>
		/// <param name="Content">The list contained item to compare.</param>
		/// <returns>True, is found and renumerated. False otherwise.</returns>
		private bool __Renumerate(FSItem Item, List<FSItem> Content)
		{
			List<FSItem> Older;
			List<FSItem> Newer;
			if (__GetMatchNamedFSItems(Item, Content, out Older, out Newer))
			{
				// The new item is numbered after its older namesakes and every newer one moves up.
				// E.g. namesakes dated 1 and 3 numbered 0 and 1; inserting date 2 gives it 1, and
				// the date-3 item becomes 2.
				Item.Number = (uint)Older.Count;
				foreach (FSItem mitem in Newer)
					mitem.Number++;
				return true;
			}
			return false;
		}

        /// <summary>
        /// Adds file item into a directory. 
        /// </summary>
        /// <param name="Item">File item to insert</param>
        /// <param name="Place">Place to insert item into.</param>
        public void AddItem(FSItem Item, FSDirectoryItem Place)
        {
            List<FSItem> Children;
            if (__Relations.TryGetValue(Place, out Children))
            {
                // Renumbering runs before the insert, so the new item is not matched against
                // itself.
                __Renumerate(Item, Children);
                Children.Insert(__FindPlaceToInsertSortedItem(Children, Item), Item);
                Item.Parent = Place;
                if (Item is FSDirectoryItem)
                {
                    // A new directory gets an empty child list so it can later serve as Place. An
                    // item with a duplicate tag replaces the earlier entry in the tag index.
                    __Relations[Item as FSDirectoryItem] = new List<FSItem>();
                    __DirectoryItemsByFSDependedTag[Item.FSDependedTag] = Item as FSDirectoryItem;
                }
            }
            else
                throw new Exception("Directory object not found: " + Place.Name);
        }

		/// <summary>
		/// Provides user visible path to the item.
		/// </summary>
		/// <param name="Item">The item to get path.</param>
		/// <param name="DataStreamDelimitter">Delimitter for data streams.</param>
		public string NodePath(FSItem Item, char DataStreamDelimitter)
		{
			// Recursion ends at root or at a direct child of root. A nonzero Number adds " (n)",
			// e.g. basic name "a", number 2, stream "s", delimiter ':' and '/' as separator give
			// "/a (2):s".
			if (Item == __RootDirectory)
				return System.IO.Path.DirectorySeparatorChar.ToString();
			else
			{
				string DataStreamStr = Item.StreamName;
				string basicName = Item.BasicName;
				string numberStr = "";
				if (Item.Number != 0)
					numberStr = " (" + Item.Number + ")";
				if (Item.Parent == __RootDirectory)
				{
					if (DataStreamStr != "")
						return System.IO.Path.DirectorySeparatorChar + basicName + numberStr + DataStreamDelimitter + DataStreamStr;
					else
						return System.IO.Path.DirectorySeparatorChar + basicName + numberStr;
				}
				else
				{
					if (DataStreamStr != "")
						return NodePath(Item.Parent, DataStreamDelimitter) + System.IO.Path.DirectorySeparatorChar + basicName + numberStr + DataStreamDelimitter + DataStreamStr;
					else
						return NodePath(Item.Parent, DataStreamDelimitter) + System.IO.Path.DirectorySeparatorChar + basicName + numberStr;
				}
			}
		}

		/// <summary>
		/// Returns null for a tag that no added directory carries.
		/// </summary>
		public FSDirectoryItem DirectoryItemByFSDependedTag(object Tag)
		{
			FSDirectoryItem di;
			if (__DirectoryItemsByFSDependedTag.TryGetValue(Tag, out di))
				return di;
			return null;
		}

		/// <summary>
		/// Item's child objects for UI to browse for.
		/// </summary>
		/// <param name="Directory">Directory to list chilren for.</param>
		public ReadOnlyCollection<FSItem> ChildrenFor(FSDirectoryItem Directory)
		{
			List<FSItem> items;
			// Returns null for an unregistered directory. The read-only wrapper shows later
			// inserts into the same list.
			if (__Relations.TryGetValue(Directory, out items))
				return items.AsReadOnly();
			else
				return null;
		}

		/// <summary>
		/// Provider instance operated this filesystem.
		/// </summary>
		public FSProvider Provider { get { return __Provider; } }

		/// <summary>
		/// Partition information about this filesystem.
		/// </summary>
		public PartitionInfo PartitionInfo { get { return __PartitionInfo; } }

		/// <summary>
		/// Preferred cluster size in bytes.
		/// </summary>
		public uint PreferredClusterSize { get { return __PreferredClusterSize; } set { __PreferredClusterSize = value; } }
		
		/// <summary>
		/// Disk cluster space.
		/// </summary>
		public IClusterSpace DiskSpace { get { return __DiskSpace; } }
	
		/// <summary>
		/// Cluster space with preferred cluster size.
		/// </summary>
		public IClusterSpace ClusterSpace { get { return __ClusterSpace; } }
	
		/// <summary>
		/// Cluster space for this partition.
		/// </summary>
		public IClusterSpace PartitionSpace { get { return __PartitionSpace; } }
	
		/// <summary>
		/// Linear data representation of user data.
		/// </summary>
		public ILinearSpace LinearSpace { get { return __LinearSpace; } }

		/// <summary>
		/// Determines child items to be checked.
		/// </summary>
		public bool HasSelectedChildren(FSDirectoryItem Dir)
		{
			// Checks direct children only; deeper selections count through their selected
			// ancestors.
			List<FSItem> items;
			if (__Relations.TryGetValue(Dir, out items))
				foreach (FSItem item in items)
					if (item.IsUserSelected)
						return true;
			return false;
		}

		/// <summary>
		/// Applies the same value to the whole subtree below Item.
		/// </summary>
		private void __RecurseMarkup(FSItem Item, bool Value)
		{
			Item.IsUserSelected = Value;
			List<FSItem> items;
			if (Item is FSDirectoryItem && __Relations.TryGetValue(Item as FSDirectoryItem, out items)) 
				foreach (FSItem item in items)
					__RecurseMarkup(item, Value);
		}

		public void UserSelectItem(FSItem Item, bool Value)
		{
			// Selecting marks every ancestor. Deselecting clears ancestors upward until one still
			// has a selected child.
			__RecurseMarkup(Item, Value);
			FSDirectoryItem Dir = Item.Parent;
			if (Value)
			{
				while (Dir != null)
				{
					Dir.IsUserSelected = true;
					Dir = Dir.Parent;
				}
			}
			else
			{
				while (Dir != null)
				{
					if (!HasSelectedChildren(Dir))
					{
						Dir.IsUserSelected = false;
						Dir = Dir.Parent;
					}
					else
						break;
				}
			}
		}
	}
}
