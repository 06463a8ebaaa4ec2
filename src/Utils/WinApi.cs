using System.Runtime.InteropServices;

namespace TordaVel.Utils
{
    public static class WinApi
    {
        /// <summary>
        /// Gives a WinExe a console window, so /DumpConstants can print to it.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool AllocConsole();
    }
}
