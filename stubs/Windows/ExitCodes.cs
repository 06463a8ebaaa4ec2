using System.Diagnostics;
using HarmonyLib;

namespace TordaVel.StandIns
{
    /// <summary>
    /// Stand-in for Windows' 32-bit process exit codes: here a process's exit status keeps only its
    /// low 8 bits, so the driver installer's 3010 (ERROR_SUCCESS_REBOOT_REQUIRED) arrives as 194.
    /// Process.ExitCode answers 3010 again for it, as Windows would. Applied once by Devices.Seed().
    /// </summary>
    public static class ExitCodes
    {
        private const int RebootRequired = 3010;
        private static bool _applied;

        public static void Apply()
        {
            if (_applied)
            {
                return;
            }
            _applied = true;
            new Harmony("TordaVel.StandIns.ExitCodes").Patch(
                AccessTools.PropertyGetter(typeof(Process), nameof(Process.ExitCode)),
                postfix: new HarmonyMethod(typeof(ExitCodes), nameof(Widen)));
        }

        private static void Widen(ref int __result)
        {
            if (__result == (RebootRequired & 0xFF))
            {
                __result = RebootRequired;
            }
        }
    }
}
