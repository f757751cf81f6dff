using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
namespace GaltaLia
{
    /// <summary>Sends files and the pieces of an archive to the Recycle Bin, and says why when it will not.</summary>
    public static class RecycleBin
    {
        /// <summary>
        /// FOF_ALLOWUNDO makes the delete go to the Recycle Bin. FOF_SILENT and FOF_NOERRORUI keep
        /// the shell from showing progress or error dialogs, so a failure comes back only as a
        /// result code.
        /// </summary>
        const int FO_DELETE = 3, FOF_SILENT = 0x4, FOF_ALLOWUNDO = 0x40, FOF_NOERRORUI = 0x400, FOF_WANTNUKEWARNING = 0x4000;
        const string BitBucket = @"Software\Microsoft\Windows\CurrentVersion\Explorer\BitBucket", PolicyKey = @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct SHFILEOPSTRUCT { public IntPtr hwnd; public uint wFunc; [MarshalAs(UnmanagedType.LPWStr)] public string pFrom, pTo; public ushort fFlags; public bool fAnyOperationsAborted; public IntPtr hNameMappings; [MarshalAs(UnmanagedType.LPWStr)] public string lpszProgressTitle; }
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern int SHFileOperation(ref SHFILEOPSTRUCT op);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool GetVolumeNameForVolumeMountPoint(string root, StringBuilder name, int len);

        /// <summary>The Recycle Bin settings are read from the registry through this lookup, so a test can
        /// swap it for fake values.</summary>
        public static Func<string, string, object> RegRead = DefaultRegRead;
        /// <summary>
        /// Any failure to open or read the key counts as no value.
        /// </summary>
        static object DefaultRegRead(string sub, string name) { try { using (var k = Registry.CurrentUser.OpenSubKey(sub)) return k == null ? null : k.GetValue(name); } catch (Exception) { return null; } }
        static string VolumeGuid(string root)
        {
            var sb = new StringBuilder(64);
            // root must end in a backslash, as Path.GetPathRoot gives it. The name comes back as a
            // volume path, and only the braced GUID is kept to build the BitBucket key.
            if (!GetVolumeNameForVolumeMountPoint(root, sb, sb.Capacity)) return null;
            var m = Regex.Match(sb.ToString(), @"Volume(\{[0-9a-fA-F\-]+\})");
            return m.Success ? m.Groups[1].Value : null;
        }
        // Every guard reads the setting that disables it as a number, so one returning nothing
        // settles nothing either way.
        static long AsLong(object o) { try { return o == null ? -1 : Convert.ToInt64(o); } catch (Exception) { return -1; } }

        /// <summary>The reason the Recycle Bin will not take this drive's items, or null if it will.
        /// There is no API asking whether it is on, so its own settings are read. A drive that
        /// has no entry at all still gets the bin.</summary>
        public static string BinOffReason(string guid, long size)
        {
            // The policy covers every drive, so it is checked before the drive's own GUID is
            // needed.
            if (AsLong(RegRead(PolicyKey, "NoRecycleFiles")) == 1) return "휴지통을 쓰지 않도록 정해져 있어서";
            if (string.IsNullOrEmpty(guid)) return "이 드라이브의 휴지통 설정을 확인할 수 없어서";
            string key = BitBucket + @"\Volume\" + guid;
            if (AsLong(RegRead(key, "NukeOnDelete")) == 1) return "이 드라이브는 휴지통이 꺼져 있어요";
            long mb = AsLong(RegRead(key, "MaxCapacity"));
            if (mb == 0) return "이 드라이브는 휴지통 크기가 0 이라서";
            // MaxCapacity is in megabytes, so 1024 allows up to 1,073,741,824 bytes. A missing
            // value reads as -1 and sets no limit.
            if (mb > 0 && size > mb * 1048576L) return "휴지통 크기 한도를 넘어서";
            return null;
        }

        /// <summary>Whether output is the source itself or lies inside it. Sending such a source to the
        /// Recycle Bin would take the result with it.</summary>
        public static bool ContainsOutput(string source, string output)
        {
            if (string.IsNullOrEmpty(output)) return false;
            // Trailing separators are trimmed so C:\out\ and C:\out compare equal. The added
            // separator keeps C:\outer from counting as inside C:\out.
            string s = Path.GetFullPath(source).TrimEnd('\\', '/'), o = Path.GetFullPath(output).TrimEnd('\\', '/');
            return string.Equals(s, o, StringComparison.OrdinalIgnoreCase) || o.StartsWith(s + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The reason a path will not go to the bin, or null.</summary>
        public static string WhyNot(string path)
        {
            // Any exception on the way, such as a folder that cannot be listed, becomes the reason
            // itself.
            try
            {
                string full = Path.GetFullPath(path);
                bool isDir = Directory.Exists(full);
                if (!isDir && !File.Exists(full)) return "이미 없어요";
                // Network paths are turned away here, ahead of the drive checks.
                if (full.StartsWith(@"\\")) return "네트워크 위치라 휴지통을 쓸 수 없어요";
                var d = new DriveInfo(Path.GetPathRoot(full));
                if (d.DriveType != DriveType.Fixed) return "이 드라이브는 휴지통을 쓰지 않아요";
                // Letting the bin decide on a very large item would turn cleanup into a prompt,
                // so anything bigger than a fortieth of the drive is left here.
                long size = isDir ? DirSize(full, 1L << 40) : new FileInfo(full).Length;
                // Example: on a 500 GB drive the limit is 12.5 GB.
                if (size > d.TotalSize / 40) return "휴지통에 들어가기엔 너무 커서 그대로 뒀어요";
                string off = BinOffReason(VolumeGuid(Path.GetPathRoot(full)), size);
                if (off != null) return off + " 원본을 그대로 두었어요";
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }
        static long DirSize(string dir, long cap)
        {
            long n = 0;
            foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                // A file that vanishes or cannot be read while counting adds nothing.
                try { n += new FileInfo(f).Length; } catch (IOException) { }
                // Counting stops once the cap is passed, so the result then only shows that the
                // size is larger than cap.
                if (n > cap) break;
            }
            return n;
        }

        public static bool Send(string path, out string why)
        {
            string full = Path.GetFullPath(path);
            // The checks run before the shell is called, so a refused item is never handed to it.
            why = WhyNot(path);
            if (why != null) return false;
            // pFrom is a list of paths ended by an empty one, so the string needs the extra
            // terminating nulls.
            var op = new SHFILEOPSTRUCT { wFunc = FO_DELETE, pFrom = full + "\0\0", fFlags = (ushort)(FOF_ALLOWUNDO | FOF_NOERRORUI | FOF_SILENT | FOF_WANTNUKEWARNING) };
            int r; try { r = SHFileOperation(ref op); } catch (Exception ex) { why = ex.Message; return false; }
            // An aborted operation counts as a failure even when the result is zero.
            if (r != 0 || op.fAnyOperationsAborted) { why = "휴지통으로 보내지 못했어요(코드 " + r + ")"; return false; }
            // A zero result does not prove the item moved, so check that it is gone.
            if (File.Exists(full) || Directory.Exists(full)) { why = "휴지통으로 보내지 못했어요"; return false; }
            return true;
        }

        /// <summary>The pieces of an archive, so that each of them goes to the bin.
        /// null means the name looks like a piece but the pieces cannot be numbered, so none of them is touched.
        /// An archive that is not split is one piece.</summary>
        public static List<string> ArchiveParts(string archive)
        {
            var numbered = Volumes.Numbered(archive);
            if (numbered != null) return numbered.Select(v => v.Path).ToList();
            // Names like .part2.rar, .r01, .z01, .vol1.egg or .001 mark a piece. When such pieces
            // cannot be numbered, none of them goes, rather than only some of the set.
            return NamedPart.IsMatch(archive) ? null : new List<string> { archive };
        }
        static readonly Regex NamedPart = new Regex(@"(\.part0*\d+\.rar|\.r\d\d|\.z\d\d|\.vol0*\d+\.egg|\.\d{3})$", RegexOptions.IgnoreCase);

        /// <summary>notes gets a line for each piece that would not go. Returns how many pieces went.</summary>
        public static int SendArchive(string archive, List<string> notes)
        {
            var parts = ArchiveParts(archive);
            if (parts == null) { notes.Add("나뉜 압축이라 원본은 그대로 뒀어요."); return 0; }
            int sent = 0;
            // A piece that fails does not stop the rest, so the count can be lower than the number
            // of pieces.
            foreach (string p in parts)
            {
                string why;
                if (Send(p, out why)) sent++;
                else notes.Add(Path.GetFileName(p) + ": " + why);
            }
            return sent;
        }
    }
}
