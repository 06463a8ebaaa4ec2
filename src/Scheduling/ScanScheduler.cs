/*
 * Registers and removes Windows Task Scheduler entries that relaunch this executable with a
 * command-line switch. It covers a one-time, daily or weekly scan task, a hidden daily scan task
 * and a logon autorun task. GetInstance hands out one shared instance, which holds no per-instance
 * state, so every method works only through the Scheduler helper and the three fixed task names.
 * Apply and DailyTask remove their old task first, then normalise and parse the stored date and
 * time, and create a new task only if parsing succeeds.
 */
using System;
using Microsoft.Win32.TaskScheduler;
using System.Windows.Forms;
using System.Globalization;
using TordaVel.Utils.TaskScheduler;

namespace TordaVel.Scheduling
{
    public class ScanScheduler
    {
        /// <summary>
        /// Read once when the type is initialised, so a later change to the language setting does
        /// not reach the messages built here.
        /// </summary>
        public static string AppLanguage = UserSettings.GeneralSettings.GetInstance().Language.Value.ToString();

        #region fields
        /// <summary>
        /// RemoveTask and CreateTask address tasks by these names, so RemoveAll and the
        /// replace-on-apply steps find only tasks created under these exact strings.
        /// </summary>
        const string TaskScheduledScan = "DriverWhiz_ScheduledScan";
        const string TaskAutorun = "DriverWhiz_AutorunOnStartup";
        const string DailyHiddenScan = "DriverWhiz_DailyScan";
        /// <summary>
        /// Used only in the error message; parsing uses the local pattern in each method.
        /// </summary>
        const string Format = "dd/mm/yyyy hh:mm";
        #endregion

        #region constructors
        private ScanScheduler()
        {
        }
        /// <summary>
        /// Creates the instance on the first call and returns that same instance on every later
        /// call.
        /// </summary>
        public static ScanScheduler GetInstance()
        {
            if (_this != null)
            {
                return _this;
            }
            return _this = new ScanScheduler();
        }
        #endregion

        #region publics
        /// <summary>
        /// The old scheduled-scan task is removed before anything is validated, so an unparsable
        /// date or an unknown type id leaves no scheduled scan registered at all.
        /// </summary>
        public void Apply(UserSettings.ScheduleType type, UserSettings.DateAndTime datetime, UserSettings.DaysOfTheWeek days)
        {
            string myFormat = "dd/MM/yyyy hh:mm tt";
            Scheduler.RemoveTask(TaskScheduledScan);
            DateTime start = System.DateTime.Now;
            // Pads a one-digit day or month, for example day 3 and month 7 become 03 and 07,
            // because the exact dd/MM pattern needs two digits; the padded text is also written
            // back into the setting.
            string[] dateParts = datetime.Date.Value.Split('/');           
            if (dateParts.Length == 3)
            {
                if (dateParts[0].Length < 2)
                    dateParts[0] = "0" + dateParts[0];
                if (dateParts[1].Length < 2)
                    dateParts[1] = "0" + dateParts[1];
                datetime.Date.Value = dateParts[0] + "/" + dateParts[1] + "/" + dateParts[2];
            }
          
            // The time must use a 12-hour clock with an AM/PM marker, as in 09:30 PM, because the
            // pattern ends in hh:mm tt under the invariant culture.
            string dateTimeText = datetime.Date.Value + " " + datetime.Time.Value;
            if (!DateTime.TryParseExact(dateTimeText,
                myFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out start))
            {
                MessageBox.Show(Language.translate.getLangString("Bad Date - Time values where entered!", AppLanguage)+Environment.NewLine+
                    Language.translate.getLangString("Please make sure they follow this format: ", AppLanguage) +Format, "TordaVel");
                return;
            }
            Trigger trigger = null;
            // option1 runs once at start, option2 repeats every day, option3 repeats every week on
            // the chosen days; any other id creates nothing.
            switch (type.Id.Value)
            {
                case "option1":
                    trigger = new TimeTrigger {StartBoundary = start, Enabled = true};
                    // Each variant launches this same executable with the -scheduled argument
                    // under the same task name, so only one of the three can exist at a time.
                    Scheduler.CreateTask(TaskScheduledScan, Application.ExecutablePath, "-scheduled", Language.translate.getLangString("Driver Whiz scheduled scan", AppLanguage), trigger, TaskType.Both, true);
                    break;
                case "option2":
                    trigger = new DailyTrigger(1) {StartBoundary = start};
                    Scheduler.CreateTask(TaskScheduledScan, Application.ExecutablePath, "-scheduled", Language.translate.getLangString("Driver Whiz scheduled daily scan", AppLanguage), trigger, TaskType.Both, true);
                    break;
                case "option3":
                    // The day flags are cast through short into the library's DaysOfTheWeek enum,
                    // which keeps the bit pattern unchanged, so each day must use the same bit in
                    // both enums.
                    trigger = new WeeklyTrigger((DaysOfTheWeek)(short)days.GetFlags(), 1) {StartBoundary = start};
                    Scheduler.CreateTask(TaskScheduledScan, Application.ExecutablePath, "-scheduled", Language.translate.getLangString("Driver Whiz scheduled weekly scan", AppLanguage), trigger, TaskType.Both, true);
                    break;
            }
           
        }

        /// <summary>
        /// With add false this only removes the hidden daily task; with add true it recreates the
        /// task, using the same date padding and parsing as Apply and the -dailyScan argument.
        /// </summary>
        public void DailyTask(UserSettings.DateAndTime datetime, bool add)
        {
            Scheduler.RemoveTask(DailyHiddenScan);

            if (!add)
                return;

            
          
            string myFormat = "dd/MM/yyyy hh:mm tt";
            DateTime start = DateTime.Now;
            string[] dateParts = datetime.Date.Value.Split('/');

            if (dateParts.Length == 3)
            {
                if (dateParts[0].Length < 2)
                    dateParts[0] = "0" + dateParts[0];
                if (dateParts[1].Length < 2)
                    dateParts[1] = "0" + dateParts[1];
                datetime.Date.Value = dateParts[0] + "/" + dateParts[1] + "/" + dateParts[2];
            }

            string dateTimeText = datetime.Date.Value + " " + datetime.Time.Value;
            if (!DateTime.TryParseExact(dateTimeText,
                myFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out start))
            {
                MessageBox.Show(Language.translate.getLangString("Bad Date - Time values where entered!", AppLanguage) + Environment.NewLine +
                    Language.translate.getLangString("Please make sure they follow this format: ", AppLanguage) + Format, "TordaVel");
                return;
            }

            Trigger trigger = new DailyTrigger(1) { StartBoundary = start };
            Scheduler.CreateTask(DailyHiddenScan, Application.ExecutablePath, "-dailyScan", Language.translate.getLangString("Driver Whiz scheduled daily scan", AppLanguage), trigger, TaskType.Both, true);
        }

        /// <summary>
        /// Adds a logon trigger delayed by 30 seconds that starts the executable with -boot; unlike
        /// the other tasks it uses TaskType.External and does not remove an existing task first.
        /// </summary>
        public void OnStartup(bool add)
        {
            if (add)
            {
                var trigger = new LogonTrigger { Delay = new TimeSpan(0, 0, 30) };
                Scheduler.CreateTask(TaskAutorun, Application.ExecutablePath, "-boot", Language.translate.getLangString("Launches Driver Whiz after Windows Boot", AppLanguage), trigger, TaskType.External, true);
            }
            else
            {
                Scheduler.RemoveTask(TaskAutorun);
            }
        }

        /// <summary>
        /// Removes all three named tasks whether or not they exist.
        /// </summary>
        public void RemoveAll()
        {
            Scheduler.RemoveTask(TaskAutorun);
            Scheduler.RemoveTask(TaskScheduledScan);
            Scheduler.RemoveTask(DailyHiddenScan);
        }
        #endregion

        #region statics

        private static ScanScheduler _this = null;

        #endregion
    }
}
