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
        private UInt64 __EntriesPerSector;
        private UInt64 __Size;
        public FATBitmap(IFileSystem fileSystem)
        {
            __FileSystem = fileSystem as FATFileSystem;
            __FATStartsAt = __FileSystem.SystemData.ReservedSectorsCount;
            __FATEntrySize = (UInt64)(__FileSystem.SystemData.FATType == FATType.FAT32 ? 4 : 2);
            __EntriesPerSector = (UInt64)(__FileSystem.SystemData.FATType == FATType.FAT32 ? 128 : 256);
            __Size = (UInt64)Math.Ceiling((double)__FileSystem.DataSpaceClusterCount / 8.0);
        }
        public void ReadData(UInt64 startPos, UInt32 size, Segment destination)
        {
            if (!__FileSystem.Cached)
                __FileSystem.Cached = true;
            UInt64 startBit = startPos, destOfs = 0;
       
            while (startBit < startPos + size)
            {
                Byte b = 0;
                UInt64 bitStart = startBit * 8;
                UInt64 CurrentFATSectorToRead = bitStart / __EntriesPerSector;
                UInt64 ofs = (bitStart % __EntriesPerSector) * __FATEntrySize + 2 * __FATEntrySize;
                Int32 J = (ofs + __FATEntrySize * 8) > 512 ? 2 : 1;
                Segment d = new Segment(512 * J);
                __FileSystem.Space.ReadClusters(__FATStartsAt + CurrentFATSectorToRead, (uint)J, d);
                for (int i = 0; i < 8; ++i, ofs += __FATEntrySize)
                {
                    switch (__FileSystem.SystemData.FATType == FATType.FAT32 ? Marshal.ReadInt32(d.Data, (int)ofs) : Marshal.ReadInt16(d.Data, (int)ofs))
                    {
                        case 0x0000:
                        case 0x0FFFFFF7:
                            {
                                break;
                            }
                        default:
                            {
                                b = (byte)(b | (1 << i));
                                break;
                            }
                    }
                }
                Marshal.WriteByte(destination.Data, (int)destOfs, b);
                startBit++;
                destOfs++;
            }
        }

        public ulong Size
        {
            get { return __Size; }
        }
    }
}
