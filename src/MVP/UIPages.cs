/*
 * Holds the web UI's HTML page and help file paths, built once in the static constructor from the
 * executable's folder, the WebUI folder and Presenter.AppLanguage, plus the settings tab query
 * strings and the tab element ids. Presenter compares these paths with the normalized navigated
 * URL to choose which page to load.
 */
using System.Windows.Forms;

namespace TordaVel.MVP
{
    public static class UIPages
    {
        public static string AppFolderPath;
        public static string GuiFolderName;

        public static class SettingsTabs
        {
            public static string ScanAreas = @"?param1=dataTab1";
            public static string Scheduler = @"?param1=dataTab2";
            public static string General = @"?param1=dataTab3";
        }


        public static string SystemScan;
        public static string Settings;
        public static string About;
        public static string SupportFile;
        public static string TrayNotification;
        public static string Overview;
        public static string MainContainer;
		public static string UpdateFromWeb;
        /// <summary>
        /// Runs on first use of UIPages; reading Presenter.AppLanguage here fixes the language
        /// folder at that moment. Example: a startup path of C:\App and language fr give
        /// C:\App\WebUI\fr\main.html.
        /// </summary>
        static UIPages()
        {
            AppFolderPath = Application.StartupPath;
			GuiFolderName = "WebUI";

			string language = MVP.Presenter.AppLanguage;
            Settings = AppFolderPath + "\\" + GuiFolderName + "\\" + language + "\\settings.html";
            About = AppFolderPath + "\\" + GuiFolderName + "\\" + language + "\\about.html";
            SupportFile = AppFolderPath + "\\" + GuiFolderName + "\\" + language + "\\support.chm";
            TrayNotification = AppFolderPath + "\\" + GuiFolderName + "\\" + language + "\\notification1.html";



            Overview = AppFolderPath + "\\" + GuiFolderName + "\\" + language + "\\overview.html";
            SystemScan = AppFolderPath + "\\" + GuiFolderName + "\\" + language + "\\system_scan.html";
            MainContainer = AppFolderPath + "\\" + GuiFolderName + "\\" + language + "\\main.html";
			UpdateFromWeb = AppFolderPath + "\\" + GuiFolderName + "\\" + language + "\\toasters\\updatefromweb.html";

        }
    }

    /// <summary>
    /// Ids passed to View.NavigateToTab; for example, StartButtonClicked uses Tabs.SystemScan.
    /// </summary>
    public static class Tabs
    {
        public static string SystemScan = "nav_sys_scan";
        public static string Overview = "nav_overview";
        public static string Settings = "nav_settings";
        public static string About = "abouttab";
    }
}
