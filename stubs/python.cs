// Stand-in for the bundled Python runtime runtime/python/python.exe (started by
// SetupForm.PrewarmBackend): hands its arguments to the machine's python3 and returns its exit code.
using System;
using System.Diagnostics;
using System.Linq;

namespace SetupStubLoginAuto
{
    internal static class PythonStandIn
    {
        static int Main(string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("python3",
                string.Join(" ", args.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")));
            psi.UseShellExecute = false;
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
