using System;
using Common;

namespace NetFSTools
{
    /// <summary>
    /// Cache over another space that keeps whole aligned lines of 2^LineBits clusters and replaces
    /// the least recently accessed line.
    /// </summary>
    public class CachedSpace : IClusterSpace
    {
        private struct CacheItem
        {
            /// <summary>
            /// Number of accesses to this item
            /// </summary>
            public ulong AccessCounter;

            /// <summary>
            /// Last access to this item
            /// </summary>
            public DateTime LastAccessTime;

            /// <summary>
            /// Number of a cluster line contained in this item
            /// </summary>
            public ulong ClusterLineId;

            /// <summary>
            /// Content of the cache line
            /// </summary>
            public Segment LineData;

            /// <summary>
            /// A new line is empty. AccessCounter 0 marks a slot as holding no valid data, whatever
            /// ClusterLineId holds.
            /// </summary>
            public CacheItem(uint LineSize)
            {
                AccessCounter = 0;
                LastAccessTime = DateTime.MinValue;
                ClusterLineId = 0;
                LineData = new Segment(LineSize);
            }
        }

        /// <summary>
        /// Space which is cached by this class
        /// </summary>
        private IClusterSpace __Target;

        /// <summary>
        /// Number of bits in a cluster number to address a cluster inside a cluster line
        /// </summary>
        private int __LineBits;

        /// <summary>
        /// LineMask = (1 << LineBits) - 1
        /// </summary>
        private uint __LineMask;

        /// <summary>
        /// ClustersPerLine = (1 << LineBits)
        /// </summary>
        private uint __ClustersPerLine;

        /// <summary>
        /// Maximal number of cache lines
        /// </summary>
        private uint __MaxCacheLines;

        /// <summary>
        /// Number of this access to the target space which are avoided by caching
        /// </summary>
        private ulong __CacheHits;

        /// <summary>
        /// Number of this accesses to the target space
        /// </summary>
        private ulong __CacheMiss;

        /// <summary>
        /// Size of single cache line
        /// </summary>
        private uint __LineSize;

        /// <summary>
        /// Cache lines
        /// </summary>
        private CacheItem[] __Lines;

        public CachedSpace(IClusterSpace Target, int LineBits, uint MaxCacheLines)
        {
            this.__Target = Target;
            this.__LineBits = LineBits;
            this.__LineMask = (1u << __LineBits) - 1;
            this.__ClustersPerLine = (1u << __LineBits);
            this.__MaxCacheLines = MaxCacheLines;
            this.__CacheHits = 0;
            this.__CacheMiss = 0;
            // Each buffer is allocated once and reused for every line later loaded into that slot.
            this.__LineSize = Target.ClusterSize * __ClustersPerLine;
            this.__Lines = new CacheItem[MaxCacheLines];

            for (int i = 0; i < MaxCacheLines; i++)
                __Lines[i] = new CacheItem(__LineSize);
        }

        public ulong CacheHits { get { return __CacheHits; } }
        public ulong CacheMiss { get { return __CacheMiss; } }

        public uint ClusterSize
        {
            get { return __Target.ClusterSize; }
        }

        public ulong ClusterCount
        {
            get { return __Target.ClusterCount; }
        }

        public void ReadClusters(ulong StartCluster, uint ClusterCount, Segment Destination)
        {
            SpaceException.AssertParameters(this, StartCluster, ClusterCount, Destination);

            uint cs = ClusterSize;
            uint destOffset = 0;

            while (ClusterCount > 0)
            {
                // Each pass of the outer loop serves at most the rest of one line.
                ulong lineId = StartCluster >> __LineBits;
                int cacheItemIx = -1;

                for (int i = 0; i < __MaxCacheLines; i++)
                {
                    // A slot with counter 0 is empty or invalidated, so its stale line id must not
                    // count as a match.
                    if (__Lines[i].ClusterLineId == lineId && __Lines[i].AccessCounter > 0)
                    {
                        cacheItemIx = i;
                        break;
                    }
                }

                // On a miss the line is loaded and the loop goes round again to copy from it as a
                // hit. The loop never runs more than twice per line.
                while (true)
                {
                    if (cacheItemIx >= 0)
                    {
                        __CacheHits++;
                        uint offsetInLine = (uint)(StartCluster & __LineMask);
                        uint clustersFromLine = ClusterCount;

                        // Clips the copy at the line end. For example, offset 6 in an 8-cluster
                        // line gives at most 2 clusters this pass.
                        if (clustersFromLine + offsetInLine > __ClustersPerLine)
                            clustersFromLine = __ClustersPerLine - offsetInLine;

                        uint lineOffset = offsetInLine * cs;
                        uint bytes = clustersFromLine * cs;

                        Destination.FillFrom(this.__Lines[cacheItemIx].LineData, lineOffset, destOffset, bytes);

                        destOffset += bytes;
                        StartCluster += clustersFromLine;
                        ClusterCount -= clustersFromLine;

                        __Lines[cacheItemIx].AccessCounter++;
                        __Lines[cacheItemIx].LastAccessTime = DateTime.Now;

                        break;
                    }

                    __CacheMiss++;

                    // Takes the slot with the oldest access time. Slots never used keep
                    // DateTime.MinValue, so they are filled first.
                    cacheItemIx = 0;
                    DateTime t = __Lines[cacheItemIx].LastAccessTime;

                    for (int i = 0; i < __MaxCacheLines; i++)
                        if (__Lines[i].LastAccessTime < t)
                        {
                            cacheItemIx = i;
                            t = __Lines[i].LastAccessTime;
                        }

                    try
                    {
                        ulong lineClusters = (__Target.ClusterCount < (lineId << __LineBits) + __ClustersPerLine) ? (__Target.ClusterCount - (lineId << __LineBits)) : __ClustersPerLine;
                        __Target.ReadClusters(lineId << __LineBits, (uint)lineClusters, __Lines[cacheItemIx].LineData);
                    }
                    catch
                    {
                        // A failed read may have overwritten part of the buffer, so the slot is
                        // marked empty before the exception is rethrown.
                        __Lines[cacheItemIx].AccessCounter = 0;
                        throw;
                    }

                    __Lines[cacheItemIx].AccessCounter = 1;
                    __Lines[cacheItemIx].ClusterLineId = lineId;
                    // The next pass counts this access as a hit, but it was a miss, so that hit is
                    // taken back here.
                    __CacheHits--;
                }
            }
        }

        /// <summary>
        /// Drops the cache lines that hold any of the given clusters (after they were written to the target)
        /// </summary>
        public void Invalidate(ulong StartCluster, uint ClusterCount)
        {
            for (int i = 0; i < __MaxCacheLines; i++)
                if (__Lines[i].ClusterLineId >= StartCluster >> __LineBits && __Lines[i].ClusterLineId <= (StartCluster + ClusterCount - 1) >> __LineBits)
                    __Lines[i].AccessCounter = 0;
        }

        public void WriteClusters(ulong StartCluster, uint ClusterCount, Segment DataToWrite)
        {
            throw new Exception("Not Implemented");
        }
    }
}
