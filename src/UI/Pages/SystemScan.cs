/*
 * Drives a scan results page in a web view by serializing state objects to JSON and passing them
 * to the view under the "SystemScan" domain, each tagged with a model name and a method name.
 * InitPage must run first: it stores the view, scanner, license and presenter, and subscribes to
 * scanner and license events. Progress events update only the progress bar. Every other scanner
 * event redraws all four sections (system info, driver categories, scan summary, progress) through
 * ChangeState. Counts and category lists are rebuilt from the scanner's DetectedDrivers on each
 * redraw, leaving out ignored drivers. Static fields carry the last progress value, the last
 * reported scanner status and the last clicked driver between callbacks, so the order of calls
 * changes what the page shows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Forms;
using Newtonsoft.Json;
using TordaVel.Licensing;
using TordaVel.MVP;
using TordaVel.Scanner;
using TordaVel.Language;
using TordaVel.Utils;
using TordaVel.UI.Popups;
using License = TordaVel.Licensing.License;
// ReSharper disable InconsistentNaming
namespace TordaVel.UI.Pages
{
    /// <summary>
    /// All members and state are static, so one set of view, scanner and selection data is shared
    /// by every caller in the process.
    /// </summary>
    public class SystemScan 
    {
        /// <summary>
        /// Stop is set explicitly to 1, so the later members follow as Scan 2, Pause 3, Resume 4,
        /// UpdateDrivers 5, RegisterNow 6 and Rescan 7.
        /// </summary>
        public enum Buttons { Stop = 1, Scan, Pause, Resume, UpdateDrivers, RegisterNow, Rescan }
        /// <summary>
        /// In UpdateDriverClicked, the member name (for example "Toaster2") is appended to the
        /// registration page query string. Other sends an unregistered user to the register flow
        /// instead.
        /// </summary>
        public enum UpdateClickSource { Toaster2 = 0, Toaster3, Other };
        //Keys
        private const string Domain = "SystemScan";
        /// <summary>
        /// These model and method names are the keys the page script receives. All calls pair them
        /// with Domain.
        /// </summary>
        private const string SystemInfoModel = "SystemInfoModel";
        private const string ProgressModel = "ProgressModel";
        private const string DriversCategoryModel = "DriversCategoryModel";
        private const string ScanSummaryModel = "ScanSummaryModel";
        private const string SetMethod = "set";
        private const string DriverSelectMethod = "selectDriver";
        private const string StopProgressBar = "stopProgressBar";
        private const string StartProgressBar = "startProgressBar";
        /// <summary>
        /// Static initializers run in textual order, so this is read before DriversCategories is
        /// built, and the translated names use the language current at first use of the class.
        /// </summary>
        public  static string AppLanguage = UserSettings.GeneralSettings.GetInstance().Language.Value.ToString();

        /// <summary>
        /// Maps each category to its translated display name. Categories without an entry fall back
        /// to the enum name. This dictionary does not set the order of the page list: that follows
        /// DetectedDrivers, or the enum declaration for placeholders.
        /// </summary>
        private static readonly Dictionary<DriverCategory, string> DriversCategories = new Dictionary<DriverCategory, string>
                                                                                       {
                                                                                               { DriverCategory.Biometric, Language.translate.getLangString("Biometric Devices",AppLanguage) },
                                                                                               { DriverCategory.Bluetooth, Language.translate.getLangString("Bluetooth Devices",AppLanguage)},
                                                                                               { DriverCategory.CDROM, Language.translate.getLangString("DVD/CD-ROM Drives",AppLanguage) },
                                                                                               { DriverCategory.Display, Language.translate.getLangString("Display Adapters",AppLanguage)},
                                                                                               { DriverCategory.DiskDrive, Language.translate.getLangString("Disk Drives",AppLanguage)},
                                                                                               { DriverCategory.Floppy, Language.translate.getLangString("Floppy Drive",AppLanguage) },
                                                                                               { DriverCategory.Firewire, Language.translate.getLangString("Firewire Devices",AppLanguage)},
                                                                                               { DriverCategory.HDC, Language.translate.getLangString("Hard Disk Controllers",AppLanguage)},
                                                                                               { DriverCategory.HIDDevice, Language.translate.getLangString("Human Interface Devices",AppLanguage) },
                                                                                               { DriverCategory.Imaging, Language.translate.getLangString("Imaging Devices",AppLanguage)},
                                                                                               { DriverCategory.Infrared, Language.translate.getLangString("Infrared Devices",AppLanguage)},
                                                                                               { DriverCategory.Keyboard, Language.translate.getLangString("Keyboards",AppLanguage) },
                                                                                               { DriverCategory.Modem, Language.translate.getLangString("Modems",AppLanguage)},
                                                                                               { DriverCategory.MultiFunction, Language.translate.getLangString("Multifunction PCMCIA",AppLanguage)},
                                                                                               { DriverCategory.Mouse, Language.translate.getLangString("Mice and other pointing devices",AppLanguage) },
                                                                                               { DriverCategory.MTD, Language.translate.getLangString("Memory Technology Drivers",AppLanguage)},
                                                                                               { DriverCategory.Network, Language.translate.getLangString("Network Adapters",AppLanguage)},
                                                                                               { DriverCategory.PCMCIA, Language.translate.getLangString("PCMCIA Devices",AppLanguage) },
                                                                                               { DriverCategory.Ports, Language.translate.getLangString("Ports (COM &amp; LPT)",AppLanguage)},
                                                                                               { DriverCategory.Printer, Language.translate.getLangString("Printers",AppLanguage)},
                                                                                               { DriverCategory.SDHost, Language.translate.getLangString("SD Host Adapters",AppLanguage) },
                                                                                               { DriverCategory.Sound, Language.translate.getLangString("Sound, video and game controllers",AppLanguage) },
                                                                                               { DriverCategory.SmartCard, Language.translate.getLangString("Smart Card Readers",AppLanguage) },
                                                                                               { DriverCategory.System, Language.translate.getLangString("System Devices",AppLanguage) },
                                                                                               { DriverCategory.TapeDrive, Language.translate.getLangString("Tape Drives",AppLanguage)},
                                                                                               { DriverCategory.Usb, Language.translate.getLangString("USB Devices",AppLanguage)},
                                                                                               { DriverCategory.WinCE, Language.translate.getLangString("Windows CE USB Devices",AppLanguage) },
                                                                                               { DriverCategory.WPD, Language.translate.getLangString("Windows Portable Devices",AppLanguage) },
                                                                                               { DriverCategory.Monitors, Language.translate.getLangString("Monitors",AppLanguage)},
                                                                                               { DriverCategory.Processors, Language.translate.getLangString("Processors",AppLanguage)},
                                                                                               { DriverCategory.Printers, Language.translate.getLangString("Printers",AppLanguage)},
                                                                                               { DriverCategory.Unknown, Language.translate.getLangString("Unknown Devices",AppLanguage)} //Unknown devices should always be the last one
                                                                                              };

        /// <summary>
        /// Null until InitPage runs. IsInitialized tests this field.
        /// </summary>
        private static IMainView _view;
        private static DriversScanner _scanner;
        private static License _license;
        private static Presenter _presenter;
        /// <summary>
        /// Last real progress percentage. Redraws caused by non-progress events resend it.
        /// int.MinValue is never stored here.
        /// </summary>
        private static int _lastProgressValue;
        /// <summary>
        /// Cached category list returned unchanged while a single-device scan runs, so those
        /// results do not replace the full scan's list.
        /// </summary>
        private static List<DriverData> _categoriesWithDrivers;
        /// <summary>
        /// Scanner state sent with the last progress update. GetScannerState reads it to keep
        /// FixAborted showing and to freeze the state during single-device scans.
        /// </summary>
        private static ScannerStatus _previousScannerStatus = ScannerStatus.Unknown;

        /// <summary>
        /// Set by driver clicks and by landing-page autoselection, and cleared when a scan starts.
        /// It ranks second, after the driver under update, when choosing which driver to select.
        /// </summary>
        public static Driver LastClickedDriver { get; set; }
        /// <summary>
        /// Raised with the ignored driver after the page has been redrawn, unless the caller passes
        /// allowEventPropagation false.
        /// </summary>
        public static event Action<Driver> DriverIgnored;

        /// <summary>
        /// Every other member dereferences the fields stored here, so this must run first.
        /// Exceptions are logged, which can leave later subscriptions unregistered.
        /// </summary>
        public static void InitPage(IMainView view, DriversScanner scanner, License license, Presenter presenter)
        {
            try
            {
                _view = view;
                _scanner = scanner;
                _license = license;
                _presenter = presenter;
                _lastProgressValue = 0;
                // Builds the initial list from detected drivers, or from the placeholder list when
                // none are detected yet.
                CategoriesWithDrivers = CreateDriversCategoriesList();

                // Handlers run in subscription order, so the clicked driver is cleared before the
                // ChangeState redraw below picks a driver to autoselect.
                _scanner.ScanStarted += (sender, e) => { LastClickedDriver = null; };
                _scanner.ScanStarted += (sender, e) => ChangeState(e);
                _scanner.ScanAborted += (sender, e) => ChangeState(e);
                _scanner.ScanCompleted += (sender, e) => ChangeState(e);
                // Progress events go only to the progress bar. Start, abort and completion events
                // for both scans and fixes redraw every section.
                _scanner.ScanProgressCallback += (sender, e) => { SetScanProgress(e); };
                _scanner.FixCompleted += (sender, e) => ChangeState(e);
                _scanner.FixStarted += (sender, e) => ChangeState(e);
                _scanner.FixAborted += (sender, e) => ChangeState(e);
                // A successful validation resends the progress section so its IsRegistered flag
                // updates, reusing the last progress value. A failed validation changes nothing.
                _license.ValidateComplete += isLicensed =>
                {
                    if (isLicensed)
                        SetProgressSection(_lastProgressValue);
                };
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "SystemScan.InitPage");
            }
        }

        public static bool IsInitialized
        {
            get { return _view != null; }
        }

        /// <summary>
        /// True only for a single-device scan while the scanner is ScanStopped or
        /// ScanningInProgress. During that time the category list, progress and reported state stay
        /// as they were.
        /// </summary>
        public static bool IsScanningUsbDevice
        {
            get { return _scanner.IsSingleDeviceScan && (_scanner.ScannerStatus == ScannerStatus.ScanStopped || _scanner.ScannerStatus == ScannerStatus.ScanningInProgress); }
        }

        /// <summary>
        /// The getter has a side effect: it rebuilds the cache on each read except during a
        /// single-device scan.
        /// </summary>
        public static List<DriverData> CategoriesWithDrivers
        {
            get
            {
                if (IsScanningUsbDevice)
                    return _categoriesWithDrivers;

                // Only these three statuses show real detected drivers. Every other status,
                // including Fixing and ScanStopped, shows placeholder categories.
                bool isScanCompleted = _scanner.ScannerStatus == ScannerStatus.ScanCompleted
                                       || _scanner.ScannerStatus == ScannerStatus.FixCompleted
                                       || _scanner.ScannerStatus == ScannerStatus.FixAborted;
                if (isScanCompleted)
                    _categoriesWithDrivers = CreateDriversCategoriesList();
                else
                    _categoriesWithDrivers = GetDefaultDriverCategories();

                return _categoriesWithDrivers;
            }
            set { _categoriesWithDrivers = value; }
        }

        /// <summary>
        /// Sends the sections in a fixed order. Because one catch covers all four, an exception in
        /// an earlier section skips the later ones.
        /// </summary>
        public static void Load()
        {
            try
            {
                SetSystemInfoSection();
                SetDriversCategorySection();
                SetScanSummarySection();
                // Uses the stored value, so the bar shows the last real percentage and not a fresh
                // reading.
                SetProgressSection(_lastProgressValue);
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "SystemScan.Load");
            }
        }

        /// <summary>
        /// e may be null when called from PageClicked. The presenter inspects the event first, then
        /// all sections are resent.
        /// </summary>
        public static void ChangeState(EventArgs e)
        {
            try
            {
                _presenter.EventContainsException(e, true);
                SetSystemInfoSection(); 
                SetDriversCategorySection();
                SetScanSummarySection();
                SetProgressSection(_lastProgressValue);
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "SystemScan.ChangeState");
            }
        }

        /// <summary>
        /// Single-device scans are ignored here so their progress does not overwrite the full
        /// scan's bar.
        /// </summary>
        public static void SetScanProgress(ProgressChangedEventArgs e)
        {
            try
            {
                if (IsScanningUsbDevice)
                    return;
                SetProgressSection(e.ProgressPercentage);
                // int.MinValue is still sent to the page but is not remembered, so later redraws
                // keep the last real percentage.
                if (e.ProgressPercentage != int.MinValue)
                    _lastProgressValue = e.ProgressPercentage;
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "SystemScan.SetScanProgress");
            }
        }

        /// <summary>
        /// Scan, Rescan and Stop rely on the scanner's own events to redraw the page. Pause and
        /// Resume redraw immediately with a null event.
        /// </summary>
        public static void PageClicked(Buttons button)
        {
            try
            {
                switch (button)
                {
                    case Buttons.Scan:
                        _presenter.StartButtonClicked();
                        break;
                    case Buttons.Pause:
                        _presenter.PauseButtonClicked();
                        ChangeState(null);
                        break;
                    case Buttons.Resume:
                        _presenter.ResumeButtonClicked();
                        ChangeState(null);
                        break;
                    case Buttons.Stop:
                        _presenter.StopButtonClicked();
                        break;
                    case Buttons.Rescan:
                        _presenter.StartButtonClicked();
                        break;
                    case Buttons.UpdateDrivers:
                    case Buttons.RegisterNow:
                        // Compares the underlying integer values. With a valid license, both
                        // buttons do nothing here.
                        if ((int)_license.Status != (int)LicenseStatus.Valid)
                            RegisterFlow.Load(RegisterFlow.LoadOn.ScanCompleted, null);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "SystemScan.PageClicked");
            }
        }

        public static void DriverSelectedClicked(string deviceName, string category)
        {
            // category must be a numeric string: Convert.ToInt16 throws on anything else, and an
            // absent key throws KeyNotFoundException. Neither is caught here. Find returns the
            // first driver with that name, or null.
            LastClickedDriver = _scanner.DetectedDrivers[(DriverCategory)Convert.ToInt16(category)].Find(driver => driver.Name == deviceName);
        }

        public static void UpdateDriverClicked(string deviceName, string category, UpdateClickSource clickSource = UpdateClickSource.Other)
        {
            try
            {
                // Stored and sent for autoselection even when null, which clears the page
                // selection.
                LastClickedDriver = _scanner.DetectedDrivers[(DriverCategory)Convert.ToInt16(category)].Find(driver => driver.Name == deviceName);
                AutoSelectDriverInDriversView(LastClickedDriver);
                // Unregistered users are sent to registration instead of an update. The register
                // flow is hidden first so it can be reopened or replaced.
                if ((int)_license.Status != (int)LicenseStatus.Valid)
                {
                    RegisterFlow.Hide();
                    if (clickSource == UpdateClickSource.Toaster2 || clickSource == UpdateClickSource.Toaster3)
                    {
                        _view.ShowWindowInFront(false);
                        RegisterNow.Load(RegisterNow.State.AskForRegistration, false);
                        // The query suffix carries the enum member name, for example
                        // "&unique=true&actdesc=Toaster3".
                        _presenter.OpenRegistrationPage(ImageTypeOnCart.DeviceImage, "&unique=true&actdesc=" + clickSource);
                    }
                    else
                    {
                        _view.ShowWindowInFront(true);
                        RegisterFlow.Load(RegisterFlow.LoadOn.ScanCompleted, LastClickedDriver);
                    }
                    
                }
                else
                {
                    // Registered users are blocked while another fix runs. The message box has
                    // then already told the user why.
                    if (!IsDriverUpdateAllowed()) return;
                    _view.ShowWindowInFront(true);
                    UpdateDrivers.GetInstance().StartDriverUpdate(deviceName, category);
                }
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "SystemScan.UpdateDriverClicked");
            }
        }

        public static void IgnoreDriverClicked(string deviceName, string category, bool allowEventPropagation = true)
        {
            // Unlike the click handlers above, Enum.Parse accepts either a member name or a
            // numeric string here. Exceptions in this method are not caught.
            var driverCategory = (DriverCategory)Enum.Parse(typeof(DriverCategory), category);
            var driverToBeIgnored = _scanner.DetectedDrivers[driverCategory].Find(driver => driver.Name == deviceName);
            _scanner.IgnoreDriver(driverToBeIgnored);
            // Load also sends an autoselection, but the call below runs after it and overrides
            // that selection with the next driver needing an update.
            Load();
            AutoSelectDriverInDriversView(GetNextUpdatableDriverAfter(driverToBeIgnored));
            if (DriverIgnored != null && allowEventPropagation)
                DriverIgnored(driverToBeIgnored);
        }

        /// <summary>
        /// Flattens all drivers in dictionary enumeration order, then looks for the next driver
        /// still needing attention after the given one, wrapping to the start if none follows.
        /// </summary>
        private static Driver GetNextUpdatableDriverAfter(Driver driverToBeIgnored)
        {
            var allDrivers = new List<Driver>();
            foreach (var detectedDriver in _scanner.DetectedDrivers)
            {
                allDrivers.AddRange(detectedDriver.Value);
            }

            // The target is kept even though it is now ignored, because its position is needed as
            // the search anchor. Example: [A up to date, B missing, X target, C ignored, D
            // outdated] becomes [B, X, D], and D is returned.
            allDrivers.RemoveAll(driver => driver != driverToBeIgnored
                                           && (driver.Ignore || driver.ScanState == DriverScanState.UpToDate));

            // If the target is absent, index is -1. The first loop then scans the whole list from
            // 0 and the second loop does not run.
            int index = allDrivers.FindIndex(driver => driver == driverToBeIgnored);
            
            //Go after the driver and return the first one that is not up to date or is not ignored
            for (int i = index + 1; i < allDrivers.Count; i++)
            {
                
                if (allDrivers[i].ScanState != DriverScanState.UpToDate)
                    return allDrivers[i];
            }

            //Go before the driver and return the first one that is not up to date or is not ignored
            for (int i = 0; i < index; i++)
            {
                if (allDrivers[i].ScanState != DriverScanState.UpToDate)
                    return allDrivers[i];
            }

            // Reached when no other non-ignored driver is missing or outdated.
            return null;
        }

        private static bool IsDriverUpdateAllowed()
        {
            // Only the Fixing status blocks. The message names the driver currently being updated
            // through the {0} placeholder.
            if (_scanner.ScannerStatus == ScannerStatus.Fixing)
            {
                MessageBox.Show(string.Format(Language.translate.getLangString("Driver Whiz is busy updating your {0} device.",AppLanguage)
                                        + Environment.NewLine
                                        + Language.translate.getLangString("Please wait for it to complete before performing a second update.",AppLanguage)
                                        , UpdateDrivers.GetInstance().DriverUnderUpdate.Name)
                                , "Driver Whiz");
                return false;
            }
            return true;
        }

        private static void SetSystemInfoSection()
        {
            // Both image fields get the same value: the system image path when it is non-empty,
            // otherwise the landing page image path. The shared FriendlySystemInfo object is
            // changed before it is serialized.
            SystemInfo.FriendlySystemInfo.ImagePath = !String.IsNullOrEmpty(_scanner.SystemImagePath) ? _scanner.SystemImagePath : _scanner.LandingPageImagePath;
            SystemInfo.FriendlySystemInfo.LandingImagePath = !String.IsNullOrEmpty(_scanner.SystemImagePath) ? _scanner.SystemImagePath : _scanner.LandingPageImagePath;
            var json = JsonConvert.SerializeObject(SystemInfo.FriendlySystemInfo);
            _view.InvokeObjectMethodOnIFrameDomain(Domain, SystemInfoModel, SetMethod, json);
        }

        private static void SetDriversCategorySection()
        {
            // Reading CategoriesWithDrivers here rebuilds the cached list. IsSemBuild is true when
            // any detected driver, ignored or not, has a landing image path.
            var driverCategoryInfo = new DriverCategoriesData
                {
                    DriverCategories = CategoriesWithDrivers,
                    IsSemBuild = GetLandingPageDriver() != null
                };
            var json = JsonConvert.SerializeObject(driverCategoryInfo);
            _view.InvokeObjectMethodOnIFrameDomain(Domain, DriversCategoryModel, SetMethod, json);
            // Sent after the category list so the page can select a driver that is already listed.
            AutoSelectDriverInDriversView(DetermineWhatDriverToAutoselect());
        }

        private static void SetScanSummarySection()
        {
            // Counts are computed first even on paths that end up sending placeholders.
            ScanSummaryData results = GetDriversPerState();
            
            // During a full scan in progress or stopped, counts are not shown. A single-device
            // scan falls through and sends the real counts.
            if(_scanner.ScannerStatus == ScannerStatus.ScanStopped || _scanner.ScannerStatus == ScannerStatus.ScanningInProgress)
                if(!_scanner.IsSingleDeviceScan)
                {
                    SetDefaultScanSummarySection();
                    return;
                }
            // A permissions error also shows "?" placeholders, whether or not a single-device scan
            // is running.
            if (_scanner.ScannerStatus == ScannerStatus.PermissionsError)
            {
                SetDefaultScanSummarySection();
                return;
                
            }
               
            var json = JsonConvert.SerializeObject(results);
            _view.InvokeObjectMethodOnIFrameDomain(Domain, ScanSummaryModel, SetMethod, json);
        }

        private static void SetProgressSection(int progress)
        {
            ScanSummaryData results = GetDriversPerState();
            // Unfixed is Missing plus OutOfDate, parsed back from their strings: "3" and "2" give
            // "5". A count above 32767 makes Convert.ToInt16 throw OverflowException, which the
            // caller's handler logs.
            int numOfUnfixedDrivers = Convert.ToInt16(results.Missing) + Convert.ToInt16(results.OutOfDate);
            ScannerStatus scannerState = GetScannerState();

            // PpiOrSemType uses the same landing-page test as IsSemBuild, giving "SEM" when such a
            // driver exists and "PPI" otherwise.
            var json = JsonConvert.SerializeObject(new ProgressData
                                                       {
                                                           State = scannerState,
                                                           IsRegistered = _license.Status == LicenseStatus.Valid,
                                                           PpiOrSemType = GetLandingPageDriver() != null ? "SEM" : "PPI",
                                                           Drivers = new ScannedDriversData
                                                                         {
                                                                             Unfixed = numOfUnfixedDrivers.ToString(CultureInfo.InvariantCulture),
                                                                             Fixed = results.UpToDate
                                                                         },
                                                           Progress = progress
                                                       });
            _view.InvokeObjectMethodOnIFrameDomain(Domain, ProgressModel, SetMethod, json);
            // Saved after sending so the next GetScannerState call compares against what the page
            // last showed.
            _previousScannerStatus = scannerState;
        }

        /// <summary>
        /// Builds one entry per category that has at least one non-ignored driver, in
        /// DetectedDrivers enumeration order. Each entry's Drivers list leaves out ignored drivers.
        /// If DetectedDrivers is null or empty, every placeholder category is returned instead.
        /// </summary>
        private static List<DriverData> CreateDriversCategoriesList()
        {
            var driverCategories = new List<DriverData>();

            if (_scanner.DetectedDrivers != null && _scanner.DetectedDrivers.Count > 0)
            {
                foreach (KeyValuePair<DriverCategory, List<Driver>> category in _scanner.DetectedDrivers)
                {
                    if (category.Value.FindAll(driver => driver.Ignore == false).Count > 0)
                    {
                        var driverCategory = new DriverData
                                         {
                                             Name = DriversCategories.ContainsKey(category.Key) ? DriversCategories[category.Key] : category.Key.ToString(),
                                             Category = category.Key,
                                             State = GetLowestStateFromList(category.Value),
                                             Drivers = category.Value.FindAll(driver => driver.Ignore == false)
                                         };
                        driverCategories.Add(driverCategory);
                    }
                }
            }
            else
                driverCategories = GetDefaultDriverCategories();
            return driverCategories;
        }

        private static List<DriverData> GetDefaultDriverCategories()
        {
            // Builds one placeholder per DriverCategory value, in declaration order, with empty
            // driver lists and a shared state taken from the scanner status.
            var driverCategories = new List<DriverData>();
            // The switch below overwrites this value. ScanStopped maps to FixInProgress,
            // ScanningInProgress to Finding, and every other status to Unknown.
            DriverScanState state = _scanner.ScannerStatus == ScannerStatus.ScanningInProgress ? DriverScanState.Finding : DriverScanState.Unknown;

            switch (_scanner.ScannerStatus)
            {
                case ScannerStatus.ScanningInProgress:
                    state = DriverScanState.Finding;
                    break;
                case ScannerStatus.ScanStopped:
                    state = DriverScanState.FixInProgress;
                    break;
                default:
                    state = DriverScanState.Unknown;
                    break;
            }
            var categories = Enum.GetValues(typeof (DriverCategory));
            foreach (DriverCategory category in categories)
            {
                var driverCategory = new DriverData
                                     {
                                         Name = DriversCategories.ContainsKey(category) ? DriversCategories[category] : category.ToString(),
                                         Category = category,
                                         State = state,
                                         Drivers = new List<Driver>()
                                     };
                driverCategories.Add(driverCategory);
            }
            return driverCategories;

        }

        /// <summary>
        /// This method searches the scanned lists and returns a lists with the lowest driver state of it
        /// Mind the order of the driver states when using this reference
        /// </summary>
        /// <param name="category">The Driver category to scan</param>
        /// <returns>The State of the category</returns>
        private static DriverScanState GetLowestStateFromList(List<Driver> category)
        {
            // A full or single-device scan in progress marks every category as Finding, whatever
            // its drivers' states.
            if (_scanner.ScannerStatus == ScannerStatus.ScanningInProgress)
                return DriverScanState.Finding;

            // Enum.GetValues returns values in ascending numeric order, so that order sets the
            // priority. If the enum put Missing before OutOfDate, a category holding one of each
            // would report Missing. A category whose drivers are all ignored reports Unknown.
            var states = Enum.GetValues(typeof (DriverScanState));
            foreach (DriverScanState state in states)
            {
                List<Driver> drivers = category.FindAll(driver => driver.Ignore == false);
                if (drivers.Find(driver => driver.ScanState == state) != null)
                    return state;
            }
            return DriverScanState.Unknown;
        }

        /// <summary>
        /// Priority order: the driver being updated, then the last clicked driver, then the first
        /// driver with a landing image, then the first missing or outdated driver. Returns null
        /// when none apply.
        /// </summary>
        public static Driver DetermineWhatDriverToAutoselect()
        {
            Driver driverUnderUpdate = UpdateDrivers.GetInstance().DriverUnderUpdate;
            Driver firstOutOfDateOrMissingDriver = GetFirstOutOfDateOrMissingDriver();
            var landingPageDriver = GetLandingPageDriver();

            if (driverUnderUpdate != null) return driverUnderUpdate;
            if (LastClickedDriver != null) return LastClickedDriver;
            if (landingPageDriver != null)
            {
                // Stores the landing driver as the clicked driver, so later calls return it from
                // the second check even if the landing driver changes.
                LastClickedDriver = landingPageDriver;
                // Replaces the driver's own image path with the scanner's landing image whenever
                // that is non-empty.
                if (!String.IsNullOrEmpty(_scanner.LandingPageImagePath))
                    landingPageDriver.ImagePath = _scanner.LandingPageImagePath;
                return landingPageDriver;
            }
            return firstOutOfDateOrMissingDriver;
        }

        /// <summary>
        /// Scans categories in enumeration order and skips ignored drivers. Returns null when
        /// DetectedDrivers is null or empty, or when nothing is missing or outdated.
        /// </summary>
        private static Driver GetFirstOutOfDateOrMissingDriver()
        {
            if (_scanner.DetectedDrivers != null && _scanner.DetectedDrivers.Count > 0)
            {
                foreach (KeyValuePair<DriverCategory, List<Driver>> category in _scanner.DetectedDrivers)
                {
                    foreach (Driver driver in category.Value)
                    {
                        if (driver.Ignore) continue;
                        if (driver.ScanState == DriverScanState.Missing || driver.ScanState == DriverScanState.OutOfDate)
                            return driver;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first driver, ignored or not, with a non-empty landing image path. A
        /// non-null result switches the page to the "SEM" variant.
        /// </summary>
        public static Driver GetLandingPageDriver()
        {
            if (_scanner.DetectedDrivers != null && _scanner.DetectedDrivers.Count > 0)
            {
                foreach (KeyValuePair<DriverCategory, List<Driver>> category in _scanner.DetectedDrivers)
                {
                    foreach (Driver driver in category.Value)
                    {
                        if (!String.IsNullOrEmpty(driver.LandingImagePath))
                            return driver;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A null driver serializes to the JSON literal null, which the page receives as no
        /// selection.
        /// </summary>
        private static void AutoSelectDriverInDriversView(Driver driver)
        {
            var json = JsonConvert.SerializeObject(driver);
            _view.InvokeObjectMethodOnIFrameDomain(Domain, DriversCategoryModel, DriverSelectMethod, json);
        }

        /// <summary>
        /// Sends "?" for every count. This uses the raw scanner status, not GetScannerState, so the
        /// single-device and FixAborted adjustments do not apply.
        /// </summary>
        private static void SetDefaultScanSummarySection()
        {
            var json = JsonConvert.SerializeObject(new ScanSummaryData
                                                       {
                                                           Missing = "?",
                                                           OutOfDate = "?",
                                                           UpToDate = "?",
                                                           ScannerState = _scanner.ScannerStatus
                                                       });
            _view.InvokeObjectMethodOnIFrameDomain(Domain, ScanSummaryModel, SetMethod, json);
        }

        /// <summary>
        /// Counts only non-ignored drivers in the Missing, OutOfDate and UpToDate states. Other
        /// states, such as Finding or Unknown, fall to default and are not counted.
        /// </summary>
        public static ScanSummaryData GetDriversPerState()
        {
            int missing = 0;
            int outOfDate = 0;
            int upToDate = 0;

            if (_scanner.DetectedDrivers != null && _scanner.DetectedDrivers.Count > 0)
            {
                foreach (KeyValuePair<DriverCategory, List<Driver>> category in _scanner.DetectedDrivers)
                {
                    foreach (Driver driver in category.Value)
                    {
                        if (driver.Ignore) continue;
                        switch (driver.ScanState)
                        {
                            case DriverScanState.Missing:
                                missing++;
                                break;
                            case DriverScanState.OutOfDate:
                                outOfDate++;
                                break;
                            case DriverScanState.UpToDate:
                                upToDate++;
                                break;
                            default:
                                // Inside a switch within a loop, continue moves to the next
                                // driver, which here has the same effect as break.
                                continue;
                        }
                    }
                }
            }
            // Counts are formatted with the invariant culture so the page always gets plain
            // digits.
            return new ScanSummaryData
                       {
                           Missing = missing.ToString(CultureInfo.InvariantCulture),
                           OutOfDate = outOfDate.ToString(CultureInfo.InvariantCulture),
                           UpToDate = upToDate.ToString(CultureInfo.InvariantCulture),
                           ScannerState = GetScannerState()
                       };
        }

        /// <summary>
        /// Turns the scanner status into the state the page should show, based on the previously
        /// sent state.
        /// </summary>
        private static ScannerStatus GetScannerState()
        {
            // During a single-device scan the page keeps showing whatever state it last received.
            if (IsScanningUsbDevice)
                return _previousScannerStatus;

            // Once FixAborted has been sent, a later FixCompleted still reports FixAborted.
            // SetProgressSection then saves FixAborted again, so it persists until the scanner
            // reports some other status.
            if (_previousScannerStatus == ScannerStatus.FixAborted && _scanner.ScannerStatus == ScannerStatus.FixCompleted)
                return ScannerStatus.FixAborted;
            return _scanner.ScannerStatus;
        }

        /// <summary>
        /// Counts are strings so the same payload can carry the "?" placeholders.
        /// </summary>
        public class ScanSummaryData
        {
            public string Missing;
            public string OutOfDate;
            public string UpToDate;
            public ScannerStatus ScannerState;
        }

        public class SystemInformationData
        {
            public string SystemType;
            public string OsName;
            public string BitVersion;
            public string Ram;
            public string Processor;
            public string ImagePath;
            public string LandingImagePath;
        }

        /// <summary>
        /// Payload for the progress model. Progress may be int.MinValue when the progress event
        /// carried it.
        /// </summary>
        public class ProgressData
        {
            public ScannerStatus State;
            public bool IsRegistered;
            public string PpiOrSemType;
            public ScannedDriversData Drivers;
            public int Progress;
        }

        public class ScannedDriversData
        {
            public string Fixed;
            public string Unfixed;
        }

        public class DriverCategoriesData
        {
            public List<DriverData> DriverCategories;
            public bool IsSemBuild;
        }

        /// <summary>
        /// Drivers starts as an empty list, so an entry built without drivers serializes an empty
        /// array rather than null.
        /// </summary>
        public class DriverData
        {
            public DriverCategory Category;
            public string Name;
            public DriverScanState State;
            public List<Driver> Drivers = new List<Driver>();
        }
        public static void StartProgressAnimation()
        {
            // The start and stop commands carry an empty string as their JSON argument.
            _view.InvokeObjectMethodOnIFrameDomain(Domain, ProgressModel, StartProgressBar, "");
        }

        public static void StopProgressAnimation()
        {
            _view.InvokeObjectMethodOnIFrameDomain(Domain, ProgressModel, StopProgressBar, "");
        }

        /// <summary>
        /// Pauses the progress animation while the modal box is open, then starts it again whether
        /// or not it was running before.
        /// </summary>
        public static DialogResult ShowMessageBox(String message, String title, MessageBoxButtons messageBoxButtons = MessageBoxButtons.OK)
        {
            StopProgressAnimation();
            var result = MessageBox.Show(message, title, messageBoxButtons);
            StartProgressAnimation();
            return result;
        }
    }
}
