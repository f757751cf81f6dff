using System;
using System.Runtime.InteropServices;

namespace GaltaLia
{
    /// <summary>Windows calls that the .NET Framework does not offer itself.</summary>
    internal static class Native
    {
        const uint FILE_ATTRIBUTE_REPARSE_POINT = 0x400;
        /// <summary>The bit IsReparseTagNameSurrogate tests: the item stands for another named
        /// item. IO_REPARSE_TAG_MOUNT_POINT (0xA0000003, a junction) and IO_REPARSE_TAG_SYMLINK
        /// (0xA000000C) have it; a OneDrive placeholder (0x9000001A) or a dedup file (0x80000013)
        /// does not.</summary>
        const uint NameSurrogateBit = 0x20000000;
        static readonly IntPtr InvalidHandleValue = new IntPtr(-1);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WIN32_FIND_DATA
        {
            public uint dwFileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime, ftLastAccessTime, ftLastWriteTime;
            public uint nFileSizeHigh, nFileSizeLow;
            // dwReserved0 holds the reparse tag when FILE_ATTRIBUTE_REPARSE_POINT is set.
            public uint dwReserved0, dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)] public string cAlternateFileName;
        }

        [DllImport("kernel32.dll", EntryPoint = "FindFirstFileW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        static extern IntPtr FindFirstFile(string path, out WIN32_FIND_DATA data);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool FindClose(IntPtr handle);

        /// <summary>
        /// Whether path is a junction, a symbolic link or another reparse point that names a
        /// different item, so that walking into it would leave the chosen place. The tag comes
        /// from FindFirstFile, which reports the item itself and does not follow it. Example:
        /// a junction C:\a\link to D:\ is true; a plain folder, a OneDrive placeholder or a
        /// path that cannot be read is false.
        /// </summary>
        public static bool IsNameSurrogate(string path)
        {
            WIN32_FIND_DATA data;
            IntPtr h = FindFirstFile(path, out data);
            if (h == InvalidHandleValue || h == IntPtr.Zero) return false;
            FindClose(h);
            return (data.dwFileAttributes & FILE_ATTRIBUTE_REPARSE_POINT) != 0 && (data.dwReserved0 & NameSurrogateBit) != 0;
        }
    }
}
