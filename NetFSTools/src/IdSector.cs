/*
 * Lays out the 512-byte IDENTIFY block as 256 words, naming the serial, firmware and model
 * strings, word 82, security status word 128 and wSCT at word 206; the unnamed arrays fill the
 * gaps so each named field lands at its word index.
 */
using System.Runtime.InteropServices;

namespace NetFSTools
{
    /// <summary>
    /// ATA IDENTIFY DEVICE data, 256 words; strings hold byte-swapped character pairs
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct IdSector
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)] public ushort[] wWords0_9;
        /// <summary>
        /// With CharSet.Ansi each char takes one byte, so these 20 chars cover words 10 to 19.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)] public char[] sSerialNumber;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public ushort[] wWords20_22;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public char[] sFirmwareRev;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)] public char[] sModelNumber;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 35)] public ushort[] wWords47_81;
        public ushort CommandSet82;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 45)] public ushort[] wWords83_127;
        public ushort wSecurityStatus;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 77)] public ushort[] wWords129_205;
        public ushort wSCT;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 49)] public ushort[] wWords207_255;
    }
}
