/*
 * Runs the started program's driver scanner through its presenter and checks the results, then
 * tests the scanner's standalone rules on fresh objects. ScannerTests shares the one started
 * program through the "Program" collection and reaches the presenter's static scanner by
 * reflection. Each job test subscribes to the scanner's end events, starts the job on the UI
 * thread and waits for that event before it checks counts, states and page calls. Tests that
 * change persistent state restore it in finally blocks, and rescan where needed, so later tests
 * see the seeded counts again. ScannerRuleTests builds its own scanner or database and needs no
 * started program.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using TordaVel.MVP;
using TordaVel.Scanner;
using TordaVel.StandIns;
using TordaVel.UI.Pages;
using TordaVel.UI.Popups;
using TordaVel.UserSettings;
using TordaVel.Utils;
using Xunit;

namespace TordaVel.Tests
{
    /// <summary>
    /// The driver scanner of the started program (its presenter's) over the stand-in devices
    /// (stubs/Windows/devices.json) and the drivers database host (stubs/server/hosts/
    /// drivers_example.json), reached through http_proxy.
    /// </summary>
    [Collection("Program")]
    public class ScannerTests
    {
        // The device interface name Windows broadcasts when the Logitech receiver is plugged in.
        private const string ReceiverInterface = @"\\?\USB#VID_046D&PID_C52B#5&1a2b3c&0&2#{a5dcbf10-6530-11d2-901f-00c04fb951ed}";
        /// <summary>
        /// Enum instance paths of two seeded devices, passed to ResetDevice to remove the registry
        /// keys a fix wrote for them.
        /// </summary>
        private const string MeiInstance = @"PCI\VEN_8086&DEV_9D3A&SUBSYS_20688086&REV_21\3&11583659&0&B0";
        private const string AudioInstance = @"HDAUDIO\FUNC_01&VEN_10EC&DEV_0256&SUBSYS_10280820&REV_1000\4&3a1f5b1&0&0001";
        /// <summary>
        /// The single fixture xUnit injects for the whole collection, so every test here works on
        /// the same running program and scanner.
        /// </summary>
        private readonly ProgramFixture _program;

        public ScannerTests(ProgramFixture program)
        {
            _program = program;
        }

        #region Helpers
        private static DriversScanner Scanner
        {
            // Read on every access, so each test gets the scanner the presenter holds at that
            // moment; GetProperty returns null if the property stops being non-public and static,
            // and every test then fails with a NullReferenceException.
            get { return (DriversScanner)typeof(Presenter).GetProperty("Scanner", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }
        }

        private Presenter Presenter
        {
            // The fixture exposes IPresenter; the cast to the concrete Presenter is needed for the
            // button handlers called below.
            get { return (Presenter)_program.Presenter; }
        }

        /// <summary>
        /// Does what starts a scan (or a fix) and waits for the event that ends it.
        /// </summary>
        private static RunWorkerCompletedEventArgs Run(Action start, bool fix = false)
        {
            // Takes the scanner once, so the same object gets both the subscription and the
            // unsubscription.
            DriversScanner scanner = Scanner;
            var done = new ManualResetEventSlim();
            EventArgs result = null;
            // The handler keeps the last event args and releases the wait, whether the job
            // completed or aborted.
            EventHandler<EventArgs> handler = (sender, e) => { result = e; done.Set(); };
            // Handlers are attached before start runs, so a job that ends at once still has its
            // event caught.
            if (fix) { scanner.FixCompleted += handler; scanner.FixAborted += handler; }
            else { scanner.ScanCompleted += handler; scanner.ScanAborted += handler; }
            try
            {
                start();
                // Allows up to a minute; on timeout the assert throws and the finally below still
                // detaches the handlers.
                Assert.True(done.Wait(60000), "the scanner did not finish");
            }
            finally
            {
                // Detaching matters because the scanner outlives the test, and a left-over handler
                // would fire during later tests.
                if (fix) { scanner.FixCompleted -= handler; scanner.FixAborted -= handler; }
                else { scanner.ScanCompleted -= handler; scanner.ScanAborted -= handler; }
            }
            // The cast assumes the end events carry RunWorkerCompletedEventArgs; any other args
            // throw InvalidCastException here.
            var args = (RunWorkerCompletedEventArgs)result;
            // Only an exception fails the job here; a cancelled job still returns, and callers
            // check Cancelled themselves.
            Assert.Null(args.Error);
            return args;
        }

        private void Scan()
        {
            // A full scan, started the way the start button starts it, on the UI thread.
            Run(() => _program.Ui(() => Presenter.StartButtonClicked()));
        }

        /// <summary>
        /// Missing, out of date, up to date, as the scan page counts them.
        /// </summary>
        private string[] Counts()
        {
            // Called through Ui so it runs on the program's UI thread; the returned order matches
            // the expected arrays, e.g. {"1","3","4"} is one missing, three out of date, four up
            // to date.
            SystemScan.ScanSummaryData summary = _program.Ui(() => SystemScan.GetDriversPerState());
            return new[] { summary.Missing, summary.OutOfDate, summary.UpToDate };
        }

        private static Driver Find(string name)
        {
            // Single throws when no driver, or more than one, has this name across all categories,
            // so duplicate names in the seed data fail the test.
            return Scanner.DetectedDrivers.Values.SelectMany(list => list).Single(driver => driver.Name == name);
        }

        private static string CategoryNumber(DriverCategory category)
        {
            // The enum's underlying number as text, the form the presenter's click handlers and
            // StartDriverUpdate take here.
            return ((int)category).ToString();
        }

        /// <summary>
        /// Puts a device and its driver back as the data file has them.
        /// </summary>
        private static void ResetDevice(string instance)
        {
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                string path = @"SYSTEM\CurrentControlSet\Enum\" + instance;
                using (RegistryKey key = machine.OpenSubKey(path))
                {
                    // The Driver value names the class subkey; it is read before the Enum key
                    // holding it is deleted below.
                    string driver = key == null ? null : key.GetValue("Driver") as string;
                    // Passing false makes a missing key no error, so a device the fix never
                    // touched resets cleanly.
                    if (driver != null) machine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Control\Class\" + driver, false);
                }
                machine.DeleteSubKeyTree(path, false);
            }
            // Seeding writes the devices back as the data file has them.
            Devices.Seed();
        }
        #endregion

        #region Jobs
        [Fact]
        public void ScanOnLaunchCountsEachState()
        {
            // Cleared so the Contains check below sees only the calls of this scan.
            _program.ClearCalls();
            int lastProgress = -1;
            // Keeps the highest percentage, so a late lower report cannot hide that 100 was
            // reached.
            EventHandler<ProgressChangedEventArgs> progress = (sender, e) => lastProgress = Math.Max(lastProgress, e.ProgressPercentage);
            Scanner.ScanProgressCallback += progress;
            Run(() => _program.Ui(() => Presenter.StartScanOnLaunch(false)));
            Scanner.ScanProgressCallback -= progress;

            Assert.Equal(ScannerStatus.ScanCompleted, Scanner.ScannerStatus);
            // Seeded data yields one missing, three out of date and four up to date drivers.
            Assert.Equal(new[] { "1", "3", "4" }, Counts());
            Assert.Equal(100, lastProgress);
            Assert.Equal(DriverScanState.Missing, Find("PCI Simple Communications Controller").ScanState);
            Driver display = Scanner.DetectedDrivers[DriverCategory.Display].Single();
            Assert.Equal(DriverScanState.OutOfDate, display.ScanState);
            Assert.Equal("http://drivers.example/images/display.png", display.ImagePath);
            Assert.Equal("http://drivers.example/images/systems/contoso-laptop.png", Scanner.SystemImagePath);
            // The scan page got the counts.
            Assert.Contains(_program.CallsNamed("callObjectMethodInIframeDomain"), call => (string)call.Args[1] == "ScanSummaryModel"
                && JObject.Parse((string)call.Args[3])["OutOfDate"].ToString() == "3");
        }

        [Fact]
        public void PauseResumeAndStopMoveTheStatus()
        {
            bool completed = false;
            EventHandler<EventArgs> onCompleted = (sender, e) => completed = true;
            Scanner.ScanCompleted += onCompleted;
            // Start and pause share one UI call, so the pause lands before the scan can finish.
            _program.Ui(() => { Presenter.StartButtonClicked(); Presenter.PauseButtonClicked(); });
            Assert.Equal(ScannerStatus.ScanPaused, Scanner.ScannerStatus);
            // Half a second of waiting shows that a paused scan raises no completed event.
            Thread.Sleep(500);
            Assert.False(completed);
            Scanner.ScanCompleted -= onCompleted;
            // Resume runs inside Run, so the completion it leads to is caught by Run's handler.
            Run(() => _program.Ui(() =>
            {
                Presenter.ResumeButtonClicked();
                Assert.Equal(ScannerStatus.ScanningInProgress, Scanner.ScannerStatus);
            }));
            Assert.Equal(ScannerStatus.ScanCompleted, Scanner.ScannerStatus);

            // Stop asks first (the stand-in answers Yes).
            _program.ClearBoxes();
            RunWorkerCompletedEventArgs aborted = Run(() => _program.Ui(() =>
            {
                Presenter.StartButtonClicked();
                Presenter.StopButtonClicked();
                Assert.Equal(ScannerStatus.ScanStopped, Scanner.ScannerStatus);
            }));
            // A stopped scan ends through the aborted event with Cancelled set.
            Assert.True(aborted.Cancelled);
            Assert.Equal(ScannerStatus.ScanStopped, Scanner.ScannerStatus);
            Assert.Contains(_program.Boxes, box => box.Text.Contains("Do you still want to stop the scan?"));
            // The rescan leaves a completed full scan behind for the next test.
            Scan();
        }

        [Fact]
        public void ConnectedDeviceIsScannedAlone()
        {
            // A full scan comes first, so the single device scan has earlier results for its
            // driver to join.
            Scan();
            Run(() => Commands.Run("device " + ReceiverInterface));

            Assert.True(Scanner.IsSingleDeviceScan);
            Assert.Equal(ScannerStatus.ScanCompleted, Scanner.ScannerStatus);
            // Exactly one driver may carry the detected USB flag, so Single fails on none or
            // several.
            Driver receiver = Scanner.DetectedDrivers.Values.SelectMany(list => list).Single(driver => driver.IsDetectedUSBDevice);
            Assert.Equal("Logitech USB Unifying Receiver", receiver.Name);
            Assert.Equal(DriverCategory.Usb, receiver.Category);
            Assert.Equal(DriverScanState.OutOfDate, receiver.ScanState);
            // The counts match those after the full scan, so scanning the one device alone leaves
            // the totals unchanged.
            Assert.Equal(new[] { "1", "3", "4" }, Counts());

            // A volume's arrival (DBT_DEVTYP_VOLUME, a 20-byte header) names no device: nothing is scanned.
            var detected = new List<string>();
            Action<string> seen = detected.Add;
            // A zeroed 600-byte buffer; only its first two ints are written, the rest stays zero.
            IntPtr volume = Marshal.AllocHGlobal(600);
            Marshal.Copy(new byte[600], 0, volume, 600);
            Marshal.WriteInt32(volume, 0, 20);
            Marshal.WriteInt32(volume, 4, 2);
            _program.Form.DeviceDetectedEvent += seen;
            // The last argument frees the buffer once delivery is done.
            Commands.Deliver(_program.Form, 0x0219, (IntPtr)0x8000, volume, () => Marshal.FreeHGlobal(volume));
            // An empty Invoke returns only after the UI thread reaches it, so work queued there
            // before it is done before the handler is removed.
            _program.Ui(() => { });
            _program.Form.DeviceDetectedEvent -= seen;
            Assert.Empty(detected);
        }

        [Fact]
        public void IgnoredDriverStaysIgnoredOnTheNextScan()
        {
            // The persistent ignore list is saved so the finally can restore it and rescan,
            // whatever the asserts do.
            string ignoredBefore = DriversScanner.IgnoredDrivers.Value;
            try
            {
                Scan();
                _program.Ui(() => Presenter.IgnoreDriverClicked("Intel(R) UHD Graphics 620", CategoryNumber(DriverCategory.Display)));
                // Ignoring the display driver takes out of date from three to two; missing and up
                // to date stay at one and four.
                Assert.Equal(new[] { "1", "2", "4" }, Counts());

                Scan();
                // The ignore flag survives a new scan, so the count stays at two.
                Assert.True(Scanner.DetectedDrivers[DriverCategory.Display].Single().Ignore);
                Assert.Equal(new[] { "1", "2", "4" }, Counts());
            }
            finally
            {
                DriversScanner.IgnoredDrivers.Value = ignoredBefore;
                Scan();
            }
        }

        [Fact]
        public void UpdateInstallsTheMissingDriver()
        {
            try
            {
                Scan();
                Driver mei = Find("PCI Simple Communications Controller");
                bool fixing = false;
                // Records the status at the moment the fix starts, to show it is Fixing then.
                EventHandler<EventArgs> onStarted = (sender, e) => fixing = Scanner.ScannerStatus == ScannerStatus.Fixing;
                Scanner.FixStarted += onStarted;
                // The true flag makes Run wait for the fix events instead of the scan events.
                Run(() => _program.Ui(() => UpdateDrivers.GetInstance().StartDriverUpdate(mei.Name, CategoryNumber(mei.Category))), true);
                Scanner.FixStarted -= onStarted;

                Assert.True(fixing);
                Assert.Equal(ScannerStatus.FixCompleted, Scanner.ScannerStatus);
                Assert.Equal(DriverFixState.Completed, mei.FixState);
                Assert.Equal(DriverScanState.UpToDate, mei.ScanState);

                Scan();
                // After the fix, the device is found under its installed driver's name and in the
                // System category.
                Driver installed = Find("Intel(R) Management Engine Interface");
                Assert.Equal(DriverCategory.System, installed.Category);
                Assert.Equal(DriverScanState.UpToDate, installed.ScanState);
                // Missing drops from one to zero and up to date rises from four to five.
                Assert.Equal(new[] { "0", "3", "5" }, Counts());
            }
            finally
            {
                // Removes the registry keys the fix wrote and reseeds, so other tests see the
                // device missing again.
                ResetDevice(MeiInstance);
            }
        }

        [Fact]
        public void UpdateNeedingARebootAsksForIt()
        {
            try
            {
                Scan();
                Driver audio = Scanner.DetectedDrivers[DriverCategory.Sound].Single();
                Driver rebootFor = null;
                EventHandler<DriverEventArgs> onReboot = (sender, e) => rebootFor = e.EventDriver;
                Scanner.RebootRequested += onReboot;
                _program.ClearBoxes();
                // Queued so the next message box gets No instead of the default answer.
                _program.Answer(DialogResult.No);
                Run(() => _program.Ui(() => UpdateDrivers.GetInstance().StartDriverUpdate(audio.Name, CategoryNumber(audio.Category))), true);
                // The reboot event may come after the fix event that released Run, so it is waited
                // for on its own.
                Assert.True(ProgramFixture.WaitFor(() => rebootFor != null));
                Scanner.RebootRequested -= onReboot;

                Assert.Same(audio, rebootFor);
                Assert.Equal(DriverFixState.Completed, audio.FixState);
                // The fix completed, yet the driver stays out of date until the reboot.
                Assert.Equal(DriverScanState.OutOfDate, audio.ScanState);
                // The box may appear after the fix ends, hence the wait instead of a single check.
                Assert.True(ProgramFixture.WaitFor(() => _program.Boxes.Any(box => box.Text.Contains("Realtek High Definition Audio driver install a system reboot is required"))));
            }
            finally
            {
                ResetDevice(AudioInstance);
            }
        }
        #endregion
    }

    /// <summary>
    /// The rules the scanner's jobs rest on.
    /// </summary>
    public class ScannerRuleTests
    {
        /// <summary>
        /// A scanner made as Presenter makes it, after the launcher's Devices.Seed().
        /// </summary>
        private static DriversScanner NewScanner()
        {
            // Seeding first makes SystemInfo read the seeded registry when the arguments below are
            // built.
            Devices.Seed();
            return new DriversScanner(Logger.UUID, Logger.ClickID, SystemInfo.IsLaptop(), SystemInfo.VendorName, "7", "en", "dwinternal2", "10.0.19045", "64-bit");
        }

        #region Rules
        [Theory]
        [InlineData("Net", DriverCategory.Network)]
        [InlineData("MEDIA", DriverCategory.Sound)]
        [InlineData("HIDClass", DriverCategory.HIDDevice)]
        [InlineData("Image", DriverCategory.Imaging)]
        [InlineData("PrintQueue", DriverCategory.Printers)]
        [InlineData("Monitor", DriverCategory.Monitors)]
        [InlineData(null, DriverCategory.Unknown)]
        public void DeviceClassGivesTheCategory(string className, DriverCategory category)
        {
            // A device with no class name falls into the Unknown category.
            Assert.Equal(category, DevicesReader.CategoryFromClass(className));
        }

        [Theory]
        [InlineData("10.18.0.9", "10.2.0.1", 1)]
        [InlineData("6.0.8703.1", "6.0.9235.1", -1)]
        [InlineData("1.0", "1.0.0.0", 0)]
        public void VersionsCompareByNumber(string left, string right, int expected)
        {
            Assert.Equal(expected, DevicesReader.CompareVersions(left, right));
        }

        [Theory]
        [InlineData("IncludeSystemDevices", "Intel(R) Serial IO I2C Host Controller - 9D60", true)]
        [InlineData("IncludeUnplugged", "CanoScan LiDE 300", true)]
        [InlineData("IncludeBrandedDriversOnly", "HID Keyboard Device", false)]
        public void ScanAreasChooseTheDevices(string area, string device, bool shownWhenOn)
        {
            Devices.Seed();
            // The field is looked up by the name in the test data, so each name must match a
            // public field of the ScanAreas singleton.
            var setting = (Settings.PersistentBool)typeof(ScanAreas).GetField(area).GetValue(ScanAreas.GetInstance());
            bool before = setting.Value;
            try
            {
                // Both values are tried; with shownWhenOn false the device must show only while
                // the setting is off.
                foreach (bool on in new[] { true, false })
                {
                    setting.Value = on;
                    bool shown = DevicesReader.ReadDevices().Where(DriversScanner.IsInScanAreas).Any(info => info.Name == device);
                    Assert.Equal(on == shownWhenOn, shown);
                }
            }
            finally
            {
                // Restored because the setting persists beyond this test.
                setting.Value = before;
            }
        }

        [Fact]
        public void DeviceUnknownToTheDatabase()
        {
            var database = new DriversDatabase("", "", "7", "en", "dwinternal2", "10.0.19045", "64-bit");
            // These hardware IDs are not in the drivers database host, so the answer is not found.
            DatabaseDriver answer = database.FindDriver(new[] { @"PCI\VEN_FFFF&DEV_0001" });
            Assert.False(answer.Found);

            var device = new DeviceInfo { Name = "Unknown", HardwareIds = new[] { @"PCI\VEN_FFFF&DEV_0001" }, DriverVersion = "1.0.0.0" };
            // A device with an installed version but no database match is Unknown; with no version
            // it becomes Missing.
            Assert.Equal(DriverScanState.Unknown, DriversScanner.CreateDriver(device, answer).ScanState);
            device.DriverVersion = null;
            Driver missing = DriversScanner.CreateDriver(device, answer);
            Assert.Equal(DriverScanState.Missing, missing.ScanState);

            // With no package to install, the fix ends aborted and the driver failed (the pages
            // then offer it from the vendor's web page).
            DriversScanner scanner = NewScanner();
            var aborted = new ManualResetEventSlim();
            scanner.FixAborted += (sender, e) => aborted.Set();
            // The fix runs on a pool thread, and the aborted event is then waited for separately,
            // for up to ten seconds.
            Task.Run(() => scanner.FixDriver(missing)).Wait();
            Assert.True(aborted.Wait(10000));
            Assert.Equal(ScannerStatus.FixAborted, scanner.ScannerStatus);
            Assert.Equal(DriverFixState.Failed, missing.FixState);
            // A failed fix leaves the scan state as it was.
            Assert.Equal(DriverScanState.Missing, missing.ScanState);
        }

        [Fact]
        public void SystemInformationFromTheRegistry()
        {
            Devices.Seed();
            // Contains matches plain text, so the spacing and key order of this JSON fragment must
            // match exactly.
            Assert.Contains("\"Version\" : \"10.0.19045\", \"ServicePackMajorVersion\" : \"0\", \"OSArchitecture\" : \"64-bit\", \"OSLanguage\" : \"1033\"", SystemInfo.OS);
            Assert.True(SystemInfo.IsLaptop());
            Assert.Equal("Contoso", SystemInfo.VendorName);
            Assert.Equal("Contoso Book 14", SystemInfo.FriendlySystemInfo.SystemType);
            Assert.Equal("Intel(R) Core(TM) i5-8250U CPU @ 1.60GHz", SystemInfo.FriendlySystemInfo.Processor);
            // ChosenInfo is JSON whose "os" key holds the edition name.
            Assert.Equal("Windows 10 Pro", (string)JObject.Parse(SystemInfo.ChosenInfo)["os"]);
        }
        #endregion
    }
}
