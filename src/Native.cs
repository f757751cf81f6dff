using System;
using System.Runtime.InteropServices;

namespace GaltaLia
{
    /// <summary>Windows calls that .NET Framework does not wrap.</summary>
    internal static class Native
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WIN32_FIND_DATA
        {
            public uint dwFileAttributes;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public uint[] times;   // three FILETIMEs, 4-byte aligned
            public uint nFileSizeHigh, nFileSizeLow, dwReserved0, dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)] public string cAlternateFileName;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr FindFirstFileW(string path, out WIN32_FIND_DATA data);
        [DllImport("kernel32.dll")] static extern bool FindClose(IntPtr h);

        /// <summary>Whether path is a reparse point that names another place (a junction, a symbolic link):
        /// its tag has the name-surrogate bit 0x20000000, as IsReparseTagNameSurrogate tests. IO_REPARSE_TAG_SYMLINK
        /// 0xA000000C has it; a deduplicated or cloud file's tag does not. dwReserved0 holds the tag.</summary>
        public static bool IsNameSurrogate(string path)
        {
            WIN32_FIND_DATA d;
            IntPtr h = FindFirstFileW(path, out d);
            if (h == new IntPtr(-1)) return false;
            FindClose(h);
            return (d.dwFileAttributes & 0x400) != 0 && (d.dwReserved0 & 0x20000000) != 0;
        }
    }
}
