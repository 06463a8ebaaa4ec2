using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using TordaVel.AppMutex;
using TordaVel.MVP;
using TordaVel.Scanner;
using TordaVel.Scheduling;
using TordaVel.StandIns;
using TordaVel.UI.Pages;
using TordaVel.UserSettings;
using Xunit;

namespace TordaVel.Tests
{
    /// <summary>
    /// Scheduled scans, launch at logon, uninstall and one copy at a time. The tasks are read back
    /// from the Task Scheduler stand-in's file (stubs/TaskScheduler), put beside the tests by the
    /// build; the tests point it at a file of their own. The program runs (ProgramFixture) for
    /// the boxes, the hand-off to its window and the automatic scan.
    /// </summary>
    [Collection("Program")]
    public class SchedulingTests : IDisposable
    {
        readonly ProgramFixture _program;
        const string ScheduledScan = "DriverWhiz_ScheduledScan";
        const string Autorun = "DriverWhiz_AutorunOnStartup";
        const string DailyScan = "DriverWhiz_DailyScan";

        readonly string _tasksFile = Path.Combine(Path.GetTempPath(), "tordavel-tasks-" + Guid.NewGuid().ToString("N") + ".json");
        readonly string _savedType, _savedDate, _savedTime, _savedDays;

        public SchedulingTests(ProgramFixture program)
        {
            _program = program;
            Environment.SetEnvironmentVariable("TASKSCHEDULER_STATE", _tasksFile);
            _savedType = ScheduleType.GetInstance().Id.Value;
            _savedDate = DateAndTime.GetInstance().Date.Value;
            _savedTime = DateAndTime.GetInstance().Time.Value;
            _savedDays = JsonDays(DaysOfTheWeek.GetInstance());
        }

        public void Dispose()
        {
            ScheduleType.GetInstance().Id.Value = _savedType;
            DateAndTime.GetInstance().Date.Value = _savedDate;
            DateAndTime.GetInstance().Time.Value = _savedTime;
            DaysOfTheWeek.GetInstance().parseJSON(_savedDays);
            Environment.SetEnvironmentVariable("TASKSCHEDULER_STATE", null);
            File.Delete(_tasksFile);
        }

        static string JsonDays(DaysOfTheWeek d)
        {
            return new JObject(new JProperty("Monday", d.Monday.Value), new JProperty("Tuesday", d.Tuesday.Value),
                new JProperty("Wednesday", d.Wednesday.Value), new JProperty("Thursday", d.Thursday.Value),
                new JProperty("Friday", d.Friday.Value), new JProperty("Saturday", d.Saturday.Value),
                new JProperty("Sunday", d.Sunday.Value)).ToString();
        }

        JObject Task(string name)
        {
            if (!File.Exists(_tasksFile))
                return null;
            var reader = new Newtonsoft.Json.JsonTextReader(new StringReader(File.ReadAllText(_tasksFile))) { DateParseHandling = Newtonsoft.Json.DateParseHandling.None };
            return JArray.Load(reader).Cast<JObject>().FirstOrDefault(t => (string)t["Name"] == name);
        }

        static string SchedulerJson(string option, string date, string time, params string[] days)
        {
            string[] week = { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" };
            return new JObject(
                new JProperty("ScheduleType", new JObject(new JProperty("Id", option))),
                new JProperty("DateAndTime", new JObject(new JProperty("Date", date), new JProperty("Time", time))),
                new JProperty("DaysOfTheWeek", new JObject(week.Select(d => new JProperty(d, days.Contains(d)))))).ToString();
        }

        // What settings.html sends on saving the schedule: the task the option names, started
        // with -scheduled at the date and time given (day and month padded, 12-hour clock).
        [Theory]
        [InlineData("option1", "TimeTrigger", 0)]
        [InlineData("option2", "DailyTrigger", 0)]
        [InlineData("option3", "WeeklyTrigger", 2 + 32)]
        public void SavingTheScheduleRegistersItsTask(string option, string trigger, int daysOfWeek)
        {
            SettingsPage.GetInstance().SettingsPageSync("set", "Scheduler", SchedulerJson(option, "5/3/2027", "02:30 PM", "Monday", "Friday"));

            JObject task = Task(ScheduledScan);
            Assert.NotNull(task);
            Assert.Equal("-scheduled", (string)task["Arguments"]);
            Assert.Equal(System.Windows.Forms.Application.ExecutablePath, (string)task["Path"]);
            Assert.Equal(trigger, (string)task["Trigger"]["Type"]);
            Assert.Equal("2027-03-05T14:30:00", (string)task["Trigger"]["StartBoundary"]);
            Assert.Equal(option == "option2" ? 1 : 0, (int?)task["Trigger"]["DaysInterval"] ?? 0);
            Assert.Equal(daysOfWeek, (int?)task["Trigger"]["DaysOfWeek"] ?? 0);
            Assert.Equal("05/03/2027", DateAndTime.GetInstance().Date.Value);
            Assert.Equal(option, ScheduleType.GetInstance().Id.Value);
        }

        // Saving the general options round-trips through get/set and adds, then removes, the
        // launch at logon (-boot, 30 s after logon).
        [Fact]
        public void GeneralSettingsRoundTripTurnsTheLaunchAtLogonOnAndOff()
        {
            SettingsPage page = SettingsPage.GetInstance();
            JObject general = JObject.Parse(page.SettingsPageSync("get", "GeneralSettings", ""));
            bool saved = (bool)general["RunApplicationAtStartupAndStartScan"];
            try
            {
                general["RunApplicationAtStartupAndStartScan"] = true;
                page.SettingsPageSync("set", "GeneralSettings", general.ToString());

                Assert.True((bool)JObject.Parse(page.SettingsPageSync("get", "GeneralSettings", ""))["RunApplicationAtStartupAndStartScan"]);
                Assert.Equal(general.ToString(), page.SettingsPageSync("get", "GeneralSettings", ""));
                JObject task = Task(Autorun);
                Assert.Equal("-boot", (string)task["Arguments"]);
                Assert.Equal("LogonTrigger", (string)task["Trigger"]["Type"]);
                Assert.Equal("00:00:30", (string)task["Trigger"]["Delay"]);
                Assert.Equal("LUA", (string)task["RunLevel"]);

                general["RunApplicationAtStartupAndStartScan"] = false;
                page.SettingsPageSync("set", "GeneralSettings", general.ToString());
                Assert.Null(Task(Autorun));
            }
            finally
            {
                general["RunApplicationAtStartupAndStartScan"] = saved;
                page.SettingsPageSync("set", "GeneralSettings", general.ToString());
            }
        }

        // -uninstall: ScanScheduler.RemoveAll takes away the three tasks, UAC.KillProcess ends the
        // other copies of the program by name.
        [Fact]
        public void UninstallRemovesEveryTaskAndEndsOtherCopies()
        {
            ScanScheduler.GetInstance().OnStartup(true);
            SettingsPage.GetInstance().SettingsPageSync("set", "Scheduler", SchedulerJson("option2", "05/03/2027", "09:00 AM"));
            ScanScheduler.GetInstance().DailyTask(DateAndTime.GetInstance(), true);
            JObject daily = Task(DailyScan);
            Assert.Equal("-dailyScan", (string)daily["Arguments"]);
            Assert.Equal("DailyTrigger", (string)daily["Trigger"]["Type"]);
            Assert.Equal("2027-03-05T09:00:00", (string)daily["Trigger"]["StartBoundary"]);

            string copy = Path.Combine(Path.GetTempPath(), "tordavel-" + Guid.NewGuid().ToString("N"), "DriverWhiz");
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy("/bin/sleep", copy);
            Process other = Process.Start(new ProcessStartInfo(copy, "60") { UseShellExecute = false });
            try
            {
                System.Threading.Thread.Sleep(200);
                ScanScheduler.GetInstance().RemoveAll();
                UacHelper.UAC.KillProcess("DriverWhiz", true);

                Assert.True(other.WaitForExit(5000));
                Assert.Equal("[]", File.ReadAllText(_tasksFile));
            }
            finally
            {
                if (!other.HasExited) other.Kill();
                Directory.Delete(Path.GetDirectoryName(copy), true);
            }
        }

        // A bad date or time leaves no scheduled scan (the old one is removed) and shows the box;
        // the settings built at start give a user with no key the daily scan, with no box.
        [Fact]
        public void BadDateShowsItsBoxAndLeavesNoTask()
        {
            _program.ClearBoxes();
            SettingsPage.InitializeSettings();
            Assert.Empty(_program.Boxes);
            Assert.Equal("-dailyScan", (string)Task(DailyScan)["Arguments"]);
            Assert.Null(Task(ScheduledScan));

            SettingsPage.GetInstance().SettingsPageSync("set", "Scheduler", SchedulerJson("option2", "05/03/2027", "09:00 AM"));
            Assert.NotNull(Task(ScheduledScan));
            SettingsPage.GetInstance().SettingsPageSync("set", "Scheduler", SchedulerJson("option2", "2027-03-05", "09:00"));

            Assert.Null(Task(ScheduledScan));
            Box box = _program.Boxes.Single();
            Assert.Equal("TordaVel", box.Caption);
            Assert.StartsWith("Bad Date - Time values where entered!", box.Text);
        }

        static DriversScanner Scanner
        {
            get { return (DriversScanner)typeof(Presenter).GetProperty("Scanner", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }
        }

        /// <summary>Runs the action and waits for the scan it starts to end; the number started.</summary>
        static int ScansStartedBy(System.Action action, int timeoutMs)
        {
            int started = 0, completed = 0;
            EventHandler<EventArgs> onStart = (s, e) => started++, onEnd = (s, e) => completed++;
            Scanner.ScanStarted += onStart;
            Scanner.ScanCompleted += onEnd;
            try
            {
                action();
                ProgramFixture.WaitFor(() => completed > 0, timeoutMs);
                return started;
            }
            finally
            {
                Scanner.ScanStarted -= onStart;
                Scanner.ScanCompleted -= onEnd;
            }
        }

        // One copy at a time: while the program runs a second Start is refused, and the launch is
        // handed to the first copy's window (ShowFirstInstance's broadcast, delivered here in the
        // same process): the scheduled scan shows the window, the daily scan stays hidden.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ASecondLaunchHandsItsScanToTheFirstCopy(bool daily)
        {
            Assert.False(SingleInstance.Start());
            _program.Ui(() => _program.Form.Visible = false);
            int message = daily ? SingleInstance.WM_DAILYSECRETSCAN : SingleInstance.WM_SCHEDULEDSCAN;

            Assert.Equal(1, ScansStartedBy(() => Commands.Deliver(_program.Form, message, IntPtr.Zero, IntPtr.Zero, null), 30000));
            Assert.Equal(!daily, _program.Ui(() => _program.Form.Visible));
        }

        static int _baseCalls;
        static void BaseWndProcCalled(Form __instance, Message m) { if (__instance is TordaVel.Utils.SystemEvents && m.Msg == 0x0400) _baseCalls++; }

        // The automatic scan for an unlicensed user on resume: once a day, the day kept in
        // LastAutoPopupTime; a second resume on the same day does nothing. Any other message
        // reaches the power window's base handler once.
        [Fact]
        public void ResumeStartsTheAutomaticScanOnceADay()
        {
            var settings = GeneralSettings.GetInstance();
            string saved = settings.LastAutoPopupTime.Value;
            try
            {
                settings.LastAutoPopupTime.Value = DateTime.Now.Date.AddDays(-1).ToString();
                Assert.Equal(1, ScansStartedBy(() => Commands.Run("power resume"), 40000));
                Assert.Equal(DateTime.Now.Date, DateTime.Parse(settings.LastAutoPopupTime.Value));

                var watch = Stopwatch.StartNew();
                Assert.Equal(0, ScansStartedBy(() => { Commands.Run("power resume"); _program.Ui(() => { }); }, 2000));
                Assert.True(watch.ElapsedMilliseconds < 5000);

                var harmony = new Harmony("SchedulingTests.WndProc");
                harmony.Patch(typeof(Form).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance), prefix: new HarmonyMethod(typeof(SchedulingTests).GetMethod(nameof(BaseWndProcCalled), BindingFlags.NonPublic | BindingFlags.Static)));
                try
                {
                    _baseCalls = 0;
                    var form = (Form)typeof(TordaVel.Utils.SystemEvents).GetField("_this", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                    Commands.Deliver(form, 0x0400, IntPtr.Zero, IntPtr.Zero, null);
                    _program.Ui(() => { });
                    Assert.Equal(1, _baseCalls);
                }
                finally
                {
                    harmony.UnpatchAll("SchedulingTests.WndProc");
                }
            }
            finally
            {
                settings.LastAutoPopupTime.Value = saved;
            }
        }
    }
}
