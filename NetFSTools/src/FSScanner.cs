/*
 * Scans a whole linear space sector by sector for known file-system structures and records what it
 * finds in an FSScannerContext. Start sizes the read chunks and sets the step to the context's
 * sector size, creates a ThreadedSpaceReader and starts the job. JobProc then takes filled buffers
 * from the reader, runs every registered validator at each sector of each buffer, and returns each
 * buffer to the reader. Each hit is routed by validator kind into the context's file-signature,
 * directory-signature or per-class structure stores. Pause and resume are passed on to the reader.
 */
using System;

using Common;

namespace NetFSTools
{
    [ManageableJobPausable]
    [ManageableJobStopable]
    public class FSScanner : ReportableThreadJob
    {
        //--------------
        //Single structure, to work with the scanner
        internal struct ScannerParameters
        {
            public ILinearSpace Space;                  //To reference from override functions
            public FSScannerContext Context;            //To reference from derived jobs
            public uint Granularity;                    //To reference by the strucutre validator + requested granularity
            public FSScanner Scanner;                   //To reference from derived jobs
        }
        //--------------
        public delegate void OnScannerExceptionProc(FSScannerContext ScannerContext, FSScanner Scanner, ulong pos, Exception E);
        //----------------
        public event OnScannerExceptionProc OnScannerException;
        //-------

        ThreadedSpaceReader __SpaceReader = null;
        ILinearSpace __ScannedSpace = null;

        uint __StructuresFound = 0;

        //Scan step; set to the sector size when the scan starts
        uint __Granularity = 0;

        FSScannerContext __ScannerContext = null;

        //---------
        public FSScanner(FSScannerContext Context, int ReportingPeriod)
            : base(1, ReportingPeriod)
        {
            // The constructor installs a handler that does nothing, so the event always has a
            // handler when raised from a read error, and read errors are ignored unless a caller
            // adds its own handler.
            OnScannerException = new OnScannerExceptionProc(_OnScanException);
            __ScannerContext = Context;
        }
        //---------
        public uint StructuresFound
        {
            get
            {
                return __StructuresFound;
            }
        }
        //----------
        /* Default handler for scan exceptions;
         * it just surppresses all exceptions, and ignores them. */
        protected void _OnScanException(FSScannerContext ScannerContext,FSScanner Scanner, ulong pos, Exception E)
        {
        }
        //--------
        //Returns the current scanner position
        public ulong CurrentScannerPosition
        {
            get
            {
                return __SpaceReader.CurrentReaderPosition;
            }
        }
        //-------
        void __ProcessBlock(Segment Buffer, ulong pos)
        {
            uint bOff = 0;
            uint End = Buffer.Size;
            // Each buffer is cut into __Granularity-sized pieces. The stop check and the pausable
            // section are done once per piece, so a pause or stop takes effect between two
            // sectors, not between buffers.
            while (bOff < End)
            {
                //Stop the scan, if the job has been stopped
                if (IsStopping == true)
                    return;
                EnterPausableSection();
                try
                {
                    Segment Cmp = new Segment(Buffer,
                        bOff, __Granularity);
                    EStructureComplexity BestComplexity =
                        EStructureComplexity.Simple;
                    FSStructure FSS = new FSStructure();
                    bool DiscoverPending = false;

                    // Validators are tried in list order. The first Valid answer is recorded at
                    // once and ends the search. Otherwise the LooksLike answer with the highest
                    // complexity is kept, and on a tie the later validator wins because the
                    // comparison is >=.
                    for (int j = 0; j < __ScannerContext.Validators.Count; ++j)
                    {
                        FSStructureValidator Validator = __ScannerContext.Validators[j];
                        EStructureComplexity StructComplexity =
                            Validator.Complexity;
                        uint Tag = 0;
                        EStructureValidationStatus EV = 
                            Validator.Validate(Cmp, __ScannerContext, ref Tag);

                        if (EV == EStructureValidationStatus.Valid)
                        {
                            // The sector number is the absolute byte position divided by the step.
                            // With a buffer at 0x500000, an offset of 1024 and 512-byte sectors,
                            // this gives sector 10242.
                            __AddStructure(new FSStructure((uint)((pos + bOff) / __Granularity), j, Tag),
                                __Granularity, Buffer, bOff);
                            // Clearing the flag stops an earlier LooksLike candidate from also
                            // being added for this sector.
                            DiscoverPending = false;
                            break;
                        }
                        else if ((EV == EStructureValidationStatus.LooksLike) &&
                            (StructComplexity >= BestComplexity))
                        {
                            FSS = new FSStructure((uint)((pos + bOff) / __Granularity), j, Tag);
                            DiscoverPending = true;
                            BestComplexity = StructComplexity;
                        }
                    }

                    if (DiscoverPending == true)
                    {
                        __AddStructure(FSS,
                            __Granularity, Buffer, bOff);
                        // Placement information is only extracted from LooksLike hits. The
                        // provider must succeed and report a named, undeleted entry with a nonzero
                        // cluster size, a nonzero start and a validator index. Only a file paired
                        // with a file-signature validator, or a directory paired with a directory
                        // validator, is recorded.
                        if ((FSS.GetValidator(__ScannerContext) is IFileInformationProvider))
                        {
                            IFileInformationProvider IFIP =
                                (IFileInformationProvider)FSS.GetValidator(__ScannerContext);
                            bool IsDirectory = false;
                            bool IsDeleted = false;
                            string FileName = null;
                            ulong FileStartAddress = 0;
                            uint ClusterSize = 0;
                            uint SkipBytes = __Granularity;
                            int ValidatorIndex = -1;
                            if ((IFIP.GetFileBaseInformation(Buffer, bOff, __ScannerContext,
                                ref IsDirectory, ref IsDeleted, ref FileName, ref FileStartAddress,
                                ref ClusterSize, ref SkipBytes, ref ValidatorIndex) == true) &&
                                (FileName != null) && (IsDeleted == false) && 
                                (ClusterSize != 0) && (FileStartAddress != 0) && (ValidatorIndex >= 0))
                            {
                                if ((IsDirectory == false) && (__ScannerContext.Validators[ValidatorIndex]
                                    is BaseFileSignatureValidator))
                                    __AddFileInformation(ValidatorIndex, (uint)(FileStartAddress / __ScannerContext.SectorSize));
                                else if ((IsDirectory == true) && (__ScannerContext.Validators[ValidatorIndex]
                                    is DirectoryValidator))
                                    __AddDirectoryInformation(ValidatorIndex, (uint)(FileStartAddress / __ScannerContext.SectorSize));
                            }
                        }
                    }
                }
                finally
                {
                    LeavePausableSection();
                }
                bOff += __Granularity;
            }
        }
        protected override void DoOnPause(ManagableThreadJob Job)
        {
            base.DoOnPause(Job);
            // The reader is paused as well, so it does not keep filling buffers while processing
            // is held.
            __SpaceReader.Pause();
        }
        protected override void DoOnResume(ManagableThreadJob Job)
        {
            base.DoOnResume(Job);
            __SpaceReader.Resume();
        }
        protected override void JobProc(object _Context)
        {
            SetupActionAndIncrement("Scanning drive");
            __SpaceReader.Start();
            while (true)
            {
                if (IsStopping == true)
                {
                    __SpaceReader.Stop();
                    break;
                }
                // When no buffer is ready, the loop polls again until the reader reports
                // ReadComplete. Only then does a null result end the scan.
                ThreadedSpaceReader.SpaceReaderQueueElement SREE = __SpaceReader.DequeueReadyBuffer();
                if (SREE == null)
                {
                    if (__SpaceReader.ReadComplete == false)
                        continue;
                    break;
                }
                __ProcessBlock(SREE.Buffer, SREE.SpacePosition);
                // The buffer goes back to the reader only after processing, because the reader may
                // refill it as soon as it is returned.
                __SpaceReader.EnqueueFreeBuffer(SREE.Buffer);
            }

            // The progress is set to 100 whether the scan finished or was stopped.
            SetupPercent(100);
        }
        private void __SpaceReader_OnReaderProgress(ThreadedSpaceReader Reader, ulong BytesComplete)
        {
            // Percent done is bytes read times 100 over the space size. For example, 2.5 GB read
            // of 10 GB gives 25.
            ulong val = (BytesComplete * 100);
            val /= __ScannedSpace.Size;
            SetupPercent((uint)val);
        }
        private void __SpaceReader_OnReaderException(ThreadedSpaceReader Reader, ulong Pos, uint ReadSize, Exception InnerException)
        {
            OnScannerException(__ScannerContext, this, Pos, InnerException);
        }

        //--------
        //Internally adds a anonmymous structure to the context.
        internal void __AddStructure(FSStructure Struc, ulong Granularity, Segment Buffer, uint Position)
        {
            // File-signature hits store only their sector, and directory hits store their sector
            // and tag. Only other structures are stored by class and counted in StructuresFound.
            if (Struc.GetValidator(__ScannerContext) is BaseFileSignatureValidator)
            {
                __ScannerContext.AddFileSignatureSector(Struc.ValidatorIndex, Struc.Sector);
            }
            else if (Struc.GetValidator(__ScannerContext) is DirectoryValidator)
                __ScannerContext.AddDirectorySignature(Struc.ValidatorIndex, Struc.Sector, Struc.Tag);
            else
            {
                __ScannerContext.AddStructure(Struc, Granularity);
                __StructuresFound++;
            }
        }
        //--------
        //Internally adds directory or file placement information to the scan context.
        internal void __AddDirectoryInformation(int ValidatorIndex, uint StartingSector)
        {
            __ScannerContext.AddDirectoryPlacement(ValidatorIndex, StartingSector);
        }
        internal void __AddFileInformation(int ValidatorIndex, uint StartingSector)
        {
            __ScannerContext.AddFilePlacement(ValidatorIndex, StartingSector);
        }
        //--------
        //Start the recovery operation
        public void Start()
        {
            // With no validators, every sector would be scanned without any chance of a result, so
            // the scan is refused.
            if (__ScannerContext.Validators.Count == 0)
                throw new Exception("There no validators to start scan process");

            //Reads the space in 5mb chunks; minus a few bytes to ensure the chunking mode
            //aligns to any sector size efficiently.

            uint ChunkSize = 0x500000;
            // The chunk is trimmed to a whole number of sectors so that no sector is split across
            // two buffers. Example: 0x500000 is 5242880 bytes, which is already a multiple of 512
            // and 4096, but with 520-byte sectors the remainder 240 is removed, leaving 5242640.
            uint ChunkRemainder = (ChunkSize % __ScannerContext.SectorSize);

            //Align chunk size to sector size
            if (ChunkRemainder != 0)
                ChunkSize -= ChunkRemainder;

            __ScannedSpace = __ScannerContext.Space;
            // The step is set here, so ProcessBlock and JobProc depend on Start having run before
            // the job runs.
            __Granularity = __ScannerContext.SectorSize;
            __SpaceReader = new ThreadedSpaceReader(__ScannedSpace, ChunkSize, 3);
            __SpaceReader.OnReaderProgress += __SpaceReader_OnReaderProgress;
            __SpaceReader.OnReaderException += __SpaceReader_OnReaderException;
            // Start(null) hands off to the job base class's own Start overload after the reader
            // and its handlers are ready.
            Start(null);
        }
        //--------
        //Register a single validator
        public void RegisterStructureValidator(FSStructureValidator Validator)
        {
            __ScannerContext.AddStructureValidator(Validator);
        }
    }
}
