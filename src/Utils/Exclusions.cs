/*
 * Holds fixed name lists plus two lazily built exclusion lists: the registry list is seeded with
 * one entry and the folder list with the lowercase system32 path. The IsExclusion methods
 * lowercase their input and return true when it contains any list entry. Null or empty input
 * returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TordaVel.Utils
{
    public class Exclusions
    { // all [substring] matches are excluded
        static string[] defaultShellExe = { "exefile", "comfile", "batfile", "piffile", "htafile", "htfile" };
        static string[] systemExcludedItems = { "rundll32.exe",
                "svchost", "run32.dll", "rundll32", "PrintBrmUI.exe", "fxscover.exe", "sdclt.exe", "wpnpinst.exe",
                "shell32.dll", "MsiExec", "mscoree.dll", "ole32.dll", "ole2.dll", "regedit.exe", "explorer", "iexplore.exe"};

        static List<string> def_exclusions;
        static List<string> folder_exclusions;

        public static string[] SystemExcludedItems { get { 
            return systemExcludedItems; 
        } }
        public static string[] DefaultExe_Shell_Open_Command { get { return defaultShellExe; } }
        
        
        public static List<string> RegistryExclusions {
            get
            {
                // The default is rebuilt when the list is null or has been emptied. Otherwise the
                // same instance is returned, so entries that callers add stay in place.
                if (def_exclusions == null || def_exclusions.Count < 1)
                {
                    def_exclusions = new List<string>();
                    def_exclusions.Add("brmfile");
                }
                return def_exclusions;
            }
        }

        public static List<string> FolderExclusions
        {
            get
            {
                if (folder_exclusions == null || folder_exclusions.Count < 1)
                {
                    folder_exclusions = new List<string>();
                    folder_exclusions.Add("C:\\Windows\\system32\\".ToLower());
                }
                return folder_exclusions;
            }
        }

        
        public static bool IsExclusion_Registry(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;

            value = value.ToLower();

            foreach (string i in RegistryExclusions)
            {
                if (value == i || value.Contains(i)) return true;
            }

            return false;
        }

        public static bool IsExclusion_Folder(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;

            value = value.ToLower();

            foreach (string i in FolderExclusions)
            {
                // Only the input is lowercased, so entries must already be lowercase.
                // "C:\Windows\System32\drivers" matches, but "C:\Windows\System32" without the
                // trailing backslash does not.
                if (value == i || value.Contains(i)) return true;
            }

            return false;
        }
    }
}
