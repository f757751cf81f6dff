using System.Collections.Generic;
using System.IO;

namespace GaltaLia
{
    /// <summary>Every decision about where a name may land passes through here.</summary>
    public static class PathGuard
    {
        const string Long = @"\\?\", LongUnc = @"\\?\UNC\";

        static bool OnWindows { get { return Path.DirectorySeparatorChar == '\\'; } }

        /// <summary>Adds the long-path prefix on Windows, so paths past 260 characters still open:
        /// C:\a → \\?\C:\a, \\srv\s\a → \\?\UNC\srv\s\a. Elsewhere, and for relative paths, the path is returned as is.</summary>
        public static string ForceLong(string path)
        {
            if (!OnWindows || string.IsNullOrEmpty(path) || path.StartsWith(Long) || !Path.IsPathRooted(path)) return path;
            if (path.StartsWith(@"\\")) return LongUnc + path.Substring(2);
            // "\a" without a drive cannot take the prefix.
            return path.Length > 1 && path[1] == ':' ? Long + path : path;
        }

        /// <summary>Takes the prefix off again for showing a path to a person.</summary>
        public static string Unprefix(string path)
        {
            if (path == null) return null;
            if (path.StartsWith(LongUnc)) return @"\\" + path.Substring(LongUnc.Length);
            return path.StartsWith(Long) ? path.Substring(Long.Length) : path;
        }

        /// <summary>The name inside an archive as a relative path that stays under the destination, parts joined
        /// with '\', or null. "./a//b/" gives "a\b"; "../a", "/etc/x", "C:x", "\\srv\x" and "a/b:c" give null.</summary>
        public static string ToSafeRelative(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string n = name.Replace('/', '\\');
            // A leading separator is a root, and a colon is a drive or an alternate data stream.
            if (n[0] == '\\' || n.IndexOf(':') >= 0 || n.IndexOf('\0') >= 0) return null;
            var parts = new List<string>();
            foreach (string p in n.Split('\\'))
            {
                if (p.Length == 0 || p == ".") continue;
                if (p == "..") return null;
                parts.Add(p);
            }
            return parts.Count == 0 ? null : string.Join("\\", parts);
        }
    }

    /// <summary>Names as they are written into a ZIP.</summary>
    public static class EntryName
    {
        /// <summary>'/' between parts, no empty, "." or ".." parts, and a trailing '/' for a folder:
        /// ("\a\.\b", true) gives "a/b/". A name with nothing left becomes "_".</summary>
        public static string Sanitize(string name, bool dir)
        {
            var parts = new List<string>();
            foreach (string p in (name ?? "").Replace('\\', '/').Split('/'))
                if (p.Length > 0 && p != "." && p != "..") parts.Add(p);
            string s = parts.Count == 0 ? "_" : string.Join("/", parts);
            return dir ? s + "/" : s;
        }
    }
}
