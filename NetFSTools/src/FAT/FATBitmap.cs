/*
 * Builds a cluster-usage bitmap, one bit per data cluster, straight from the FAT entries instead
 * of storing one. Each ReadData call walks the requested bitmap bytes. For every byte it reads the
 * FAT sector or sectors that hold the eight matching entries, sets a bit for each entry that is in
 * use, and writes the byte to the destination.
 */
using System;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools.FAT
{
    public class FATBitmap : IFileSystemBitmap
    {
        private UInt64 __FATStartsAt;
        private FATFileSystem __FileSystem;
        private UInt64 __FATEntrySize;
        private UInt64 __Size;
        public FATBitmap(IFileSystem fileSystem)
        {
            __FileSystem = fileSystem as FATFileSystem;
            __FATStartsAt = __FileSystem.SystemData.ReservedSectorsCount;
            __FATEntrySize = __FileSystem.SystemData.FATEntrySize; // bits: 12, 16 or 32
            // One bit per data cluster, rounded up: 20001 clusters need 2501 bytes.
            __Size = (UInt64)Math.Ceiling((double)__FileSystem.DataSpaceClusterCount / 8.0);
        }
        public void ReadData(UInt64 startPos, UInt32 size, Segment destination)
        {
            // Cached is turned on first, because every output byte issues its own FAT sector read.
            if (!__FileSystem.Cached)
                __FileSystem.Cached = true;
            UInt64 bytePos = startPos, destOfs = 0;
       
            while (bytePos < startPos + size)
            {
                Byte bitmapByte = 0;
                UInt64 bitStart = bytePos * 8;
                // the entries of clusters bitStart + 2 to bitStart + 9 take __FATEntrySize bytes from a whole byte ofs on
                UInt64 CurrentFATSectorToRead = (bitStart + 2) * __FATEntrySize / 8 / 512;
                UInt64 ofs = (bitStart + 2) * __FATEntrySize / 8 % 512;
                // A second sector is read when the offset plus __FATEntrySize passes 512;
                // otherwise only one is read.
                Int32 sectorsToRead = (ofs + __FATEntrySize) > 512 ? 2 : 1;
                Segment fatSectors = new Segment(512 * sectorsToRead);
                __FileSystem.Space.ReadClusters(__FATStartsAt + CurrentFATSectorToRead, (uint)sectorsToRead, fatSectors);
                for (int i = 0; i < 8; ++i)
                {
                    // For FAT12 the entries sit 1.5 bytes apart: i = 1 gives at = ofs+1 with shift
                    // 4, and i = 2 gives at = ofs+3 with shift 0. The 16-bit read is shifted and
                    // then masked to 12 bits.
                    Int32 at = (Int32)(ofs + (UInt64)i * __FATEntrySize / 8), shift = (Int32)((UInt64)i * __FATEntrySize % 8);
                    switch (__FATEntrySize == 32 ? Marshal.ReadInt32(fatSectors.Data, at) : ((UInt16)Marshal.ReadInt16(fatSectors.Data, at) >> shift) & (__FATEntrySize == 12 ? 0xFFF : 0xFFFF))
                    {
                        case 0x0000:
                        // FAT12 and FAT16 values are masked to 12 or 16 bits, so they can never
                        // equal 0x0FFFFFF7; for them, only a zero entry leaves the bit clear.
                        case 0x0FFFFFF7:
                            {
                                break;
                            }
                        default:
                            {
                                bitmapByte = (byte)(bitmapByte | (1 << i));
                                break;
                            }
                    }
                }
                Marshal.WriteByte(destination.Data, (int)destOfs, bitmapByte);
                bytePos++;
                destOfs++;
            }
        }

        public ulong Size
        {
            get { return __Size; }
        }
    }
}
