/*
 * Decides when driver pop-ups appear after a scan and keeps at most one of them visible. Init
 * hooks up the scanner and ignore events. A finished scan shows a single-driver pop-up for a newly
 * detected USB device, or a list pop-up after a daily scan, skipping drivers that are ignored, up
 * to date or dismissed. Each pop-up reports itself through OnToasterShow, which closes the
 * previous one, and OnToasterHide clears the slot. Fix and ignore events then remove the affected
 * driver from the list pop-up or close the pop-up. Init and SetNotifyIcon must run before a scan
 * completes or a balloon is shown.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TordaVel.Language;
using TordaVel.MVP;
using TordaVel.Scanner;
using TordaVel.Toasters;
using TordaVel.UI.Pages;
using TordaVel.Utils;
using TordaVel.UserSettings;
namespace TordaVel.UI.Toasters
{
    class ToastersManager : IToasters
    {
        /// <summary>
        /// Set by the caller before a scan and cleared after each completed scan handled below, so
        /// it applies to one scan only.
        /// </summary>
        public bool IsDailySecretScan { get; set; }

        private static ToastersManager _this;
        private NotifyIcon _notifyIcon;
        private DriversScanner _scanner;
        private IMainView _view;
        /// <summary>
        /// The one pop-up currently on screen, or null; only OnToasterShow sets it and only
        /// OnToasterHide clears it.
        /// </summary>
        private BaseToaster _currentVisibleToaster;
        /// <summary>
        /// Read once when the type is first used, so balloons use the language that was set at that
        /// moment.
        /// </summary>
        public static string AppLanguage = GeneralSettings.GetInstance().Language.Value.ToString();
        private ToastersManager()
        {

        }

        public static ToastersManager GetInstance()
        {
            if (_this == null)
            {
                _this = new ToastersManager();
            }
            
            return _this;
        }

        public void Init(DriversScanner scanner, IMainView view)
        {
            _scanner = scanner;
            _view = view;
            _scanner.ScanCompleted += OnScanCompleteEventHandler;
            _scanner.FixCompleted += OnFixCompleteEventHandler;
            // Handlers are added on every call, so calling Init twice makes each event run them
            // twice.
            SystemScan.DriverIgnored += OnDriverIgnored;
        }

        private void OnDriverIgnored(Driver driverIgnored)
        {
            HideDriverInToaster(driverIgnored);
        }

        private void OnFixCompleteEventHandler(object sender, EventArgs e)
        {
            // Takes the driver most recently clicked on the scan page; if that is null,
            // HideDriverInToaster closes the whole pop-up instead of removing one row.
            Driver lastClickedDriver = SystemScan.LastClickedDriver;
            HideDriverInToaster(lastClickedDriver);
        }

        public void OnScanCompleteEventHandler(object sender, EventArgs e)
        {
            try
            {
                // Only a single-device scan or a scan flagged as the daily one produces a pop-up;
                // any other scan returns here.
                if (!_scanner.IsSingleDeviceScan && !IsDailySecretScan)
                {
                    return;
                }
                
                var drivers = new List<Driver>();
                foreach (List<Driver> driversValues in _scanner.DetectedDrivers.Values)
                {
                    drivers.AddRange(driversValues);
                }
                // For example, five detected drivers with one ignored and two up to date leave two
                // candidates.
                drivers.RemoveAll(driver => driver.Ignore || driver.ScanState == DriverScanState.UpToDate);
                
                if (_scanner.IsSingleDeviceScan)
                {
                    // For a single-device scan, only drivers flagged as detected USB devices
                    // remain, and the first of them is offered.
                    drivers.RemoveAll(driver=>!driver.IsDetectedUSBDevice);
                }
                
                if (drivers.Count == 0)
                {
                    IsDailySecretScan = false;
                    return;
                }

                // A single-device scan takes precedence when the daily flag is also set.
                if (_scanner.IsSingleDeviceScan)
                {
                    Driver driver = drivers[0];
                    ShowInstallAvailable(driver, (drv) =>
                    {
                        _view.NavigateToTab(Tabs.SystemScan, null);
                        SystemScan.UpdateDriverClicked(drv.Name, ((int)drv.Category).ToString(), SystemScan.UpdateClickSource.Toaster2);
                    });
                }
                else
                {
                    ShowUpdatesAvailable(drivers, (drv) =>
                    {
                        _view.NavigateToTab(Tabs.SystemScan, null);
                        SystemScan.UpdateDriverClicked(drv.Name, ((int)drv.Category).ToString(), SystemScan.UpdateClickSource.Toaster3);
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "ToasterManager.OnScanCompleteEventHandler");
            }
            // Reset after every completion; the early return above for no driver resets it too.
            IsDailySecretScan = false;
        }

        public void SetNotifyIcon(NotifyIcon notify)
        {
            _notifyIcon = notify;
        }

        public void ShowBalloon(string deviceUniqueId)
        {
            var detectedText = Language.translate.getLangString("Driver Whiz has detected that an ", AppLanguage);
            var unknownText = Language.translate.getLangString("Unknown", AppLanguage);
            var connectedText = Language.translate.getLangString(" USB device has been connected to your computer and is currently searching for the latest driver.", AppLanguage);
            // 5000 is the requested timeout in milliseconds; the message joins three translated
            // pieces, with "Unknown" where a device name would go.
            _notifyIcon.ShowBalloonTip(5000, "DriverWhiz", detectedText + unknownText + connectedText, ToolTipIcon.Info);
        }

        public void ShowInstallAvailable(Driver driver, Action<Driver> installClickedAction)
        {
            try
            {
                // The tray icon is toggled before the dismissed check, so this happens even when
                // no pop-up follows.
                _notifyIcon.Visible = false;
                _notifyIcon.Visible = true;
                if (Dismissed.Instance.IsDismissed(driver))
                {
                    return;
                }
                // The constructor calls OnToasterShow immediately, so any earlier pop-up is closed
                // as soon as this one is created.
                var installAvailable = new InstallAvailable(driver, OnToasterShow, OnToasterHide);
                installAvailable.DismissClicked += (drv) =>
                {
                    Dismissed.Instance.Dismiss(drv);
                    SystemScan.IgnoreDriverClicked(drv.Name, drv.Category.ToString(),false);
                };
                installAvailable.InstallNowClicked += installClickedAction;
            }
            catch (Exception e)
            {
                Logger.Report_Error(e, "ToastersManager.ShowInstallAvailable");
            }
        }


        public void ShowUpdatesAvailable(List<Driver> drivers, Action<Driver> updateClicked)
        {
            try
            {
                // Only drivers that were not dismissed before are offered; this filtered list
                // becomes the pop-up's own list and shrinks as drivers are dismissed or hidden.
                List<Driver> availableDrivers = drivers.FindAll(drv => !Dismissed.Instance.IsDismissed(drv));
                if (availableDrivers.Count == 0)
                {
                    return;
                }
                var updateAvailable = new UpdatesAvailable(availableDrivers, OnToasterShow, OnToasterHide);
                updateAvailable.DismissClicked += (drv) =>
                {
                    Dismissed.Instance.Dismiss(drv);
                    SystemScan.IgnoreDriverClicked(drv.Name, ((int)drv.Category).ToString(),false);
                };
                updateAvailable.InstallNowClicked += updateClicked;
            }
            catch (Exception e)
            {
                Logger.Report_Error(e, "ToastersManager.ShowUpdatesAvailable");
            }
        }

        private void OnToasterShow(BaseToaster toaster)
        {
            //Close any showning toaster
            if (_currentVisibleToaster!=null)
            {
                // Hide does not call the onHide callback, so the slot is cleared here before the
                // new pop-up takes it.
                _currentVisibleToaster.Hide();
                OnToasterHide();
            }
            _currentVisibleToaster = toaster;
        }

        private void OnToasterHide()
        {
            _currentVisibleToaster = null;
        }

        private void HideDriverInToaster(Driver driverToHide)
        {
            if (_currentVisibleToaster == null)
            {
                return;
            }
            var updatesAvailableToaster = _currentVisibleToaster as UpdatesAvailable;
            // Only a list pop-up can drop a single row, and only for a driver that is fixed or
            // ignored; a list pop-up whose driver is still pending is left unchanged.
            if (updatesAvailableToaster != null && driverToHide != null)
            {
                if (driverToHide.FixState == DriverFixState.Completed || driverToHide.Ignore)
                {
                    updatesAvailableToaster.HideDriver(driverToHide);
                }
            }else
            {
                // Reached for a single-driver pop-up or a null driver, in which case the whole
                // pop-up is closed.
                _currentVisibleToaster.Hide();
                OnToasterHide();
            }
        }
    }
}
