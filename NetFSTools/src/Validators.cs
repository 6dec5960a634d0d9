using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

using Common;

namespace NetFSTools
{
	/// <summary>
	/// Abstract super class for recognizers of directory structures
	/// </summary>
	public abstract class DirectoryValidator : FSStructureValidator
	{
		/// <summary>
		/// Constructs an empty validator
		/// </summary>
		protected DirectoryValidator()
		{}
	}

	/// <summary>
	/// Implements an object that is capable to recognize NTFS INDX records in data streams.
	/// </summary>
	[Serializable()]
	public class INDXRecordValidator : DirectoryValidator
	{
		/// <summary>
		/// Constructs a validator for NTFS INDX records.
		/// </summary>
		public INDXRecordValidator()
		{}

		/// <summary>
		/// Constructor for an object deserialization. User software shouldn't use this constructor.
		/// </summary>
		public INDXRecordValidator(SerializationInfo info, StreamingContext context)
		{}

		/// <summary>
		/// Returns the class of structures recognized by this validator
		/// </summary>
		public override EStructureClass Class
		{
			get { return NetFSTools.EStructureClass.NTFS; }
		}
		/// <summary>
		/// Returns the complexity level of this validator
		/// </summary>
		public override EStructureComplexity Complexity
		{
			get { return NetFSTools.EStructureComplexity.Hard; }
		}

		/// <summary>
		/// Examines the data for INDX record
		/// </summary>
		/// <param name="Data">Data stream to perform basic examination on</param>
		/// <param name="Context">Scanner context which contains information about the scanner instance and the data being scanned</param>
		/// <param name="TagValue">Receives the tag value which can be obtained from Update Sequence value</param>
		/// <returns>Validation status</returns>
		public override EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref uint TagValue)
		{
			// Data must hold at least 0x24 bytes, because the last field read ends at 0x23. Values
			// are read in native byte order.
			NTFS_RECORD_TYPES Type = (NTFS_RECORD_TYPES)Marshal.ReadInt32(Data.Data);
			if (Type != NTFS_RECORD_TYPES.magic_INDX)
				return EStructureValidationStatus.Invalid;

			UInt32 ul_fix_offset = (UInt32)Marshal.ReadInt32(Data.Data, 0x18);
			// These offsets and sizes must be multiples of 8, and any other value rejects the
			// record.
			if ((ul_fix_offset & 7) != 0)
				return EStructureValidationStatus.Invalid;

			UInt32 ul_end_of_entries = (UInt32)Marshal.ReadInt32(Data.Data, 0x1C);
			if ((ul_end_of_entries & 7) != 0)
				return EStructureValidationStatus.Invalid;

			UInt32 ul_buffer_size = (UInt32)Marshal.ReadInt32(Data.Data, 0x20);
			if ((ul_buffer_size & 7) != 0)
				return EStructureValidationStatus.Invalid;

			// The 16-bit value is sign-extended on the way to uint: 0x8001 becomes 0xFFFF8001.
			TagValue = (uint)Marshal.ReadInt16(Data.Data, 6);

			return EStructureValidationStatus.LooksLike;
		}
	}

	/// <summary>
	/// Implements an object that is capable to recognize an NTFS MFT records in data streams.
	/// </summary>
	[Serializable()]
	public class MFTRecordValidator : FSStructureValidator, IFileInformationProvider
	{
		/// <summary>
		/// One 1024-byte buffer is shared by all instances, and each call to GetFileBaseInformation
		/// overwrites it.
		/// </summary>
		internal static Segment __StructureSegment = new Segment(NetFSConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE);
		/// <summary>
		/// Constructs a validator for NTFS MFT records.
		/// </summary>
		public MFTRecordValidator()
		{ }

		/// <summary>
		/// Constructor for an object deserialization. User software shouldn't use this constructor.
		/// </summary>
		public MFTRecordValidator(SerializationInfo info, StreamingContext context)
		{}
		/// <summary>
		/// Returns the class of the validator
		/// </summary>
		public override EStructureClass Class
		{
			get { return EStructureClass.NTFS; }
		}
		/// <summary>
		/// Returns the complexity level of the validator
		/// </summary>
		public override EStructureComplexity Complexity
		{
			get { return EStructureComplexity.Medium; }
		}

		/// <summary>
		/// Validates fragment of the data at 'Data' with 'Length' length.
		/// </summary>
		/// <param name="Data">Segment of memory containing the data to validate</param>
		/// <param name="Context">Scanner context which contains information about the scanner instance and the data being scanned</param>
		/// <param name="TagValue">Generic output value for this validator. In NTFS MFT validator it contains the USN.</param>
		/// <returns>Established structure validation status</returns>
		public override EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref uint TagValue)
		{
			// Data must hold at least 0x1C bytes for the reads below.
			NTFS_RECORD_TYPES Type = (NTFS_RECORD_TYPES)Marshal.ReadInt32(Data.Data);
			if (!NTFSFileEntry.is_valid_mft_magic(Type))
				return EStructureValidationStatus.Invalid;

			// Zero and INDX are rejected here even when the magic check above accepts them.
			if ((Type == 0) || (Type == NTFS_RECORD_TYPES.magic_INDX))
				return EStructureValidationStatus.Invalid;

			// Here the 16-bit field at 0x14 is tested, not the 32-bit field at 0x18 that INDX
			// uses.
			ushort us_fix_offset = (ushort)Marshal.ReadInt16(Data.Data, 0x14);
			if ((us_fix_offset & 7) != 0)
				return EStructureValidationStatus.Invalid;

			UInt32 ul_base_id = (UInt32)Marshal.ReadInt32(Data.Data, 0x18);
			if ((ul_base_id & 7) != 0)
				return EStructureValidationStatus.Invalid;

			// The same sign extension applies here: 0x8001 becomes 0xFFFF8001.
			TagValue = (uint)Marshal.ReadInt16(Data.Data, 0x6);

			return EStructureValidationStatus.LooksLike;
		}

		/// <summary>
		/// Obtains the file data independantly from stored locations of the file name and stored attributes.
		/// This means that the information about the files can be obtained by using only this validator and
		/// no other validators must be used in a loop for a validation process.
		/// </summary>
		/// <param name="StructureContainingBuffer">A bulk of data containing a structure identified by this validator instance</param>
		/// <param name="StructureOffset">An offset from the beginning of the bulk to the identified structure</param>
		/// <param name="Context">Scanner context which contains information about scanner instance and the data being scanned</param>
		/// <param name="IsDirectory">Output parameter: set to true if the file is a directory</param>
		/// <param name="IsDeleted">Output parameter: set to true if the file has been deleted</param>
		/// <param name="FileName">Output parameter: receives the name of the file</param>
		/// <param name="FileStartAbsoluteAddress">Output parameter: receives the sector which points to start of the $DATA attribute with ungamed name within the file</param>
		/// <param name="ClusterSize">Output parameter: receives the size of the cluster for the NTFS file</param>
		/// <param name="SkipBytes">Output parameter: receives the number of bytes to be skipped after processing this file.
		///		This is used to speed up the recognition process and to prevent false detection of a resident previously-deleted file inside an MFT</param>
		/// <param name="PreferredValidatorIndex">Receives the index of a validator that is recommended to be used with this file</param>
		/// <returns>True if enough information was collected, false if an error occured</returns>
		public bool GetFileBaseInformation(Segment StructureContainingBuffer, uint StructureOffset, FSScannerContext Context,
			ref Boolean IsDirectory, ref Boolean IsDeleted, ref String FileName,
			ref ulong FileStartAbsoluteAddress, ref uint ClusterSize, ref uint SkipBytes,
			ref int PreferredValidatorIndex)
		{
			IList<FSStructureValidator> Validators = Context.Validators;

			// The whole entry must lie in the buffer: offset 3072 in a 4096-byte buffer fits
			// exactly, while 3073 returns false without reading.
			if (StructureOffset + NetFSConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE <= StructureContainingBuffer.Size)
			{
				bool Result = true;
			
				try
				{
                    // The entry is copied so that parsing always sees exactly 1024 bytes starting
                    // at the structure.
                    StructureContainingBuffer.ReadData(StructureOffset, NetFSConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE, __StructureSegment);

                    // Parsed with an unknown MFT reference, since a scanned entry's position in
                    // the MFT is not known.
                    NTFSFileEntry Entry = new NTFSFileEntry(__StructureSegment, Context.SectorSize, false, NetFSConstants.NTFS_MFT_REF_UNKNOWN);

					// Set before the deleted check, so a deleted entry is skipped as a whole too.
					SkipBytes = NetFSConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE;
					IsDeleted = Entry.IsDeleted;
					IsDirectory = Entry.IsDirectoryEntry;
					// A deleted entry returns true with only IsDeleted, IsDirectory and SkipBytes
					// set.
					if (!IsDeleted)
					{
						ClusterSize = Entry.DetermineClusterSize();
						// An unknown cluster size or a null name leaves the remaining outputs
						// untouched, and the method still returns true.
						if (ClusterSize != NetFSConstants.CLUSTER_SIZE_UNKNOWN)
						{
							FileName = Entry.DetermineFileName();
							if (FileName != null)
							{
								if (IsDirectory == false)
								{
									// Cluster number times cluster size gives a byte offset:
									// cluster 100 with 4096-byte clusters is 409600.
									FileStartAbsoluteAddress = Entry.DetermineDataStartCluster() * ClusterSize;

									// The first validator in list order whose extension matches
									// wins. If none matches, PreferredValidatorIndex keeps the
									// value passed in.
									for (int i = 0; i < Validators.Count; i++)
									{
										FSStructureValidator V = Validators[i];
										if (V is BaseFileSignatureValidator)
										{
											BaseFileSignatureValidator B = (BaseFileSignatureValidator)V;
											if (B.CheckFileNameExtension(FileName))
											{
												PreferredValidatorIndex = i;
												break;
											}
										}
									}
					}
					else
					{
										// Reached when IsDirectory is true: the start address
										// comes from the INDX data, and the first INDX validator
										// in the list is preferred.
										FileStartAbsoluteAddress = Entry.DetermineINDXStartCluster() * ClusterSize;

										for (int i = 0; i < Validators.Count; i++)
										{
											FSStructureValidator V = Validators[i];
											if (V is INDXRecordValidator)
											{
												PreferredValidatorIndex = i;
												break;
											}
										}
								}
							}
						}
					}
					GC.SuppressFinalize(Entry);
				}
				catch
				{
					// Any exception while parsing gives false. Outputs already set before the
					// exception keep their new values.
					Result = false;
				}

				return Result;
			}
			return false;
		}
	}

	/// <summary>
	/// Abstract base class for file signature validators.
	/// </summary>
	public abstract class BaseFileSignatureValidator : FSStructureValidator
	{
		/// <summary>
		/// File database needs to know a file name extension to autoselect one of validators 
		/// implementing concrete file formats. This method returns true if the validator 
		/// implements the format the passed file belongs to.
		/// </summary>
		/// <param name="FileName">File name to check for a known format extension</param>
		/// <returns>true if the validator implements a format, which the passed file with FileName belongs to</returns>
		public abstract bool CheckFileNameExtension(String FileName);

		/// <summary>
		/// Returns the class of the validator
		/// </summary>
		public override EStructureClass Class
		{
			get { return NetFSTools.EStructureClass.FileSignature; }
		}
		/// <summary>
		/// Returns the complexity level for a file signature validator.
		/// </summary>
		public override EStructureComplexity Complexity
		{
			get { return NetFSTools.EStructureComplexity.Simple; }
		}
	}

	/// <summary>
	/// Implements an object that is capable to recognize a file signature of an EXE, DLL, SYS and OCX file
	/// in data streams.
	/// </summary>
	[Serializable()]
	public class EXEValidator : BaseFileSignatureValidator
	{
		/// <summary>
		/// Constructs a validator for EXE, DLL, SYS or OCX file signatures.
		/// </summary>
		public EXEValidator()
		{}

		/// <summary>
		/// Constructor for an object deserialization. User software shouldn't use this constructor.
		/// </summary>
		public EXEValidator(SerializationInfo info, StreamingContext context)
		{}

		/// <summary>
		/// Validates fragment of the data at 'Data' with 'Length' length.
		/// </summary>
		/// <param name="Data">Segment of memory containing the data to validate</param>
		/// <param name="Context"></param>
		/// <param name="TagValue"></param>
		/// <returns>Established structure validation status</returns>
		public override EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref uint TagValue)
		{
			// Only the first two bytes are compared, so any data that starts with them looks like
			// an EXE.
			UInt16 MagicEXE = (UInt16)Marshal.ReadInt16(Data.Data);
			if (MagicEXE == 0x5A4D)
				return EStructureValidationStatus.LooksLike;
			return EStructureValidationStatus.Invalid;
		}
		/// <summary>
		/// Supply an extension validator for EXE, DLL, SYS and OCX files.
		/// </summary>
		/// <param name="FileName">File name to check for EXE, DLL, SYS and OCX file name extensions</param>
		/// <returns>true if the file has a file name extension of EXE, DLL, SYS or OCX</returns>
		public override bool CheckFileNameExtension(string FileName)
		{
			// ToLower uses the current culture, and a null name throws. GetFileBaseInformation
			// only passes non-null names.
			string FLower = FileName.ToLower();
			return FLower.EndsWith(".exe") || FLower.EndsWith(".sys") || 
				FLower.EndsWith(".dll") || FLower.EndsWith(".ocx");
		}
	}

	/// <summary>
	/// Implements an object that is capable to recognize a file signature of a JPEG file
	/// in data streams.
	/// </summary>
	[Serializable()]
	public class JpegValidator : BaseFileSignatureValidator
	{
		/// <summary>
		/// Constructs a validator for JPEG file signatures.
		/// </summary>
		public JpegValidator()
		{}

		/// <summary>
		/// Constructor for an object deserialization. User software shouldn't use this constructor.
		/// </summary>
		public JpegValidator(SerializationInfo info, StreamingContext context)
		{}

		/// <summary>
		/// Validates fragment of the data at 'Data' with 'Length' length.
		/// </summary>
		/// <param name="Data">Segment of memory containing the data to validate</param>
		/// <param name="Context"></param>
		/// <param name="TagValue"></param>
		/// <returns>Established structure validation status</returns>
		public override EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref uint TagValue)
		{
			// The four bytes at offset 6, not at 0, are compared, so Data must hold at least 10
			// bytes.
			uint Jfif = (uint)Marshal.ReadInt32(Data.Data, 6);
			if (Jfif == 0x4649464a)
				return EStructureValidationStatus.LooksLike;
			return EStructureValidationStatus.Invalid;
		}
		/// <summary>
		/// Supply an extension validator for JPEG format.
		/// </summary>
		/// <param name="FileName">File name to check for jpg and jpeg name extensions</param>
		/// <returns>true if the file has a file name extension of .jpg of .jpeg</returns>
		public override bool CheckFileNameExtension(string FileName)
		{
			string FLower = FileName.ToLower();
			return FLower.EndsWith(".jpg") || FLower.EndsWith(".jpeg");
		}
	}

	/// <summary>
	/// Implements an object that is capable to recognize a file signature of a GIF file
	/// in data streams.
	/// </summary>
	[Serializable()]
	public class GifValidator : BaseFileSignatureValidator
	{
		/// <summary>
		/// Constructs a validator for GIF file signatures.
		/// </summary>
		public GifValidator()
		{}

		/// <summary>
		/// Constructor for an object deserialization. User software shouldn't use this constructor.
		/// </summary>
		public GifValidator(SerializationInfo info, StreamingContext context)
		{}

		/// <summary>
		/// Validates fragment of the data at 'Data' with 'Length' length.
		/// </summary>
		/// <param name="Data">Segment of memory containing the data to validate</param>
		/// <param name="Context"></param>
		/// <param name="TagValue"></param>
		/// <returns>Established structure validation status</returns>
		public override EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref uint TagValue)
		{
			uint GIF89a = (uint)Marshal.ReadInt32(Data.Data, 0);
			if (GIF89a == 0x38464947)
				return EStructureValidationStatus.LooksLike;
			return EStructureValidationStatus.Invalid;
		}
		/// <summary>
		/// Supply an extension validator for GIF files.
		/// </summary>
		/// <param name="FileName">File name to check for a gif name extension</param>
		/// <returns>true if the file has a file name extension of .gif</returns>
		public override bool CheckFileNameExtension(string FileName)
		{
			string FLower = FileName.ToLower();
			return FLower.EndsWith(".gif");
		}
	}

	/// <summary>
	/// Implements an object that is capable to recognize a file signature of a RAR file
	/// in data streams.
	/// </summary>
	[Serializable()]
	public class RarValidator : BaseFileSignatureValidator
	{
		/// <summary>
		/// Constructs a validator for RAR file signatures.
		/// </summary>
		public RarValidator()
		{}

		/// <summary>
		/// Constructor for an object deserialization. User software shouldn't use this constructor.
		/// </summary>
		public RarValidator(SerializationInfo info, StreamingContext context)
		{}

		/// <summary>
		/// Validates fragment of the data at 'Data' with 'Length' length.
		/// </summary>
		/// <param name="Data">Segment of memory containing the data to validate</param>
		/// <param name="Context"></param>
		/// <param name="TagValue"></param>
		/// <returns>Established structure validation status</returns>
		public override EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref uint TagValue)
		{
			uint Rar = (uint)Marshal.ReadInt32(Data.Data);
			if (Rar == 0x21726152)
				return EStructureValidationStatus.LooksLike;
			return EStructureValidationStatus.Invalid;
		}
		/// <summary>
		/// Supply an extension validator for RAR format.
		/// </summary>
		/// <param name="FileName">File name to check for a rar name extension</param>
		/// <returns>true if the file has a file name extension of .rar</returns>
		public override bool CheckFileNameExtension(string FileName)
		{
			string FLower = FileName.ToLower();
			return FLower.EndsWith(".rar");
		}
	}

	/// <summary>
	/// Implements an object that is capable to recognize a file signature of a ZIP file
	/// in data streams.
	/// </summary>
	[Serializable()]
	public class ZipValidator : BaseFileSignatureValidator
	{
		/// <summary>
		/// Constructs a validator for ZIP file signatures.
		/// </summary>
		public ZipValidator()
		{}

		/// <summary>
		/// Constructor for an object deserialization. User software shouldn't use this constructor.
		/// </summary>
		public ZipValidator(SerializationInfo info, StreamingContext context)
		{}

		/// <summary>
		/// Validates fragment of the data at 'Data' with 'Length' length.
		/// </summary>
		/// <param name="Data">Segment of memory containing the data to validate</param>
		/// <param name="Context"></param>
		/// <param name="TagValue"></param>
		/// <returns>Established structure validation status</returns>
		public override EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref uint TagValue)
		{
			// Only two bytes are compared, so matches are frequent in arbitrary data.
			UInt16 MagicZIP = (UInt16)Marshal.ReadInt16(Data.Data);
			if (MagicZIP == 0x4B50)
				return EStructureValidationStatus.LooksLike;
			return EStructureValidationStatus.Invalid;
		}
		/// <summary>
		/// Supply an extension validator for ZIP format.
		/// </summary>
		/// <param name="FileName">File name to check for a zip name extension</param>
		/// <returns>true if the file has a file name extension of .zip</returns>
		public override bool CheckFileNameExtension(string FileName)
		{
			string FLower = FileName.ToLower();
			return FLower.EndsWith(".zip");
		}
	}

	/// <summary>
	/// Implements an object that is capable to recognize a file signature of a BMP file
	/// in data streams.
	/// </summary>
	[Serializable()]
	public class BmpValidator : BaseFileSignatureValidator
	{
		/// <summary>
		/// Constructs a validator for BMP file signatures.
		/// </summary>
		public BmpValidator()
		{}

		/// <summary>
		/// Constructor for an object deserialization. User software shouldn't use this constructor.
		/// </summary>
		public BmpValidator(SerializationInfo info, StreamingContext context)
		{}

		/// <summary>
		/// Validates fragment of the data at 'Data' with 'Length' length.
		/// </summary>
		/// <param name="Data">Segment of memory containing the data to validate</param>
		/// <param name="Context"></param>
		/// <param name="TagValue"></param>
		/// <returns>Established structure validation status</returns>
		public override EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref uint TagValue)
		{
			// Only two bytes are compared, so matches are frequent in arbitrary data.
			UInt16 MagicBMP = (UInt16)Marshal.ReadInt16(Data.Data);
			if (MagicBMP == 0x4D42)
				return EStructureValidationStatus.LooksLike;
			return EStructureValidationStatus.Invalid;
		}
		/// <summary>
		/// Supply an extension validator for BMP format.
		/// </summary>
		/// <param name="FileName">File name to check for a bmp name extension</param>
		/// <returns>true if the file has a file name extension of .bmp</returns>
		public override bool CheckFileNameExtension(string FileName)
		{
			string FLower = FileName.ToLower();
			return FLower.EndsWith(".bmp");
		}
	}

	/// <summary>
	/// Implements an object that is capable to recognize a file signature of a DOC/XLS file
	/// in data streams.
	/// </summary>
	[Serializable()]
	public class DocXlsValidator : BaseFileSignatureValidator
	{
		/// <summary>
		/// Constructs a validator for DOC/XLS file signatures.
		/// </summary>
		public DocXlsValidator()
		{}

		/// <summary>
		/// Constructor for an object deserialization. User software shouldn't use this constructor.
		/// </summary>
		public DocXlsValidator(SerializationInfo info, StreamingContext context)
		{}

		/// <summary>
		/// Validates fragment of the data at 'Data' with 'Length' length.
		/// </summary>
		/// <param name="Data">Segment of memory containing the data to validate</param>
		/// <param name="Context"></param>
		/// <param name="TagValue"></param>
		/// <returns>Established structure validation status</returns>
		public override EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref uint TagValue)
		{
			// All four leading bytes must match this value, read in native byte order.
			uint MagicDOC = (uint)Marshal.ReadInt32(Data.Data, 0);
			if (MagicDOC == 0xE011CFD0)
				return EStructureValidationStatus.LooksLike;
			return EStructureValidationStatus.Invalid;
		}
		/// <summary>
		/// Supply an extension validator for DOC and XLS format.
		/// </summary>
		/// <param name="FileName">File name to check for doc and xls name extensions</param>
		/// <returns>true if the file has a file name extension of .doc or .xls</returns>
		public override bool CheckFileNameExtension(string FileName)
		{
			string FLower = FileName.ToLower();
			if (FLower.EndsWith(".doc") || FLower.EndsWith(".xls"))
				return true;
			else
				return false;
		}
	}

	/// <summary>
	/// Implements an object that is capable to recognize a file signature of a LIB file
	/// in data streams.
	/// </summary>
	[Serializable()]
	public class LibValidator : BaseFileSignatureValidator
	{
		/// <summary>
		/// Constructs a validator for LIB file signatures.
		/// </summary>
		public LibValidator()
		{}

		/// <summary>
		/// Constructor for an object deserialization. User software shouldn't use this constructor.
		/// </summary>
		public LibValidator(SerializationInfo info, StreamingContext context)
		{}

		/// <summary>
		/// Supply an extension validator for LIB format.
		/// </summary>
		/// <param name="FileName">File name to check for lib extensions</param>
		/// <returns>true if the file has a file name extension of .lib</returns>
		public override bool CheckFileNameExtension(string FileName)
		{
			string FLower = FileName.ToLower();
			return FLower.EndsWith(".lib");
		}

		/// <summary>
		/// Validates fragment of the data at 'Data' with 'Length' length.
		/// </summary>
		/// <param name="Data">Segment of memory containing the data to validate</param>
		/// <param name="Context"></param>
		/// <param name="TagValue"></param>
		/// <returns>Established structure validation status</returns>
		public override EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref uint TagValue)
		{
			uint MagicLIB = (uint)Marshal.ReadInt32(Data.Data, 0);
			if (MagicLIB == 0x72613C21)
				return EStructureValidationStatus.LooksLike;
			return EStructureValidationStatus.Invalid;
		}
	}
	/// <summary>
	/// Constants used for ntfs recognition
	/// </summary>
	public static class NetFSConstants
	{
		/// <summary>
		/// Mask used to determine a valid MFT reference
		/// </summary>
		public static ulong NTFS_MFT_REF_MASK = 0x0000FFFFFFFFFFFF;
		/// <summary>
		/// Value that is returned when function needs to return a value but doesn't know what the value should be
		/// </summary>
		public static ulong NTFS_MFT_REF_UNKNOWN = 0xFFFFFFFFFFFFFFFF;
		/// <summary>
		/// Value that is returned when function needs to return a value but doesn't know what the value should be
		/// </summary>
		public static ulong UNKNOWN_SIZE = 0xFFFFFFFFFFFFFFFF;
		/// <summary>
		/// Value used when the cluster size is unknown
		/// </summary>
		public static uint CLUSTER_SIZE_UNKNOWN = 0x00000000;
		/// <summary>
		/// Default MFT entry size
		/// </summary>
		public static uint NTFS_DEFAULT_MFT_ENTRY_SIZE = 0x00000400;
		/// <summary>
		/// Default cluster size
		/// </summary>
		public static uint NTFS_DEFAULT_CLUSTER_SIZE = 0x00001000;
		/// <summary>
		/// Default compression unit
		/// </summary>
		public static byte NTFS_DEFAULT_COMPRESSION_UNIT = 0x04;
	}
}
