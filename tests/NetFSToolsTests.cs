/*
 * Builds MBR and GPT disk images once with Linux disk tools, then checks the NetFSTools library
 * against them byte for byte and sector for sector. NetFSToolsImages runs shell commands in its
 * own temporary directory and deletes that directory when xUnit disposes the fixture, so every
 * test reads the same images and writes its own files beside them. Helpers scan a space with all
 * the validators, format what was found as "sector name" strings, and run the partition finder,
 * checking its events against the context. The expected sector numbers follow from the layouts the
 * fixture script writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Common;
using NetFSTools;
using NetFSTools.Ext;
using NetFSTools.HFS;
using Xunit;

// Disk images made here with Debian's tools: an MBR disk (FAT16, HFS, and in the extended
// partition NTFS and ext4, BMP, GIF and DOC files on the FAT volume) and a GPT disk.
public class NetFSToolsImages : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "netfs-" + Guid.NewGuid().ToString("N"));
    public string Mbr { get { return Path.Combine(Dir, "mbr.img"); } }
    public string Gpt { get { return Path.Combine(Dir, "gpt.img"); } }

    public NetFSToolsImages()
    {
        Directory.CreateDirectory(Dir);
        // MBR layout in 512-byte sectors: FAT16 at 2048, HFS at 10240, an extended partition from
        // 18432 to the end of the 49152-sector disk holding NTFS at 20480 and Linux at 34816. The
        // mcopy offset of 1M equals 2048 * 512, the FAT volume's start.
        Sh("truncate -s 24M mbr.img && printf 'label: dos\\n2048,8192,6\\n10240,8192,af\\n18432,,5\\n20480,12288,7\\n34816,,83\\n' | sfdisk -q mbr.img"
            + " && mkfs.fat -F 16 -s 1 --offset 2048 mbr.img 4096 && printf 'BM bitmap' > a.bmp && mcopy -i mbr.img@@1M a.bmp ::A.BMP"
            + " && printf 'GIF89a' > a.gif && printf '\\320\\317\\021\\340\\241\\261\\032\\341' > a.doc && mcopy -i mbr.img@@1M a.gif a.doc ::"
            + " && truncate -s 4M hfs.img && hformat -l Mac hfs.img && dd if=hfs.img of=mbr.img bs=512 seek=10240 conv=notrunc"
            + " && truncate -s 6M ntfs.img && mkntfs -F -q -Q -p 20480 -H 255 -S 63 ntfs.img && dd if=ntfs.img of=mbr.img bs=512 seek=20480 conv=notrunc"
            + " && mke2fs -q -t ext4 -E offset=" + 34816 * 512 + " mbr.img 4M"
            + " && truncate -s 16M gpt.img && sgdisk -n 1:2048:+4M -t 1:EF00 -n 2:0:+4M -t 2:0700 -n 3:0:+4M -t 3:AF00 gpt.img"
            + " && dd if=hfs.img of=gpt.img bs=512 seek=18432 conv=notrunc");
    }

    public void Sh(string script)
    {
        // Output is thrown away, so a failing command shows only the script text in the assertion
        // message.
        ProcessStartInfo psi = new ProcessStartInfo("bash", "-c \"" + script.Replace("\"", "\\\"") + "\" >/dev/null 2>&1");
        psi.WorkingDirectory = Dir;
        psi.UseShellExecute = false;
        using (Process p = Process.Start(psi))
        {
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, "failed: " + script);
        }
    }

    public void Dispose()
    {
        Directory.Delete(Dir, true);
    }
}

/// <summary>
/// IClassFixture makes xUnit build the images once and pass the same instance to each test of this
/// class.
/// </summary>
public class NetFSToolsTests : IClassFixture<NetFSToolsImages>
{
    readonly NetFSToolsImages __Images;

    public NetFSToolsTests(NetFSToolsImages Images)
    {
        __Images = Images;
    }

    /// <summary>
    /// Copies the whole unmanaged segment into a managed array so xUnit can compare it with slices
    /// of the image file.
    /// </summary>
    static byte[] Bytes(Segment S)
    {
        byte[] b = new byte[S.Size];
        S.ReadData(0, S.Size, b);
        return b;
    }

    /// <summary>
    /// Blocks until the scan ends, so the returned context holds every structure the registered
    /// validators accepted.
    /// </summary>
    static FSScannerContext Scan(ILinearSpace Disk)
    {
        FSScannerContext context = new FSScannerContext(Disk, 512);
        FSScanner scanner = new FSScanner(context, 1000);
        foreach (FSStructureValidator v in new FSStructureValidator[] {
            new MBRValidator(), new FAT12BootSectorValidator(), new FAT16BootSectorValidator(), new FAT32BootSectorValidator(),
            new NTFSBootSectorValidator(), new MFTRecordValidator(), new INDXRecordValidator(),
            new ExtBootSectorValidator(), new HFSVolumeHeaderValidator(),
            new EXEValidator(), new JpegValidator(), new GifValidator(), new RarValidator(),
            new ZipValidator(), new BmpValidator(), new DocXlsValidator(), new LibValidator() })
            scanner.RegisterStructureValidator(v);
        scanner.Start();
        scanner.WaitCompletion();
        return context;
    }

    static List<string> Found(FSScannerContext Context, EStructureClass Class)
    {
        // Each entry reads like "2048 FAT16BootSectorValidator", the order being whatever
        // EnumStructures yields.
        return Context.EnumStructures(Class).Select(s => s.Sector + " " + s.GetValidator(Context).GetType().Name).ToList();
    }

    [Fact]
    public void ImageOpensAsSectorAndByteSpaceWithCacheAndInSlices()
    {
        byte[] image = File.ReadAllBytes(__Images.Mbr);
        using (OSFileSpace disk = new OSFileSpace(__Images.Mbr, OSFileOpenMode.ReadOnly, 9, 16))
        {
            Assert.Equal(512u, disk.ClusterSize);
            Assert.Equal((ulong)image.Length / 512, disk.ClusterCount);
            Segment sectors = new Segment(1024);
            // Sector 20480 is where the fixture wrote the NTFS volume, so these 1024 bytes are its
            // first two sectors.
            disk.ReadClusters(20480, 2, sectors);
            Assert.Equal(image.Skip(20480 * 512).Take(1024), Bytes(sectors));
            Segment bytes = new Segment(700);
            disk.ReadData(10240 * 512 + 1000, 700, bytes);
            Assert.Equal(image.Skip(10240 * 512 + 1000).Take(700), Bytes(bytes));
            // Starting at the last cluster, a two-cluster read runs one past the end and must be
            // refused.
            Assert.Throws<SpaceAccessViolationException>(() => disk.ReadClusters(disk.ClusterCount - 1, 2, sectors));
        }
        string sliced = Path.Combine(__Images.Dir, "sliced");
        const int SliceSize = 1 << 20;
        // The 24 MiB image becomes 24 files: "sliced" for the first MiB, then "sliced.part001" up
        // to "sliced.part023".
        for (int i = 0; i * SliceSize < image.Length; i++)
            File.WriteAllBytes(sliced + (i == 0 ? "" : string.Format(".part{0:000}", i)), image.Skip(i * SliceSize).Take(SliceSize).ToArray());
        OSSlicedFileSpace slices = new OSSlicedFileSpace(sliced, SliceSize, image.Length, 512);
        Segment across = new Segment(3000);
        // Starts 1000 bytes before the end of the first slice, so 1000 bytes come from "sliced"
        // and 2000 from "sliced.part001".
        slices.ReadData(SliceSize - 1000, 3000, across);
        Assert.Equal(image.Skip(SliceSize - 1000).Take(3000), Bytes(across));
        slices.Dispose();
    }

    [Fact]
    public void ClustersWrittenThroughTheCacheAreReadBackAsWritten()
    {
        string image = Path.Combine(__Images.Dir, "written.img");
        File.WriteAllBytes(image, new byte[1 << 20]);
        using (OSFileSpace disk = new OSFileSpace(image, OSFileOpenMode.ReadWrite, 9, 16))
        {
            Segment data = new Segment(1024), read = new Segment(1024);
            System.Runtime.InteropServices.Marshal.Copy(Enumerable.Repeat((byte)7, 1024).ToArray(), 0, data.Data, 1024);
            // Reading first means the second read can only match if the write replaced what the
            // earlier read left behind.
            disk.ReadClusters(100, 2, read);
            disk.WriteClusters(100, 2, data);
            disk.ReadClusters(100, 2, read);
            Assert.Equal(Bytes(data), Bytes(read));
        }
    }

    [Fact]
    public void MissingImageFailsWithFileNotFound()
    {
        OSFileSpaceException e = Assert.Throws<OSFileSpaceException>(() => new OSFileSpace(Path.Combine(__Images.Dir, "none.img"), OSFileOpenMode.ReadOnly));
        // 2 is the operating system's code for a file that does not exist.
        Assert.Equal(2, e.NativeErrorCode);
    }

    [Fact]
    public void PartitionTablesListTheirPartitionsAndSectors()
    {
        using (OSFileSpace disk = new OSFileSpace(__Images.Mbr, OSFileOpenMode.ReadOnly))
        {
            // Extended sizes run to the disk's end: 49152 - 18432 = 30720 and 49152 - 32768 =
            // 16384; the second extended entry at 32768 links to the logical Linux partition at
            // 34816.
            Assert.Equal(new[] { "2048 8192 FAT16Partition", "10240 8192 HFSPartition", "18432 30720 ExtendedPartition",
                "20480 12288 NTFSPartition", "32768 16384 ExtendedPartition", "34816 14336 Ext4Partition" },
                PartitionTable.EnumPartitions(disk).Select(p => p.StartingSector + " " + p.SectorCount + " " + p.PartitionType));
            // Besides the first 64 sectors, the two extended boot records at 18432 and 32768 hold
            // table data.
            Assert.Equal(Enumerable.Range(0, 64).Select(i => (ulong)i).Concat(new ulong[] { 18432, 32768 }), PartitionTable.EnumPartitionTableOccupiedSectors(disk));
        }
        using (OSFileSpace disk = new OSFileSpace(__Images.Gpt, OSFileOpenMode.ReadOnly))
        {
            Assert.Equal(new[] { "2048 8192 FAT32Partition", "10240 8192 NTFSPartition", "18432 8192 HFSPartition" },
                PartitionTable.EnumPartitions(disk).Select(p => p.StartingSector + " " + p.SectorCount + " " + p.PartitionType));
            // The last 33 sectors are the backup GPT: 128 entries of 128 bytes fill 32 sectors,
            // plus the backup header.
            Assert.Equal(Enumerable.Range(0, 64).Select(i => (ulong)i).Concat(Enumerable.Range(0, 33).Select(i => disk.ClusterCount - 33 + (ulong)i)), PartitionTable.EnumPartitionTableOccupiedSectors(disk));
        }
        using (OSFileSpace blank = new OSFileSpace(Path.Combine(__Images.Dir, "hfs.img"), OSFileOpenMode.ReadOnly))
            Assert.Throws<PartitionTableError>(() => PartitionTable.EnumPartitions(blank).ToList());
        // 4096-byte sectors: 32 table entries a sector
        __Images.Sh("truncate -s 8M gpt4k.img && printf 'g\\nn\\n1\\n\\n+1M\\nt\\n1\\n" + string.Concat(Enumerable.Range(2, 5).Select(n => "n\\n" + n + "\\n\\n+1M\\n")) + "w\\n' | fdisk -b 4096 gpt4k.img");
        using (OSFileSpace disk = new OSFileSpace(Path.Combine(__Images.Dir, "gpt4k.img"), OSFileOpenMode.ReadOnly, 4096))
            Assert.Equal(new[] { "256 256 FAT32Partition", "512 256 UNKPartition", "768 256 UNKPartition", "1024 256 UNKPartition", "1280 256 UNKPartition", "1536 256 UNKPartition" },
                PartitionTable.EnumPartitions(disk).Select(p => p.StartingSector + " " + p.SectorCount + " " + p.PartitionType));
    }

    [Fact]
    public void ScanFindsStructuresAndItsSavedContextStillMatchesTheImage()
    {
        using (OSFileSpace disk = new OSFileSpace(__Images.Mbr, OSFileOpenMode.ReadOnly))
        {
            FSScannerContext context = Scan(disk);
            // The extended boot records at 18432 and 32768 match as MBRs, and the NTFS backup boot
            // sector sits at 32767, the last sector of the 12288-sector partition starting at
            // 20480.
            Assert.Equal(new[] { "0 MBRValidator", "2048 FAT16BootSectorValidator", "18432 MBRValidator",
                "20480 NTFSBootSectorValidator", "32767 NTFSBootSectorValidator", "32768 MBRValidator" }, Found(context, EStructureClass.PartitionFS));
            // The ext superblock and HFS header lie 1024 bytes, two sectors, into their
            // partitions, hence 34818 and 10242.
            Assert.Contains("34818 ExtBootSectorValidator", Found(context, EStructureClass.Ext));
            Assert.Contains("10242 HFSVolumeHeaderValidator", Found(context, EStructureClass.HFS));
            Assert.Contains(Found(context, EStructureClass.NTFS), s => s.EndsWith("MFTRecordValidator") && uint.Parse(s.Split(' ')[0]) > 20480);
            foreach (Type t in new[] { typeof(BmpValidator), typeof(GifValidator), typeof(DocXlsValidator) })
                Assert.Contains(context.FileSignatureSectors, p => context.Validators[p.Key].GetType() == t);

            MemoryStream saved = new MemoryStream();
            context.Save(saved);
            saved.Position = 0;
            // Validate returns 255 for the disk the context was saved from and below 128 for a
            // different disk.
            Assert.Equal(255, new FSScannerContext(saved, disk).Validate());
            saved.Position = 0;
            using (OSFileSpace other = new OSFileSpace(__Images.Gpt, OSFileOpenMode.ReadOnly))
                Assert.True(new FSScannerContext(saved, other).Validate() < 128);
            // a file that holds something else is refused before any object of it is made
            MemoryStream list = new MemoryStream();
            new BinaryFormatter().Serialize(list, new List<string> { "not a scan" });
            list.Position = 0;
            Assert.Throws<SerializationException>(() => new FSScannerContext(list, disk));
        }
    }

    [Fact]
    public void ScannerRefusesToStartWithoutValidators()
    {
        using (OSFileSpace disk = new OSFileSpace(__Images.Gpt, OSFileOpenMode.ReadOnly))
            Assert.Throws<Exception>(() => new FSScanner(new FSScannerContext(disk, 512), 1000).Start());
    }

    static List<string> FindPartitions(FSScannerContext Context)
    {
        BasePartitionFinder finder = new BasePartitionFinder(Context, 1000);
        List<string> notified = new List<string>();
        // Records every partition in the order the finder raises OnFoundPartition.
        finder.OnFoundPartition += (f, p) => notified.Add(p.StartingSector + " " + p.SectorCount + " " + p.PartitionType + " " + p.Status);
        finder.Start();
        // Gives up after 60000 ms; a false return fails the test.
        Assert.True(finder.WaitCompletion(60000, false));
        // Each notified partition must also be stored in the context's partition list, in the same
        // order.
        Assert.Equal(notified, Context.Partitions.EnumItems().Select(p => p.StartingSector + " " + p.SectorCount + " " + p.PartitionType + " " + p.Status));
        return notified;
    }

    [Fact]
    public void PartitionFinderReportsPartitionsOfTheScan()
    {
        using (OSFileSpace disk = new OSFileSpace(__Images.Mbr, OSFileOpenMode.ReadOnly))
            Assert.Equal(new[] { "10240 8192 UNKPartition Poor", "20480 12287 NTFSPartition Good", "34816 14336 Ext2Partition Poor" },
                FindPartitions(Scan(disk)));
    }

    [Fact]
    public void PartitionFinderPlacesAnNTFSVolumeFromItsBackupBootSector()
    {
        string image = Path.Combine(__Images.Dir, "backup.img");
        // skip=1 drops the primary boot sector, so ntfs.img sector k lands at 2048 + k and only
        // the backup, at 2048 + 12287 = 14335, remains to place the volume.
        __Images.Sh("truncate -s 8M backup.img && dd if=ntfs.img of=backup.img bs=512 seek=2049 skip=1 conv=notrunc");
        using (OSFileSpace disk = new OSFileSpace(image, OSFileOpenMode.ReadOnly))
            Assert.Equal(new[] { "2048 12287 NTFSPartition LooksGood" }, FindPartitions(Scan(disk)));
    }

    [Fact]
    public void BitmapperFindsNoSetBitPastTheEndOfItsSpace()
    {
        Segment space = new Segment(70000);
        // Byte 10000 set to 1 is bit 10000 * 8 = 80000, the value FindBitFrom must report.
        System.Runtime.InteropServices.Marshal.WriteByte(space.Data, 10000, 1);
        LinearSpaceBitmapper bits = new LinearSpaceBitmapper(space);
        ulong pos = 0;
        Assert.True(bits.FindBitFrom(0, true, ref pos));
        Assert.Equal(80000ul, pos);
        // Bit 524288 is byte 65536, past the only set byte; the space has 560000 bits, so the
        // search ends without a hit.
        Assert.False(bits.FindBitFrom(524288, true, ref pos));
    }

    [Fact]
    public void SegmentWriterFillsGapsWithZerosOrLeavesThemSparse()
    {
        Segment data = new Segment(4);
        System.Runtime.InteropServices.Marshal.Copy(new byte[] { 1, 2, 3, 4 }, 0, data.Data, 4);
        string filled = Path.Combine(__Images.Dir, "filled.bin"), sparse = Path.Combine(__Images.Dir, "sparse.bin");
        List<int> progress = new List<int>();
        using (FileSegmentWriter w = new FileSegmentWriter(filled, true))
        {
            // Stores the percentage during zero filling and -1 for any other notification, so the
            // list shows where filling began and ended.
            w.FillZeroNotification += (s, e) => progress.Add(e.IsZeroFilling ? e.ProgressInPercents : -1);
            w.Write(data, 4);
            // Moving 5 MiB ahead leaves a gap of 5 MiB - 4 bytes that the writer made with true
            // must fill.
            w.Position = 5 << 20;
            w.Write(data, 4);
            Assert.Equal((5 << 20) + 4, w.Length);
        }
        // Filling starts at 0 percent and ends with a notification that is not zero filling.
        Assert.Equal(0, progress.First());
        Assert.Equal(-1, progress.Last());
        using (FileSegmentWriter w = new FileSegmentWriter(sparse, false, true))
        {
            w.Position = 5 << 20;
            w.Write(data, 4);
        }
        foreach (string f in new[] { filled, sparse })
        {
            byte[] b = File.ReadAllBytes(f);
            // Skip(5 << 20) matching four bytes also proves each file is exactly 5 MiB + 4 long.
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, b.Skip(5 << 20));
            // From byte 4, so the sparse file's first four bytes, never written there, are not
            // checked.
            Assert.True(b.Skip(4).Take((5 << 20) - 4).All(x => x == 0));
        }
    }

    [Fact]
    public void MountPointsListWhereADeviceIsMounted()
    {
        // /proc/self/mounts escapes spaces in paths with a backslash, so such entries are skipped;
        // OrderBy on false before true puts /dev/ devices first.
        string[] mount = File.ReadAllLines("/proc/self/mounts").Select(l => l.Split(' ')).OrderBy(m => !m[0].StartsWith("/dev/")).First(m => !m[1].Contains("\\"));
        MountPoints points = new MountPoints(mount[0]);
        List<string> dirs = new List<string>();
        // Collects every directory MountPoints reports for the chosen device.
        for (uint i = 0; i < points.Count; i++)
            dirs.Add(points.MountPoint(i));
        Assert.Contains(mount[1], dirs);
    }
}
