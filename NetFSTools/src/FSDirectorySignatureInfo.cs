/*
 * Pairs a sector number with a tag for a directory signature.
 */
using System;

namespace NetFSTools
{
    [Serializable]
    public struct FSDirectorySignatureInfo
    {
        public uint Sector;
        public uint Tag;
    }
}
