/*
 * Holds the application's general persisted preferences and flags in one shared instance that is
 * built on the first GetInstance call. Only three of them travel through parseJSON and toJSON:
 * language, run-at-startup and the close behaviour. The close behaviour is exchanged as a
 * translated label rather than a boolean. ApplyRegisteredUserSettings reaches into the other
 * settings singletons and ScanScheduler to record a registration and reapply the scan schedule
 * with only today's weekday selected.
 */
namespace TordaVel.UserSettings {
    using TordaVel.Language;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using TordaVel.Scheduling;
    using TordaVel.Settings;
    using System;
    using System.Windows.Forms;
    using TordaVel.Utils;

    public class GeneralSettings
    {
        private static GeneralSettings _this;

        #region getters setters
        public PersistentBool MinimizeToTrayOnClose, RunApplicationAtStartupAndStartScan, MinimizeToTrayOnStartup, StartScanWhenApplicationLaunches;
        public PersistentValue Language;
        public PersistentBool FirstScanCompleted, FirstLaunchAfterInstall;
        public PersistentValue RegistrationDate;
        public PersistentValue LastAutoPopupTime;
        public PersistentValue UUID;
        public PersistentBool FirstScanStartAfterInstall;
        public PersistentValue DismissedDrivers;
        public PersistentValue ClickID;
        public PersistentValue SubSource;
        public PersistentValue RegistrationKey;
        public PersistentBool ShowActivateLightbox, ShowRegistrationCart;
        public PersistentValue BuildDate;

        #endregion

        private GeneralSettings()
        {
            MinimizeToTrayOnClose = new PersistentBool("MinimizeToTrayOnClose", "GeneralSettings", true);
            RunApplicationAtStartupAndStartScan = new PersistentBool("RunApplicationAtStartupAndStartScan", "GeneralSettings", false);
            MinimizeToTrayOnStartup = new PersistentBool("MinimizeToTrayOnStartup", "GeneralSettings", true);
            StartScanWhenApplicationLaunches = new PersistentBool("StartScanWhenApplicationLaunches", "GeneralSettings", true);
            Language = new PersistentValue("Language", "GeneralSettings", null);
            FirstScanCompleted = new PersistentBool("FirstScanCompleted", "GeneralSettings", false);
            FirstLaunchAfterInstall = new PersistentBool("FirstLaunchAfterInstall", "GeneralSettings", true);
            RegistrationDate = new PersistentValue("RegistrationDate", "GeneralSettings", null);
            LastAutoPopupTime = new PersistentValue("LastAutoPopupTime", "GeneralSettings", null);
            UUID = new PersistentValue("UUID", "GeneralSettings", null);
            FirstScanStartAfterInstall = new PersistentBool("FirstScanStartAfterInstall", "GeneralSettings", true);
            DismissedDrivers = new PersistentValue("DismissedDrivers", "GeneralSettings", null);
            ClickID = new PersistentValue("ClickID", "GeneralSettings", null);
            SubSource = new PersistentValue("SubSource", "GeneralSettings", null);
            // Unlike the other values, this one is stored under the key LicenseKey in the
            // LicenseInformation group, not under its field name in GeneralSettings.
            RegistrationKey = new PersistentValue("LicenseKey", "LicenseInformation", null);
            ShowActivateLightbox = new PersistentBool("ShowActivateLightbox", "GeneralSettings", true);
            ShowRegistrationCart = new PersistentBool("ShowRegistrationCart", "GeneralSettings", true);
            // Defaults to the construction time. No culture is passed to ToString, so the month
            // name follows the current culture.
            BuildDate = new PersistentValue("BuildDate", "GeneralSettings", DateTime.Now.ToString("yyyy MMMM dd"));
        }

        public static GeneralSettings GetInstance()
        {
            if (_this != null) {
                return _this;
            }
            return _this = new GeneralSettings();
        }

        public void parseJSON(string json)
        {
            JObject values = (JObject)JsonConvert.DeserializeObject(json);
            // The old language is read before Language is overwritten. The incoming
            // close-behaviour label was shown in that language, so it must be translated with the
            // same language for the comparison below to match.
            string oldLang = GetInstance().Language.Value.ToString();
            this.Language.Value = values["Language"].ToString().Trim();
            this.RunApplicationAtStartupAndStartScan.Value = (bool)values["RunApplicationAtStartupAndStartScan"];
            // Stores true only when the trimmed label equals the translated "Minimize to system
            // tray" text. Any other value, such as the exit label, stores false.
            this.MinimizeToTrayOnClose.Value = values["MinimizeToTrayOnClose"].ToString().Trim() == translate.getLangString("Minimize to system tray", oldLang);
        }
        public string toJSON()
        {
            string lang = GetInstance().Language.Value.ToString();
            // The boolean goes out as one of two labels in the current language, and parseJSON
            // later matches that label against the minimize text.
            string mintotray = this.MinimizeToTrayOnClose.Value ? translate.getLangString("Minimize to system tray", lang) : translate.getLangString("Exit TordaVel", lang);

            JObject package = new JObject(
                new JProperty("Language", this.Language.Value),
                new JProperty("RunApplicationAtStartupAndStartScan", this.RunApplicationAtStartupAndStartScan.Value),
                new JProperty("MinimizeToTrayOnClose", mintotray));
            return package.ToString();
        }

        public static void ApplyRegisteredUserSettings()
        {
            // Stored with DateTime's default format, which depends on the current culture.
            GeneralSettings.GetInstance().RegistrationDate.Value = DateTime.Now.ToString();
            GeneralSettings.GetInstance().RunApplicationAtStartupAndStartScan.Value = false;
            ScanScheduler.GetInstance().OnStartup(false);
            ScheduleType.GetInstance().Id.Value = "option3";
            DaysOfTheWeek.GetInstance().Monday.Value = false;
            DaysOfTheWeek.GetInstance().Tuesday.Value = false;
            DaysOfTheWeek.GetInstance().Wednesday.Value = false;
            DaysOfTheWeek.GetInstance().Thursday.Value = false;
            DaysOfTheWeek.GetInstance().Friday.Value = false;
            DaysOfTheWeek.GetInstance().Saturday.Value = false;
            DaysOfTheWeek.GetInstance().Sunday.Value = false;
            // All seven days are cleared first so that Set leaves exactly today's weekday
            // selected. DayOfWeek.ToString yields the English day names that Set compares against.
            DaysOfTheWeek.GetInstance().Set(System.DateTime.Now.DayOfWeek.ToString(), true);
            // Apply runs only after the schedule type and the days are updated, so the scheduler
            // receives the new values. DailyTask is then given the DateAndTime values as they
            // already stand.
            ScanScheduler.GetInstance().Apply(ScheduleType.GetInstance(), DateAndTime.GetInstance(), DaysOfTheWeek.GetInstance());
            ScanScheduler.GetInstance().DailyTask(DateAndTime.GetInstance(), false);
        }
    }
}
