using System;
using Common;


namespace NetFSTools
{
    [Common.ManageableJobStopable]
    [Common.ManageableJobPausable]
    public class NTFSCheckerJob: BaseSpaceCheckerJob
    {
        public NTFSCheckerJob(
            IClusterSpace Space,
            int ReportPeriod
            )
            :
            base(
                 Space,
                 2u,
                 ReportPeriod
                )
        {
        }

        private void ReadNull(ILinearSpace Space)
        {
            ulong rest = Space.Size;
            Segment seg = new Segment(65536);
            ulong pos = 0;
            while (rest > 0)
            {
                this.EnterPausableSection();
                try
                {
                    uint one_piece = seg.Size;
                    if (one_piece > rest) one_piece = (uint)rest;
                    Space.ReadData(pos, one_piece, seg);
                    pos += one_piece;
                    rest -= one_piece;
                }
                finally
                {
                    this.LeavePausableSection();
                }

                if (IsStopping) return;
            }

        }

        private void ReadFirstBlock(ILinearSpace Space)
        {
            ulong rest = Space.Size;
            Segment seg = new Segment(65536);
            ulong pos = 0;
            uint one_piece = seg.Size;
            if (one_piece > rest) one_piece = (uint)rest;
            Space.ReadData(pos, one_piece, seg);
        }

        private void ReadAllFileStreams(NTFSFile File, NTFS_FS volume)
        {
            foreach (ILinearSpace s in File.EnumDataStreams(volume.Space))
            {
                ReadFirstBlock(s);
                if (IsStopping) return;
            }
        }

        private void CheckBitmap(NTFS_FS volume)
        {
            try
            {
                ReadAllFileStreams(volume.Bitmap, volume);
            }
            catch (Exception e)
            {
                this.Emit(ESpaceCheckerMessageType.fscmtError, "Error on reading $Bitmap. Details: " + e.Message);
            }
        }

        private void CheckMFT(NTFS_FS volume)
        {
            try
            {
                ReadAllFileStreams(volume.MFT, volume);
            }
            catch (Exception e)
            {
                this.Emit(ESpaceCheckerMessageType.fscmtError, "Error reading $MFT. Details: " + e.Message);
            }
        }

        private void CheckDirContents(NTFS_FS volume, NTFSDirectory dir,
            ESpaceCheckerMessageType msg_fail_type, string Message)
        {
            try
            {
                foreach (NTFSFileNameAttr attr in dir.EnumDirContents(volume.Space))
                {
                    this.EnterPausableSection();
                    if (IsStopping) { this.LeavePausableSection(); break; }
                    this.LeavePausableSection();
                }
            }
            catch (Exception e)
            {
                this.Emit(msg_fail_type, Message + " Details: " + e.Message);
            }
        }

        private void CheckRoot(NTFS_FS volume)
        {
            CheckDirContents(volume, volume.Root, ESpaceCheckerMessageType.fscmtError, "Error reading root directory.");
        }


        private void CheckFileRead(NTFS_FS volume, NTFSFile File,
            ESpaceCheckerMessageType msg_fail_type, string Message)
        {
            try
            {
                ReadAllFileStreams(File, volume);
            }
            catch (Exception e)
            {
                this.Emit(msg_fail_type, Message + " Details: " + e.Message);
            }
        }

        private NTFSDirectory __OpenDirectory(NTFS_FS volume, ulong mft_ref)
        {
            try
            {
                NTFSDirectory dir = new NTFSDirectory(volume.BootSector.IndexRecordSize, volume.SectorSize);
                dir.Initialize(
                    volume.MFT.ReadMFTEntry(mft_ref),
                    volume.Space,
                    volume.MFT
                    );
                return dir;
            }
            catch
            {
                return null;
            }
        }

        private NTFSFile __OpenFile(NTFS_FS volume, ulong mft_ref)
        {
            try
            {
                NTFSFile file = new NTFSFile();
                NTFSFileEntry e = volume.MFT.ReadMFTEntry(mft_ref);
                file.Initialize(
                    e,
                    volume.Space,
                    volume.MFT
                    );
                return file;
            }
            catch
            {
                return null;
            }
        }

        private void CheckFileName(NTFSFile file, string FileName)
        {
            if (!file.HasFileName(FileName))
                this.Emit(ESpaceCheckerMessageType.fscmtError, "File " + FileName + " has incorrect name.");
        }

        private NTFSFile CheckFile(
            NTFS_FS volume,
            ulong mft_ref,
            string FileName,
            bool is_file,
            string[] DataStreamsMustHave)
        {
            NTFSFile file;
            if (is_file)
            {
                file = __OpenFile(volume, mft_ref);
                if (file == null)
                {
                    this.Emit(ESpaceCheckerMessageType.fscmtError,
                        "Cannot open file " + FileName + ".");
                }
                else
                {
                    if (FileName != "$BadClus")
                    {
                        // The contents of $BadClus are not read.
                        CheckFileRead(volume, file, ESpaceCheckerMessageType.fscmtError,
                            "Cannot read the contents of " + FileName + ".");
                    }
                }
            }
            else
            {
                NTFSDirectory dir = __OpenDirectory(volume, mft_ref);
                if (dir == null)
                {
                    this.Emit(ESpaceCheckerMessageType.fscmtError,
                        "Cannot open directory " + FileName + " (MFTREF # " + mft_ref + ")");
                }
                else
                {
                    CheckDirContents(volume, dir, ESpaceCheckerMessageType.fscmtError, 
                        "Cannot read the contents of the directory " + FileName + ".");
                }
                file = dir;

            }
            if (file == null) return null;

            CheckFileName(file, FileName);

            foreach (string s in DataStreamsMustHave)
            {
                if (!file.HasDataStreamDescriptor(s))
                    this.Emit(ESpaceCheckerMessageType.fscmtError,
                        "File " + FileName + " nas no data stream " + s);
            }
            return file;
        }

        protected override void JobProc(object Context)
        {
            SetupActionAndIncrement("Checking NTFS structures");
            SetupPercent(0);

            NTFS_FS volume;
#if !DEBUG
            try
            {
#endif
            volume = new NTFS_FS(this.Space);
#if !DEBUG
            }
            catch (Exception e)
            {
                Emit(ESpaceCheckerMessageType.fscmtError, "Error checking NTFS structures. Details: " + e.Message);
                SetupPercent(100);
                return;
            }
#endif
            SetupPercent(100);

            SetupActionAndIncrement("Checking meta files...");
            try
            {
                SetupPercent(0);
                CheckFile(volume, 0, "$MFT", true, new string[] { "" });
                if (IsStopping) return;

                SetupPercent(10);
                CheckFile(volume, 5, ".", false, new string[] { });
                if (IsStopping) return;

                SetupPercent(20);
                CheckFile(volume, 6, "$Bitmap", true, new string[] { "" });
                if (IsStopping) return;

                SetupPercent(30);
                CheckFile(volume, 2, "$LogFile", true, new string[] { "" });
                if (IsStopping) return;

                SetupPercent(40);
                CheckFile(volume, 3, "$Volume", true, new string[] { "" });
                if (IsStopping) return;

                SetupPercent(50);
                CheckFile(volume, 4, "$AttrDef", true, new string[] { "" });
                if (IsStopping) return;

                SetupPercent(60);
                CheckFile(volume, 7, "$Boot", true, new string[] { "" });
                if (IsStopping) return;

                SetupPercent(70);
                NTFSFile badClus = CheckFile(volume, 8, "$BadClus", true, new string[] { "", "$Bad" });
                if (IsStopping) return;

                SetupPercent(80);
                CheckFile(volume, 9, "$Secure", true, new string[] { "$SDS" });
                if (IsStopping) return;

                SetupPercent(90);
                CheckFile(volume, 10, "$UpCase", true, new string[] { "" });
                if (IsStopping) return;

                NTFSDirectory ext = (NTFSDirectory)CheckFile(volume, 11, "$Extend", false, new string[] { });
                if (IsStopping) return;

                if (badClus != null)
                    if (badClus.HasDefaultDataStream)
                    {
                        ILinearSpace ls = badClus.DataStreamDescToLinearSpace(volume.Space, badClus.DefaultDataStreamDescriptor);
                        if (ls.Size != 0)
                        {
                            this.Emit(ESpaceCheckerMessageType.fscmtWarning, "$BadClus is not empty. Bad cluster space: " + ls.Size + " bytes.");
                        }
                    }
            }
            catch (Exception e)
            {
                this.Emit(ESpaceCheckerMessageType.fscmtError, "Error checking meta files. Details: " + e.Message);
            }
            SetupPercent(100);
        }
    }
}
