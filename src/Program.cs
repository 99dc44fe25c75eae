/*
 * Chooses one of three paths from the executable's file name and its switches: a headless payload
 * extraction, an uninstall, or the interactive install window. The process exit code comes back
 * from Main.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace SetupStubLoginAuto
{
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            bool silent = false;
            // A copy whose file name starts with "Uninstall", in any letter case, uninstalls even
            // with no switch. The registered uninstaller file is one such copy.
            bool isUninstall = Path.GetFileName(Application.ExecutablePath).StartsWith("Uninstall", StringComparison.OrdinalIgnoreCase);
            
            if (args != null)
            {
                foreach (string a in args)
                {
                    if (a != null)
                    {
                        // This switch ends the scan at once, and its result becomes the exit code,
                        // so any switch after it is ignored. Quotes around the value are trimmed:
                        // --headless-test-extract="C:\t" gives C:\t.
                        if (a.StartsWith("--headless-test-extract=", StringComparison.OrdinalIgnoreCase))
                        {
                            string targetDir = a.Substring("--headless-test-extract=".Length).Trim('"');
                            return SetupForm.RunHeadlessTestExtract(targetDir);
                        }
                        if (a.Equals("/S", StringComparison.OrdinalIgnoreCase) ||
                            a.Equals("--silent", StringComparison.OrdinalIgnoreCase))
                        {
                            silent = true;
                        }
                        if (a.Equals("--uninstall", StringComparison.OrdinalIgnoreCase))
                        {
                            isUninstall = true;
                        }
                    }
                }
            }

            // These settings are applied before any window or message box appears, and that
            // includes the uninstall prompts.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (isUninstall)
            {
                SetupForm.RunUninstall(silent);
                // The exit code is 0 whether the user confirmed the uninstall or cancelled it.
                return 0;
            }
            else
            {
                Application.Run(new SetupForm());
                return 0;
            }
        }
    }
}
