/*
 * Reads install identifiers from the application's key under Software, trying HKLM and then HKCU.
 * A value found there is copied into GeneralSettings; otherwise the stored setting is used, and if
 * that is also empty a fixed constant is returned. Exceptions are passed to Notifier.DebugError,
 * and the fixed constant is returned instead.
 */
using TordaVel.UserSettings;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;

namespace TordaVel.Utils
{
    public class RegistryWorker
    {
        // Functions for setting registry values
        private static string AppName = Application.ProductName;
        /// <summary>
        /// These fallback values are returned when neither the registry nor the settings supply
        /// one.
        /// </summary>
        static string test_UUID = "Test-vfj9tb-tevjg-jkh87dh";
        static string test_ClickID = "752108711";
        static string test_subSource = "-1";

        public static string GetUID()
        {
            try
            {                
                string uuid = "";
                GeneralSettings settings = GeneralSettings.GetInstance();

            // Get UUID
                RegistryKeyEx rKey = Reg64Utils.OpenRegKey(RegistryHive.LocalMachine, "Software\\" + AppName, false);
                // HKCU is opened only when the HKLM key is missing entirely. If the HKLM key
                // exists but has no UID value, HKCU is not consulted and the settings fallback
                // applies.
                if (rKey == null)
                {
                    rKey = Reg64Utils.OpenRegKey(RegistryHive.CurrentUser, "Software\\" + AppName, false);
                }

                if (rKey != null)
                {
                    // The "as string" cast yields null for a missing or non-string value, which
                    // the empty checks below treat the same as absence.
                    uuid = (rKey.GetValue("UID") as string);
                    if (!string.IsNullOrEmpty(uuid))
                    {
                        // Braces are stripped the same way as for the -UID= switch, so "{ab-12}"
                        // is stored and returned as "ab-12".
                        uuid = uuid.Replace("{", "").Replace("}", "");
                        settings.UUID.Value = uuid;
                    }
                }

                // The order of precedence is the registry value, then the stored setting, then
                // test_UUID.
                if (string.IsNullOrEmpty(uuid))
                {
                    uuid = settings.UUID.Value;
                }

                if (string.IsNullOrEmpty(uuid))
                {
                    uuid = test_UUID;
                }

                return uuid;
            }
            catch(Exception ex)
            {
                Notifier.DebugError(ex);
            }
            return test_UUID;

        }
        public static string GetClickID()
        {
            try
            {
                string clickID = "";
                GeneralSettings settings = GeneralSettings.GetInstance();

                // Get ClickID from HKLM or HKCU registry key
                RegistryKeyEx rKey = Reg64Utils.OpenRegKey(RegistryHive.LocalMachine, "Software\\" + AppName, false);
                if (rKey == null)
                {
                    rKey = Reg64Utils.OpenRegKey(RegistryHive.CurrentUser, "Software\\" + AppName, false);
                }

                if (rKey != null)
                {
                    clickID = (rKey.GetValue("ClickID") as string);
                    if (!string.IsNullOrEmpty(clickID))
                    {
                        // The click ID is stored exactly as read, with no brace stripping.
                        settings.ClickID.Value = clickID;
                    }
                }

                if (string.IsNullOrEmpty(clickID))
                {
                    clickID = settings.ClickID.Value;
                }

                if (string.IsNullOrEmpty(clickID))
                {
                    return test_ClickID;
                }

                return clickID;
            }
            catch (Exception ex)
            {
                Notifier.DebugError(ex);
            }
            return test_ClickID;
        }
        public static string GetSubSource()
        {
            try
            {
                string subSource = "";
                
                GeneralSettings settings = GeneralSettings.GetInstance();
                // Get SubSource from HKLM or HKCU registry key
                RegistryKeyEx rKey = Reg64Utils.OpenRegKey(RegistryHive.LocalMachine, "Software\\" + AppName, false);
                if (rKey == null)
                {
                    rKey = Reg64Utils.OpenRegKey(RegistryHive.CurrentUser, "Software\\" + AppName, false);
                }

                if (rKey != null)
                {
                    subSource = (rKey.GetValue("SubSource") as string);
                    if (subSource != null && subSource != "")
                    {
                        settings.SubSource.Value = subSource;
                    }
                }

                if (subSource == null || subSource == "")
                {
                    subSource = settings.SubSource.Value;
                }

                // With no value anywhere this returns an empty string, whereas the exception path
                // below returns test_subSource.
                if (subSource == null || subSource == "")
                {
                    return "";
                }

                return subSource;
            }
            catch (Exception ex)
            {
                Notifier.DebugError(ex);
            }
            return test_subSource;
        }
    }
}
