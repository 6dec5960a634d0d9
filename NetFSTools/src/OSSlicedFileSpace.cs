/*
 * Reads one disk image stored as numbered slice files: the base name, then .part001, .part002 and
 * so on. Slice i covers SliceSize consecutive units starting at i*SliceSize. Each slice is opened
 * on first use as a SliceSpace over a read-only OSFileSpace and is cached until Dispose.
 * ReadClusters splits a request at slice boundaries and forwards each piece with a slice-relative
 * start. ReadData goes through a ClusterLinearizer built over this object.
 */
using System;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools
{
    public class OSSlicedFileSpace : IDisposable, IClusterSpace, ILinearSpace
    {
        ulong __ClusterCount;
        ulong __Size;
        string __FileName;
        ClusterLinearizer __Linear;

        uint __DefaultClusterSize;
        long __FileSliceSize;

        SliceSpace[] __Slices;

        /// <summary>
        /// Entry points of LLHelpers.dll with the cdecl convention. Because SetLastError is set, a
        /// failure code can be read with Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("LLHelpers.dll", ExactSpelling = false, CharSet = CharSet.Unicode, SetLastError = true,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr OpenDeviceWRO(string Name);
        [DllImport("LLHelpers.dll", ExactSpelling = false, CharSet = CharSet.Unicode, SetLastError = true,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr OpenDeviceWRW(string Name);
        [DllImport("LLHelpers.dll", ExactSpelling = false, SetLastError = true,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool CloseDevice(IntPtr H);
        [DllImport("LLHelpers.dll", ExactSpelling = false, SetLastError = true,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool ReadDevice(IntPtr Handle, UInt64 start_sector, UInt32 sector_count, UInt32 sector_size, IntPtr DstBuf);
        [DllImport("LLHelpers.dll", ExactSpelling = false, SetLastError = true,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool WriteDevice(IntPtr Handle, UInt64 start_sector, UInt32 sector_count, UInt32 sector_size, IntPtr DataBuf);

        public OSSlicedFileSpace(string FileName, long SliceSize, long FullSize, uint ClusterSize)
        {
            __FileSliceSize = SliceSize;

            __Size = (ulong)FullSize;
            __DefaultClusterSize = ClusterSize;
            // Truncates, so a trailing partial cluster is not counted.
            __ClusterCount = __Size / ClusterSize;



            // One slot per slice. Example: FullSize 2500 and SliceSize 1000 give 3 slots (ids 0 to
            // 2). An exact multiple gets one extra slot.
            __Slices = new SliceSpace[(FullSize / SliceSize) + 1];

            __Linear = new ClusterLinearizer(this);
            __FileName = FileName;
        }

        ~OSSlicedFileSpace()
        {
            Dispose();
        }

        #region IClusterSpace Members

        public uint ClusterSize
        {
            get { return __DefaultClusterSize; }
        }

        public ulong ClusterCount
        {
            get { return __ClusterCount; }
        }



        public void WriteClusters(ulong StartCluster, uint ClusterCount, Segment DataToWrite)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The position and length are scaled by 512 and passed as counts of the slice spaces'
        /// one-unit clusters. Example with SliceSize 1000, curSector 900 and a total of 300: first,
        /// 100 units are read from offset 900 of slice 0. The destination is advanced by 100,
        /// leaving 200 at position 1000. The else branch then selects slice 1 (1000 to 1999), and
        /// the remaining 200 units are read from offset 0 before returning.
        /// </summary>
        public void ReadClusters(ulong StartCluster, uint ClusterCount, Segment Destination)
        {
            int currentSliceId = (int)((long)StartCluster / __FileSliceSize);
            long currentSliceStartSector = currentSliceId * __FileSliceSize;
            // The bound is inclusive: slice i spans i*SliceSize through i*SliceSize + SliceSize -
            // 1.
            long currentSliceMaxSector = (currentSliceId * __FileSliceSize) + __FileSliceSize - 1; // locate the maximum sector of the current slice.

            int i = currentSliceId;
            long curSector = (long)StartCluster * 512;
            long totalSectorCount = ClusterCount * 512;
            bool loop = false;
            // The loop flag stays false until the final piece, which returns at once. In practice
            // the loop exits only through that return.
            while (loop == false || totalSectorCount > 0)
            {
                if (curSector >= currentSliceStartSector && curSector <= currentSliceMaxSector)
                {
                    // Position relative to the start of its slice.
                    long sectorStartOffset = curSector % __FileSliceSize;
                    // Opens the slice file on first access and returns the cached instance
                    // afterwards.
                    SliceSpace space = GetSliceSpace(i, currentSliceStartSector, currentSliceMaxSector);
                    

                    // Check if we need to finish... 

                    if (curSector + totalSectorCount <= currentSliceMaxSector + 1)
                    {
                        space.Space.ReadClusters((ulong)sectorStartOffset, (uint)totalSectorCount, Destination);
                        loop = true;

                        return;
                    }
                    else // Get data from current sector and continue to next sector.
                    {
                        // st is the number of units left in the current slice from curSector to
                        // its inclusive end.
                        long st = currentSliceMaxSector + 1 - curSector;
                        space.Space.ReadClusters((ulong)sectorStartOffset, (uint)st, Destination);
                        // Moves the destination past the st units just filled, so the next slice's
                        // data lands right after them.
                        Destination = new Segment(Destination, (uint)st);
                        totalSectorCount -= st;
                        curSector += st;
                        
                    }


                }
                else
                {
                    // Recomputes the slice from the current position along with its inclusive
                    // bounds. The next pass then takes the in-range branch.
                    i = (int)(curSector / __FileSliceSize);
                    currentSliceMaxSector = (i * __FileSliceSize) + __FileSliceSize - 1; // locate the maximum sector of the current slice.

                    currentSliceStartSector = (i * __FileSliceSize);

                }

            }


        }


        // Retrieves a slice space.
        private SliceSpace GetSliceSpace(int currentSliceId, long currentSliceStartSector, long currentSliceMaxSector)
        {
            // Cluster size 1 is passed, so the slice's clusters are single units addressed by the
            // offsets computed in ReadClusters.
            if (__Slices[currentSliceId] == null)
            {
                __Slices[currentSliceId] = new SliceSpace(GetFileName(__FileName, currentSliceId), 1,
                    currentSliceStartSector, currentSliceMaxSector);
            }

            return __Slices[currentSliceId];

        }



        /// <summary>
        /// Slice 0 uses the base name. Slice 3 becomes the base name plus ".part003", three digits
        /// with leading zeros.
        /// </summary>
        private string GetFileName(string fileName, int currentSliceId)
        {
            if (currentSliceId > 0)
            {
                return fileName + string.Format(".part{0:000}", currentSliceId);
            }

            return fileName;
        }

        public void ReadData(ulong StartPos, uint Size, Segment Destination)
        {
            __Linear.ReadData(StartPos, Size, Destination);
        }



        #endregion






        public ulong Size
        {
            get { return __Size; }
        }

        public string FileName
        {
            get { return __FileName; }
        }



        #region IDisposable Members

        /// <summary>
        /// Each opened slice is disposed and its slot set to null. A second call finds nothing to
        /// dispose, and a later read reopens the slice lazily.
        /// </summary>
        public void Dispose()
        {
            for (int i = 0; i < __Slices.Length; i++)
            {
                if (__Slices[i] != null)
                {
                    __Slices[i].Dispose();
                    __Slices[i] = null;
                }
            }
        }

        #endregion
    }
}
