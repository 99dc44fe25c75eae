// Stand-in for the installed app LoginAutoPro.exe (started by SetupForm.LaunchInstalledApp): it
// only reports that it was started and from which folder.
using System;

namespace SetupStubLoginAuto
{
    internal static class InstalledAppStandIn
    {
        static void Main()
        {
            Console.WriteLine("LoginAutoPro started from " + AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'));
        }
    }
}
