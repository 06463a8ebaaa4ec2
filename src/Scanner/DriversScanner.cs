/*
 * Finds the driver state of each installed device and installs a chosen driver from its package.
 * Devices are read, filtered by the user's scan areas, and each one is checked against the drivers
 * database for its latest driver. Scans and fixes each run on their own BackgroundWorker. The
 * workers only build results; the completion handlers alone publish them to DetectedDrivers,
 * ScannerStatus and the drivers, then raise the events. A manual reset event, shared by the pause,
 * resume, stop and scan code, holds the scan between devices, and two fields carry the driver
 * under fix from FixDriver to its completion.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TordaVel.Settings;
using TordaVel.UserSettings;
using TordaVel.Utils;

namespace TordaVel.Scanner
{
    /// <summary>
    /// Scans the installed devices for their drivers against the drivers database in the
    /// background, and updates a driver from its package. One instance is shared by the presenter
    /// and every page; its events are raised on the thread that started the scan or the fix.
    /// </summary>
    public class DriversScanner
    {
        #region Constants
        /// <summary>
        /// TrackerParameters begins with "&amp;", so it can be appended straight after either
        /// tracker URL's own query.
        /// </summary>
        private const string ErrorTrackerUrl = "http://tracker.example/leads/tracker-action.jsp?leadTrackerId=6071&unique=true&affCode=" + Trackers.Links.AffiliateId;
        private const string FixTrackerUrl = "http://tracker.example/leads/tracker-action.jsp?leadTrackerId=6081&unique=true&affCode=" + Trackers.Links.AffiliateId;
        /// <summary>
        /// The installer must sit at the top of the unpacked package under this name, and it is
        /// started with the silent switch below.
        /// </summary>
        private const string InstallerFileName = "setup.exe";
        private const string SilentInstallArguments = "/S";
        /// <summary>
        /// These are the installer exit codes that count as success, and 3010 also asks for a
        /// reboot. Any other code, including NoPackage, fails the fix.
        /// </summary>
        private const int ExitCodeSuccess = 0;
        private const int ExitCodeRebootRequired = 3010;
        // What the fix gives when the database has no package to install.
        private const int NoPackage = -1;
        #endregion

        #region Fields
        /// <summary>
        /// The list is static and created on first use by IgnoredDrivers, so every scanner instance
        /// shares one ignore list.
        /// </summary>
        private static PersistentValue _ignoredDrivers;
        private readonly string _uuid;
        private readonly string _clickId;
        private readonly bool _isLaptop;
        private readonly string _vendorName;
        private readonly string _buildNumber;
        private readonly string _productId;
        private readonly DriversDatabase _database;
        private readonly BackgroundWorker _scanWorker;
        private readonly BackgroundWorker _fixWorker;
        /// <summary>
        /// Signalled means run. PauseScan resets it, so the worker blocks at its next check between
        /// devices, and resuming, stopping and starting a scan all set it again.
        /// </summary>
        private readonly ManualResetEvent _pauseEvent = new ManualResetEvent(true);
        /// <summary>
        /// FixDriver sets these and FixWorkerCompleted reads them, restoring the earlier scan state
        /// on failure or reboot. Only one fix runs at a time, so one slot is enough.
        /// </summary>
        private Driver _driverUnderFix;
        private DriverScanState _scanStateBeforeFix;
        #endregion

        #region Events
        public event EventHandler<EventArgs> ScanStarted;
        public event EventHandler<EventArgs> ScanCompleted;
        public event EventHandler<EventArgs> ScanAborted;
        public event EventHandler<EventArgs> FixStarted;
        public event EventHandler<EventArgs> FixCompleted;
        public event EventHandler<EventArgs> FixAborted;
        public event EventHandler<ProgressChangedEventArgs> ScanProgressCallback;
        public event EventHandler<DriverEventArgs> RebootRequested;
        #endregion

        #region Properties
        /// <summary>
        /// The worker threads never write this; only the public methods and the completion handlers
        /// change it.
        /// </summary>
        public ScannerStatus ScannerStatus { get; private set; }
        /// <summary>
        /// Drivers are grouped by category and added in DriverCategory order. A full scan empties
        /// this at its start and fills it only when the scan completes without error.
        /// </summary>
        public Dictionary<DriverCategory, List<Driver>> DetectedDrivers { get; private set; }
        public bool IsSingleDeviceScan { get; private set; }
        public string SystemImagePath { get; private set; }
        public string LandingPageImagePath { get; private set; }
        /// <summary>
        /// When this is false, Log and ReportFix send nothing.
        /// </summary>
        public bool UseLeads { get; set; }

        /// <summary>
        /// The hardware ids of the drivers the user ignored, as a JSON array, kept across scans
        /// and sessions.
        /// </summary>
        internal static PersistentValue IgnoredDrivers
        {
            // The default is an empty JSON array, which ReadIgnoredDrivers reads as an empty list.
            get { return _ignoredDrivers ?? (_ignoredDrivers = new PersistentValue("IgnoredDrivers", "Scanner", "[]")); }
        }
        #endregion

        #region Constructor
        public DriversScanner(string uuid, string clickId, bool isLaptop, string vendorName, string buildNumber, string language, string productId, string osVersion, string osBit)
        {
            // Null ids become empty because TrackerParameters calls Replace on _uuid, which would
            // fail on null.
            _uuid = uuid ?? "";
            _clickId = clickId ?? "";
            _isLaptop = isLaptop;
            _vendorName = vendorName;
            _buildNumber = buildNumber;
            _productId = productId;
            _database = new DriversDatabase(_uuid, _clickId, buildNumber, language, productId, osVersion, osBit);
            DetectedDrivers = new Dictionary<DriverCategory, List<Driver>>();
            ScannerStatus = ScannerStatus.Unknown;
            UseLeads = true;

            // The scan worker reports progress and can be cancelled. The fix worker can only be
            // cancelled; a fix shows its progress through the driver's FixState instead.
            _scanWorker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            _scanWorker.DoWork += ScanWorkerDoWork;
            // Re-raises the worker's progress with the scanner, not the worker, as sender.
            _scanWorker.ProgressChanged += (sender, e) => { if (ScanProgressCallback != null) ScanProgressCallback(this, e); };
            _scanWorker.RunWorkerCompleted += ScanWorkerCompleted;

            _fixWorker = new BackgroundWorker { WorkerSupportsCancellation = true };
            _fixWorker.DoWork += FixWorkerDoWork;
            _fixWorker.RunWorkerCompleted += FixWorkerCompleted;
        }
        #endregion

        #region Scan
        /// <summary>
        /// Scans every device; a scan already running is left to finish.
        /// </summary>
        public void StartScan()
        {
            // A call while a scan runs does nothing and does not restart it; the single-device
            // scan has the same guard.
            if (_scanWorker.IsBusy)
            {
                return;
            }
            IsSingleDeviceScan = false;
            // The old results are dropped before the scan, so DetectedDrivers stays empty during
            // it and after a stopped or failed scan.
            DetectedDrivers = new Dictionary<DriverCategory, List<Driver>>();
            BeginScan(null);
        }

        /// <summary>
        /// Scans only the device just connected, named by the device interface name Windows
        /// broadcasts; its driver joins the drivers found before, marked IsDetectedUSBDevice.
        /// </summary>
        public void StartScan(string deviceUniqueId)
        {
            if (_scanWorker.IsBusy)
            {
                return;
            }
            // DetectedDrivers is kept here, because the completion merges the one device into it.
            IsSingleDeviceScan = true;
            BeginScan(deviceUniqueId);
        }

        public void PauseScan()
        {
            // Only a running scan can pause. Pausing twice, or pausing a stopped scan, is ignored.
            if (ScannerStatus != ScannerStatus.ScanningInProgress)
            {
                return;
            }
            // The worker first finishes the device it is asking the database about, and then it
            // blocks in WaitWhilePaused.
            _pauseEvent.Reset();
            ScannerStatus = ScannerStatus.ScanPaused;
        }

        public void ResumeScan()
        {
            if (ScannerStatus != ScannerStatus.ScanPaused)
            {
                return;
            }
            // The status is set before the worker is released, so a scan that runs on always reads
            // ScanningInProgress.
            ScannerStatus = ScannerStatus.ScanningInProgress;
            _pauseEvent.Set();
        }

        /// <summary>
        /// The status reads Stopped at once; ScanAborted follows when the worker has let go.
        /// </summary>
        public void StopScan()
        {
            // Stopping needs a busy worker that is scanning or paused. A second stop finds
            // ScanStopped and returns.
            if (!_scanWorker.IsBusy || (ScannerStatus != ScannerStatus.ScanningInProgress && ScannerStatus != ScannerStatus.ScanPaused))
            {
                return;
            }
            ScannerStatus = ScannerStatus.ScanStopped;
            // CancelAsync comes before Set. A paused worker woken first could pass its check and
            // query another device before the cancel was pending.
            _scanWorker.CancelAsync();
            _pauseEvent.Set();
        }

        /// <summary>
        /// The driver is left out of the counts now and on every later scan.
        /// </summary>
        public void IgnoreDriver(Driver driver)
        {
            // The given object is marked at once. The stored JSON array of hardware ids is
            // rewritten only when the id is new, so ignoring a driver twice stores it once.
            driver.Ignore = true;
            List<string> ignored = ReadIgnoredDrivers();
            if (!ignored.Contains(driver.WindowsHardwareIdentifier))
            {
                ignored.Add(driver.WindowsHardwareIdentifier);
                IgnoredDrivers.Value = JsonConvert.SerializeObject(ignored);
            }
        }

        private void BeginScan(string deviceUniqueId)
        {
            // The event is released before the worker starts, so its first WaitWhilePaused cannot
            // block on an earlier Reset.
            _pauseEvent.Set();
            ScannerStatus = ScannerStatus.ScanningInProgress;
            // ScanStarted is raised on the calling thread before the worker runs, so its listeners
            // already see ScanningInProgress.
            if (ScanStarted != null)
            {
                ScanStarted(this, EventArgs.Empty);
            }
            _scanWorker.RunWorkerAsync(deviceUniqueId);
        }

        /// <summary>
        /// The worker builds this and hands it over through e.Result, so the scanner's own
        /// properties change only in ScanWorkerCompleted.
        /// </summary>
        private class ScanResult
        {
            public Dictionary<DriverCategory, List<Driver>> Drivers = new Dictionary<DriverCategory, List<Driver>>();
            public string SystemImagePath;
            public string LandingPageImagePath;
        }

        private void ScanWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            var worker = (BackgroundWorker)sender;
            string deviceUniqueId = e.Argument as string;
            var result = new ScanResult();
            // Progress 0 is reported first, before the device reading and the database calls that
            // can take a while.
            worker.ReportProgress(0);

            List<DeviceInfo> devices;
            // A null argument means a full scan, which is the only kind that also fetches the
            // machine's system and landing images.
            if (deviceUniqueId == null)
            {
                devices = DevicesReader.ReadDevices();
                JObject images = _database.GetSystemImages(_vendorName, _isLaptop);
                result.SystemImagePath = images.Value<string>("image");
                result.LandingPageImagePath = images.Value<string>("landing_image");
            }
            else
            {
                // A device that cannot be read gives an empty list, and the scan then completes
                // with no drivers.
                DeviceInfo device = DevicesReader.ReadDeviceFromInterfaceName(deviceUniqueId);
                devices = device == null ? new List<DeviceInfo>() : new List<DeviceInfo> { device };
            }
            // The scan-area filter applies to the single device too, so a connected device outside
            // the chosen areas yields an empty result.
            devices = devices.FindAll(IsInScanAreas);
            // The ignore list is read once per scan and matched against each driver's first
            // hardware id.
            List<string> ignored = ReadIgnoredDrivers();

            var found = new List<Driver>();
            for (int i = 0; i < devices.Count; i++)
            {
                if (!WaitWhilePaused(worker, e))
                {
                    return;
                }
                // Any exception from the database, such as HTTPException or APIException, ends the
                // worker and reaches ScanWorkerCompleted as e.Error. One failed request fails the
                // whole scan.
                Driver driver = CreateDriver(devices[i], _database.FindDriver(devices[i].HardwareIds));
                driver.Ignore = ignored.Contains(driver.WindowsHardwareIdentifier);
                driver.IsDetectedUSBDevice = deviceUniqueId != null;
                found.Add(driver);
                // This is the percentage done after each device. With 3 devices, integer division
                // gives 33, 66 and 100, and Count is never zero inside the loop.
                worker.ReportProgress((i + 1) * 100 / devices.Count);
            }
            // A pause or stop that comes after the last device still holds the results back.
            if (!WaitWhilePaused(worker, e))
            {
                return;
            }
            // OrderBy is stable, so drivers are added category by category in enum order and keep
            // their reading order within a category.
            foreach (Driver driver in found.OrderBy(driver => driver.Category))
            {
                if (!result.Drivers.ContainsKey(driver.Category))
                {
                    result.Drivers[driver.Category] = new List<Driver>();
                }
                result.Drivers[driver.Category].Add(driver);
            }
            e.Result = result;
        }

        private bool WaitWhilePaused(BackgroundWorker worker, DoWorkEventArgs e)
        {
            // This blocks for as long as the scan is paused. StopScan sets the event, so a paused
            // scan that is stopped wakes here and sees the cancel.
            _pauseEvent.WaitOne();
            if (worker.CancellationPending)
            {
                // Setting Cancel makes the completion see Cancelled and raise ScanAborted instead
                // of reading a result.
                e.Cancel = true;
                return false;
            }
            return true;
        }

        private void ScanWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Cancelled and Error are checked before e.Result is read, because reading Result
            // throws when either is set.
            if (e.Cancelled)
            {
                ScannerStatus = ScannerStatus.ScanStopped;
                if (ScanAborted != null)
                {
                    ScanAborted(this, e);
                }
                return;
            }
            if (e.Error != null)
            {
                // A failed scan ends as stopped but raises ScanCompleted, not ScanAborted. The
                // event args carry the error for listeners to check, and DetectedDrivers is left
                // as it was.
                ScannerStatus = ScannerStatus.ScanStopped;
                if (ScanCompleted != null)
                {
                    ScanCompleted(this, e);
                }
                return;
            }
            var result = (ScanResult)e.Result;
            if (IsSingleDeviceScan)
            {
                // A single-device scan adds to the earlier results and leaves the system images as
                // they were.
                DetectedDrivers = MergeDetectedDevice(DetectedDrivers, result.Drivers);
            }
            else
            {
                DetectedDrivers = result.Drivers;
                SystemImagePath = result.SystemImagePath;
                LandingPageImagePath = result.LandingPageImagePath;
            }
            ScannerStatus = ScannerStatus.ScanCompleted;
            if (ScanCompleted != null)
            {
                ScanCompleted(this, e);
            }
        }

        /// <summary>
        /// The device just scanned replaces its earlier entry; it alone is marked as the detected
        /// USB device.
        /// </summary>
        private static Dictionary<DriverCategory, List<Driver>> MergeDetectedDevice(Dictionary<DriverCategory, List<Driver>> detected, Dictionary<DriverCategory, List<Driver>> scanned)
        {
            // The earlier drivers are flattened so a device can be matched whatever category it
            // had. The flag is cleared on those same objects, which pages may still hold.
            List<Driver> all = detected.Values.SelectMany(drivers => drivers).ToList();
            foreach (Driver driver in all)
            {
                driver.IsDetectedUSBDevice = false;
            }
            foreach (Driver driver in scanned.Values.SelectMany(drivers => drivers))
            {
                // Devices match by instance path, ignoring case, so paths "Usb\Dev1" and
                // "USB\DEV1" are one device. A reconnected device therefore replaces its entry
                // instead of adding a duplicate.
                all.RemoveAll(old => String.Equals(old.DeviceInstancePath, driver.DeviceInstancePath, StringComparison.OrdinalIgnoreCase));
                all.Add(driver);
            }
            // The result is rebuilt grouped by category in enum order, and a category emptied by
            // the removals drops out of the dictionary.
            return all.OrderBy(driver => driver.Category).GroupBy(driver => driver.Category).ToDictionary(group => group.Key, group => group.ToList());
        }
        #endregion

        #region Scan rules
        /// <summary>
        /// The scan areas the user chose: system devices, devices not plugged in now, and devices
        /// running Windows' own (Microsoft) drivers rather than their maker's.
        /// </summary>
        internal static bool IsInScanAreas(DeviceInfo device)
        {
            // Each filter applies only when its setting excludes that area, so with all areas
            // included and branded-only off, every device passes.
            ScanAreas areas = ScanAreas.GetInstance();
            if (!areas.IncludeSystemDevices.Value && DevicesReader.CategoryFromClass(device.ClassName) == DriverCategory.System)
            {
                return false;
            }
            if (!areas.IncludeUnplugged.Value && !device.IsPresent)
            {
                return false;
            }
            // A device with no provider is kept even when only branded drivers are wanted.
            if (areas.IncludeBrandedDriversOnly.Value && device.Provider != null && device.Provider.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// No driver installed: Missing. A driver the database does not know: Unknown. Otherwise
        /// OutOfDate when the database has a newer version.
        /// </summary>
        internal static Driver CreateDriver(DeviceInfo device, DatabaseDriver latest)
        {
            // HardwareIds must have at least one entry. The first id identifies the driver for the
            // ignore list, for feedback and for the trackers.
            var driver = new Driver
            {
                Name = device.Name,
                Category = DevicesReader.CategoryFromClass(device.ClassName),
                WindowsHardwareIdentifier = device.HardwareIds[0],
                FixState = DriverFixState.None,
                DeviceInstancePath = device.InstancePath,
                InstalledVersion = device.DriverVersion,
                InstalledDate = device.DriverDate
            };
            // The database fields are filled whenever the database knows the device, even with no
            // driver installed, so a Missing driver can still have a package to fix with.
            if (latest.Found)
            {
                driver.LatestVersion = latest.Version;
                driver.PackageUrl = latest.PackageUrl;
                driver.ImagePath = latest.ImagePath;
                driver.LandingImagePath = latest.LandingImagePath;
                driver.LandingPageCategory = latest.LandingPageCategory;
            }
            // Missing takes precedence over the database answer, and only an installed driver is
            // compared by version.
            if (!device.HasDriver)
            {
                driver.ScanState = DriverScanState.Missing;
            }
            else if (!latest.Found)
            {
                driver.ScanState = DriverScanState.Unknown;
            }
            else
            {
                // A comparison below zero means the installed version is older; an equal or newer
                // version counts as UpToDate.
                driver.ScanState = DevicesReader.CompareVersions(device.DriverVersion, latest.Version) < 0 ? DriverScanState.OutOfDate : DriverScanState.UpToDate;
            }
            return driver;
        }

        private static List<string> ReadIgnoredDrivers()
        {
            string value = IgnoredDrivers.Value;
            // An empty stored value reads as no ignored drivers.
            return String.IsNullOrEmpty(value) ? new List<string>() : JsonConvert.DeserializeObject<List<string>>(value);
        }
        #endregion

        #region Fix
        /// <summary>
        /// Downloads the driver's package from the drivers database into the download folder (or
        /// the temporary folder) and runs its installer silently; exit code 3010 asks for a reboot.
        /// No package, or an installer that fails, ends the fix aborted with the driver Failed.
        /// </summary>
        public void FixDriver(Driver driver)
        {
            // Only one fix runs at a time; a call made during a fix is ignored and changes
            // nothing.
            if (_fixWorker.IsBusy)
            {
                return;
            }
            _driverUnderFix = driver;
            // The state is saved so the completion can show the driver as it was before the fix.
            _scanStateBeforeFix = driver.ScanState;
            driver.FixState = DriverFixState.Downloading;
            driver.ScanState = DriverScanState.FixInProgress;
            ScannerStatus = ScannerStatus.Fixing;
            if (FixStarted != null)
            {
                FixStarted(this, EventArgs.Empty);
            }
            // The driver goes to the worker as its argument, and the completion reads it back from
            // _driverUnderFix.
            _fixWorker.RunWorkerAsync(driver);
        }

        /// <summary>
        /// Stops a fix before its installer starts; an installer already running is let finish.
        /// </summary>
        public void StopFix()
        {
            // Cancellation is checked only after the download and after the unpacking, so a
            // download already under way still completes first.
            if (_fixWorker.IsBusy)
            {
                _fixWorker.CancelAsync();
            }
        }

        public void SendFeedback(Driver driver, DriverFeedbackType feedbackType, string comment)
        {
            // Feedback is sent synchronously on the calling thread, and a request that gets no
            // answer throws an HTTPException from the database client.
            _database.SendFeedback(driver.WindowsHardwareIdentifier, driver.Name, feedbackType, comment);
        }

        private void FixWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            var worker = (BackgroundWorker)sender;
            var driver = (Driver)e.Argument;
            // A missing package URL is not an error: NoPackage makes the completion end the fix as
            // Failed.
            if (String.IsNullOrEmpty(driver.PackageUrl))
            {
                e.Result = NoPackage;
                return;
            }

            // An unset download folder falls back to the user's temporary folder.
            string folder = ScanAreas.GetInstance().DownloadFolder.Value;
            if (String.IsNullOrEmpty(folder))
            {
                folder = Path.GetTempPath();
            }
            // The package keeps the file name from its URL and is unpacked beside it into a folder
            // of the same name. A URL ending in /files/drv.zip gives drv.zip and the folder drv.
            string package = Path.Combine(folder, Path.GetFileName(new Uri(driver.PackageUrl).AbsolutePath));
            string setupFolder = Path.Combine(folder, Path.GetFileNameWithoutExtension(package));
            try
            {
                Directory.CreateDirectory(folder);
                using (var client = new WebClient())
                {
                    client.DownloadFile(driver.PackageUrl, package);
                }
            }
            catch (WebException ex)
            {
                // Only WebException is wrapped. Other exceptions, such as one from creating the
                // folder, reach the completion unchanged.
                throw new HTTPException("The driver package could not be downloaded from " + driver.PackageUrl, ex);
            }
            if (worker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }

            try
            {
                // An earlier unpacking is removed first, because ExtractToDirectory fails when a
                // file it extracts already exists.
                if (Directory.Exists(setupFolder))
                {
                    Directory.Delete(setupFolder, true);
                }
                ZipFile.ExtractToDirectory(package, setupFolder);
            }
            catch (Exception ex)
            {
                // Any unpacking failure, including a package that is not a zip archive, becomes a
                // FileIOException.
                throw new FileIOException("The driver package " + package + " could not be unpacked", ex);
            }
            if (worker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }

            // From here on the fix can no longer be cancelled, since the installer is waited for
            // to the end.
            driver.FixState = DriverFixState.Installing;
            // The installer runs without a shell or a window, with the unpacked folder as its
            // working directory, so relative paths it uses resolve there.
            var startInfo = new ProcessStartInfo(Path.Combine(setupFolder, InstallerFileName), SilentInstallArguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = setupFolder
            };
            try
            {
                using (Process setup = Process.Start(startInfo))
                {
                    // This blocks the worker thread until the installer exits, and its exit code
                    // becomes the worker's result.
                    setup.WaitForExit();
                    e.Result = setup.ExitCode;
                }
            }
            catch (Win32Exception ex)
            {
                // A missing setup.exe, or one Windows cannot start, surfaces here.
                throw new DRException("The installer of " + driver.Name + " could not be started", ex);
            }
        }

        private void FixWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The slot is freed before any event is raised, so a listener may start the next fix.
            // The saved scan state is read before the events for the same reason.
            Driver driver = _driverUnderFix;
            _driverUnderFix = null;
            // No package, or an installer that failed, is a driver that cannot be installed here
            // (the pages offer it from the vendor's web page); an error ends the fix as well.
            int exitCode = e.Cancelled || e.Error != null ? NoPackage : (int)e.Result;
            // Tracing the outcomes: exit code 0 completes; 3010 completes and asks for a reboot;
            // exit code 1 or NoPackage fails; a cancel aborts.
            if (exitCode != ExitCodeSuccess && exitCode != ExitCodeRebootRequired)
            {
                // A cancel gives Aborted, while a missing package, an error or a failing exit code
                // gives Failed.
                driver.FixState = e.Cancelled ? DriverFixState.Aborted : DriverFixState.Failed;
                driver.ScanState = _scanStateBeforeFix;
                ScannerStatus = ScannerStatus.FixAborted;
                ReportFix(driver, driver.FixState.ToString());
                if (FixAborted != null)
                {
                    FixAborted(this, e);
                }
                return;
            }

            bool rebootRequired = exitCode == ExitCodeRebootRequired;
            driver.FixState = DriverFixState.Completed;
            // The installed version is taken from the database's latest version, not read back
            // from the device.
            driver.InstalledVersion = driver.LatestVersion;
            // Until the reboot the old driver keeps running, so the driver still shows as before.
            driver.ScanState = rebootRequired ? _scanStateBeforeFix : DriverScanState.UpToDate;
            ScannerStatus = ScannerStatus.FixCompleted;
            // The tracker gets the fix state's name on failure, and "Completed" or
            // "RebootRequested" here.
            ReportFix(driver, rebootRequired ? "RebootRequired" : "Completed");
            if (FixCompleted != null)
            {
                FixCompleted(this, e);
            }
            // RebootRequested follows FixCompleted and carries the fixed driver.
            if (rebootRequired && RebootRequested != null)
            {
                RebootRequested(this, new DriverEventArgs(driver));
            }
        }
        #endregion

        #region Trackers
        /// <summary>
        /// Sends the scanner's error report to the tracker (before the program ends on it).
        /// </summary>
        public void Log(Exception ex)
        {
            // Nothing is sent when UseLeads is off.
            if (!UseLeads)
            {
                return;
            }
            string url = ErrorTrackerUrl + TrackerParameters
                         + "&error=" + Uri.EscapeDataString(ex.GetType().Name + ": " + ex.Message)
                         + "&source=" + Uri.EscapeDataString(ex.Source ?? "");
            // Unlike ReportFix, this request is sent synchronously, so it has gone out before the
            // caller goes on.
            new RestClient(url).MakeRequest();
        }

        public static List<string> DumpTrackers()
        {
            // This method is static and joins Logger's id parameters, not this instance's, to the
            // tracker addresses.
            return new List<string>
            {
                "Scanner errors: " + ErrorTrackerUrl + Logger.UUIDAndClickIdWithParamName,
                "Driver fixes: " + FixTrackerUrl + Logger.UUIDAndClickIdWithParamName
            };
        }

        private string TrackerParameters
        {
            // Braces are stripped from the uuid, so "{ab-12}" becomes "ab-12".
            get { return "&uuid=" + _uuid.Replace("{", "").Replace("}", "") + "&clkid=" + _clickId + "&product=" + _productId + "&build=" + _buildNumber; }
        }

        private void ReportFix(Driver driver, string result)
        {
            if (!UseLeads)
            {
                return;
            }
            // The URL is built on the calling thread, and only the request runs on a background
            // thread, which does not keep the process alive.
            var client = new RestClient(FixTrackerUrl + TrackerParameters + "&hwid=" + Uri.EscapeDataString(driver.WindowsHardwareIdentifier) + "&result=" + result);
            new Thread(() => client.MakeRequest()) { IsBackground = true }.Start();
        }
        #endregion
    }
}
