using System;
using System.Diagnostics;
using TordaVel.Utils;

namespace TordaVel.UacHelper
{
    public static class UAC
    {
        /// <summary>
        /// Ends every process of that name (the name without ".exe"); with exceptCurrent the
        /// calling process itself is left running.
        /// </summary>
        public static void KillProcess(string processName, bool exceptCurrent)
        {
            try
            {
                int currentId = Process.GetCurrentProcess().Id;
                foreach (Process process in Process.GetProcessesByName(processName))
                {
                    if (exceptCurrent && process.Id == currentId)
                        continue;
                    process.Kill();
                }
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "UAC.KillProcess");
            }
        }
    }
}
