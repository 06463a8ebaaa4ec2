using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using TordaVel.Scanner;
using TordaVel.StandIns;
using TordaVel.UserSettings;
using TordaVel.Utils;
using Xunit;

namespace TordaVel.Tests
{
    /// <summary>
    /// The driver scanner over the stand-in devices (stubs/Windows/devices.json) and the drivers
    /// database host (stubs/server/hosts/drivers_example.json), reached through http_proxy.
    /// </summary>
    public class ScannerTests
    {
        // The device interface name Windows broadcasts when the Logitech receiver is plugged in.
        private const string ReceiverInterface = @"\\?\USB#VID_046D&PID_C52B#5&1a2b3c&0&2#{a5dcbf10-6530-11d2-901f-00c04fb951ed}";
        private const string MeiInstance = @"PCI\VEN_8086&DEV_9D3A&SUBSYS_20688086&REV_21\3&11583659&0&B0";
        private const string AudioInstance = @"HDAUDIO\FUNC_01&VEN_10EC&DEV_0256&SUBSYS_10280820&REV_1000\4&3a1f5b1&0&0001";

        #region Helpers
        /// <summary>
        /// A scanner made as Presenter makes it, after the launcher's Devices.Seed().
        /// </summary>
        private static DriversScanner NewScanner()
        {
            Devices.Seed();
            string os = SystemInfo.OS;
            int start = os.IndexOf("\"Version\" : \"") + 13;
            string osVersion = os.Substring(start, os.IndexOf("\", \"ServicePackMajorVersion\"") - start);
            start = os.IndexOf("\"OSArchitecture\" : \"") + 20;
            string osBit = os.Substring(start, os.IndexOf("\", \"OSLanguage\"") - start);
            return new DriversScanner(Logger.UUID, Logger.ClickID, SystemInfo.IsLaptop(), SystemInfo.VendorName, "7", "en", "dwinternal2", osVersion, osBit);
        }

        /// <summary>
        /// Starts the job off the test's synchronization context and waits for its end event.
        /// </summary>
        private static RunWorkerCompletedEventArgs Run(DriversScanner scanner, Action start, bool fix = false, bool fails = false)
        {
            var done = new ManualResetEventSlim();
            EventArgs result = null;
            EventHandler<EventArgs> handler = (sender, e) => { result = e; done.Set(); };
            if (fix) { scanner.FixCompleted += handler; scanner.FixAborted += handler; }
            else { scanner.ScanCompleted += handler; scanner.ScanAborted += handler; }
            Task.Run(start).Wait();
            Assert.True(done.Wait(60000), "the scanner did not finish");
            if (fix) { scanner.FixCompleted -= handler; scanner.FixAborted -= handler; }
            else { scanner.ScanCompleted -= handler; scanner.ScanAborted -= handler; }
            var args = (RunWorkerCompletedEventArgs)result;
            if (!fails) Assert.Null(args.Error);
            return args;
        }

        private static int[] Counts(DriversScanner scanner)
        {
            List<Driver> drivers = scanner.DetectedDrivers.Values.SelectMany(list => list).Where(driver => !driver.Ignore).ToList();
            return new[] { DriverScanState.Missing, DriverScanState.OutOfDate, DriverScanState.UpToDate }
                .Select(state => drivers.Count(driver => driver.ScanState == state)).ToArray();
        }

        private static Driver Find(DriversScanner scanner, string name)
        {
            return scanner.DetectedDrivers.Values.SelectMany(list => list).Single(driver => driver.Name == name);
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
                    string driver = key == null ? null : key.GetValue("Driver") as string;
                    if (driver != null) machine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Control\Class\" + driver, false);
                }
                machine.DeleteSubKeyTree(path, false);
            }
            Devices.Seed();
        }
        #endregion

        #region Jobs
        [Fact]
        public void FullScanFindsEachDeviceState()
        {
            DriversScanner scanner = NewScanner();
            int lastProgress = -1;
            scanner.ScanProgressCallback += (sender, e) => lastProgress = Math.Max(lastProgress, e.ProgressPercentage);
            Run(scanner, scanner.StartScan);

            Assert.Equal(ScannerStatus.ScanCompleted, scanner.ScannerStatus);
            Assert.Equal(new[] { 1, 3, 4 }, Counts(scanner));
            Assert.Equal(100, lastProgress);
            Assert.Equal(DriverScanState.Missing, Find(scanner, "PCI Simple Communications Controller").ScanState);
            Assert.Equal(DriverScanState.OutOfDate, scanner.DetectedDrivers[DriverCategory.Display].Single().ScanState);
            Assert.Equal("http://drivers.example/images/display.png", scanner.DetectedDrivers[DriverCategory.Display].Single().ImagePath);
            Assert.Equal("http://drivers.example/images/systems/contoso-laptop.png", scanner.SystemImagePath);
        }

        [Fact]
        public void PauseResumeAndStopMoveTheStatus()
        {
            DriversScanner scanner = NewScanner();
            bool completed = false;
            scanner.ScanCompleted += (sender, e) => completed = true;
            Run(scanner, () =>
            {
                scanner.StartScan();
                scanner.PauseScan();
                Assert.Equal(ScannerStatus.ScanPaused, scanner.ScannerStatus);
                Thread.Sleep(500);
                Assert.False(completed);
                scanner.ResumeScan();
                Assert.Equal(ScannerStatus.ScanningInProgress, scanner.ScannerStatus);
            });
            Assert.Equal(ScannerStatus.ScanCompleted, scanner.ScannerStatus);

            RunWorkerCompletedEventArgs aborted = Run(scanner, () =>
            {
                scanner.StartScan();
                scanner.PauseScan();
                scanner.StopScan();
                Assert.Equal(ScannerStatus.ScanStopped, scanner.ScannerStatus);
            });
            Assert.True(aborted.Cancelled);
            Assert.Equal(ScannerStatus.ScanStopped, scanner.ScannerStatus);
            Assert.Empty(scanner.DetectedDrivers);
        }

        [Fact]
        public void ConnectedDeviceIsScannedAlone()
        {
            DriversScanner scanner = NewScanner();
            Run(scanner, scanner.StartScan);
            int found = scanner.DetectedDrivers.Values.Sum(list => list.Count);

            Run(scanner, () => scanner.StartScan(ReceiverInterface));

            Assert.True(scanner.IsSingleDeviceScan);
            Assert.Equal(ScannerStatus.ScanCompleted, scanner.ScannerStatus);
            Driver receiver = scanner.DetectedDrivers.Values.SelectMany(list => list).Single(driver => driver.IsDetectedUSBDevice);
            Assert.Equal("Logitech USB Unifying Receiver", receiver.Name);
            Assert.Equal(DriverCategory.Usb, receiver.Category);
            Assert.Equal(DriverScanState.OutOfDate, receiver.ScanState);
            Assert.Equal(found, scanner.DetectedDrivers.Values.Sum(list => list.Count));
        }

        [Fact]
        public void IgnoredDriverStaysIgnoredOnTheNextScan()
        {
            string ignoredBefore = DriversScanner.IgnoredDrivers.Value;
            try
            {
                DriversScanner scanner = NewScanner();
                Run(scanner, scanner.StartScan);
                scanner.IgnoreDriver(scanner.DetectedDrivers[DriverCategory.Display].Single());
                Assert.Equal(new[] { 1, 2, 4 }, Counts(scanner));

                DriversScanner next = NewScanner();
                Run(next, next.StartScan);
                Assert.True(next.DetectedDrivers[DriverCategory.Display].Single().Ignore);
                Assert.Equal(new[] { 1, 2, 4 }, Counts(next));
            }
            finally
            {
                DriversScanner.IgnoredDrivers.Value = ignoredBefore;
            }
        }

        [Fact]
        public void FixInstallsTheMissingDriver()
        {
            try
            {
                DriversScanner scanner = NewScanner();
                Run(scanner, scanner.StartScan);
                Driver mei = Find(scanner, "PCI Simple Communications Controller");
                bool started = false;
                scanner.FixStarted += (sender, e) => started = scanner.ScannerStatus == ScannerStatus.Fixing;

                Run(scanner, () => scanner.FixDriver(mei), true);

                Assert.True(started);
                Assert.Equal(ScannerStatus.FixCompleted, scanner.ScannerStatus);
                Assert.Equal(DriverFixState.Completed, mei.FixState);
                Assert.Equal(DriverScanState.UpToDate, mei.ScanState);

                Run(scanner, scanner.StartScan);
                Driver installed = Find(scanner, "Intel(R) Management Engine Interface");
                Assert.Equal(DriverCategory.System, installed.Category);
                Assert.Equal(DriverScanState.UpToDate, installed.ScanState);
                Assert.Equal(new[] { 0, 3, 5 }, Counts(scanner));
            }
            finally
            {
                ResetDevice(MeiInstance);
            }
        }

        [Fact]
        public void FixNeedingARebootAsksForIt()
        {
            try
            {
                DriversScanner scanner = NewScanner();
                Run(scanner, scanner.StartScan);
                Driver audio = scanner.DetectedDrivers[DriverCategory.Sound].Single();
                Driver rebootFor = null;
                scanner.RebootRequested += (sender, e) => rebootFor = e.EventDriver;

                Run(scanner, () => scanner.FixDriver(audio), true);

                Assert.Same(audio, rebootFor);
                Assert.Equal(DriverFixState.Completed, audio.FixState);
                Assert.Equal(DriverScanState.OutOfDate, audio.ScanState);
            }
            finally
            {
                ResetDevice(AudioInstance);
            }
        }
        #endregion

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
            var setting = (Settings.PersistentBool)typeof(ScanAreas).GetField(area).GetValue(ScanAreas.GetInstance());
            bool before = setting.Value;
            try
            {
                foreach (bool on in new[] { true, false })
                {
                    setting.Value = on;
                    bool shown = DevicesReader.ReadDevices().Where(DriversScanner.IsInScanAreas).Any(info => info.Name == device);
                    Assert.Equal(on == shownWhenOn, shown);
                }
            }
            finally
            {
                setting.Value = before;
            }
        }

        [Fact]
        public void DeviceUnknownToTheDatabase()
        {
            var database = new DriversDatabase("", "", "7", "en", "dwinternal2", "10.0.19045", "64-bit");
            DatabaseDriver answer = database.FindDriver(new[] { @"PCI\VEN_FFFF&DEV_0001" });
            Assert.False(answer.Found);

            var device = new DeviceInfo { Name = "Unknown", HardwareIds = new[] { @"PCI\VEN_FFFF&DEV_0001" }, DriverVersion = "1.0.0.0" };
            Assert.Equal(DriverScanState.Unknown, DriversScanner.CreateDriver(device, answer).ScanState);
            device.DriverVersion = null;
            Driver missing = DriversScanner.CreateDriver(device, answer);
            Assert.Equal(DriverScanState.Missing, missing.ScanState);

            // With no package to install, the fix ends aborted with the scanner's own error.
            DriversScanner scanner = NewScanner();
            RunWorkerCompletedEventArgs aborted = Run(scanner, () => scanner.FixDriver(missing), true, true);
            Assert.IsType<DRException>(aborted.Error);
            Assert.Equal(ScannerStatus.FixAborted, scanner.ScannerStatus);
            Assert.Equal(DriverFixState.Failed, missing.FixState);
            Assert.Equal(DriverScanState.Missing, missing.ScanState);
        }

        [Fact]
        public void SystemInformationFromTheRegistry()
        {
            Devices.Seed();
            Assert.Contains("\"Version\" : \"10.0.19045\", \"ServicePackMajorVersion\" : \"0\", \"OSArchitecture\" : \"64-bit\", \"OSLanguage\" : \"1033\"", SystemInfo.OS);
            Assert.True(SystemInfo.IsLaptop());
            Assert.Equal("Contoso", SystemInfo.VendorName);
            Assert.Equal("Contoso Book 14", SystemInfo.FriendlySystemInfo.SystemType);
            Assert.Equal("Intel(R) Core(TM) i5-8250U CPU @ 1.60GHz", SystemInfo.FriendlySystemInfo.Processor);
            Assert.Equal("Windows 10 Pro", (string)JObject.Parse(SystemInfo.ChosenInfo)["os"]);
        }
        #endregion
    }
}
