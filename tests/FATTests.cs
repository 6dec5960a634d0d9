/*
 * Builds FAT16 and FAT32 disk images with shell tools (truncate, sfdisk, mkfs.fat and mtools) and
 * checks the library against them. The checks cover partition detection, file system type,
 * directory walks with long names, deleted entries and times, byte-exact copies, the checker job,
 * FAT12 refusal and the boot sector scanner. Each test instance owns a fresh temporary directory,
 * so every test builds its own images there and Dispose deletes them. Sh fails the test on a
 * nonzero exit, so a missing tool or a failed command stops a test before the library is reached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Common;
using NetFSTools;
using NetFSTools.FAT;
using Xunit;

public class FATTests : IDisposable
{
    /// <summary>
    /// Unique per instance, and xUnit constructs a new instance for each test, so images from
    /// different tests never share a path.
    /// </summary>
    readonly string __Dir = Path.Combine(Path.GetTempPath(), "fattests-" + Guid.NewGuid().ToString("N"));

    public FATTests()
    {
        Directory.CreateDirectory(__Dir);
    }

    public void Dispose()
    {
        Directory.Delete(__Dir, true);
    }

    void Sh(string script)
    {
        // "-e" makes bash stop at the first failing command, so the exit code reflects every step.
        // Relative names such as d.img resolve in the test directory.
        var start = new ProcessStartInfo("bash", "-e") { WorkingDirectory = __Dir, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using (Process p = Process.Start(start))
        {
            p.StandardInput.Write(script);
            // bash reads the script from stdin until end of input, so closing it is what lets the
            // script run to its end.
            p.StandardInput.Close();
            // Both streams are drained before WaitForExit and are used only as the failure
            // message.
            string errors = p.StandardError.ReadToEnd() + p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, errors);
        }
    }

    // d.img: an MBR disk with a FAT16 partition at sector 2048 and a FAT32 one at 67584, each holding a deleted old.txt
    // (the root's first entry, 8.3 name only), "Sub Folder" with inner.txt, readme.txt, "A long file name.bin"
    // (49 clusters on FAT16, fragmented there) and a deleted "Gone file.txt".
    OSFileSpace MakeImage()
    {
        // These files are copied into the image and later compared with what the library reads
        // back.
        File.WriteAllText(Path.Combine(__Dir, "readme.txt"), "hello\n");
        File.WriteAllText(Path.Combine(__Dir, "gone.txt"), "bye\n");
        File.WriteAllText(Path.Combine(__Dir, "inner.txt"), "inner\n");
        byte[] big = new byte[100000];
        // A fixed seed gives the same 100000 bytes on every run. These bytes are stored as "A long
        // file name.bin".
        new Random(4).NextBytes(big);
        File.WriteAllBytes(Path.Combine(__Dir, "big.bin"), big);
        // mkfs.fat's size is in 1 KiB blocks, so 32768 and 67584 blocks are 65536 and 135168
        // sectors, the two partition sizes given to sfdisk. Its --offset is in sectors. The loop's
        // 1048576 and 34603008 are 2048 × 512 and 67584 × 512, the byte offsets mtools takes after
        // "@@". The deletions run before big.bin is copied, so the clusters they free are free
        // when it is allocated.
        Sh("truncate -s 100M d.img\n" +
           "printf 'start=2048,size=65536,type=6\\nstart=67584,size=135168,type=c\\n' | sfdisk -q d.img\n" +
           "mkfs.fat -F 16 --offset 2048 d.img 32768 && mkfs.fat -F 32 -s 1 --offset 67584 d.img 67584\n" +
           "for o in 1048576 34603008; do i=\"-i d.img@@$o\"\n" +
           "  mcopy $i gone.txt ::/old.txt && mmd $i '::/Sub Folder' && mcopy $i inner.txt '::/Sub Folder/' && mcopy $i gone.txt '::/Gone file.txt' && mcopy $i readme.txt ::/\n" +
           "  mdel $i '::/Gone file.txt' ::/old.txt && mcopy $i big.bin '::/A long file name.bin'\n" +
           "done\n");
        return new OSFileSpace(Path.Combine(__Dir, "d.img"), OSFileOpenMode.ReadOnly);
    }

    static IClusterSpace Partition(IClusterSpace disk, int index)
    {
        // EnumPartitions yields the table's entries in order, so index 0 is the FAT16 partition
        // and 1 is the FAT32 one. ElementAt throws for an index past the last.
        PartitionInfo info = PartitionTable.EnumPartitions(disk).ElementAt(index);
        // Limiting the view to the partition's sectors puts its boot sector at the start of the
        // space FATFileSystem reads.
        return new BoundedClusterSpace(disk, info.StartingSector, info.SectorCount);
    }

    [Fact]
    public void OpensTheFAT16AndFAT32PartitionsOfAnImage()
    {
        using (OSFileSpace disk = MakeImage())
        {
            Assert.Equal(new[] { EPartitionType.FAT16Partition, EPartitionType.FAT32Partition }, PartitionTable.EnumPartitions(disk).Select(p => p.PartitionType).ToArray());
            Assert.Equal("FAT16", new FATFileSystem(Partition(disk, 0)).FSTypeName);
            Assert.Equal("FAT32", new FATFileSystem(Partition(disk, 1)).FSTypeName);
        }
    }

    [Theory, InlineData(0), InlineData(1)]
    public void ListsLongNamesSizesTimesAndDeletedEntries(int partition)
    {
        using (OSFileSpace disk = MakeImage())
        {
            FATFileSystem fs = new FATFileSystem(Partition(disk, partition));
            var found = new Dictionary<string, FATFileNameInfo>();
            // Add throws on a repeated name, so the walk passes only if each entry, deleted ones
            // included, is reported exactly once.
            Assert.True(FSHelpers.Walk(fs, fs.RootDirectory, (f, dir, info, extra) => { found.Add(info.FileName, (FATFileNameInfo)info); return true; }, false));
            // old.txt had only an 8.3 entry, and deleting an entry overwrites its first name byte,
            // so it is listed with "?" in place of "O". Ordinal order puts "?" before the
            // capitals.
            Assert.Equal(new[] { "?LD.TXT", "A long file name.bin", "Gone file.txt", "INNER.TXT", "README.TXT", "Sub Folder" }, found.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal(100000ul, found["A long file name.bin"].FileSize);
            Assert.True(found["Sub Folder"].IsDirectory);
            Assert.Equal(NetFSTools.FileAttributes.Deleted, found["Gone file.txt"].Attributes & NetFSTools.FileAttributes.Deleted);
            Assert.True(found["?LD.TXT"].IsDeleted);
            Assert.Equal((NetFSTools.FileAttributes)0, found["README.TXT"].Attributes & NetFSTools.FileAttributes.Deleted);
            Assert.InRange(found["INNER.TXT"].ModifyTime, DateTime.Now.AddMinutes(-10), DateTime.Now.AddMinutes(1));
            Assert.InRange(found["INNER.TXT"].CreateTime, DateTime.Now.AddMinutes(-10), DateTime.Now.AddMinutes(1));
            // FAT keeps only a date for the last access, so AccessTime is expected to be midnight
            // of the modify date.
            Assert.Equal(found["INNER.TXT"].ModifyTime.Date, found["INNER.TXT"].AccessTime);

            // Path lookups work with or without a trailing slash and give null for a missing file.
            // "/" yields the very root object.
            Assert.Equal("INNER.TXT", fs.EnumDirContents(FSHelpers.DirectoryForPath("Sub Folder", fs)).Single().FileName);
            Assert.Null(FSHelpers.FSObjectForPath("Sub Folder/missing.txt", fs));
            Assert.False(FSHelpers.IsFile("Sub Folder/missing.txt", fs));
            Assert.Equal("INNER.TXT", fs.EnumDirContents(FSHelpers.DirectoryForPath("Sub Folder/", fs)).Single().FileName);
            Assert.Same(fs.RootDirectory, FSHelpers.FSObjectForPath("/", fs));
        }
    }

    [Theory, InlineData(0), InlineData(1)]
    public void CopiesEachFileByteForByte(int partition)
    {
        using (OSFileSpace disk = MakeImage())
        {
            IClusterSpace space = Partition(disk, partition);
            FATFileSystem fs = new FATFileSystem(space);
            foreach (string[] file in new[] { new[] { "readme.txt", "readme.txt" }, new[] { "A long file name.bin", "big.bin" }, new[] { "Sub Folder/inner.txt", "inner.txt" } })
            {
                string copy = Path.Combine(__Dir, "copy");
                // For the target "copy", the test reads the result back from "copy0", and each
                // pass overwrites it.
                FSHelpers.CopyFile(fs, FSHelpers.FileForPath(file[0], fs), copy);
                Assert.Equal(File.ReadAllBytes(Path.Combine(__Dir, file[1])), File.ReadAllBytes(copy + "0"));
            }
            // Each extent's Tag is a sector of the partition space, so one 512-byte sector read at
            // the first extent must start with "hello\n".
            ExtentList used = ((FATFile)FSHelpers.FileForPath("readme.txt", fs)).GetUsedSectors();
            Segment sector = new Segment(512);
            space.ReadClusters(used[0].Tag, 1, sector);
            byte[] bytes = new byte[6];
            sector.ReadData(0, 6, bytes);
            Assert.Equal("hello\n", System.Text.Encoding.ASCII.GetString(bytes));
            // 100000 bytes need 196 sectors (195 full ones plus one partial). That is 49 clusters
            // of 4 sectors on FAT16 and 196 one-sector clusters on FAT32 (-s 1), so the total is
            // the same on both.
            Assert.Equal(196, ((FATFile)FSHelpers.FileForPath("A long file name.bin", fs)).GetUsedSectors().Sum(e => (long)e.Length));
        }
    }

    /// <summary>
    /// Start then WaitCompletion runs the checker to its end. Each message is stored as "type
    /// text", so tests can match on prefixes such as "fscmtError".
    /// </summary>
    List<string> Check(IClusterSpace partition, out bool ok)
    {
        var messages = new List<string>();
        FATCheckerJob checker = new FATCheckerJob(partition, 0);
        checker.OnEmit += (type, message) => messages.Add(type + " " + message);
        checker.Start();
        checker.WaitCompletion();
        ok = checker.IsPartitionOK;
        return messages;
    }

    [Fact]
    public void CheckerPassesAGoodVolumeAndReportsDifferingFATs()
    {
        // These values are read while the image is open, and the image is written only after that
        // handle is disposed.
        ulong secondFAT, fatSectors;
        bool ok;
        using (OSFileSpace disk = MakeImage())
        {
            Assert.DoesNotContain(Check(Partition(disk, 0), out ok), m => m.StartsWith("fscmtError"));
            Assert.True(ok);
            FATSystemData data = new FATSystemData(Partition(disk, 0), 0);
            // The FATs follow the reserved sectors, so the second copy starts one FAT length after
            // the first. Adding 2048 turns this partition-relative sector into a sector of the
            // whole image.
            secondFAT = 2048ul + data.ReservedSectorsCount + data.SectorsPerFAT;
            fatSectors = data.SectorsPerFAT;
        }
        // Random bytes over the whole second copy make the copies differ while the first copy and
        // the FAT32 partition stay unchanged.
        byte[] garbage = new byte[fatSectors * 512];
        new Random(5).NextBytes(garbage);
        using (FileStream image = new FileStream(Path.Combine(__Dir, "d.img"), FileMode.Open))
        {
            image.Position = (long)secondFAT * 512;
            image.Write(garbage, 0, garbage.Length);
        }
        using (OSFileSpace disk = new OSFileSpace(Path.Combine(__Dir, "d.img"), OSFileOpenMode.ReadOnly))
        {
            Assert.Contains("fscmtError Fat copies are different", Check(Partition(disk, 0), out ok));
            Assert.False(ok);
            // FATFileSystem refuses the partition with mismatched copies, while the untouched
            // FAT32 partition still opens.
            Assert.Throws<FATTablesDifferentException>(() => new FATFileSystem(Partition(disk, 0)));
            Assert.Equal("FAT32", new FATFileSystem(Partition(disk, 1)).FSTypeName);
        }
    }

    [Fact]
    public void CheckerRejectsWhatIsNotAFATBootSector()
    {
        Sh("truncate -s 1M z.img\n");
        using (OSFileSpace space = new OSFileSpace(Path.Combine(__Dir, "z.img"), OSFileOpenMode.ReadOnly))
        {
            bool ok;
            Assert.Contains("fscmtError Invalid FAT boot sector", Check(space, out ok));
            Assert.False(ok);
        }
    }

    [Fact]
    public void ListsADirectoryWhoseEntriesFillItsCluster()
    {
        // 512-byte clusters hold 16 entries: ".", ".." and 14 files, with no end entry after them
        Sh("mkfs.fat -F 32 -s 1 -C f32.img 40000 && echo x > x.txt && mmd -i f32.img ::/full\n" +
           "for n in $(seq 14); do mcopy -i f32.img x.txt ::/full/F$n.TXT; done\n");
        // -C made a bare volume with no partition table, so the file is opened directly as the
        // file system.
        using (OSFileSpace space = new OSFileSpace(Path.Combine(__Dir, "f32.img"), OSFileOpenMode.ReadOnly))
        {
            FATFileSystem fs = new FATFileSystem(space);
            // The count of 14 leaves out "." and "..".
            Assert.Equal(14, fs.EnumDirContents(FSHelpers.DirectoryForPath("full", fs)).Count());
        }
    }

    [Fact]
    public void RefusesFAT12()
    {
        Sh("mkfs.fat -F 12 -C f12.img 1024\n");
        using (OSFileSpace space = new OSFileSpace(Path.Combine(__Dir, "f12.img"), OSFileOpenMode.ReadOnly))
            Assert.Throws<NotImplementedException>(() => new FATFileSystem(space));
    }

    [Fact]
    public void ScannerWithTheFATValidatorsFindsTheBootSectors()
    {
        using (OSFileSpace disk = MakeImage())
        {
            FSScannerContext context = new FSScannerContext(disk, 512);
            FSScanner scanner = new FSScanner(context, 100);
            scanner.RegisterStructureValidator(new FAT12BootSectorValidator());
            scanner.RegisterStructureValidator(new FAT16BootSectorValidator());
            scanner.RegisterStructureValidator(new FAT32BootSectorValidator());
            scanner.Start();
            scanner.WaitCompletion();
            var found = context.EnumStructures(EStructureClass.PartitionFS).ToDictionary(s => s.Sector, s => s.GetValidator(context).GetType().Name);
            Assert.Equal("FAT16BootSectorValidator", found[2048]);
            Assert.Equal("FAT32BootSectorValidator", found[67584]);
            // mkfs.fat gives FAT32 a backup boot sector at sector 6, so a second FAT32 boot sector
            // is found 6 sectors after the partition start.
            Assert.Equal("FAT32BootSectorValidator", found[67584 + 6]);
        }
    }
}
