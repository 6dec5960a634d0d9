using System;
using System.Runtime.InteropServices;

namespace OSServices
{
    public static class Service
    {
        // The error code that the last platform call left (Win32 GetLastError)
        public static int GetLastError()
        {
            // Only meaningful right after a call declared with SetLastError = true; the next such
            // call replaces the value.
            return Marshal.GetLastWin32Error();
        }
    }
}
