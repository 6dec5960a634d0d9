/*
 * Gives managed code access to file and volume calls in the native LLHelpers library through
 * P/Invoke, using the cdecl convention. WinCreateFile returns an IntPtr handle and also an error
 * code through an out parameter, and the other file calls take such a handle. SetLastError is set
 * on every import, so Marshal.GetLastWin32Error can read the error that a call leaves.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace NetFSTools
{
    /// <summary> Win32 file calls (kernel32's names and arguments) on the handles of LLHelpers </summary>
    public static class WinHelpers
    {
        /// <summary>
        /// Passed as the IoControlCode of DeviceIoControl to mark a file as sparse.
        /// </summary>
        public const uint FSCTL_SET_SPARSE = 0x000900C4;

        /// <summary>
        /// CharSet.Unicode marshals FileName as a UTF-16 string.
        /// </summary>
        [DllImport("LLHelpers.dll", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr WinCreateFile(string FileName, uint DesiredAccess, uint ShareMode, uint CreationDisposition, uint FlagsAndAttributes, out uint ErrorCode);

        [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool WinCloseHandle(IntPtr Handle);

        [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool WinGetFileSizeEx(IntPtr Handle, out long FileSize);

        [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool WinSetFilePointerEx(IntPtr Handle, long DistanceToMove, out long NewFilePointer, uint MoveMethod);

        [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool WinWriteFile(IntPtr Handle, IntPtr Buffer, uint NumberOfBytesToWrite, out uint NumberOfBytesWritten);

        /// <summary>
        /// Unlike the other calls, this one returns an int, so callers test it against zero.
        /// </summary>
        [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DeviceIoControl(IntPtr Handle, uint IoControlCode, ref short InBuffer, int InBufferSize, IntPtr OutBuffer, int OutBufferSize, ref int BytesReturned, IntPtr Overlapped);

        /// <summary>
        /// No CharSet is given here, so both strings and both StringBuilders marshal with the
        /// default ANSI character set. Each size argument must not exceed the capacity of its
        /// StringBuilder.
        /// </summary>
        [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetVolumeInformation(string RootPathName, StringBuilder VolumeName, int VolumeNameSize, out uint VolumeSerialNumber, out uint MaximumComponentLength, out uint FileSystemFlags, StringBuilder FileSystemName, int FileSystemNameSize);
    }
}
