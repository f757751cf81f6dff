using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace GaltaLia
{
    /*
     * 탐색기 오른쪽 클릭 메뉴. 사용자 것(HKCU\Software\Classes)에만 쓰므로 관리자 권한이 필요 없다.
     */
    static class ShellRegistry
    {
        /// <summary>The extensions the engines read; a split archive shows its first piece, .001.</summary>
        public static readonly string[] Exts =
        {
            ".zip", ".7z", ".rar", ".tar", ".gz", ".tgz", ".xz", ".txz", ".zst", ".tzst", ".bz2", ".tbz2", ".iso", ".cab", ".001",
        };

        const string Classes = @"Software\Classes\";
        const string ExtractVerb = "BPack.Extract", PickVerb = "BPack.Pick", PackVerb = "BPack.Pack";
        /// <summary>Named under each extension's OpenWithProgids, so that Windows' default-apps page offers
        /// this program for it; its open command unpacks as the first verb does.</summary>
        const string ProgId = "BPack.Archive";

        /// <summary>
        /// Every verb key this program writes, with its menu text and its command's argument.
        /// The archive verbs go under SystemFileAssociations\.zip and so on, which Explorer reads
        /// whatever program owns the extension; for example
        /// Software\Classes\SystemFileAssociations\.zip\shell\BPack.Extract runs
        /// "C:\…\BPack.exe" --extract "%1".
        /// </summary>
        static string[][] Verbs()
        {
            var list = new List<string[]>();
            foreach (string x in Exts)
            {
                string s = "SystemFileAssociations\\" + x + "\\shell\\";
                list.Add(new[] { s + ExtractVerb, "보따리로 풀기", "--extract" });
                list.Add(new[] { s + PickVerb, "보따리로 골라 풀기…", "--pick" });
            }
            list.Add(new[] { "*\\shell\\" + PackVerb, "보따리로 압축하기…", "--pack" });
            list.Add(new[] { "Directory\\shell\\" + PackVerb, "보따리로 압축하기…", "--pack" });
            list.Add(new[] { ProgId + "\\shell\\open", "보따리로 풀기", "--extract" });
            return list.ToArray();
        }

        /// <summary>True only when every verb's command is there; a half-written menu counts as not registered.</summary>
        public static bool IsRegistered()
        {
            foreach (string[] v in Verbs())
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Classes + v[0] + "\\command"))
                {
                    if (k == null || !(k.GetValue(null) is string)) { return false; }
                }
            }
            foreach (string x in Exts)
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Classes + x + "\\OpenWithProgids"))
                {
                    if (k == null || k.GetValue(ProgId) == null) { return false; }
                }
            }
            return true;
        }

        public static void Register(string exe)
        {
            foreach (string[] v in Verbs())
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Classes + v[0]))
                {
                    k.SetValue(null, v[1]);
                    using (RegistryKey c = k.CreateSubKey("command"))
                    {
                        c.SetValue(null, "\"" + exe + "\" " + v[2] + " \"%1\"");
                    }
                    k.Flush();
                }
            }
            foreach (string x in Exts)
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Classes + x + "\\OpenWithProgids")) { k.SetValue(ProgId, ""); }
            }
        }

        /// <summary>Removes only this program's verb keys, its ProgID and that ProgID's name under the
        /// extensions; the extension keys stay for other programs.</summary>
        public static void Unregister()
        {
            foreach (string[] v in Verbs())
            {
                Registry.CurrentUser.DeleteSubKeyTree(Classes + v[0], false);
            }
            Registry.CurrentUser.DeleteSubKeyTree(Classes + ProgId, false);
            foreach (string x in Exts)
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Classes + x + "\\OpenWithProgids", true)) { k?.DeleteValue(ProgId, false); }
            }
        }
    }
}
