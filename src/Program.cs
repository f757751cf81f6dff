using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GaltaLia
{
    internal static class Program
    {
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\GaltaLia.BPack";

        /// <summary>
        /// No arguments: the main window, after the one-time install question. x, t, l, c …: the console
        /// program. The verbs Explorer runs (ShellRegistry): --extract and --pack, one process per selected
        /// item, gathered into one; --pick; and --uninstall, --shots.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            string verb = args.Length > 0 ? args[0] : null;
            bool onPath = args.Length == 2 && (verb == "--extract" || verb == "--pack" || verb == "--pick");
            if (verb != null && !onPath && verb != "--uninstall" && verb != "--shots") return Cli.Run(args);
            if (verb == "--uninstall") { Uninstall(); return 0; }
            Application.EnableVisualStyles();
            if (verb == null)
            {
                AskInstallOnce();
                Application.Run(new MainForm());
            }
            else if (verb == "--shots")
            {
                SimHook.ShotsMode = true;
                Application.Run(ProgressForm.PreviewSample());
            }
            else if (verb == "--pick")
            {
                using (var pick = new PickForm(args[1]))
                {
                    if (pick.ShowDialog() != DialogResult.OK) return 0;
                    Application.Run(new ProgressForm(new[] { args[1] }, Settings.DropMode, null) { Template = pick.Template });
                }
            }
            else
            {
                // The process that gathers the others' paths does the work; the others end here.
                var paths = SelectionGather.Collect(verb.Substring(2), new[] { Path.GetFullPath(args[1]) }, 500);
                if (paths == null) return 0;
                if (verb == "--extract") Application.Run(new ProgressForm(paths, Settings.DropMode, null));
                else
                    using (var cf = new CreateForm(paths.ToArray()))
                        if (cf.ShowDialog() == DialogResult.OK) Application.Run(new CreateProgressForm(cf.Sources, cf.Options));
            }
            return 0;
        }

        /// <summary>Asks once whether to install: not when the menu is there already, nor after any earlier answer.</summary>
        static void AskInstallOnce()
        {
            if (Settings.InstallAsked || ShellRegistry.IsRegistered()) return;
            using (var ask = new InstallAskForm())
            {
                ask.ShowDialog();
                Settings.InstallAsked = true;
                if (ask.Install) Install(Application.ExecutablePath);
            }
        }

        /// <summary>The menu verbs and the entry in 「앱 및 기능」 that runs "<exe>" --uninstall.</summary>
        static void Install(string exe)
        {
            ShellRegistry.Register(exe);
            using (var k = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                k.SetValue("DisplayName", AppInfo.DisplayName);
                k.SetValue("DisplayVersion", AppInfo.Version);
                k.SetValue("Publisher", AppInfo.Publisher);
                k.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
                k.Flush();
            }
        }

        static void Uninstall()
        {
            ShellRegistry.Unregister();
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        }
    }
}
