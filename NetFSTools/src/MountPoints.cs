/*
 * Wraps a native mount-point list from LLHelpers.dll for one device path. The constructor obtains
 * a native handle, Count and MountPoint(index) query it on every call, and the finalizer releases
 * it.
 */
using System;
using System.Runtime.InteropServices;

namespace NetFSTools
{
    public class MountPoints
    {
        [DllImport("LLHelpers.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GetDiskMountPoints")]
        private static extern IntPtr GetDiskMountPoints(string devicePath);

        [DllImport("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "FreeDiskMountPoints")]
        private static extern void FreeDiskMountPoints(IntPtr mountPointsObj);

        [DllImport("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "MountPointCount")]
        private static extern uint MountPointCount(IntPtr mountPointsObj);

        /// <summary>
        /// Returned strings are marshalled as UTF-16, while the device path is passed as ANSI.
        /// </summary>
        [DllImport("LLHelpers.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "MountPoint")]
        private static extern string MountPoint(IntPtr mountPointsObj, uint index);

        public MountPoints(string devicePath)
        {
            mountPointsObj = GetDiskMountPoints(devicePath);
        }

        /// <summary>
        /// The handle is freed only when the garbage collector finalizes this object, so it stays
        /// in use for the object's whole lifetime.
        /// </summary>
        ~MountPoints()
        {
            FreeDiskMountPoints(mountPointsObj);
        }

        public uint Count { get { return MountPointCount(mountPointsObj); } }

        public string MountPoint(uint index)
        {
            return MountPoint(mountPointsObj, index);
        }

        private IntPtr mountPointsObj;
    }
}
