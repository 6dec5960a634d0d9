/*
 * Holds one read-only OSFileSpace for a slice file together with the range of units that slice
 * covers, and disposes the file space once.
 */
using System;
using Common;

namespace NetFSTools
{
    internal class SliceSpace : IDisposable
    {
        OSFileSpace __Space;
        long __SliceFirstSector;
        long __SliceLastSector;

        public SliceSpace(string fileName, uint clusterSize, long firstLBA, long lastLBA)
        {
            // The file is opened right away rather than on first read.
            __Space = new OSFileSpace(fileName, OSFileOpenMode.ReadOnly, clusterSize);
            __SliceFirstSector = firstLBA;
            __SliceLastSector = lastLBA;
        }

        ~SliceSpace()
        {
            Dispose();
        }


        #region IDisposable Members

        /// <summary>
        /// The null check makes repeated calls do nothing. After the first disposal the finalizer
        /// is suppressed, and Space returns null.
        /// </summary>
        public void Dispose()
        {
            if (__Space != null)
            {
                __Space.Dispose();
                __Space = null;
                GC.SuppressFinalize(this);
            }
        }

        #endregion

        public long FirstLBA
        {
            get { return __SliceFirstSector; }
        }

        public long LastLBA
        {
            get { return __SliceLastSector; }
        }

        public OSFileSpace Space
        {
            get { return __Space; }
        }



    }
}
