using System;
using System.Windows.Forms;

namespace GaltaLia
{
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // No arguments: the main window. Everything else (x, t, l, c …) is the console program.
            if (args.Length == 0)
            {
                Application.EnableVisualStyles();
                Application.Run(new MainForm());
                return 0;
            }
            return Cli.Run(args);
        }
    }
}
