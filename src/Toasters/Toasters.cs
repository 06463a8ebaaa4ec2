/*
 * Builds, in the static constructor, the paths of three localized toaster HTML pages under the
 * startup folder, using the language held in the general user settings.
 */
using System.Media;

namespace TordaVel.Toasters
{
    public static class Toasters
    {
        public static string UpdateDriverFromFolder;
        public static string InstallAvailable;
        public static string UpdatesAvailable;
        public static string AppLanguage;

        static Toasters()
        {
            // The language is read only once, so a later change to the setting does not alter
            // these paths.
            AppLanguage = UserSettings.GeneralSettings.GetInstance().Language.Value.ToString();
            UpdateDriverFromFolder = System.Windows.Forms.Application.StartupPath + @"\WebUI\" + AppLanguage + @"\toasters\updatefromfolder.html";
            InstallAvailable = System.Windows.Forms.Application.StartupPath + @"\WebUI\" + AppLanguage + @"\toasters\installavailable.html";
            UpdatesAvailable = System.Windows.Forms.Application.StartupPath + @"\WebUI\" + AppLanguage + @"\toasters\UpdatesAvailable.html";
        }
    }
}
