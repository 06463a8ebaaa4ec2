/*
 * Shows the registration light box after a scan finishes or when the user quits, and handles the
 * buttons clicked on it. InitPage stores the view, scanner, presenter and license and subscribes
 * to ScanCompleted. Each completed scan that the presenter finds free of exceptions, on a license
 * that is not NotActivated, then calls Load. Load builds a view model from the scan summary and
 * the chosen driver and pushes it to the page as JSON. PageClicked later reads that stored model
 * to pick the registration image type, so it relies on Load having run.
 */
using System;

using TordaVel.Trackers;
using TordaVel.Utils;
using static TordaVel.Utils.SystemInfo;
using TordaVel.Scanner;
using TordaVel.MVP;
using TordaVel.UI.Pages;
using TordaVel.Licensing;

using Newtonsoft.Json;

namespace TordaVel.UI.Popups
{
    public class RegisterFlow
    {
        private const string Domain = "Popups";
        private const string RegistrationFlowModel = "RegistrationFlowModel";
        private const string SetMethod = "set";
        private const string HideMethod = "hide";

        private static IMainView _view = null;
        private static DriversScanner _scanner = null;
        private static IPresenter _presenter = null;
        private static ILicense _license = null;
        private static RegisterFlowViewDataModel _viewDataModel = null;
        /// <summary>
        /// Cleared after the first ScanCompleted event that carries no exception, whether or not
        /// the light box was shown. An event that carries an exception returns early and leaves the
        /// flag set.
        /// </summary>
        private static Boolean _isFirstScanCompleteAfterLaunch = true;

        public static void InitPage(IMainView view, DriversScanner scanner, Presenter presenter, ILicense license)
        {
            _view = view;
            _scanner = scanner;
            _presenter = presenter;
			_license = license;

            _scanner.ScanCompleted += new EventHandler<EventArgs>(OnScanCompleteEventHandler);
        }

        private static void OnScanCompleteEventHandler(object sender, EventArgs e)
        {
            if (_presenter.EventContainsException(e))
            {
                return;
            }

            if (_license.Status != LicenseStatus.NotActivated)
            {
                Load(LoadOn.ScanCompleted, DetermineWhatDriverToShowInLightBox());
            }

            _isFirstScanCompleteAfterLaunch = false;
        }

        /// <summary>
        /// Returns null only on the first completed scan after launch when there is no landing-page
        /// driver, which makes Load show the system type and system image. Otherwise the
        /// auto-selected driver is used.
        /// </summary>
        private static Driver DetermineWhatDriverToShowInLightBox()
        {
            if (_isFirstScanCompleteAfterLaunch && SystemScan.GetLandingPageDriver() == null)
            {
                return null;
            }

            return SystemScan.DetermineWhatDriverToAutoselect();
        }

        public static void Load(LoadOn typeOfload, Driver driver = null)
        {
            // A running scan is paused before the quit prompt is shown. The Cancel button resumes
            // it.
            if (typeOfload == LoadOn.ApplicationQuit && _scanner.ScannerStatus == ScannerStatus.ScanningInProgress)
            {
                _scanner.PauseScan();
            }

            SystemScan.ScanSummaryData scanSummary = Overview.GetScanSummary();

            // The model is kept in a static field because PageClicked later compares its
            // DisplayName. With no driver, the name is the friendly system type, and the image is
            // the scanner's system image, or its landing-page image when that path is null or
            // empty. With a driver, its landing image is preferred over its regular image.
            _viewDataModel = new RegisterFlowViewDataModel()
            {
                ScanSummary = scanSummary,
                IsOnQuit = (typeOfload == LoadOn.ApplicationQuit),
                State = GetCurrentState(typeOfload, scanSummary),

                DisplayName = driver == null ? FriendlySystemInfo.SystemType : driver.Name,
                ImagePath =
                    driver == null ?
                        (!String.IsNullOrEmpty(_scanner.SystemImagePath) ? _scanner.SystemImagePath : _scanner.LandingPageImagePath) :
                        (!String.IsNullOrEmpty(driver.LandingImagePath) ? driver.LandingImagePath : driver.ImagePath)
            };

            _view.InvokeObjectMethodOnDomain(Domain, RegistrationFlowModel, SetMethod, JsonConvert.SerializeObject(_viewDataModel));
        }

        public static void Hide()
        {
            _view.InvokeObjectMethodOnDomain(Domain, RegistrationFlowModel, HideMethod, null);
        }

        /// <summary>
        /// Every branch runs inside one try block, so an exception from the scanner or presenter,
        /// or from reading a stored model that Load never set, is logged and not propagated.
        /// </summary>
        public static void PageClicked(Buttons button)
        {
            try
            {
                switch (button)
                {
                    case Buttons.CompleteScan:
                    {
                        if (_scanner.ScannerStatus == ScannerStatus.ScanPaused)
                        {
                            _scanner.ResumeScan();
                        }
                        else
                        {
                            _scanner.StartScan();
                        }

                        break;
                    }
                   
                    case Buttons.Cancel:
                    {
                        if (_scanner.ScannerStatus == ScannerStatus.ScanPaused)
                        {
                            _scanner.ResumeScan();
                        }

                        break;
                    }
                    
                    case Buttons.QuitApp:
                    {
                        // StopScan runs before the status check, so the branch taken depends on
                        // the status StopScan leaves behind.
                        _scanner.StopScan();

                        if (_scanner.ScannerStatus == ScannerStatus.ScanCompleted)
                        {
                            Logger.Report_Custom("Quit Application - Scan Complete", Links.QuitTracker);
                        }
                        else
                        {
                            Logger.Report_Custom("Quit Application - Scan Incomplete", Links.ScanCompletedTracker);
                        }

                        _presenter.QuitAppClicked();
                        break;
                    }

                    case Buttons.UpdateDrivers:
                    case Buttons.Register:
                    {
                        Logger.Report_Custom("Fix button clicked", Links.RepairTracker);

                        // Both flags compare names with the stored DisplayName, so they reflect
                        // what the last Load showed. For example, if Load showed no driver,
                        // DisplayName is the system type and isSystemImage is true; unless the
                        // landing-page driver has that same name, the SystemImage type is opened.
                        bool isSystemImage = (_viewDataModel.DisplayName == FriendlySystemInfo.SystemType);
                        bool isLandingPage = SystemScan.GetLandingPageDriver() != null && SystemScan.GetLandingPageDriver().Name == _viewDataModel.DisplayName;

                        if (isLandingPage && isSystemImage)
                        {
                            _presenter.OpenRegistrationPage(ImageTypeOnCart.LandingPageSystemImage);
                        }
                        else if (isLandingPage)
                        {
                            _presenter.OpenRegistrationPage(ImageTypeOnCart.LandingPageDeviceImage);
                        }
                        else if (isSystemImage)
                        {
                            _presenter.OpenRegistrationPage(ImageTypeOnCart.SystemImage);
                        }
                        else
                        {
                            _presenter.OpenRegistrationPage(ImageTypeOnCart.DeviceImage);
                        }

                        // This request is not forced, so RegisterNow.Load skips it while
                        // ShowActivateLightbox is true.
                        RegisterNow.Load(RegisterNow.State.AskForRegistration);

                        break;
                    }

                    case Buttons.EnterLicenseKey:
                    {
						// Forcing bypasses the ShowActivateLightbox check in RegisterNow.Load, so
						// this button shows the prompt regardless of that setting.
						bool forced = true;
                        RegisterNow.Load(RegisterNow.State.AskForRegistration, forced);

                        break;
                    }
					
					case Buttons.MicrosoftArea://for M$ partner link
					{
						TordaVel.MVP.Presenter.OpenUrlInBrowser(Links.MicrosoftLink);
						break;
					}
                }
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "RegisterFlow.PageClicked");
            }
        }

        /// <summary>
        /// On quit, an empty UpToDate gives OnQuitScanIncomplete. Otherwise the Missing and
        /// OutOfDate counts are converted to Int16 and summed. For example, Missing 2 and OutOfDate
        /// 0 give 2 issues and a DriversFound state, while 0 and 0 give DriversNotFound.
        /// </summary>
        private static States GetCurrentState(LoadOn typeOfload, SystemScan.ScanSummaryData scanSummary)
        {
            // This value is returned unchanged only when typeOfload matches neither case.
            States state = States.OnQuitScanIncomplete;
            switch (typeOfload)
            {
                case LoadOn.ApplicationQuit:
                {
                    if (scanSummary.UpToDate == "")
                    {
                        state = States.OnQuitScanIncomplete;
                    }
                    else
                    {
                        int numberOfIssues = (Convert.ToInt16(scanSummary.Missing) + Convert.ToInt16(scanSummary.OutOfDate)); //Number of Missing + Drivers with Issues
                        state = (numberOfIssues == 0) ? States.OnQuitScanCompleteDriversNotFound : States.OnQuitScanCompleteDriversFound;
                    }

                    break;
                }

                case LoadOn.ScanCompleted:
                {
                    int numberOfIssues = (Convert.ToInt16(scanSummary.Missing) + Convert.ToInt16(scanSummary.OutOfDate)); //Number of Missing + Drivers with Issues
                    state = (numberOfIssues == 0) ? States.OnScanEndDriversNotFound : States.OnScanEndDriversFound;

                    break;
                }
            }

            return state;
        }

        /// <summary>
        /// Serialized with Newtonsoft defaults, so State goes out as its number and ScanSummary as
        /// a nested object.
        /// </summary>
        public class RegisterFlowViewDataModel
        {
            public States State;
            public SystemScan.ScanSummaryData ScanSummary;
            public bool IsOnQuit;
            public String DisplayName;
            public String ImagePath;
        }

        /// <summary>
        /// The values after QuitApp are implicit (CompleteScan 1 through MicrosoftArea 6), so
        /// inserting a member shifts the number of every member after it.
        /// </summary>
        public enum Buttons
        {
            QuitApp = 0,
            CompleteScan,

            //Fix button
            UpdateDrivers,
            EnterLicenseKey, 
            Register, 
            Cancel,
			MicrosoftArea,
        }

        public enum LoadOn
        {
            ScanCompleted = 0,
            ApplicationQuit = 1,
        }

        public enum States
        {
            OnQuitScanCompleteDriversFound = 0,
            OnQuitScanCompleteDriversNotFound = 1,
            OnQuitScanIncomplete = 2,

            OnScanEndDriversFound = 3,
            OnScanEndDriversNotFound = 4,
        }
    }
}
