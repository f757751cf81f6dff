using System;

namespace GaltaLia
{
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            return Cli.Run(args);
        }
    }
}
