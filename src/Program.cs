/*
 * Runs Updater.SelfTest on a folder when given "--self-test" and that folder, returning its exit
 * code; otherwise shows the launcher window and returns 0.
 */
using System;
using System.Windows.Forms;

namespace RenbeZa
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "--self-test") return Updater.SelfTest(args[1]);
            Application.Run(new LauncherForm());
            return 0;
        }
    }
}
