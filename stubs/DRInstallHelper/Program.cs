using System;
using System.Diagnostics;
using System.IO;

namespace TordaVel.StandIns
{
    /// <summary>
    /// Stand-in for the maker's install helper, DRInstallHelper.exe (not in the repository), which
    /// AppUpdate starts from the temp folder (the build step puts this one there):
    /// - "updateTordaVel;setupPath=SETUP /S /runprogram /D=FOLDER": runs SETUP silently into FOLDER
    ///   ("/S /D=FOLDER"), waits for it, then, with /runprogram, starts the program again. Here it
    ///   only records and prints what it would start (FOLDER's TordaVel.exe): a second copy would
    ///   fight the first one under the launcher or the tests. Exits with the setup's exit code.
    /// - "/DumpConstants": writes its constants to DrHelper_dump.txt in the temp folder, where
    ///   AppUpdate.DumpConstants reads them.
    /// Each step is one line of install.log in $STANDIN_STATE (or the temp folder).
    /// </summary>
    public static class InstallHelper
    {
        private const string Version = "1.0 (stand-in)";
        private const string UpdateCommand = "updateTordaVel;setupPath=";

        public static int Main(string[] args)
        {
            var line = String.Join(" ", args);
            Log("helper started: " + line);

            if (line == "/DumpConstants")
            {
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "DrHelper_dump.txt"),
                    "Install helper version: " + Version + Environment.NewLine +
                    "Update command: " + UpdateCommand + "<setup> /S /runprogram /D=<folder>" + Environment.NewLine +
                    "Install record: " + LogPath + Environment.NewLine);
                return 0;
            }

            if (!line.StartsWith(UpdateCommand))
            {
                Log("helper: unknown command");
                return 1;
            }

            // As NSIS reads it, /D= comes last and takes the rest of the line (spaces included).
            var rest = line.Substring(UpdateCommand.Length);
            var setupPath = rest.Substring(0, rest.IndexOf(" /") < 0 ? rest.Length : rest.IndexOf(" /"));
            var switches = rest.Substring(setupPath.Length);
            var dir = switches.IndexOf("/D=") < 0 ? "" : switches.Substring(switches.IndexOf("/D=") + 3);

            var setup = Process.Start(new ProcessStartInfo(setupPath, (switches.Contains("/S") ? "/S " : "") + "/D=" + dir) { UseShellExecute = false });
            setup.WaitForExit();
            Log("helper: setup " + setupPath + " exited " + setup.ExitCode);

            if (switches.Contains("/runprogram"))
                Log("helper: would start " + Path.Combine(dir, "TordaVel.exe"));

            return setup.ExitCode;
        }

        private static string LogPath
        {
            get
            {
                var state = Environment.GetEnvironmentVariable("STANDIN_STATE");
                return Path.Combine(String.IsNullOrEmpty(state) ? Path.GetTempPath() : state, "install.log");
            }
        }

        private static void Log(string text)
        {
            Console.WriteLine("DRInstallHelper: " + text);
            File.AppendAllText(LogPath, DateTime.Now.ToString("s") + " " + text + Environment.NewLine);
        }
    }
}
