using System;

using Common;
using System.Runtime.InteropServices;
using NetFSTools.HFS.BitStreams;
using Common.IO.Files.BitStreams;

/*
 * This class represents wrapper around allocation file bitmaps. This class transforms elements into
 * LE bit order. Outside block size is set to 512 bytes to avoid headache. One byte per one allocation block.
 */
namespace NetFSTools.HFS
{
    public class HFSBitmap : IFileSystemBitmap
    {
        private IClusterSpace __Space;

        public HFSBitmap(IClusterSpace allocationFileSpace)
        {
            if (allocationFileSpace == null)
            {
                throw new ArgumentNullException("HFSBitmap c-tor. IClusterSpace is null.");
            }
            __Space = allocationFileSpace;
        }

        public void ReadData(ulong startPos, uint size, Segment destination)
        {
            Segment ClusterData = new Segment(__Space.ClusterSize);
            ulong dataPos = startPos;
            for (ulong pos = 0; pos < size; pos++)
            {
                // This condition speeds the reading up a bit.
                // We won't reread cluster data if our cluster data already handles cluster of current dataPos.
                if (pos % 512 == 0 || dataPos % 512 == 0)
                {
                    // The read happens on the first iteration even when startPos falls mid-unit.
                    // After that it happens at each 512 boundary. Example: with startPos 700, unit
                    // 1 is read at offset 188 and unit 2 at dataPos 1024.
                    __Space.ReadClusters(dataPos / 512, 1, ClusterData);
                }
                int shift = (int)((dataPos % 512) * 8);
                byte currentData = Marshal.ReadByte(ClusterData.Data, shift / 8);
                // We're reversing bit order for a little-endian conformance.
                byte reversedData = ReverseByteBits(currentData);
                // The destination must hold at least size bytes, since one output byte is written
                // per input byte.
                Marshal.WriteByte(destination.Data, (int)pos, reversedData);
                dataPos++;
            }
        }

        public ulong Size
        {
            get
            {
                // Size is in bytes and assumes 512 bytes per cluster, matching the unit used in
                // ReadData.
                return __Space.ClusterCount * 512;
            }
        }

        /// <summary>
        /// This swaps the nibbles, then the bit pairs, then single bits. For example, 0x01 becomes
        /// 0x80 and 0xC0 becomes 0x03.
        /// </summary>
        private byte ReverseByteBits(byte b)
        {
            int Result = ((b >> 4) | ((b & 0x0f) << 4));
            Result = ((Result & 0xcc) >> 2) | ((Result & 0x33) << 2);
            Result = ((Result & 0xaa) >> 1) | ((Result & 0x55) << 1);
            return (byte)Result;
        }
    }
}
