/*
 * Reads an NTFS FILE_NAME attribute value from a Segment and exposes it through IFileNameInfo and
 * IFileAttributes. The constructor checks bounds, name type and name length once. After that,
 * every property reads its field directly from fixed offsets in the Segment. Timestamps come back
 * as DateTime values and flag bits as FileAttributes, while the MFT reference of the owning record
 * is supplied by the caller.
 */
namespace NetFSTools
{
	using System;
	using System.Runtime.InteropServices;

	using Common;

	#region This is the main attribute type describing a file definition

	public class NTFSFileNameAttr : IFileNameInfo, IFileAttributes
	{
		private Segment __Segment;
		private uint __Offset;
		private uint __AttrSize;

		private ulong __MFTRef;
		public NTFSFileNameAttr(Segment ASegment, uint AOffset, uint AAttrSize, ulong AMFTRef)
		{
			this.__Segment = ASegment;
			this.__MFTRef = AMFTRef;

			this.__Offset = AOffset;
			this.__AttrSize = AAttrSize;

			// The whole attribute value must lie inside the Segment before any field is read.
			if (AOffset + AAttrSize > ASegment.Size)
			{
				throw new Exception(@"FILE_NAME_ATTR overflows segment");
			}

			// Only the two lowest bits may be set, so the name-type byte can only hold the values
			// 0 through 3.
			if ( (FileNameType & (FILE_NAME_TYPE_FLAGS)(~3)) != 0 )
			{
				throw new Exception(@"FILE_NAME_ATTR invalid file name type");
			}
			
			// The name starts at byte 66 and takes two bytes per UTF-16 character. For example, a
			// length of 5 needs __Offset + 76 to be within the Segment.
			if ( __Offset + 66 + FileNameLength * 2 > ASegment.Size)
			{
				throw new Exception(@"FILE_NAME_ATTR invalid file name length");
			}
			if ( FileNameLength == 0 )
			{
				throw new Exception(@"FILE_NAME_ATTR zero file name length");
			}
		}
		public ulong ParentDirectoryMFTRef
		{
			get
			{
				return (ulong)(Marshal.ReadInt64(__Segment.Data, (int)(__Offset+0)));
			}
		}
		public long AllocatedSize
		{
			get
			{
				return (Marshal.ReadInt64(__Segment.Data, (int)(__Offset+40)));
			}
		}
		public ulong FileSize
		{
			get
			{
				return (ulong)(Marshal.ReadInt64(__Segment.Data, (int)(__Offset+48)));
			}
		}
		public ulong MFTRef
		{
			get
			{
				return __MFTRef;
			}
		}
		public FILE_ATTR_FLAGS FileAttrFlags
		{
			get
			{
				uint Val = (uint)(Marshal.ReadInt32(__Segment.Data, (int)(__Offset+56)));
			
				return (FILE_ATTR_FLAGS)Val;
			}
		}
		public UInt16 PackedEASize
		{
			get
			{
				return (UInt16)(Marshal.ReadInt16(__Segment.Data, (int)(__Offset+60)));
			}
		}
		public UInt32 ReparsePointTag
		{
			get
			{
				// Reads the same offset as PackedEASize, but as a 32-bit value.
				return (UInt32)(Marshal.ReadInt32(__Segment.Data, (int)(__Offset+60)));
			}
		}
		public byte FileNameLength
		{
			get
			{
				return Marshal.ReadByte(__Segment.Data, (int)(__Offset+64));
			}
		}
		public FILE_NAME_TYPE_FLAGS FileNameType
		{
			get
			{
				return (FILE_NAME_TYPE_FLAGS)Marshal.ReadByte(__Segment.Data, (int)(__Offset+65));
			}
		}
		public bool IsWin32FileName
		{
			get
			{
				return (FileNameType & FILE_NAME_TYPE_FLAGS.FILE_NAME_WIN32) == (FILE_NAME_TYPE_FLAGS.FILE_NAME_WIN32);
			}
		}
		public bool IsWin32FileNameOnly
		{
			get
			{
				return FileNameType == FILE_NAME_TYPE_FLAGS.FILE_NAME_WIN32;
			}
		}
		public bool IsDOSFileName
		{
			get
			{
				return (FileNameType & FILE_NAME_TYPE_FLAGS.FILE_NAME_DOS) == (FILE_NAME_TYPE_FLAGS.FILE_NAME_DOS);
			}
		}
		public bool IsDOSFileNameOnly
		{
			get
			{
				return FileNameType == FILE_NAME_TYPE_FLAGS.FILE_NAME_DOS;
			}
		}
		public bool IsPosixFileName
		{
			get
			{
				return FileNameType == FILE_NAME_TYPE_FLAGS.FILE_NAME_POSIX;
			}
		}
		public string FileName
		{
			get
			{
				// The name is read directly after the 66-byte fixed header, and FileNameLength
				// gives its size in characters.
				return Marshal.PtrToStringUni( (System.IntPtr)((long)__Segment.Data+(int)__Offset+66), (int)FileNameLength);
			}
		}
		#region IFileNameInfo Members

		public DateTime LastMFTChangeTime{
			get
			{
				// DateTime.FromFileTime converts the stored FILETIME tick count to local time.
				return DateTime.FromFileTime(Marshal.ReadInt64(__Segment.Data, (int)(__Offset+24)));
			}
		}

		public DateTime CreateTime{
			get
			{
				return DateTime.FromFileTime(Marshal.ReadInt64(__Segment.Data, (int)(__Offset+8)));
			}
		}

		public DateTime ModifyTime{
			get
			{
				return DateTime.FromFileTime(Marshal.ReadInt64(__Segment.Data, (int)(__Offset+16)));
			}
		}

		public DateTime AccessTime{
			get
			{
				return DateTime.FromFileTime(Marshal.ReadInt64(__Segment.Data, (int)(__Offset+32)));
			}
		}
		#endregion

		#region IFileAttributes Members

		public FileAttributes Attributes
		{
			get
			{
				// Only the hidden, archive, read-only, system and temporary flags are mapped.
				// Every other FILE_ATTR_FLAGS bit is dropped.
				FileAttributes RAttributesValue = 0;
				FILE_ATTR_FLAGS FileNameAttributes = FileAttrFlags;
				
				if ( (FileNameAttributes & FILE_ATTR_FLAGS.FILE_ATTR_HIDDEN)
					== FILE_ATTR_FLAGS.FILE_ATTR_HIDDEN )
					RAttributesValue |= FileAttributes.Hidden;
				

				if ( (FileNameAttributes & FILE_ATTR_FLAGS.FILE_ATTR_ARCHIVE)
					== FILE_ATTR_FLAGS.FILE_ATTR_ARCHIVE )
					RAttributesValue |= FileAttributes.Archive;

				if ( (FileNameAttributes & FILE_ATTR_FLAGS.FILE_ATTR_READONLY)
					== FILE_ATTR_FLAGS.FILE_ATTR_READONLY )
					RAttributesValue |= FileAttributes.ReadOnly;

				if ( (FileNameAttributes & FILE_ATTR_FLAGS.FILE_ATTR_SYSTEM)
					== FILE_ATTR_FLAGS.FILE_ATTR_SYSTEM )
					RAttributesValue |= FileAttributes.System;

				if ( (FileNameAttributes & FILE_ATTR_FLAGS.FILE_ATTR_TEMPORARY)
					== FILE_ATTR_FLAGS.FILE_ATTR_TEMPORARY )
					RAttributesValue |= FileAttributes.Temporary;

				return RAttributesValue;
			}
		}

		#endregion

		#region IFileDescriptor Members

		public object ParentDirectoryDescriptor
		{
			get
			{
				return this.ParentDirectoryMFTRef;
			}
		}

		public object Descriptor
		{
			get
			{
				// Returns the MFT reference passed to the constructor, boxed, and not any value
				// read from the attribute.
				return this.__MFTRef;
			}
		}

		public bool IsDirectory
		{
			get
			{
				// A name counts as a directory when its flags mark an $I30 index as present.
				return (FileAttrFlags & FILE_ATTR_FLAGS.FILE_ATTR_I30_INDEX_PRESENT) == FILE_ATTR_FLAGS.FILE_ATTR_I30_INDEX_PRESENT;
			}
		}

		public bool IsAlias
		{
			get
			{
				// Only a name whose type is exactly DOS counts as an alias. A combined
				// Win32-and-DOS name does not.
				if ( IsDOSFileNameOnly ) return true;
				
				return false;
			}
		}
		#endregion
	}
	#endregion
}
