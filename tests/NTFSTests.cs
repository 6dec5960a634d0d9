/*
 * NTFSDiskImage is a class fixture: xUnit builds its disk image once, with ntfs-3g tools, sfdisk
 * and dd, and shares it with all NTFSTests. The tests only read that image or work on copies, and
 * Files holds the expected bytes of each file. BuildTree scans the disk, finds the partition and
 * builds its tree. Tests then recover files with RecoverJob into the per-instance Out folder,
 * which Dispose removes, or run the NTFS checker. The remaining tests feed hand-built or patched
 * records, attribute lists, index roots, run lists and compressed units straight to the parsing
 * classes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Common;
using NetFSTools;
using Xunit;

/// <summary> A disk image made once with Debian's tools: an MBR, one NTFS partition at sector 2048 holding the files below </summary>
public class NTFSDiskImage : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "ntfs-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Keyed by path inside the volume; recovered and read-back bytes are compared with these.
    /// </summary>
    public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
    public string Disk { get { return Path.Combine(Dir, "disk.img"); } }

    public NTFSDiskImage()
    {
        Directory.CreateDirectory(Dir);
        var random = new Random(5);
        foreach (var file in new[] { Tuple.Create("small.txt", 300), Tuple.Create("big.bin", 200000), Tuple.Create("frag.bin", 40000),
            Tuple.Create("$Extend/inner.txt", 5000), Tuple.Create("deleted.bin", 30000), Tuple.Create("spacer", 9000) })
        {
            var data = new byte[file.Item2];
            random.NextBytes(data);
            Files[file.Item1] = data;
            // The host copy sits in the temp folder itself, so "$Extend/inner.txt" is written as
            // "$Extend_inner.txt" and the script copies it into $Extend.
            File.WriteAllBytes(Path.Combine(Dir, file.Item1.Replace('/', '_')), data);
        }
        // frag.bin: 20000 bytes, a spacer after them, then grown to 40000: two fragments
        File.WriteAllBytes(Path.Combine(Dir, "half"), Files["frag.bin"].Take(20000).ToArray());
        // The volume uses 4096-byte clusters. The first 20000 bytes of frag.bin go in first, and
        // spacer takes the clusters after them. Growing frag.bin to 40000 bytes then puts its
        // second half elsewhere, and the full contents are written over both parts. ntfscp -N
        // writes a named stream, and many.txt gets eight of them.
        NTFSTests.Sh(Dir, "truncate -s 16M fs.img && mkntfs -F -q -Q -c 4096 fs.img"
            + " && ntfscp fs.img half frag.bin && ntfscp fs.img spacer spacer && ntfsfallocate -l 40000 fs.img frag.bin >/dev/null"
            + " && ntfscp fs.img frag.bin frag.bin && ntfscp fs.img small.txt small.txt && ntfscp fs.img big.bin big.bin"
            + " && ntfscp fs.img '$Extend_inner.txt' '$Extend/inner.txt' && ntfscp fs.img deleted.bin deleted.bin"
            + " && ntfscp fs.img small.txt many.txt && for n in 1 2 3 4 5 6 7 8; do ntfscp -N s$n fs.img small.txt many.txt; done");
        // many.txt: its name in an extension record, its unnamed data in the base record
        Files["many.txt"] = Files["small.txt"];
        // Confirms that frag.bin really lies in two fragments before any test relies on it.
        Assert.Contains("(fragments: 2)", NTFSTests.Sh(Dir, "ntfsinfo -v -F /frag.bin fs.img"));
        // deleted.bin: its MFT record marked not in use, its clusters left as they are
        int inode = int.Parse(NTFSTests.Sh(Dir, "ntfsinfo -F /deleted.bin fs.img").Split(' ')[2]);
        using (var fs = new FileStream(Path.Combine(Dir, "fs.img"), FileMode.Open))
        {
            // Each MFT record is 1024 bytes, and bit 0 of its flags at 0x16 marks it in use.
            // Clearing only that bit deletes the file without freeing its clusters.
            long flags = NTFSTests.MFTOffset(fs) + inode * 1024 + 0x16;
            fs.Position = flags;
            int value = fs.ReadByte();
            fs.Position = flags;
            fs.WriteByte((byte)(value & ~1));
        }
        // The partition starts at sector 2048 and spans 32768 sectors, the 16 MiB of fs.img. With
        // notrunc, dd writes the volume there and keeps the MBR and the rest of the disk.
        NTFSTests.Sh(Dir, "truncate -s 18M disk.img && echo 'start=2048, size=32768, type=7' | sfdisk -q disk.img"
            + " && dd if=fs.img of=disk.img bs=512 seek=2048 conv=notrunc status=none");
    }

    public void Dispose()
    {
        Directory.Delete(Dir, true);
    }
}

public class NTFSTests : IClassFixture<NTFSDiskImage>, IDisposable
{
    readonly NTFSDiskImage Image;
    readonly string Out = Path.Combine(Path.GetTempPath(), "ntfs-out-" + Guid.NewGuid().ToString("N"));

    public NTFSTests(NTFSDiskImage image)
    {
        Image = image;
    }

    public void Dispose()
    {
        // Out exists only once a recovery has written to it.
        if (Directory.Exists(Out))
            Directory.Delete(Out, true);
    }

    public static string Sh(string dir, string script)
    {
        // The script runs under sh -c with its own double quotes escaped. PATH gains the sbin
        // folders, where tools such as mkntfs and sfdisk are often installed.
        var psi = new ProcessStartInfo("/bin/sh", "-c \"" + script.Replace("\"", "\\\"") + "\"")
        { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.EnvironmentVariables["PATH"] = Environment.GetEnvironmentVariable("PATH") + ":/usr/sbin:/sbin";
        using (var p = Process.Start(psi))
        {
            string output = p.StandardOutput.ReadToEnd();
            string errors = p.StandardError.ReadToEnd();
            p.WaitForExit();
            // A nonzero exit fails the test with the script and its errors; otherwise stdout is
            // returned for parsing.
            Assert.True(p.ExitCode == 0, script + ": " + errors);
            return output;
        }
    }

    /// <summary> Byte offset of the $MFT in an NTFS volume, from its boot sector </summary>
    public static long MFTOffset(FileStream volume)
    {
        var boot = new byte[512];
        volume.Position = 0;
        volume.Read(boot, 0, 512);
        // The MFT's cluster number (0x30) × bytes per sector (0x0B) × sectors per cluster (0x0D).
        // For example, cluster 4 × 512 × 8 = 16384.
        return BitConverter.ToInt64(boot, 0x30) * BitConverter.ToUInt16(boot, 0x0B) * boot[0x0D];
    }

    /// <summary> Scans the disk image, finds its NTFS partition and builds its tree, as a host program does </summary>
    FileSystemBlock BuildTree(string image = null)
    {
        var disk = new OSFileSpace(image ?? Image.Disk, OSFileOpenMode.ReadOnly);
        var context = new FSScannerContext(disk, 512);
        var scanner = new FSScanner(context, 100);
        foreach (FSStructureValidator validator in new FSStructureValidator[] { new MBRValidator(), new NTFSBootSectorValidator(), new MFTRecordValidator(), new INDXRecordValidator() })
            scanner.RegisterStructureValidator(validator);
        scanner.Start();
        // Each stage must complete, as asserted, before the next one reads the context it filled.
        Assert.True(scanner.WaitCompletion(60000, false));

        var finder = new BasePartitionFinder(context, 100);
        finder.Start();
        Assert.True(finder.WaitCompletion(60000, false));
        // Single fails unless exactly one NTFS partition was found.
        PartitionInfo partition = context.Partitions.EnumItems().Single(p => p.PartitionType == EPartitionType.NTFSPartition);
        Assert.Equal(2048u, partition.StartingSector);
        Assert.Equal(EPartitionStatus.Good, partition.Status);

        var provider = new NTFSProvider();
        var block = new FileSystemBlock(provider, partition, disk);
        var builder = new NTFSBlockBuilder(100);
        builder.Start(block, context, provider, 0);
        Assert.True(builder.WaitCompletion(60000, false));
        return block;
    }

    static FSItem Child(FileSystemBlock block, FSDirectoryItem dir, string name)
    {
        // Single throws if the name is missing or appears twice.
        return block.ChildrenFor(dir).Single(i => i.Name == name);
    }

    [Fact]
    public void ScanFindsThePartitionAndBuildsItsTree()
    {
        FileSystemBlock block = BuildTree();
        // These are the 4096-byte clusters given to mkntfs.
        Assert.Equal(4096u, block.ClusterSpace.ClusterSize);
        foreach (string name in new[] { "small.txt", "big.bin", "frag.bin", "deleted.bin" })
        {
            FSItem item = Child(block, block.RootDirectory, name);
            Assert.IsType<FSFileItem>(item);
            Assert.Equal((ulong)Image.Files[name].Length, item.SizeValue);
            // Only deleted.bin, whose record was marked not in use, is deleted. Apart from that
            // flag, every file has just Archive.
            Assert.Equal(name == "deleted.bin", item.IsDeleted);
            Assert.Equal(NetFSTools.FileAttributes.Archive, item.Attributes & ~NetFSTools.FileAttributes.Deleted);
        }
        var extend = (FSDirectoryItem)Child(block, block.RootDirectory, "$Extend");
        Assert.Equal(NetFSTools.FileAttributes.Hidden | NetFSTools.FileAttributes.System, extend.Attributes);
        Assert.Equal(5000ul, Child(block, extend, "inner.txt").SizeValue);
    }

    [Fact]
    public void ADirectoryWhoseParentIsItselfGoesToTheLostFolder()
    {
        // $Extend's entry in the root index names $Extend itself as its parent
        string damaged = Path.Combine(Image.Dir, "cycle.img");
        File.Copy(Image.Disk, damaged, true);
        byte[] bytes = File.ReadAllBytes(damaged);
        int patched = 0;
        // An index entry holds its 8-byte file reference at 0 and its $FILE_NAME key from 16. In
        // the key, the parent reference is at 0, the name length at 64 and the name at 66. So,
        // from the name at p, the length is at p−2, the parent at p−66 and the entry's own
        // reference at p−82. The mask keeps the 48-bit record number and drops the sequence
        // number. The match needs own reference 11 and parent 5.
        for (int p = 82; p + 14 <= bytes.Length; p++)
            if (bytes[p - 2] == 7 && System.Text.Encoding.Unicode.GetString(bytes, p, 14) == "$Extend"
                && (BitConverter.ToUInt64(bytes, p - 82) & 0xffffffffffffUL) == 11 && (BitConverter.ToUInt64(bytes, p - 66) & 0xffffffffffffUL) == 5)
            {
                // The 8 patched bytes must end before the sector's last two bytes, which NTFS
                // update-sequence fixups replace when the record is read.
                Assert.True((p - 66) % 512 <= 512 - 10);
                // The entry's own reference is copied over its parent reference.
                Array.Copy(bytes, p - 82, bytes, p - 66, 8);
                patched++;
            }
        // Exactly one entry may match, so nothing else is changed.
        Assert.Equal(1, patched);
        File.WriteAllBytes(damaged, bytes);

        FileSystemBlock block = BuildTree(damaged);
        // With itself as its parent, $Extend is not placed under the root; it appears in
        // LostDirectory with its contents.
        Assert.DoesNotContain(block.ChildrenFor(block.RootDirectory), i => i.Name == "$Extend");
        var extend = (FSDirectoryItem)Child(block, block.LostDirectory, "$Extend");
        Assert.Equal(5000ul, Child(block, extend, "inner.txt").SizeValue);
    }

    /// <summary>
    /// The caller's function builds the configuration from the job, so it can subscribe to the
    /// job's events before Start. The two handlers collect the names of recovered and failed files.
    /// </summary>
    RecoverJob Recover(FileSystemBlock block, Func<RecoverJob, RecoverJob.RecoverConfiguration> configuration, List<string> recovered, List<string> failed, int reportingPeriod = 100)
    {
        var job = new RecoverJob(reportingPeriod);
        job.OnRecoverFileOk += (sender, blk, item, name) => recovered.Add(name);
        job.OnRecoverFileError += (sender, blk, item, name, e) => failed.Add(name);
        RecoverJob.RecoverConfiguration config = configuration(job);
        config.RecoverFolderName = Out + "/";
        job.Start(block, config);
        Assert.True(job.WaitCompletion(60000, false));
        return job;
    }

    [Fact]
    public void RecoverAllWritesEveryFileIntoTheTreeByteForByte()
    {
        FileSystemBlock block = BuildTree();
        var recovered = new List<string>();
        var failed = new List<string>();
        Recover(block, job => new RecoverJob.RecoverAllAutoConfiguration(block, job), recovered, failed);

        Assert.Empty(failed);
        // Every file item of the tree is recovered, metafiles included, so the count equals
        // EnumFileItems.
        Assert.Equal(block.EnumFileItems().Count(), recovered.Count);
        foreach (var file in Image.Files)
        {
            string path = Path.Combine(Out, file.Key);
            Assert.Contains(path, recovered);
            Assert.Equal(file.Value, File.ReadAllBytes(path));
        }
        // Metafiles are written too; $Boot comes out as 8192 bytes.
        Assert.Equal(new FileInfo(Path.Combine(Out, "$Boot")).Length, 8192);
    }

    [Fact]
    public void UserSelectedFilesAreRecoveredAndAFileThatCannotBeWrittenIsReported()
    {
        FileSystemBlock block = BuildTree();
        var extend = (FSDirectoryItem)Child(block, block.RootDirectory, "$Extend");
        block.UserSelectItem(Child(block, extend, "inner.txt"), true);
        block.UserSelectItem(Child(block, block.RootDirectory, "small.txt"), true);
        block.UserSelectItem(Child(block, block.RootDirectory, "big.bin"), true);
        // A folder already named big.bin blocks writing that file, so its recovery must fail while
        // the other two succeed.
        Directory.CreateDirectory(Path.Combine(Out, "big.bin"));
        var recovered = new List<string>();
        var failed = new List<string>();
        Recover(block, job => new RecoverJob.UserSelectedFilesConfiguration(block, job), recovered, failed);

        Assert.Equal(new[] { Path.Combine(Out, "big.bin") }, failed);
        Assert.Equal(2, recovered.Count);
        Assert.Equal(Image.Files["small.txt"], File.ReadAllBytes(Path.Combine(Out, "small.txt")));
        Assert.Equal(Image.Files["$Extend/inner.txt"], File.ReadAllBytes(Path.Combine(Out, "$Extend/inner.txt")));
        // The four entries are small.txt, $Extend, $Extend/inner.txt and the blocking big.bin
        // folder.
        Assert.Equal(4, Directory.GetFileSystemEntries(Out, "*", SearchOption.AllDirectories).Length);
    }

    [Fact]
    public void AFileWhoseCopyIsStoppedIsReportedAsNotRecovered()
    {
        FileSystemBlock block = BuildTree();
        block.UserSelectItem(Child(block, block.RootDirectory, "big.bin"), true);
        var recovered = new List<string>();
        var failed = new List<string>();
        RecoverJob job = Recover(block, j =>
        {
            // stopped once the first 4096 of big.bin's 200000 bytes are written
            j.OnProgress += (sender, action, index, percent) => { if (action == "big.bin" && percent > 0 && percent < 100) j.Stop(); };
            return new RecoverJob.UserSelectedFilesConfiguration(block, j) { TransferBufferSize = 4096 };
        }, recovered, failed, 0);

        Assert.Equal(ManagableThreadJob.JobCompleteonStatus.Stopped, job.CompleteonStatus);
        Assert.Empty(recovered);
        Assert.Equal(new[] { Path.Combine(Out, "big.bin") }, failed);
        // The partly written big.bin is not left in Out.
        Assert.False(File.Exists(Path.Combine(Out, "big.bin")));
    }

    List<string> Check(string volume)
    {
        var errors = new List<string>();
        var job = new NTFSCheckerJob(new OSFileSpace(volume, OSFileOpenMode.ReadOnly), 100);
        // Only error messages are kept. The job must still complete normally even on a damaged
        // volume.
        job.OnEmit += (type, message) => { if (type == BaseSpaceCheckerJob.ESpaceCheckerMessageType.fscmtError) errors.Add(message); };
        job.Start();
        Assert.True(job.WaitCompletion(60000, false));
        Assert.Equal(ManagableThreadJob.JobCompleteonStatus.Normal, job.CompleteonStatus);
        return errors;
    }

    [Fact]
    public void CheckerPassesAGoodVolumeAndReportsADamagedMFTRecord()
    {
        string volume = Path.Combine(Image.Dir, "fs.img");
        Assert.Empty(Check(volume));

        string damaged = Path.Combine(Image.Dir, "damaged.img");
        File.Copy(volume, damaged, true);
        using (var fs = new FileStream(damaged, FileMode.Open))
        {
            // Zeroes the first MFT record, the one describing $MFT itself.
            fs.Position = MFTOffset(fs);
            fs.Write(new byte[1024], 0, 1024);
        }
        Assert.Contains("Cannot open file $MFT.", Check(damaged));
    }

    [Fact]
    public void AFileIsMergedFromTheRecordsItsAttributeListNames()
    {
        // nine streams overflow the MFT record: ntfs-3g moves the file name to an extension record, listed in $ATTRIBUTE_LIST
        Sh(Image.Dir, "truncate -s 8M many.img && mkntfs -F -q -Q many.img && ntfscp many.img small.txt many.txt"
            + " && for n in 1 2 3 4 5 6 7 8; do ntfscp -N s$n many.img small.txt many.txt; done");
        var volume = new NTFS_FS(new OSFileSpace(Path.Combine(Image.Dir, "many.img"), OSFileOpenMode.ReadOnly));
        NTFSFile file = volume.MFT.EnumFiles(NTFSMFT.MFTEnumTolerantHandler, volume).Single(f => f.HasFileName("many.txt"));
        // The base record and at least one extension record are merged into one file. That file
        // shows all nine streams: the unnamed one and s1 to s8.
        Assert.True(file.Entries.Count > 1);
        Assert.True(file.IsCompletellyDefined);
        Assert.Equal(9, file.EnumDataStreams(volume.Space).Count());
        // Stream s8 is read whole through a linear space. Segment holds unmanaged memory, so its
        // bytes are copied out.
        ILinearSpace stream = file.DataStreamDescToLinearSpace(volume.Space, file.DataDescriptorForName("s8"));
        var bytes = new byte[stream.Size];
        var read = new Segment(bytes.Length);
        stream.ReadData(0, (uint)bytes.Length, read);
        Marshal.Copy(read.Data, bytes, 0, bytes.Length);
        Assert.Equal(Image.Files["small.txt"], bytes);
    }

    /// <summary> The MFT record of a file of fs.img, as it is on disk </summary>
    byte[] Record(string name)
    {
        int inode = int.Parse(Sh(Image.Dir, "ntfsinfo -F /" + name + " fs.img").Split(' ')[2]);
        var record = new byte[1024];
        using (var fs = new FileStream(Path.Combine(Image.Dir, "fs.img"), FileMode.Open, FileAccess.Read))
        {
            fs.Position = MFTOffset(fs) + inode * 1024;
            fs.Read(record, 0, 1024);
        }
        return record;
    }

    /// <summary> Offset of the first attribute of the given type in an MFT record </summary>
    static int AttributeOffset(byte[] record, uint type)
    {
        // The 16-bit value at 0x14 is the offset of the first attribute, and each attribute's
        // length is at +4. The loop steps through attributes until the type matches, so callers
        // must ask for a type the record holds.
        int offset = BitConverter.ToUInt16(record, 0x14);
        while (BitConverter.ToUInt32(record, offset) != type)
            offset += BitConverter.ToInt32(record, offset + 4);
        return offset;
    }

    static Segment ToSegment(byte[] bytes)
    {
        var segment = new Segment(bytes.Length);
        // Segment's memory is unmanaged, so the bytes are copied in with Marshal.Copy.
        Marshal.Copy(bytes, 0, segment.Data, bytes.Length);
        return segment;
    }

    [Fact]
    public void AResidentAttributeThatGoesPastItsRecordIsRejected()
    {
        byte[] record = Record("small.txt");
        // The unaltered record parses, so the exceptions below come from the patched fields.
        new NTFSFileEntry(ToSegment(record), 512, false, 0);

        // the resident data's length reaches past the 1024-byte record
        byte[] longValue = (byte[])record.Clone();
        // At +16 a resident attribute holds its value's length; 0x10000 is 65536 bytes, far past
        // the record.
        BitConverter.GetBytes(0x10000).CopyTo(longValue, AttributeOffset(record, 0x80) + 16);
        Assert.Throws<NTFSException>(() => new NTFSFileEntry(ToSegment(longValue), 512, false, 0));

        // an attribute length near 2^32: offset + length wraps round to a small number
        byte[] longAttribute = (byte[])record.Clone();
        int fileName = AttributeOffset(record, 0x30);
        // As a 32-bit sum, the offset plus 0xFFFFFFF8 wraps to eight less than the offset. For
        // example, an offset of 0x98 gives 0x90.
        BitConverter.GetBytes(0xFFFFFFF8u).CopyTo(longAttribute, fileName + 4);
        Assert.Throws<NTFSException>(() => new NTFSResidentTransport(ToSegment(longAttribute), (uint)fileName));
    }

    [Fact]
    public void AnMFTRecordThatEndsItsBufferIsRecognized()
    {
        var context = new FSScannerContext(new OSFileSpace(Path.Combine(Image.Dir, "fs.img"), OSFileOpenMode.ReadOnly), 512);
        bool isDirectory = false, isDeleted = false;
        string name = null;
        ulong start = 0;
        uint clusterSize = 0, skip = 0;
        int validator = -1;
        // Record returns exactly 1024 bytes, so the MFT record ends right at the end of the
        // segment.
        Assert.True(new MFTRecordValidator().GetFileBaseInformation(ToSegment(Record("big.bin")), 0, context,
            ref isDirectory, ref isDeleted, ref name, ref start, ref clusterSize, ref skip, ref validator));
        Assert.Equal("big.bin", name);
        Assert.Equal(4096u, clusterSize);
        Assert.Equal(1024u, skip);
    }

    [Fact]
    public void AnAttributeListEntryLongerThan32KIsReadWithItsLength()
    {
        // Each entry holds its type at 0, a 16-bit length at 4, its name length at 6 and a name
        // offset of 26 at 7. The first length, 0x8020 (32800), is over 32767, and the second entry
        // starts there. Together the two entries fill the 0x8040-byte buffer exactly.
        var list = new byte[0x8040];
        BitConverter.GetBytes(0x80u).CopyTo(list, 0);                 // $DATA, 0x8020 bytes long
        BitConverter.GetBytes((ushort)0x8020).CopyTo(list, 4);
        list[7] = 26;
        BitConverter.GetBytes(0x10u).CopyTo(list, 0x8020);            // then $STANDARD_INFORMATION
        BitConverter.GetBytes((ushort)0x20).CopyTo(list, 0x8024);
        list[0x8027] = 26;
        var attrs = new NTFSAttrListAttr(ToSegment(list), 0, (uint)list.Length);
        Assert.Equal(new[] { ATTR_TYPES.AT_DATA, ATTR_TYPES.AT_STANDARD_INFORMATION }, attrs.Select(e => e.Type).ToArray());
    }

    [Fact]
    public void AnIndexRootEntryOfLengthZeroIsAnError()
    {
        // After the 16-byte attribute header, the index header at 16 puts the entries at 16 + 16 =
        // 32, with 48 bytes used and 48 allocated.
        var root = new byte[64];
        BitConverter.GetBytes(0x30u).CopyTo(root, 0);                 // indexes $FILE_NAME
        BitConverter.GetBytes(16u).CopyTo(root, 16);                  // entries from offset 32
        BitConverter.GetBytes(48u).CopyTo(root, 20);
        BitConverter.GetBytes(48u).CopyTo(root, 24);
        BitConverter.GetBytes(64ul).CopyTo(root, 32);                 // an entry (not the last) of length 0
        var attr = new NTFSIndexRootAttr(ToSegment(root), 0, 64, null);
        // Take(50) bounds the enumeration, so the exception must come within the first 50 entries.
        Assert.Throws<NTFSException>(() => attr.EnumEntries().Take(50).Count());
    }

    [Fact]
    public void ARunAfterAHoleOf128ClustersMapsToItsOwnClusters()
    {
        var attr = new byte[80];
        BitConverter.GetBytes(0x80u).CopyTo(attr, 0);                 // non-resident $DATA, 80 bytes
        BitConverter.GetBytes(80u).CopyTo(attr, 4);
        attr[8] = 1;
        attr[10] = 64;
        // Byte 8 marks the attribute non-resident, and bytes 10 and 32 put the name offset and the
        // run list both at 64. Last VCN 159 means 160 clusters: 16 + 128 + 16.
        BitConverter.GetBytes(159ul).CopyTo(attr, 24);
        attr[32] = 64;
        // 16 clusters at 0xA00, a hole of 128 clusters (its length in the single byte 0x80), 16 clusters 16 further on
        new byte[] { 0x21, 0x10, 0x00, 0x0A, 0x01, 0x80, 0x11, 0x10, 0x10, 0x00 }.CopyTo(attr, 64);
        // In each run header, the low nibble counts the length bytes and the high nibble the
        // offset bytes, so 0x01 has no offset and is a hole. An offset adds to the previous run's
        // start: 0xA00 + 0x10 = 0xA10.
        ExtentList extents = new NTFSNonResidentTransport(ToSegment(attr), 0).Extents;
        Assert.Equal(ExtentList.NONE_CLUSTER, extents[extents.MappingIndexFor(16)].Tag);
        Assert.Equal(128ul, extents[extents.MappingIndexFor(16)].Length);
        // VCN 16 falls in the hole, while VCN 144 = 16 + 128 is the first cluster of the third
        // run.
        Assert.Equal(0xA10ul, extents[extents.MappingIndexFor(144)].Tag);
    }

    [Fact]
    public void CompressedSpaceDecompressesLZNT1UnitsAndPassesPlainAndSparseRunsThrough()
    {
        // 512-byte clusters, units of 16 clusters (two 4096-byte LZNT1 chunks each)
        var volume = new Segment(512 * 40);
        var compressed = new List<byte> { 0x05, 0xB0, 0x08, (byte)'a', (byte)'b', (byte)'c', 0xFA, 0x2F, 0x03, 0xB0, 0x00, (byte)'x', (byte)'y', (byte)'z', 0, 0 };
        // A header with bit 15 clear is a stored chunk. Its low 12 bits give 0xFFF + 3 = 4098
        // bytes: the 2-byte header and 4096 raw bytes.
        var stored = new List<byte> { 0xFF, 0x3F };
        for (int i = 0; i < 4096; i++)
            stored.Add((byte)(i * 7));
        var plain = new byte[16 * 512];
        new Random(1).NextBytes(plain);
        Marshal.Copy(compressed.ToArray(), 0, volume.Data, compressed.Count);
        Marshal.Copy(stored.ToArray(), 0, volume.Data + 512, stored.Count);
        Marshal.Copy(plain, 0, volume.Data + 512 * 10, plain.Length);
        var map = new ExtentList();
        // The last argument of NTFSCompressedSpace, 4, makes units of 2^4 = 16 clusters. Unit 1's
        // 4098-byte chunk needs 9 clusters, since 8 give only 4096 bytes.
        map.AddMapping(0, 0, 1);                              // unit 0: 1 real cluster, then sparse: compressed
        map.AddMapping(1, ExtentList.NONE_CLUSTER, 15);
        map.AddMapping(16, 1, 9);                             // unit 1: a stored chunk in 9 clusters, then sparse
        map.AddMapping(25, ExtentList.NONE_CLUSTER, 7);
        map.AddMapping(32, 10, 16);                           // unit 2: plain
        map.AddMapping(48, ExtentList.NONE_CLUSTER, 16);      // unit 3: sparse
        var space = new NTFSCompressedSpace(new LinearClusterizer(volume, 512), map, 4);
        var read = new Segment(64 * 512);
        space.ReadClusters(0, 64, read);
        var bytes = new byte[read.Size];
        Marshal.Copy(read.Data, bytes, 0, bytes.Length);

        var expected = new byte[64 * 512];
        // Unit 0 unpacks to "abc" repeated over its first 4096 bytes, then "xyz" and zeros. Unit
        // 1's stored bytes follow their 2-byte header and land at 8192. Unit 2 starts at 16384
        // (cluster 32 × 512), and unit 3 stays zero.
        for (int i = 0; i < 4096; i++)
            expected[i] = (byte)"abc"[i % 3];
        Array.Copy(new[] { (byte)'x', (byte)'y', (byte)'z' }, 0, expected, 4096, 3);
        stored.CopyTo(2, expected, 8192, 4096);
        plain.CopyTo(expected, 16384);
        Assert.Equal(expected, bytes);

        // a read that starts inside a compressed unit
        var part = new Segment(2 * 512);
        // Cluster 7 starts at byte 3584, and 3584 % 3 = 2 gives 'c'. The second cluster read
        // starts at byte 4096, the first byte of "xyz".
        space.ReadClusters(7, 2, part);
        Assert.Equal((byte)"abc"[(7 * 512) % 3], Marshal.ReadByte(part.Data));
        Assert.Equal((byte)'x', Marshal.ReadByte(part.Data, 512));
    }
}
