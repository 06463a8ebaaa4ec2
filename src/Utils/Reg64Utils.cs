using System;
using Microsoft.Win32;

namespace TordaVel.Utils
{
    /// <summary>
    /// Opens keys in the 64-bit view of the registry, so a 32-bit process reads the same keys as
    /// Windows itself. A RegistryKeyEx is named by its full path, hive first.
    /// </summary>
    public static class Reg64Utils
    {
        public static RegistryKeyEx OpenRegKey(RegistryHive hive, string path, bool writable)
        {
            RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            RegistryKey key = string.IsNullOrEmpty(path) ? baseKey : baseKey.OpenSubKey(path, writable);
            if (key == null)
            {
                return null;
            }
            return new RegistryKeyEx(key, string.IsNullOrEmpty(path) ? baseKey.Name : baseKey.Name + "\\" + path);
        }

        /// <summary>
        /// name is the full path of an opened key, such as "HKEY_LOCAL_MACHINE\SYSTEM".
        /// </summary>
        public static RegistryKeyEx OpenRegKey(string name, string subKey, bool writable)
        {
            int split = name.IndexOf('\\');
            string hiveName = split < 0 ? name : name.Substring(0, split);
            string path = split < 0 ? subKey : name.Substring(split + 1) + "\\" + subKey;
            return OpenRegKey(GetHive(hiveName), path, writable);
        }

        private static RegistryHive GetHive(string hiveName)
        {
            switch (hiveName.ToUpperInvariant())
            {
                case "HKEY_CLASSES_ROOT": return RegistryHive.ClassesRoot;
                case "HKEY_CURRENT_USER": return RegistryHive.CurrentUser;
                case "HKEY_LOCAL_MACHINE": return RegistryHive.LocalMachine;
                case "HKEY_USERS": return RegistryHive.Users;
                case "HKEY_CURRENT_CONFIG": return RegistryHive.CurrentConfig;
                default: throw new ArgumentException("Unknown registry hive " + hiveName);
            }
        }
    }
}
