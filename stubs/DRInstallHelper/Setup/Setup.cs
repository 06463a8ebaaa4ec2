using System;
using System.IO;

namespace TordaVel.StandIns
{
    /// <summary>
    /// Stand-in for the program's setup (the file the update check names and the tracker host
    /// serves). Run as the install helper runs it ("/S /D=folder": silent, into folder), it installs
    /// nothing: it records that it ran, with its arguments, as one line of install.log in
    /// $STANDIN_STATE (or the temp folder) and exits 0.
    /// </summary>
    public static class Setup
    {
        public static int Main(string[] args)
        {
            var line = "setup ran: " + String.Join(" ", args);
            Console.WriteLine("TordaVelSetup: " + line);
            File.AppendAllText(Record.LogPath, DateTime.Now.ToString("s") + " " + line + Environment.NewLine);
            return 0;
        }
    }

    static class Record
    {
        public static string LogPath
        {
            get
            {
                var state = Environment.GetEnvironmentVariable("STANDIN_STATE");
                return Path.Combine(String.IsNullOrEmpty(state) ? Path.GetTempPath() : state, "install.log");
            }
        }
    }
}
