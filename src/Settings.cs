using System;
using Microsoft.Win32;

namespace GaltaLia
{
    /*
     * 사용자 설정. HKCU\Software\GaltaLia\BPack 에 두고, 바꾸는 순간 저장한다.
     */
    static class Settings
    {
        const string KeyPath = @"Software\GaltaLia\BPack";

        /// <summary>Stored by name ("Smart"), so the enum's order never changes what was saved.</summary>
        public static ExtractMode DropMode
        {
            get
            {
                ExtractMode m;
                return Enum.TryParse(Read("DropMode") as string, out m) ? m : ExtractMode.Smart;
            }
            set { Write("DropMode", value.ToString()); }
        }

        public static bool OpenFolder { get { return Flag("OpenFolder", true); } set { Write("OpenFolder", value ? 1 : 0); } }
        public static bool Zone { get { return Flag("Zone", true); } set { Write("Zone", value ? 1 : 0); } }
        public static bool TrashOriginal { get { return Flag("TrashOriginal", false); } set { Write("TrashOriginal", value ? 1 : 0); } }
        /// <summary>Whether the install question was answered once, either way.</summary>
        public static bool InstallAsked { get { return Flag("InstallAsked", false); } set { Write("InstallAsked", value ? 1 : 0); } }

        /// <summary>
        /// A missing or unreadable value gives the default: 1 is on, any other number is off.
        /// </summary>
        static bool Flag(string name, bool def)
        {
            object v = Read(name);
            return v is int ? (int)v == 1 : def;
        }

        static object Read(string name)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KeyPath))
                {
                    return k == null ? null : k.GetValue(name);
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Flushed before the key is closed, so the value is on disk even if the program is ended
        /// right after.
        /// </summary>
        static void Write(string name, object value)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                k.SetValue(name, value);
                k.Flush();
            }
        }
    }
}
