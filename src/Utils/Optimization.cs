/*
 * Provides two Windows helpers: one writes a per-user browser emulation registry value for
 * TordaVel.exe, and one finds the 32-bit Program Files folder.
 */
using Microsoft.Win32;
using System;

namespace TordaVel.Utils
{
    class Optimization
    {
        /// <summary>
        /// Creates the HKCU feature key if it is missing and adds the value only when it is absent,
        /// so an existing value for the exe is never overwritten.
        /// </summary>
        public static void SetIE8EmulationMode()
        {
            string exeName = @"TordaVel.exe";
            string root = @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";

            RegistryKey subkey = Registry.CurrentUser.OpenSubKey(root, true);

            if (subkey == null)
            {
                subkey = Registry.CurrentUser.CreateSubKey(root);
                subkey.SetValue(exeName, "8000", RegistryValueKind.DWord);
                subkey.Close();
            }
            else if (subkey.GetValue(exeName) == null)
            {
                subkey.SetValue(exeName, "8000", RegistryValueKind.DWord);
                subkey.Close();
            }
            else
            {
                subkey.Close();
            }
        }
        public static string ProgramFilesx86()
        {
            // A 64-bit process (pointer size 8), or a 32-bit process on 64-bit Windows where
            // PROCESSOR_ARCHITEW6432 is set, uses ProgramFiles(x86). Otherwise ProgramFiles is
            // already the 32-bit folder.
            if (8 == IntPtr.Size || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
            {
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }

            return Environment.GetEnvironmentVariable("ProgramFiles");
        }
    }
}
