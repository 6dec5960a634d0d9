/*
 * Pack = 1 lays the fields back to back with no padding, so the struct can be marshaled straight
 * from the sector bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace NetFSTools.GPT
{
    /// <summary>
    /// GPT header at LBA 1 (UEFI specification, 92 bytes)
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct GPTHeader
    {
        public ulong signature;
        public uint revision;
        public uint header_size;
        public uint header_crc32;
        public uint reserved;
        public ulong current_lba;
        public ulong backup_lba;
        public ulong first_usable_lba;
        public ulong last_usable_lba;
        /// <summary>
        /// System.Guid marshals as 16 bytes whose first three fields are little-endian, the layout
        /// GPT stores.
        /// </summary>
        public Guid disk_guid;
        public ulong partition_entries_starting_lba;
        public uint number_of_partition_entries;
        public uint size_of_partition_entry;
        public uint partition_entry_array_crc32;
    }
}
