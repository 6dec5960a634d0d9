using System;

namespace NetFSTools
{
	/// <summary>
	/// Provides filesystem-independent functionality of a filesystem object.
	/// Also provides methods and properties to work with user selections.
	/// </summary>
	public abstract class FSItem
	{
		private string                 __Name;                        // object name
		private DateTime               __CreateDate;                  // date and time of creation of the object
		private UInt64                 __Size;                        // size of data stored in a file.
		private DateTime               __ModifyDate;                  // date and time of last modification of the object
		private FileAttributes         __Attributes;                  // file attributes. Archive, readonly, hidden, .etc
		private FSDirectoryItem        __Parent;                      // link to the parent directory object
		private byte                   __UserBits;                    // field for user programs. Used for selections.
		private UInt32                 __Number;                      // object may be numbered
		private object                 __FSDependedTag;               // some value needed for filesystem
		private object                 __FSDependedParentTag;         // some value needed for filesystem. Not always needed.
		private object                 __RecoverInformation;          // any data.

		/// <summary>
		/// Equality needs the same name and the same two tags. Tags are compared by reference, so
		/// two items are equal only when they point to the very same filesystem objects.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj is FSItem)
			{
				FSItem item = (FSItem)obj;
				return item.FSDependedTag == __FSDependedTag &&
					item.FSDependedParentTag == __FSDependedParentTag &&
					item.Name == __Name;
			}
			return false;
		}

		/// <summary>
		/// Object number in directory. Equal to zero for unique files,
		/// files with the same name are numbered in order of modification date.
		/// </summary>
		public UInt32 Number { get { return __Number; } set { __Number = value; } }

		/// <summary>
		/// get/set object's flag from user.
		/// </summary>
		public bool IsUserSelected 
		{
			// The selection flag lives in bit 0 of the user bits.
			get { return (__UserBits & 1) == 1; }
			// Masking with 254 clears only bit 0 and leaves the other seven user bits intact.
			set { if(value) __UserBits |= 1; else __UserBits &= 254; }
		}

		/// <summary>
		/// Hashes on the name only. This stays consistent with Equals because equal items always
		/// share a name. Name must be non-null here.
		/// </summary>
		public override int GetHashCode()
		{
			return __Name.GetHashCode();
		}

		/// <summary>
		/// object name
		/// </summary>
		public string Name { get { return __Name; } set { __Name = value; } }


		/// <summary>
		/// The name of item including name of data stream.
		/// </summary>
		public string NameStr
		{
			get 
			{ 
				// Unnumbered items show the raw name. Numbered ones put the number before the
				// stream, e.g. "a.txt:s" with Number 2 gives "a.txt (2):s".
				if (__Number > 0)
				{
					string stream = StreamName;
					if (stream != "")
						return BasicName + " (" + Number + "):" + stream;
					else
						return BasicName + " (" + Number + ")";
				}
				else
					return Name;
			}
		}

		/// <summary>
		/// Name of data stream, if is.
		/// </summary>
		public string StreamName
		{
			get
			{
				// Splits at the first colon, so "a:b:c" has stream "b:c". A colon at position 0 is
				// not a separator, so ":x" has no stream.
				int pos = Name.IndexOf(":"); 
				if(pos > 0)
					return Name.Substring(pos + 1);
				return "";
			}
		}

		/// <summary>
		/// Name of object without data stream name.
		/// </summary>
		public string BasicName
		{
			get
			{
				// Uses the same split rule as StreamName, so BasicName + ":" + StreamName rebuilds
				// Name whenever a stream exists.
				int pos = Name.IndexOf(":");
				if (pos > 0)
					return Name.Substring(0, pos);
				return Name;
			}
		}

		/// <summary>
		/// get/set creation date and time of the object
		/// </summary>
		public DateTime CreateDate { get { return __CreateDate; } set { __CreateDate = value; } }

		/// <summary>
		/// get/set  last modification of the object
		/// </summary>
		public DateTime ModifyDate { get { return __ModifyDate; } set { __ModifyDate = value; } }

		/// <summary>
		/// get/set file attributes. Archive, readonly, hidden, .etc.
		/// </summary>
		public FileAttributes Attributes { get { return __Attributes; } set { __Attributes = value; } }

		/// <summary>
		/// get/set link to the object's parent directory.
		/// </summary>
		public FSDirectoryItem Parent { get { return __Parent; } set { __Parent = value; } }

		/// <summary>
		/// Is object hidden?
		/// </summary>
		public bool IsHidden 
		{
			get 
			{
				return (__Attributes & FileAttributes.Hidden) == FileAttributes.Hidden;
			}
			set 
			{
				// Sets or clears only the Hidden flag and keeps every other attribute.
				if (value)
					__Attributes = __Attributes | FileAttributes.Hidden;
				else
					__Attributes = __Attributes & ~FileAttributes.Hidden;
			}
		}

		/// <summary>
		/// Is object deleted?
		/// </summary>
		public bool IsDeleted
		{
			get 
			{
				return (__Attributes & FileAttributes.Deleted) == FileAttributes.Deleted;
			}
			set 
			{
				if (value)
					__Attributes = __Attributes | FileAttributes.Deleted;
				else
					__Attributes = __Attributes & ~FileAttributes.Deleted;
			}
		}


		/// <summary>
		/// Is archive?
		/// </summary>
		public bool IsArchive 
		{
			get 
			{
				return (__Attributes & FileAttributes.Archive) == FileAttributes.Archive;
			}
			set 
			{
				if (value)
					__Attributes = __Attributes | FileAttributes.Archive;
				else
					__Attributes = __Attributes & ~FileAttributes.Archive;
			}
		}

		/// <summary>
		/// get/set object tag.
		/// Usually, there is a link to the file system structure contained object info.
		/// </summary>
		public object FSDependedTag { get { return __FSDependedTag; } set { __FSDependedTag = value; } }

		/// <summary>
		/// get/set parent object tag.
		/// Usually, there is a link to the file system structure contained object info.
		/// </summary>
		public object FSDependedParentTag { get { return __FSDependedParentTag; } set { __FSDependedParentTag = value; } }

		/// <summary>
		///  get/set object recovery info.
		/// </summary>
		public object RecoverInformation { get { return __RecoverInformation; } set { __RecoverInformation = value; } }
		
		/// <summary>
		/// Data size in friendly format.
		/// </summary>
		public string SizeStr 
		{
			get { return FSHelpers.FriendlySizeStr(__Size); }
		}

		/// <summary>
		/// Data size in bytes.
		/// </summary>
		public UInt64 SizeValue 
		{ 
			get { return __Size; }
			set { __Size = value; }
		}
	}

	/// <summary>
	/// Object structure for file in a filesystem. 
	/// </summary>
	public class FSFileItem : FSItem
	{
		public FSFileItem() 
		{
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			// Files must also match in size. GetHashCode stays name-based, since equal files still
			// share a name.
			if (obj is FSFileItem && base.Equals(obj))
			{
				FSFileItem f = (FSFileItem)obj;
				return f.SizeValue == SizeValue;
			}
			return false;
		}
	}

	/// <summary>
	/// Object structure for directory in a filesystem. 
	/// </summary>
	public class FSDirectoryItem : FSItem
	{
		public FSDirectoryItem() 
		{
		}
	}
}
