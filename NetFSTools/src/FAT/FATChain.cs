/*
 * Walks the cluster chain of a FAT object lazily. Chain first checks for the fixed FAT12/16 root
 * region and yields its sectors in order; otherwise it yields the current cluster, reads that
 * cluster's FAT entry after the reserved sectors and follows it until a value below 2 or at least
 * MaxClusterNumber ends the walk.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools.FAT
{
    /// <summary>
    /// Clusters of a FAT object, followed through the FAT from the first one up to the end-of-chain marker.
    /// For the FAT12/16 root directory, whose "first cluster" is its first sector, the sectors of the fixed root region.
    /// </summary>
    public class FATChain
    {
        private FATFileSystem __FileSystem;
        private uint __First;

        public FATChain(FATFileSystem fileSystem, uint first)
        {
            if (fileSystem == null)
                throw new ArgumentNullException("FATChain.FATFileSystem");

            __FileSystem = fileSystem;
            __First = first;
        }

        public FATFileSystem FileSystem
        {
            get { return __FileSystem; }
        }

        public IEnumerable<uint> Chain
        {
            get
            {
                FATSystemData data = __FileSystem.SystemData;
                if (data.FATType != FATType.FAT32 && __First == data.RootClusterNumber)
                {
                    // Root region length in sectors at 32 bytes per entry: 512 entries with
                    // 512-byte sectors give 32.
                    for (uint i = 0; i < data.DirectoryEntriesInRoot * 32 / data.BytesPerSector; i++)
                        yield return __First + i;
                    yield break;
                }

                IClusterSpace space = __FileSystem.Space;
                Segment sector = new Segment(space.ClusterSize * 2); // a FAT12 entry may straddle two sectors
                // MaxValue means no FAT sector is loaded yet, so the first pass always reads.
                ulong loadedSector = ulong.MaxValue;
                uint cluster = __First;
                while (cluster >= 2 && cluster < data.MaxClusterNumber)
                {
                    yield return cluster;
                    // Byte offset of the entry in the FAT: cluster 5 with 12-bit entries is at 5 *
                    // 12 / 8 = 7.
                    ulong offset = (ulong)cluster * data.FATEntrySize / 8;
                    ulong fatSector = data.ReservedSectorsCount + offset / space.ClusterSize;
                    // Two sectors are read and kept, so following entries in the same sector need
                    // no new read.
                    if (fatSector != loadedSector)
                    {
                        space.ReadClusters(fatSector, 2, sector);
                        loadedSector = fatSector;
                    }
                    int position = (int)(offset % space.ClusterSize);
                    // FAT32 keeps the low 28 bits; a FAT12 entry of an odd cluster is shifted
                    // right by 4, since cluster * 12 % 8 is 4 then, and masked to 12 bits.
                    if (data.FATEntrySize == 32)
                        cluster = (uint)Marshal.ReadInt32(sector.Data, position) & 0x0FFFFFFF;
                    else
                        cluster = ((uint)(UInt16)Marshal.ReadInt16(sector.Data, position) >> (int)(cluster * data.FATEntrySize % 8)) & (data.FATEntrySize == 12 ? 0xFFFu : 0xFFFFu);
                }
            }
        }
    }
}
