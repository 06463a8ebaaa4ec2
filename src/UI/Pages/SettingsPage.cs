using System;
using Newtonsoft.Json.Linq;
using TordaVel.Licensing;
using TordaVel.MVP;
using TordaVel.Scanner;
using TordaVel.Scheduling;
using TordaVel.UserSettings;
using TordaVel.Utils;

namespace TordaVel.UI.Pages
{
    /// <summary>
    /// Serves the settings page its options (settings.html asks for each by name) and applies what
    /// it saves: the general options, the scan areas and the scheduled scan.
    /// </summary>
    public class SettingsPage
    {
        private const string GetSync = "get";
        private const string SetSync = "set";

        private static SettingsPage _this;
        private static IMainView _view;
        private static DriversScanner _scanner;
        private static License _license;

        private SettingsPage()
        {
        }

        public static SettingsPage GetInstance()
        {
            return _this ?? (_this = new SettingsPage());
        }

        /// <summary>
        /// Builds the settings objects, so that each option is read from settings.xml, or stored
        /// there with its default. A user with no licence key gets the daily background scan;
        /// with a key it is removed (registering removes it too, in ApplyRegisteredUserSettings).
        /// </summary>
        public static void InitializeSettings()
        {
            ScanAreas.GetInstance();
            ScheduleType.GetInstance();
            DaysOfTheWeek.GetInstance();
            ScanScheduler.GetInstance().DailyTask(DateAndTime.GetInstance(), String.IsNullOrEmpty(GeneralSettings.GetInstance().RegistrationKey.Value));
        }

        public static void InitPage(IMainView view, DriversScanner scanner, License license)
        {
            _view = view;
            _scanner = scanner;
            _license = license;
        }

        /// <summary>
        /// "get" returns the named object as JSON; "set" stores the JSON into it. Saving the
        /// general options also adds or removes the launch at logon, and saving "Scheduler"
        /// ({"ScheduleType":{..},"DateAndTime":{..},"DaysOfTheWeek":{..}}) replaces the scheduled
        /// scan.
        /// </summary>
        public string SettingsPageSync(string syncType, string objectName, string objectJson)
        {
            try
            {
                if (syncType == GetSync)
                {
                    switch (objectName)
                    {
                        case "ScanAreas":
                            return ScanAreas.GetInstance().toJSON();
                        case "ScheduleType":
                            return ScheduleType.GetInstance().toJSON();
                        case "DateAndTime":
                            return DateAndTime.GetInstance().toJSON();
                        case "DaysOfTheWeek":
                            return DaysOfTheWeek.GetInstance().toJSON();
                        case "GeneralSettings":
                            return GeneralSettings.GetInstance().toJSON();
                    }
                }
                else if (syncType == SetSync)
                {
                    switch (objectName)
                    {
                        case "ScanAreas":
                            ScanAreas.GetInstance().parseJSON(objectJson);
                            break;
                        case "GeneralSettings":
                            GeneralSettings.GetInstance().parseJSON(objectJson);
                            ScanScheduler.GetInstance().OnStartup(GeneralSettings.GetInstance().RunApplicationAtStartupAndStartScan.Value);
                            break;
                        case "Scheduler":
                            JObject schedule = JObject.Parse(objectJson);
                            ScheduleType.GetInstance().parseJSON(schedule["ScheduleType"].ToString());
                            DateAndTime.GetInstance().parseJSON(schedule["DateAndTime"].ToString());
                            DaysOfTheWeek.GetInstance().parseJSON(schedule["DaysOfTheWeek"].ToString());
                            ScanScheduler.GetInstance().Apply(ScheduleType.GetInstance(), DateAndTime.GetInstance(), DaysOfTheWeek.GetInstance());
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "SettingsPage.SettingsPageSync");
            }
            return "";
        }
    }
}
