using TordaVel.Licensing;
using TordaVel.MVP;
using TordaVel.Scanner;

namespace TordaVel.UI.Pages
{
    // SKELETON: the pages issue writes this class for real.
    public class SettingsPage
    {
        private static SettingsPage _this;

        public static SettingsPage GetInstance()
        {
            return _this ?? (_this = new SettingsPage());
        }

        public static void InitializeSettings() { }
        public static void InitPage(IMainView view, DriversScanner scanner, License license) { }

        public string SettingsPageSync(string syncType, string objectName, string objectJson)
        {
            return "";
        }
    }
}
