/*
 * Main opens one read-only OSFileSpace over the image and passes it to every step, so each
 * partition view is a window on the same file. The FSScannerContext that the scan fills is shared.
 * The partition finder reads its structures and adds partitions to it, and each NTFS tree is built
 * from it. The scan must therefore finish before the finder starts, and the finder before the NTFS
 * loop. Each job is started and then waited on with WaitCompletion, so the program runs one step
 * at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NetFSTools;
using NetFSTools.FAT;
using NetFSTools.Ext;
using NetFSTools.HFS;

// NetFSTools example: prints the partition table of a disk image, lists the files of each FAT partition
// (copying them into FOLDER when given), scans the image for file-system structures with the standard
// validators, then prints what the scan and the partition finder found. For each NTFS partition found it
// builds the file tree from the scan, prints it and, given FOLDER, recovers every file into FOLDER/<first sector>.
class Program
{
    /// <summary>
    /// Recurses depth first, adding two spaces of indent per level. A directory prints with a
    /// trailing slash and no size, a file prints with its size, and either one gets a deleted mark
    /// when IsDeleted is set.
    /// </summary>
    static void PrintTree(FileSystemBlock block, FSDirectoryItem dir, string indent)
    {
        foreach (FSItem item in block.ChildrenFor(dir))
        {
            Console.WriteLine("{0}{1}{2}{3}", indent, item.NameStr, item is FSDirectoryItem ? "/" : "  " + item.SizeValue + " bytes", item.IsDeleted ? "  (deleted)" : "");
            if (item is FSDirectoryItem)
                PrintTree(block, (FSDirectoryItem)item, indent + "  ");
        }
    }

    static void BuildTreeAndRecover(OSFileSpace disk, FSScannerContext context, PartitionInfo partition, string folder)
    {
        NTFSProvider provider = new NTFSProvider();
        FileSystemBlock block = new FileSystemBlock(provider, partition, disk);
        NTFSBlockBuilder builder = new NTFSBlockBuilder(1000);
        builder.Start(block, context, provider, 0);
        // WaitCompletion blocks until the builder has filled the block, so the tree printed next
        // is complete.
        builder.WaitCompletion();
        Console.WriteLine("NTFS tree of the partition at sector {0} (clusters of {1} bytes):", partition.StartingSector, block.ClusterSpace.ClusterSize);
        PrintTree(block, block.RootDirectory, "  ");
        if (folder == null)
            return;

        RecoverJob job = new RecoverJob(1000);
        int ok = 0, failed = 0;
        // The event handlers update these counters, and the counters are read only after
        // WaitCompletion returns.
        job.OnRecoverFileOk += (sender, blk, item, name) => ok++;
        job.OnRecoverFileError += (sender, blk, item, name, e) => { failed++; Console.WriteLine("  not recovered: {0}: {1}", name, e.Message); };
        RecoverJob.RecoverAllAutoConfiguration config = new RecoverJob.RecoverAllAutoConfiguration(block, job);
        // For example, FOLDER "out" and a partition at sector 2048 give out/2048, joined with the
        // platform's path separator.
        config.RecoverFolderName = Path.Combine(folder, partition.StartingSector.ToString());
        job.Start(block, config);
        job.WaitCompletion();
        Console.WriteLine("Recovered {0} files into {1}, {2} not recovered", ok, config.RecoverFolderName, failed);
    }

    static void PrintPartition(PartitionInfo p)
    {
        Console.WriteLine("  sector {0,8} +{1,8}  {2,-18} {3,-7} {4}", p.StartingSector, p.SectorCount, p.FriendlyPartitionType, p.FriendlyPartitionSize, p.FriendlyPartitionStatus);
    }

    // Lists the files of a FAT partition; with a folder, copies each one that is not deleted to FOLDER/pN/PATH
    // (FSHelpers.CopyFile numbers the data streams: a file's content is PATH0).
    static void ListFAT(OSFileSpace disk, PartitionInfo p, int index, string folder)
    {
        FATFileSystem fs;
        try
        {
            // The FAT view covers only this partition's sectors: SectorCount sectors of the disk,
            // starting at StartingSector. If the boot sector fails to open, the listing for this
            // partition ends after printing the exception's type and message.
            fs = new FATFileSystem(new BoundedClusterSpace(disk, p.StartingSector, p.SectorCount));
        }
        catch (Exception e)
        {
            Console.WriteLine("    not opened: {0}: {1}", e.GetType().Name, e.Message);
            return;
        }
        // Holds each directory descriptor seen so far with its full path. If a parent has not yet
        // been added, Find returns a default pair whose null Value leaves the path as just /name.
        List<KeyValuePair<object, string>> dirs = new List<KeyValuePair<object, string>>();
        FSHelpers.Walk(fs, fs.RootDirectory, delegate(IFileSystem f, IFSDirectory dir, IFileNameInfo info, object[] extra)
        {
            FATFileNameInfo fat = (FATFileNameInfo)info;
            object parent = ((FATDirectory)dir).Descriptor;
            // For example, B.TXT in a directory stored as /DOCS gives /DOCS/B.TXT, and an entry in
            // the root gives /B.TXT.
            string path = (f.IsRootDirDescriptor(parent) ? "" : dirs.Find(d => d.Key.Equals(parent)).Value) + "/" + info.FileName;
            Console.WriteLine("    {0,-40} {1,10} {2:yyyy-MM-dd HH:mm:ss}{3}", path + (info.IsDirectory ? "/" : ""), info.IsDirectory ? "" : fat.FileSize.ToString(), fat.ModifyTime, fat.IsDeleted ? "  deleted" : "");
            if (info.IsDirectory)
                dirs.Add(new KeyValuePair<object, string>(info.Descriptor, path));
            else if (folder != null && !fat.IsDeleted)
            {
                string root = Path.GetFullPath(Path.Combine(folder, "p" + index));
                string dest = Path.GetFullPath(root + path);
                // Full paths are compared, so a name with ".." parts cannot place a copy outside
                // FOLDER/pN. With root /out/p1, the path /../../x resolves to /x, which fails the
                // prefix test and is skipped.
                if (!dest.StartsWith(root + Path.DirectorySeparatorChar))
                {
                    Console.WriteLine("    not copied: {0} leads out of {1}", path, root);
                    return true;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                FSHelpers.CopyFile(f, f.FileForDescriptor(info.Descriptor), dest);
            }
            return true;
        }, false);
    }

    static int Main(string[] args)
    {
        if (args.Length < 1 || args.Length > 2)
        {
            Console.WriteLine("usage: mono NetFSToolsExample.exe IMAGE [FOLDER]");
            return 1;
        }
        using (OSFileSpace disk = new OSFileSpace(args[0], OSFileOpenMode.ReadOnly, 512))
        {
            Console.WriteLine("{0}: {1} sectors of {2} bytes", args[0], disk.ClusterCount, disk.ClusterSize);
            Console.WriteLine("Partition table:");
            // A PartitionTableError ends only the table listing; the scan below still runs on the
            // raw image.
            try
            {
                int index = 0;
                foreach (PartitionInfo p in PartitionTable.EnumPartitions(disk))
                {
                    PrintPartition(p);
                    // index counts every table entry, not only FAT ones, and it is incremented
                    // before ListFAT, so the first entry's copies go to p1.
                    index++;
                    if (p.PartitionType == EPartitionType.FAT12Partition || p.PartitionType == EPartitionType.FAT16Partition || p.PartitionType == EPartitionType.FAT32Partition)
                        ListFAT(disk, p, index, args.Length > 1 ? args[1] : null);
                }
            }
            catch (PartitionTableError e)
            {
                Console.WriteLine("  " + e.Message);
            }

            FSScannerContext context = new FSScannerContext(disk, disk.ClusterSize);
            FSScanner scanner = new FSScanner(context, 1000);
            // Only structures that these validators recognise are collected. The signature maps
            // below are keyed by an int that context.Validators maps back to a validator.
            FSStructureValidator[] validators = {
                new MBRValidator(), new FAT12BootSectorValidator(), new FAT16BootSectorValidator(), new FAT32BootSectorValidator(),
                new NTFSBootSectorValidator(), new MFTRecordValidator(), new INDXRecordValidator(),
                new ExtBootSectorValidator(), new HFSVolumeHeaderValidator(),
                new EXEValidator(), new JpegValidator(), new GifValidator(), new RarValidator(),
                new ZipValidator(), new BmpValidator(), new DocXlsValidator(), new LibValidator() };
            foreach (FSStructureValidator v in validators)
                scanner.RegisterStructureValidator(v);
            scanner.Start();
            scanner.WaitCompletion();

            Console.WriteLine("Scan: {0} structures", scanner.StructuresFound);
            foreach (KeyValuePair<EStructureClass, PooledStorage<FSStructure>> group in context.StructuresByClass)
            {
                Console.WriteLine("  {0}: {1}", group.Key, group.Value.Count);
                int shown = 0;
                // Every item is enumerated, but only the first eight of each class are printed;
                // shown keeps counting past 8.
                foreach (FSStructure s in group.Value.EnumItems())
                    if (shown++ < 8)
                        Console.WriteLine("    sector {0,8}  {1}", s.Sector, s.GetValidator(context).GetType().Name);
            }
            foreach (KeyValuePair<int, PooledStorage<uint>> signatures in context.FileSignatureSectors)
                Console.WriteLine("  file signatures of {0}: {1}", context.Validators[signatures.Key].GetType().Name, signatures.Value.Count);
            foreach (KeyValuePair<int, PooledStorage<FSDirectorySignatureInfo>> signatures in context.DirectorySignatires)
                Console.WriteLine("  directory signatures of {0}: {1}", context.Validators[signatures.Key].GetType().Name, signatures.Value.Count);

            BasePartitionFinder finder = new BasePartitionFinder(context, 1000);
            finder.Start();
            finder.WaitCompletion();
            Console.WriteLine("Partition finder ({0}):", finder.AlgorithmName);
            foreach (PartitionInfo p in context.Partitions.EnumItems())
                PrintPartition(p);
            // The found partitions are all printed before any NTFS tree is built, so the list does
            // not interleave with tree output.
            foreach (PartitionInfo p in context.Partitions.EnumItems())
                if (p.PartitionType == EPartitionType.NTFSPartition)
                    BuildTreeAndRecover(disk, context, p, args.Length > 1 ? args[1] : null);
        }
        return 0;
    }
}
