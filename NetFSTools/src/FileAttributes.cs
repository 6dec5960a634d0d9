/*
 * Combinable file attribute flags; Deleted sits well above the bits of the other flags.
 */
using System;

namespace NetFSTools
{
    [Flags]
    public enum FileAttributes
    {
        ReadOnly     = 0x0001,
        Hidden       = 0x0002,
        System       = 0x0004,
        Archive      = 0x0020,
        Temporary    = 0x0100,
        SymbolicLink = 0x0400,
        Deleted      = 0x10000
    }
}
