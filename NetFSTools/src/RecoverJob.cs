using System;
using System.Collections.Generic;
using Common;
using System.Runtime.InteropServices;
using System.IO;

namespace NetFSTools
{
	/// <summary>
	/// This job class implements simple file recovery functional.
	/// </summary>
	[ManageableJobPausableAttribute()]
	[ManageableJobStopableAttribute()]
	public class RecoverJob : ReportableThreadJob
	{
		/// <summary>
		/// Job intercepts this function when an attempt to recover a file is failed
		/// </summary>
		public delegate void OnRecoverFileErrorProc(RecoverJob sender, FileSystemBlock FSBlk, FSItem Target, string NotRecoveredName, Exception E);
		/// <summary>
		/// Job intercepts this function when an attempt to recover a file successfully completed
		/// </summary>
		public delegate void OnRecoverFileOkProc(RecoverJob sender, FileSystemBlock FSBlk, FSItem Target, string RecoveredName);

        
		/// <summary>
		/// Creates a file for writing, see LLHelpers documentation for CreateFile function
		/// </summary>
		[DllImport("LLHelpers.dll", CharSet=CharSet.Unicode, SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
		internal static extern IntPtr __CreateFile(String Name);
		/// <summary>
		/// Writes data to a file, see LLHelpers documentation for WriteFile function
		/// </summary>
		[DllImport("LLHelpers.dll", CharSet=CharSet.Ansi, SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
		internal static extern Boolean __WriteFile(IntPtr Handle, IntPtr Data, UInt32 DataSize);
		/// <summary>
		/// Closes a handle, see LLHelpers documentation for CloseDevice function
		/// </summary>
		[DllImport("LLHelpers.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
		internal static extern Boolean CloseDevice(IntPtr H);

		private OnRecoverFileErrorProc __OnRecoverFileError;
		/// <summary>
		/// User can subscribe to this event to received events when an attempt to recover a file is failed
		/// </summary>
		public event OnRecoverFileErrorProc OnRecoverFileError
		{
			// This is a lock-free update. It retries until no other thread has changed the field
			// between the read and the CompareExchange, so concurrent subscribers never overwrite
			// each other.
			add
			{
				OnRecoverFileErrorProc OldValue, NewValue;
				do
				{
					OldValue = __OnRecoverFileError;
					NewValue = (OnRecoverFileErrorProc)Delegate.Combine(OldValue, value);
				}
				while (OldValue != System.Threading.Interlocked.CompareExchange<OnRecoverFileErrorProc>(ref __OnRecoverFileError, NewValue, OldValue));
			}
			remove
			{
				OnRecoverFileErrorProc OldValue, NewValue;
				do
				{
					OldValue = __OnRecoverFileError;
					NewValue = (OnRecoverFileErrorProc)Delegate.Remove(OldValue, value);
				}
				while (OldValue != System.Threading.Interlocked.CompareExchange<OnRecoverFileErrorProc>(ref __OnRecoverFileError, NewValue, OldValue));
			}
		}

		private OnRecoverFileOkProc __OnRecoverFileOk;
		/// <summary>
		/// User can subscribe to this event to receive events when an attempt to recover a file successfully completed
		/// </summary>
		public event OnRecoverFileOkProc OnRecoverFileOk
		{
			// This uses the same retry loop as OnRecoverFileError.
			add
			{
				OnRecoverFileOkProc OldValue, NewValue;
				do
				{
					OldValue = __OnRecoverFileOk;
					NewValue = (OnRecoverFileOkProc)Delegate.Combine(OldValue, value);
				}
				while (OldValue != System.Threading.Interlocked.CompareExchange<OnRecoverFileOkProc>(ref __OnRecoverFileOk, NewValue, OldValue));
			}
			remove
			{
				OnRecoverFileOkProc OldValue, NewValue;
				do
				{
					OldValue = __OnRecoverFileOk;
					NewValue = (OnRecoverFileOkProc)Delegate.Remove(OldValue, value);
				}
				while (OldValue != System.Threading.Interlocked.CompareExchange<OnRecoverFileOkProc>(ref __OnRecoverFileOk, NewValue, OldValue));
			}
		}
	
		/// <summary>
		/// Creates a recover job which will generate progress reports with ReportingPeriod interval
		/// </summary>
		/// <param name="ReportingPeriod">Bytes of progress which must be accomulated before a new ProgressReport will be generated</param>
		public RecoverJob(int ReportingPeriod) : 
			base(0, ReportingPeriod)
		{
            // Exceptions are suppressed by default. JobProc turns suppression off only while it
            // validates its arguments and prepares the recover context, so that those failures
            // still propagate.
            SuppressJobException = true;
			// The fields start out holding the virtual Do methods. This way a derived class
			// receives the events without subscribing, and the fields are never null when JobProc
			// calls them.
			__OnRecoverFileOk = new OnRecoverFileOkProc(DoOnRecoverFileOk);
            __OnRecoverFileError = new OnRecoverFileErrorProc(DoOnRecoverFileError);
		}

		/// <summary>
		/// The default implementation for OnRecoverFileOk event. Does nothing.
		/// Override this method to handle the event in a derived class
		/// </summary>
		protected virtual void DoOnRecoverFileOk(RecoverJob sender, 
			FileSystemBlock FSBlk, FSItem Target, string RecoveredName)
		{}

		/// <summary>
		/// The default implementation for OnRecoverFileError event. Does nothing.
		/// Override this method to handle the event in a derived class
		/// </summary>
		protected virtual void DoOnRecoverFileError(RecoverJob sender, 
			FileSystemBlock FSBlk, FSItem Target, string NotRecoveredName, Exception E)
		{}

		/// <summary>
		/// <para>Sets the job in running state and instructs it to recover files</para>
		/// </summary>
		/// <param name="FSBlk">File system which will be used</param>
		/// <param name="Configuration">Configuration for this job instance which defines the rules for data recovery</param>
		public void Start(FileSystemBlock FSBlk, RecoverConfiguration Configuration)
		{
			Start(new Object[] { FSBlk, Configuration});
		}
		private void MakePath(String FileName)
		{
			String[] Bits = FileName.Split('/', '\\');

			String CurrName = Bits[0];
			if (CurrName != "" && !Directory.Exists(CurrName))
				Directory.CreateDirectory(CurrName);
			// On each pass, CurrName holds the components before Bits[i]. That prefix is created
			// before Bits[i] is appended, so the last component, which is the file name itself, is
			// never created as a directory. For example, "out/a/b.txt" creates "out" and then
			// "out" + separator + "a".
			for (int i = 1; i < Bits.Length; i ++)
			{
				if (CurrName != "" && !Directory.Exists(CurrName))
				 	Directory.CreateDirectory(CurrName);
				CurrName = CurrName + Path.DirectorySeparatorChar + Bits[i];

			}
		}
		private void RecoverFile(FileSystemBlock FSBlk, FSFileItem Item, String RecoverTargetName,
			Object RecoverContext, RecoverConfiguration Config, Segment RecoverBuffer)
		{
			MakePath(RecoverTargetName);
			IntPtr h = __CreateFile(RecoverTargetName);
			// -1 is the value this code treats as a failed create.
			if (h == (IntPtr)(-1))
				throw new IOException("File create error: " + Marshal.GetLastWin32Error());

			try
			{
				ILinearSpace FileSpace = FSBlk.Provider.GetFileSpace(Item, FSBlk, RecoverContext);

				UInt64 TotalSize = FileSpace.Size;
				UInt64 SizeToGo = TotalSize;
				UInt64 Offset = 0;

				uint BytesToCopy = 0;
				while (SizeToGo > 0)
				{
					if (IsStopping)
						throw new OperationCanceledException("Recovery stopped before the end of the file");

					// The buffer is locked per chunk, and the pausable section covers a single
					// read and write. A pause therefore takes effect between chunks, never in the
					// middle of one.
					lock(RecoverBuffer)
					{
						EnterPausableSection();
						try
						{
							BytesToCopy = RecoverBuffer.Size;
							// The last chunk is cut down to what remains. For example, a 2.5 MiB
							// file with a 1 MiB buffer is copied as 1, 1 and 0.5 MiB.
							if (BytesToCopy > SizeToGo)
								BytesToCopy = (uint)SizeToGo;

							FileSpace.ReadData(Offset, BytesToCopy, RecoverBuffer);
							if (!__WriteFile(h, RecoverBuffer.Data, BytesToCopy))
								throw new IOException("Write error: " + Marshal.GetLastWin32Error());

							Offset += BytesToCopy;
							SizeToGo -= BytesToCopy;

							if (TotalSize != 0)
							{
								SetupPercent((uint)(Offset * 100 / TotalSize));
							}
							else
							{
								SetupPercent(100);
							}
						}
						finally
						{
							LeavePausableSection();
						}
					}
				}

				// This runs inside the try, so an exception thrown by the success action sends the
				// file through the failure path.
				Config.ActionOnRecoverySuccess(Item, RecoverTargetName);
			}
			catch(Exception E)
			{
				// The handle is closed before ActionOnRecoveryFail so that the partially written
				// file can be deleted there. Setting h to -1 stops the finally block from closing
				// it a second time.
				CloseDevice(h);

				Config.ActionOnRecoveryFail(Item, RecoverTargetName, E);
				h = (IntPtr)(-1);
				throw E;
			}
			finally
			{
				// Progress is reported as 100 for a file whether it succeeded or failed.
				SetupPercent(100);
				if (h != (IntPtr)(-1))
				{
					CloseDevice(h);
				}
			}
		}

		/// <summary>
		/// Do not use this method directly.
		/// </summary>
		/// <param name="Context">arguments to this job</param>
		protected sealed override void JobProc(object Context)
		{
			// Context must be the two-element array built by Start: a FileSystemBlock followed by
			// a RecoverConfiguration.
			if (Context is object[])
			{

				object[] Args = (object[])Context;

				if (Args.Length != 2)
					throw new InvalidOperationException("Invalid argument number to RecoverJob: " + Args.Length);

				bool SuppressJobExceptionSave = SuppressJobException;
				SuppressJobException = false;

				FileSystemBlock FSBlk = Args[0] as FileSystemBlock;
				if(FSBlk == null)
					throw new InvalidOperationException("Invalid argument to RecoverJob: " + Args[0].GetType().Name);

				RecoverConfiguration Config = Args[1] as RecoverConfiguration;
				if (Config == null)
					throw new InvalidOperationException("Invalid argument to RecoverJob: " + Args[1].GetType().Name);

				// The file list is collected up front because its count sets TotalActions and the
				// provider receives the full list when it prepares the context.
				List<FSFileItem> FileList = new List<FSFileItem>();
				foreach (FSFileItem f in Config.EnumFilesToRecover())
					FileList.Add(f);

				object RecoverContext = FSBlk.Provider.PrepareRecoverContext(FSBlk, FileList);
				// Suppression is restored here, so exceptions from this point on follow the job's
				// normal setting.
				SuppressJobException = SuppressJobExceptionSave;

				TotalActions = (uint)FileList.Count;
				
				// One transfer buffer is allocated and reused for every file in the job.
				Segment RecoverBuffer = new Segment(Config.TransferBufferSize);
				String FileName;
				foreach (FSFileItem Item in FileList)
				{
					// Stopping is checked between files here and between chunks inside
					// RecoverFile.
					if (IsStopping)
						break;
					
					SetupActionAndIncrement(Item.Name);

					FileName = Config.GenerateFileName(Item);
					// A failure on one file is reported through OnRecoverFileError and the loop
					// moves on, so one bad file does not end the job.
					try
					{
						RecoverFile(FSBlk, Item, FileName, RecoverContext, Config, RecoverBuffer);

                        // This is raised only after RecoverFile has returned without an exception,
                        // including the success action.
                        SyncronizedCall(__OnRecoverFileOk, 
							this, FSBlk, Item, FileName);
					}
					catch(Exception E)
					{
						SyncronizedCall(__OnRecoverFileError, 
							this, FSBlk, Item, FileName, E);
					}
				}
			}
			else
				throw new InvalidOperationException("Invalid arguments for RecoverJob: " + Context.GetType().Name);

		}
		/// <summary>
		/// Abstract super class for recover configuration that is passed as an argument to RecoverJob's Start method
		/// </summary>
		public abstract class RecoverConfiguration
		{
			/// <summary>
			/// Obtains the files to recover by RecoverJob
			/// </summary>
			public abstract IEnumerable<FSFileItem> EnumFilesToRecover();

			/// <summary>
			/// If true, file recovery is forced
			/// </summary>
			public bool ForceFileRecovery = false;

			private FileSystemBlock __FSBlk;
			private RecoverJob __Job;

			/// <summary>
			/// Destination folder where files will be recovered.
			/// </summary>
			private String __RecoverFolderName = "";
			public String RecoverFolderName
			{
				get { return __RecoverFolderName; }
				set
				{
					__RecoverFolderName = value;
					int i = __RecoverFolderName.Length;
					// Trailing '/' and '\' characters are removed. For example, "out\\" becomes
					// "out" and "/" becomes "". GenerateFileName appends NodePath directly,
					// without adding a separator.
					while (i > 0 && (__RecoverFolderName[i - 1] == '\\' || __RecoverFolderName[i - 1] == '/'))
						i--;
					__RecoverFolderName = __RecoverFolderName.Substring(0, i);
				}
			}
			/// <summary>
			/// If true the files which have not been recovered successfully will be removed after creating
			/// </summary>
			public bool DeleteUnsuccessfulRecoveredFiles = true;
			/// <summary>
			/// The suffix that will be added to end of the filename for a log file name.
			/// The log file name is generated by concatenating a recovered file name and this suffix.
			/// </summary>
			public String ForcedRecoveryLogSuffix = "-force.log";

			/// <summary>
			/// String which is placed between name of a file and name of a stream within file.
			/// </summary>
			public char DataStreamDelimitter = ':';

			/// <summary>
			/// Size of buffer used to transfer files by RecoverJob
			/// </summary>
			public UInt32 TransferBufferSize = (1 << 20);

			/// <summary>
			/// Constructs configuration for a RecoverJob with FSBlk as a file system
			/// </summary>
			public RecoverConfiguration(FileSystemBlock FSBlk, RecoverJob Job)
			{
				__FSBlk = FSBlk;
				__Job = Job;
			}
			/// <summary>
			/// File system block associated with recovery
			/// </summary>
			protected FileSystemBlock FSBlock
			{ get { return __FSBlk; } }

			/// <summary>
			/// Recover job associated with recovery
			/// </summary>
			protected RecoverJob Job
			{ get { return __Job; } }

			/// <summary>
			/// This method is called by a RecoverJob to definegiven file system item recovery file name.
			/// Recover file name equals to RecoverFolder + FSBlk.NodePath(item, DataStreamDelimitter)
			/// </summary>
			/// <param name="Item">File system item to generate recovery file name for </param>
			/// <returns>Generated recover file name</returns>
			public virtual String GenerateFileName(FSFileItem Item)
			{
				// No separator is inserted here. The result depends on RecoverFolderName having no
				// trailing separator and on what NodePath returns.
				return RecoverFolderName + FSBlock.NodePath(Item, DataStreamDelimitter);
			}
			/// <summary>
			/// Returns true if file should be recovered
			/// </summary>
			/// <param name="Item">File system item being recovered</param>
			/// <param name="FirstDataBulk">The first bulk of data of the being recovered</param>
			/// <param name="FileNameOnDisk">The name of the generated recovered file name</param>
			/// <returns>true</returns>
			public virtual Boolean BasicPredRecoverControl(FSFileItem Item, Segment FirstDataBulk, String FileNameOnDisk)
			{
				return true;
			}
			/// <summary>
			/// Control hook for a recovered file. Does nothing by default.
			/// </summary>
			/// <param name="Item">File system item which was being recovered</param>
			/// <param name="RecoveredFileName">Generated file name for recovery output</param>
			public virtual void PostRecoverControl(FSFileItem Item, String RecoveredFileName)
			{}
			/// <summary>
			/// Called by RecoverJob when an attempt to recover a file fails.
			/// The default implementation deletes the unsuccessfully recovered file if DeleteUnsuccessfulRecoveredFiles
			/// is set to true.
			/// Overriden methods should call this method to preserve the said behavior.
			/// </summary>
			/// <param name="Item">File system item which was being recovered</param>
			/// <param name="RecoveryFileName">Generated file name for recovery output</param>
			/// <param name="E">Exception that has been thrown and caused the recovery to abort</param>
			public virtual void ActionOnRecoveryFail(FSFileItem Item, String RecoveryFileName, Exception E)
			{
				// RecoverFile closes the file handle before calling this, so the file can be
				// deleted.
				if (DeleteUnsuccessfulRecoveredFiles && File.Exists(RecoveryFileName))
					File.Delete(RecoveryFileName);
			}
			/// <summary>
			/// Called by RecoverJob when an attempt to recover a file is successfully ended.
			/// </summary>
			/// <param name="Item">File system item which has been recovered</param>
			/// <param name="RecoveryFileName">Recovery filename that has been generated by GenerateFileName method</param>
			public virtual void ActionOnRecoverySuccess(FSFileItem Item, String RecoveryFileName)
			{
			}
		}
		/// <summary>
		/// Implements concrete RecoverJob behavior which performs recovery of all files that are marked as "Selected by user".
		/// </summary>
		public class UserSelectedFilesConfiguration : RecoverConfiguration
		{
			/// <summary>
			/// Defines interface for files detagging.
			/// The Default value is: DoNotUnmark.
			/// </summary>
			public enum UnmarkFilePolicy
			{
				/// <summary>
				/// Do not unmark files that were marked by user, after recovery procedure.
				/// </summary>
				DoNotUnmark,
				/// <summary>
				/// Unmark only those files which recovery was successfully completed.
				/// </summary>
				UnmarkSuccessfulRecovered,
				/// <summary>
				/// Unmark all processed files - as successfully recovered as items for which
				/// recovery procedure was unsuccessfull.
				/// </summary>
				UnmarkAllProcessed
			}
			/// <summary>
			/// Defines the policy for files detagging after recovery procedure.
			/// The Default value is: DoNotUnmark.
			/// </summary>
			public UnmarkFilePolicy UnmarkPolicy;

			/// <summary>
			/// Constructs configuration for a RecoverJob with FSBlk as a file system, and 
			/// recover all items from the file system that are marked as "Selected by user"
			/// </summary>
			public UserSelectedFilesConfiguration(FileSystemBlock FSBlk, RecoverJob Job)
				: base(FSBlk, Job)
			{}
			/// <summary>
			/// Obtains the sequence which contains all item marked as "Selected By User".
			/// </summary>
			public override IEnumerable<FSFileItem> EnumFilesToRecover()
			{
				foreach (FSFileItem Item in FSBlock.EnumFileItems())
				{
					// Only items the user has selected are yielded. The sequence is lazy and is
					// enumerated once by JobProc.
					if (Item.IsUserSelected)
						yield return Item;
				}
			}
		}
		/// <summary>
		/// Implements concrete RecoverJob behavior which performs recovery of all files in the file system.
		/// </summary>
		public class RecoverAllAutoConfiguration : RecoverConfiguration
		{
			/// <summary>
			/// Constructs configuration for a RecoverJob with FSBlk as a file system.
			/// </summary>
			public RecoverAllAutoConfiguration(FileSystemBlock FSBlk, RecoverJob Job)
				: base(FSBlk, Job)
			{}
			/// <summary>
			/// Obtains the sequence containing all items in the file system.
			/// </summary>
			/// <returns>All file items of the file system</returns>
			public override System.Collections.Generic.IEnumerable<FSFileItem> EnumFilesToRecover()
			{
				foreach (FSFileItem Item in FSBlock.EnumFileItems())
				{
					yield return Item;
				}
			}
		}
	}
}
