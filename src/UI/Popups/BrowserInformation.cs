/*
 * Works out the user's default browser from the ProgId under the current user's http UserChoice
 * registry key. It tells IE 7–8 apart from IE 9 and later by reading the installed Internet
 * Explorer version from the local machine hive. A missing key or value, or a ProgId other than the
 * three recognized ones, gives Unknown.
 */
using System;
using Microsoft.Win32;

using TordaVel.Utils;

namespace TordaVel.UI.Popups
{
    /// <summary>
    /// Gets the browser type for update driver from a webpage
    /// Dont change the order of browser enum as in UpdateDriver Html ,its present based on index
    /// </summary>
    public static class BrowserInformation
    {
        /// <summary>
        /// Browser Application Enum
        /// </summary>
        public enum BrowserApplication
        {
            InternetExplorer7Or8 = 0,
            InternetExplorer9Plus = 1,
            Firefox = 2,
            Chrome = 3,
            Unknown = 4,
        }

        /// <summary>
        /// Returns the Browser Type,either IE ,Firefox or Chrome
        /// </summary>
        public static BrowserApplication GetBrowserType()
        {
            // This starting value is what gets returned if an exception is thrown, so a registry
            // or version-parsing error reports InternetExplorer7Or8, not Unknown.
            BrowserApplication browserApplication = BrowserApplication.InternetExplorer7Or8;
            try
            {

                // The using block disposes the key on every path, including the early Unknown
                // returns.
                using (
                    RegistryKey userChoiceSubKey =
                        Registry.CurrentUser.OpenSubKey(
                            @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice"))
                {
                    if (userChoiceSubKey == null)
                    {
                        return BrowserApplication.Unknown;
                    }
                    var progIdValue = userChoiceSubKey.GetValue("Progid");
                    if (progIdValue == null)
                    {
                        return BrowserApplication.Unknown;
                    }
                    string progId = progIdValue.ToString();
                    // The comparison is exact and case-sensitive.
                    switch (progId)
                    {
                        case "IE.HTTP":
                            {
                                browserApplication = IsIEVersionLessThan9() ? BrowserApplication.InternetExplorer7Or8 : BrowserApplication.InternetExplorer9Plus;
                            }
                            break;
                        case "FirefoxURL":
                            browserApplication = BrowserApplication.Firefox;
                            break;
                        case "ChromeHTML":
                            browserApplication = BrowserApplication.Chrome;
                            break;
                        default:
                            browserApplication = BrowserApplication.Unknown;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "UpdateDrivers.GetBrowserType");
            }
            return browserApplication;
        }


        private static bool IsIEVersionLessThan9()
        {
            // If the key is missing, the chained GetValue call throws. If the value is missing,
            // the Version constructor throws on null. GetBrowserType catches either case and keeps
            // its default. A value such as 8.0.7601.17514 compares below 9.0 and gives true, while
            // 9.10.9200.0 gives false.
            string localVersion = (string)Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Internet Explorer").GetValue("Version");
            Version v = new Version(localVersion);
            return v < new Version("9.0");
        }
    }
}
