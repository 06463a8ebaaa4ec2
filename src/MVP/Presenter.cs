/*
 * Coordinates the main window with a shared drivers scanner, license, updater and a set of static
 * page controllers. The constructor pulls the OS version and architecture out of the SystemInfo.OS
 * text, builds the scanner, then wires logger, scanner, view and system events before initializing
 * the pages and the toaster manager; pages are set up after the scanner exists because each page
 * receives it. Most view callbacks forward to the matching page class, while scan start, stop and
 * pause and close requests are first checked against Scanner.ScannerStatus and the license status.
 * Unlicensed sessions get one automatic window popup and scan per calendar day, after idle ends,
 * on resume from sleep or on unlock, tracked through the LastAutoPopupTime setting.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using TordaVel.GUI.Forms;
using TordaVel.Language;
using TordaVel.Licensing;
using TordaVel.Scanner;
using TordaVel.UI.Pages;
using TordaVel.UI.Popups;
using TordaVel.UI.Toasters;
using TordaVel.Updates;
using TordaVel.UserSettings;
using TordaVel.Utils;
using Application = System.Windows.Forms.Application;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using Timer = System.Windows.Forms.Timer;
using License = TordaVel.Licensing.License;
using Pages = TordaVel.UI.Pages;

namespace TordaVel.MVP
{
	/// <summary>
	/// Dispose stops any scan and fix and then closes the view through ExitScanner.
	/// </summary>
	public class Presenter : IPresenter, IDisposable
	{
		public static string lastIssue = string.Empty;
		
		private bool _userStoppage;
		private int _lastViewedGroupId;
		private bool _scanCompleted;
		private bool _scanPaused;
		private bool _scanStopped;        
		private bool isLaunchedOnBoot, _userHasKey;
		private bool _zeroErrorsScan;        
		/// <summary>
		/// Guards SubmitActivationKeyClicked against a second submission while a validation is
		/// pending; it is set before validation starts and cleared in the validation callback, or
		/// at once when the submitted key is already the active one.
		/// </summary>
		private bool _isClickedRegisterButton;
		private bool _fixErrorsOnRegistration = true;
		/// <summary>
		/// Starts true and is cleared by DisableScanOnLaunch.
		/// </summary>
		private bool _isFirstSystemScanOnLaunch = true;
		/// <summary>
		/// Read from settings once, when the class is first touched; every translate.getLangString
		/// call here and every page path in UIPages uses it, so later changes to the language
		/// setting do not reach this field.
		/// </summary>
		public static string AppLanguage = UserSettings.GeneralSettings.GetInstance().Language.Value;
		
		/// <summary>
		/// The same license instance is handed to the pages in InitUIPages.
		/// </summary>
		private License _license = License.GetInstance();
		private AppUpdate _updater = new AppUpdate();		


        public IMainView View { get; private set; }

		/// <summary>
		/// Static so that the static ListenToLoggerEvents can reach it; each Presenter construction
		/// replaces it, and KillScanner sets it to null.
		/// </summary>
		protected static DriversScanner Scanner { get; private set; }

		public Presenter(IMainView view)
		{
			// If parsing fails, these stay empty and are passed to the scanner as empty strings.
			string osVersion = "";
			string osBit = "";
			int startPos;
			int endPos;
			string str = "";
			try
            {
				str = SystemInfo.OS;
				// The version is the text between the 13-character marker "Version" : " and the
				// start of the ServicePackMajorVersion key; for example, ..."Version" :
				// "10.0.19045", "ServicePackMajorVersion"... gives 10.0.19045. If the end marker
				// is missing, IndexOf returns -1 and Substring throws, which is caught and logged.
				startPos = str.IndexOf("\"Version\" : \"") + 13;
                endPos = str.IndexOf("\", \"ServicePackMajorVersion\"");
                osVersion = str.Substring(startPos, endPos - startPos);
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Presenter.Get the os version using Regexp.");
            }
            try
            {
				// Same slicing for the architecture, between the 20-character OSArchitecture
				// marker and the OSLanguage key, e.g. 64-bit. It reuses str, so if reading
				// SystemInfo.OS threw above, str is empty and this block throws and logs as well.
				startPos = str.IndexOf("\"OSArchitecture\" : \"") + 20;
                endPos = str.IndexOf("\", \"OSLanguage\"");
                osBit = str.Substring(startPos, endPos - startPos);
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Presenter.Get the os bit version using Regexp.");
            }
			CancelUpdate = false;

			// The first-launch flag is read here to report the install, and it is persisted as
			// false only at the end of the constructor, so it stays true during all the setup in
			// between.
			if (GeneralSettings.GetInstance().FirstLaunchAfterInstall.Value)
			{
				Logger.Report_Install("First Launch");
			}			

			// The product id is passed to the scanner together with the tracking ids, laptop and
			// vendor info, build number, language and the parsed OS strings.
			string productId = "dwinternal2";
            Scanner = new DriversScanner(Logger.UUID, Logger.ClickID, SystemInfo.IsLaptop(), SystemInfo.VendorName, Trackers.Links.JenkinsBuildNumber, AppLanguage, productId, osVersion, osBit);
			// ListenToViewEvents and InitUIPages dereference View, so it is assigned before them.
			View = view;
			// Logger exceptions are routed into Scanner.Log, so the scanner must exist before this
			// call.
			ListenToLoggerEvents();
			ListenToScannerEvents();
			ListenToViewEvents();
			ListenToSystemEvents();
			SettingsPage.InitializeSettings();
			InitUIPages();
			ToastersManager.GetInstance().Init(Scanner, View);          
			if (GeneralSettings.GetInstance().FirstLaunchAfterInstall.Value)
			{               
				GeneralSettings.GetInstance().FirstLaunchAfterInstall.Value = false;
			}
		}

		public static void readXML()
		{
			langTranslation.langcnvrt(AppLanguage);
		}

		/// <summary>
		/// Hands each page controller the shared view plus whichever of the scanner, license,
		/// updater and this presenter it needs.
		/// </summary>
		private void InitUIPages()
		{
			Pages.Main.InitPage(View, _license, this, Scanner);
			RegisterFlow.InitPage(View, Scanner, this, _license);
			Pages.SystemScan.InitPage(View, Scanner, _license, this);
			Overview.InitPage(View, Scanner, _license, this);
			Pages.Update.InitPage(View, _updater);
			RegisterNow.InitPage(View);
			UpdateDrivers.InitPage(View, Scanner);
			SettingsPage.InitPage(View, Scanner, _license);
			AboutPage.InitPage(View, _license, this);
			Feedback.InitPage(View, Scanner, this, _license);
		}

		/// <summary>
		/// Each of these handlers can trigger the daily popup and scan for unlicensed users.
		/// </summary>
		private void ListenToSystemEvents()
		{
			SystemEvents.Get().Idle += SystemIdleStateChanged;
			SystemEvents.Get().PowerMode += SystemPowerModeChanged;
			SystemEvents.Get().LockState += SystemLockStateChanged;
		}

		private void ListenToViewEvents()
		{
			View.OnQuitClicked += QuitAppClicked;
			View.CheckForUpdatesClick += OnCheckForUpdatesClick;
			View.PopupRegisterPasteLicense += OnPopupRegisterPasteLicense;            
			View.DeviceDetectedEvent += OnDeviceDetected;
		}

		/// <summary>
		/// Static because it only touches the static Scanner. A leads exception is logged to the
		/// scanner and also turns Scanner.UseLeads off.
		/// </summary>
		private static void ListenToLoggerEvents()
		{
			Logger.NotifyExceptionEvent += Scanner.Log;            
			Logger.NotifyLeadsExceptionEvent += (ex) =>
				{
					Scanner.Log(ex);
					Scanner.UseLeads = false;
				};
		}

		private void ListenToScannerEvents()
		{
			Scanner.ScanStarted += OnScanStarted;
			Scanner.ScanCompleted += OnScanCompleted;
			Scanner.RebootRequested += OnScannerRebootRequested;
		}
		                     
		/// <summary>
		/// Reports the first scan once per install, switches to the scan tab if it is not already
		/// current, then starts the scan; exceptions are logged, not rethrown. The automatic popups
		/// after idle, resume and unlock also start scans through this method.
		/// </summary>
		public void StartButtonClicked()
		{
			try
			{
				if (GeneralSettings.GetInstance().FirstScanStartAfterInstall.Value)
				{
					Logger.Report_Custom("First Scan After Install", Trackers.Links.FirstScanLaunchTracker);
					GeneralSettings.GetInstance().FirstScanStartAfterInstall.Value = false;
				}                
				// CurrentPage holds the Windows path stored by NavigateCompleted, so it compares
				// directly with the UIPages path strings.
				if (CurrentPage != UIPages.SystemScan)
				{
					View.NavigateToTab(Tabs.SystemScan);
				}               
				Scanner.StartScan();
			}
			catch (Exception ex)
			{
				Logger.Report_Error(ex, "Presenter.StartButtonClicked");
			}
		}

		public void StopButtonClicked()
		{
			try
			{
				// Outside scanning, fixing or paused states the click does nothing.
				if (Scanner.ScannerStatus == ScannerStatus.ScanningInProgress || Scanner.ScannerStatus == ScannerStatus.Fixing || Scanner.ScannerStatus == ScannerStatus.ScanPaused)
				{
					// The scan is paused before the dialog opens, so it does not advance while the
					// user decides; Yes stops both scan and fix, No resumes, even when the scan
					// was already paused before the click.
					Scanner.PauseScan();
					// The default button is the second one, No, so pressing Enter keeps the scan.
					DialogResult dlgResult = MessageBox.Show(translate.getLangString("It is highly recommended that you complete your system scan. This scan will take a few minutes to complete.", AppLanguage) + Environment.NewLine + translate.getLangString("Do you still want to stop the scan?", AppLanguage), "Driver Whiz", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2);
					if (dlgResult == DialogResult.Yes)
					{
						Scanner.StopScan();
						Scanner.StopFix();
					}
					else
					{
						Scanner.ResumeScan();
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Report_Error(ex, "Presenter.StopButtonClicked");
			}
		}

		public void PauseButtonClicked()
		{
			try
			{
				Scanner.PauseScan();
			}
			catch (Exception ex)
			{
				Logger.Report_Error(ex, "Presenter.PauseButtonClicked");
			}
		}

		public void ResumeButtonClicked()
		{
			try
			{
				Scanner.ResumeScan();
			}
			catch (Exception ex)
			{
				Logger.Report_Error(ex, "Presenter.ResumeButtonClicked");
			}
		}

		/// <summary>
		/// Each busy state (scanning, fixing, paused) shows its own message and blocks leaving; any
		/// other status allows it. Update checks and the support page are gated by this as well.
		/// </summary>
		public bool IsAllowedNavigationToPage()
		{
			if (Scanner.ScannerStatus == ScannerStatus.ScanningInProgress)
			{
				MessageBox.Show(translate.getLangString("Driver Whiz is still busy scanning issues. Please stop it before you leave the Scanner tab.", AppLanguage), "Driver Whiz");
				return false;
			}
			if (Scanner.ScannerStatus == ScannerStatus.Fixing)
			{
				MessageBox.Show(translate.getLangString("Driver Whiz is still busy fixing issues. Please stop it before you leave the Scanner tab.", AppLanguage), "Driver Whiz");
				return false;
			}
			if (Scanner.ScannerStatus == ScannerStatus.ScanPaused)
			{
				MessageBox.Show(translate.getLangString("Driver Whiz is still currently paused. Please stop it before you leave the Scanner tab.", AppLanguage), "Driver Whiz");
				return false;
			}
			return true;
		}

		public void NavigateCompleted(string htmlPage)
		{
			// Stored before the try, so CurrentPage is updated even if the page's Load throws;
			// pages other than these four get no Load call here.
			CurrentPage = FormatPagePath(htmlPage);
			try
			{
				if (CurrentPage == UIPages.MainContainer)
				{
					Pages.Main.Load();
				}
				else if (CurrentPage == UIPages.SystemScan)
				{
					Pages.SystemScan.Load();
				}
				else if (CurrentPage == UIPages.About)
				{
					AboutPage.GetInstance().Load();
				}
				else if (CurrentPage == UIPages.Overview)
				{
					Overview.Load();
				}
			}
			catch (Exception ex)
			{
				Logger.Report_Error(ex, "\nPresenter.NavigateCompleted");
			}
		}

		private static string FormatPagePath(string htmlPage)
		{
			if (htmlPage.StartsWith("file"))
			{
				htmlPage = htmlPage.Replace("file:///", "");
			}
			htmlPage = htmlPage.Replace("/", "\\").Replace("%20", " ");
			return htmlPage;
		}

		public void OpenSupportFile()
		{
			OpenSupportPage();
		}

		public void RegisterButtonClicked()
		{
		}

		public void RegisterNowButtonClicked()
		{
			// Opens the cart in the browser first, then shows the registration prompt in the
			// registration page.
			OpenRegistrationPage(ImageTypeOnCart.SystemImage);
			RegisterNow.Load(RegisterNow.State.AskForRegistration, false);
		}

		public void GetActivationKeyClicked()
		{
			OpenRegistrationPage(ImageTypeOnCart.SystemImage);
		}

		/// <summary>
		/// validating the new key and activates him
		/// </summary>
		/// <param name="key"></param>
		public void SubmitActivationKeyClicked(string key)
		{
			// Null or empty keys are rejected with a message; a key of only spaces passes this
			// check and is trimmed to empty below.
			if (string.IsNullOrEmpty(key))
			{
				MessageBox.Show(translate.getLangString("Empty activation key detected. Please check the key value and try again!", AppLanguage));
				return;
			}

			else
			{
				// A click while a validation is pending is ignored without any message.
				if (!_isClickedRegisterButton)
				{
					_isClickedRegisterButton = true;
					key = key.Trim();
					// Resubmitting the active valid key does not revalidate; it only confirms and
					// releases the guard.
					if (_license.Status == LicenseStatus.Valid && key == _license.Value)
					{
						MessageBox.Show(translate.getLangString("Driver Whiz license is active.", AppLanguage), "Driver Whiz");
						_isClickedRegisterButton = false;
						return;
					}
					// Runs when _license.Validate reports a result: success shows the successful
					// state and applies registered-user settings through BeginInvoke on the view's
					// UI thread, failure shows a message, and either way the guard is released.
					Action<bool> validationCallback = isvalid =>
					{
						RegisterNow.ShowWaitCursor(false);
						if (isvalid)
						{
							RegisterNow.Load(RegisterNow.State.RegistrationSuccessful, false);
							((Control)View).BeginInvoke(new MethodInvoker(GeneralSettings.ApplyRegisteredUserSettings));
						}
						else
						{
							MessageBox.Show(translate.getLangString("Invalid Activation Key. Please check the key value and try again!", AppLanguage), "Driver Whiz");
						}
						_isClickedRegisterButton = false;
					};
					RegisterNow.ShowWaitCursor();
					_license.Validate(key, true, validationCallback);
				}
			}
		}        
		
		public void MinimizeApplicationClicked()
		{
		}

		public void CloseApplicationClicked()
		{
			// ScanStopped counts here alongside running and paused scans.
			bool inProgress = (Scanner.ScannerStatus == ScannerStatus.ScanningInProgress) || (Scanner.ScannerStatus == ScannerStatus.ScanPaused) || (Scanner.ScannerStatus == ScannerStatus.ScanStopped);
			// An invalid license or any of those scan states opens the register flow popup instead
			// of quitting; only a valid license with no such scan state quits.
			if (_license.Status != LicenseStatus.Valid || inProgress)
			{
				RegisterFlow.Load(RegisterFlow.LoadOn.ApplicationQuit);
				return;
			}
			if (_license.Status == LicenseStatus.Valid) // && inProgress == false
				QuitAppClicked();
		}

		public void NotifyJSError(string error)
		{
		}

		public void QuitAppClicked()
		{
			// With minimize-to-tray on, closing only hides the window; otherwise ExitThread ends
			// the message loop of the calling thread.
			if (GeneralSettings.GetInstance().MinimizeToTrayOnClose.Value)
			{
				View.Visible = false;
			}
			else
			{
				Application.ExitThread();
			}
		}

		public void MainPageNavigateRequest(Pages.Main.Pages page)
		{
			Pages.Main.NavigateToPage(page);
		}



		public void OnCheckForUpdatesClick()
		{
			// Update checks follow the same rule as leaving the scan tab.
			if (IsAllowedNavigationToPage())
			{
				Pages.Update.GetInstance().Load();
			}
		}

		public void SendQuestionForm(string userName, string userEmail, string messageText, string driverName, bool isSpecificMessage)
		{
		}



		public void UpdatePageClicked(Pages.Update.Buttons button)
		{
			Pages.Update.GetInstance().PageClicked(button);
		}

		public void OverviewPageClicked(Overview.Buttons button)
		{
			Overview.PageClicked(button);
		}

		public void RegisterFlowPopupClicked(RegisterFlow.Buttons button)
		{
			RegisterFlow.PageClicked(button);
		}

		public void SystemScanPageClicked(Pages.SystemScan.Buttons button)
		{
			Pages.SystemScan.PageClicked(button);
		}

		public void DriverSelectedClicked(string deviceName, string category)
		{
			Pages.SystemScan.DriverSelectedClicked(deviceName, category);
		}
		
		public void UpdateDriverClicked(string name, string category)
		{
			Pages.SystemScan.UpdateDriverClicked(name, category, Pages.SystemScan.UpdateClickSource.Other);            
		}

		public void UpdateDriverClicked(UpdateDrivers.Buttons button)
		{
			UpdateDrivers.GetInstance().PageClicked(button);
		}

		/// <summary>
		/// user clicked on IGNORE button: send to dal to ignore this driver (ignore means not to show again in results and when download driver all ignored drivers will be ignored)
		/// </summary>
		/// <param name="name">the name of the driver that should be ignored</param>
		/// <param name="category">the category of the driver that should be ignored</param>
		public void IgnoreDriverClicked(string name, string category)
		{
			Pages.SystemScan.IgnoreDriverClicked(name, category, true);
		}


		/// <summary>
		/// user clicked on feedback button: send to dal for feedback functionality
		/// </summary>
		/// <param name="name"></param>
		/// <param name="category"></param>
		/// <param name="feedbackType"></param>
		/// <param name="comment"></param>
		public void DriverFeedback(string name, string category, DriverFeedbackType feedbackType, string comment)
		{
			Feedback.DriverFeedback(name, category, feedbackType, comment);
		}
		
		/// <summary>
		/// this function is for java script useage so it can callback c#
		/// </summary>
		/// <param name="message"></param>
		/// <param name="title"></param>
		public void ShowMessageBox(string message, string title)
		{
			Pages.SystemScan.ShowMessageBox(message, title);
		}

		/// <summary>
		/// this function is for java script useage so it can callback c#
		/// </summary>		
		public void ActivationLightboxClicked()
		{
			ActivationLightboxFlow.ButtonClicked();
		}

		public void AboutPageClicked(AboutPage.Buttons button)
		{
			AboutPage.GetInstance().PageClicked(button);
		}

		public void StartScanOnLaunch(bool isDailySecretScan)
		{
			try
			{
				// IsDailySecretScan is set right after the start; OnScanCompleted reads it too, so
				// a silent daily scan leaves the window in the background both at start and at
				// end.
				Scanner.StartScan();
				ToastersManager.GetInstance().IsDailySecretScan = isDailySecretScan;
				if (isDailySecretScan == false)
				{
					View.ShowWindowInFront(true);
				}
			}
			catch (Exception ex)
			{
				Logger.Report_Error(ex, "ClassName.MethodName");
			}
		}

		public void MainPageClicked(Pages.Main.Buttons button)
		{
			Pages.Main.PageClicked(button);
		}

		public void OnPopupRegisterPasteLicense()
		{
			RegisterNow.PasteFromClipboard();
		}

		public string SettingsPageSync(string syncType, string objectName, string objectJson)
		{
			return SettingsPage.GetInstance().SettingsPageSync(syncType, objectName, objectJson);
		}

		public License getLicense()
		{
			return _license;
		}

		public void DisableScanOnLaunch()
		{
			// Only clears the flag; nothing else changes.
			_isFirstSystemScanOnLaunch = false;
		}

		public bool IsLaunchedOnBoot
		{
			get { return isLaunchedOnBoot; }
			set { isLaunchedOnBoot = value; }
		}

		public bool CancelUpdate { get; set; }
		#region Utils
		/// <summary>
		/// on device detected from system events and start the scanning. to that specific driver       
		/// </summary>
		/// <param name="deviceUniqueId"></param>
		private void OnDeviceDetected(string deviceUniqueId)
		{
			// A newly detected device is ignored while a scan is running, fixing or paused;
			// otherwise a balloon is shown and a scan for that device id starts, and
			// OnScanCompleted does not bring the window forward when Scanner.IsSingleDeviceScan is
			// true.
			if ((Scanner.ScannerStatus == ScannerStatus.ScanningInProgress) || (Scanner.ScannerStatus == ScannerStatus.Fixing) || (Scanner.ScannerStatus == ScannerStatus.ScanPaused))
			{
				return;
			}
			ToastersManager.GetInstance().ShowBalloon(deviceUniqueId);
			Scanner.StartScan(deviceUniqueId);
		}


		/// <summary>
		/// After this the static Scanner is null, so any later call that touches it, including
		/// Dispose through ExitScanner, throws NullReferenceException.
		/// </summary>
		public void KillScanner()
		{
			Scanner = null;
		}

		/// <summary>
		/// Scan and fix are stopped before the view is told to exit.
		/// </summary>
		public void ExitScanner()
		{
			Scanner.StopScan();
			Scanner.StopFix();
			View.Exit();
		}

		public void Dispose()
		{
			ExitScanner();
		}

		#endregion

		#region SystemEvents

		public void SystemIdleStateChanged(SystemIdleEventArg arg)
		{
			Form parent = (Form)View;

			// Acts only when idle ends, the license is not valid and the session is not locked.
			if (arg.Mode != SystemIdleMode.End)
				return;

			if (_license.Status == LicenseStatus.Valid || SystemEvents.Get().IsLocked)
				return;

			DateTime nextScanTime = DateTime.MinValue;
			// A missing or unparseable value leaves DateTime.MinValue, which counts as never
			// shown.
			DateTime.TryParse(GeneralSettings.GetInstance().LastAutoPopupTime.Value, out nextScanTime);

			// LastAutoPopupTime is shared by the idle, resume and unlock handlers, so together
			// they fire at most once per calendar day; e.g. a stored date of yesterday runs the
			// popup and stores today, while a stored date of today returns here.
			if (nextScanTime == DateTime.MinValue || nextScanTime.Date < DateTime.Now.Date)
			{
				GeneralSettings.GetInstance().LastAutoPopupTime.Value = DateTime.Now.Date.ToString();

				// wait until all resume procedures are done before starting the scan
				System.Threading.Thread.Sleep(3000);

				// The date is saved before the delay, so later events that day return early;
				// BeginInvoke then shows the window and starts a scan on the form's UI thread
				// unless one is already in progress.
				parent.BeginInvoke(new MethodInvoker(() =>
				{
					View.ShowWindowInFront(true);
					if (Scanner.ScannerStatus != ScannerStatus.ScanningInProgress)
					{
						StartButtonClicked();
					}
				}));
			}
		}

		/*      Start scan when computer awakes after through the SystemEvents.PowerModeChanged       */

		public void SystemPowerModeChanged(SystemPowerModeEventArg arg)
		{
			Form parent = (Form)View;

			// Same daily rule as the idle handler, triggered on resume from sleep, with an
			// 11-second wait instead of 3.
			if (arg.Mode != SystemPowerMode.Resumed)
				return;

			if (_license.Status == LicenseStatus.Valid || SystemEvents.Get().IsLocked)
				return;

			DateTime nextScanTime = DateTime.MinValue;
			DateTime.TryParse(GeneralSettings.GetInstance().LastAutoPopupTime.Value, out nextScanTime);

			if (nextScanTime == DateTime.MinValue || nextScanTime.Date < DateTime.Now.Date)
			{
				GeneralSettings.GetInstance().LastAutoPopupTime.Value = DateTime.Now.Date.ToString();

				// wait few seconds after boot to give system time to process all its boot items
				System.Threading.Thread.Sleep(11000);
				parent.BeginInvoke(new MethodInvoker(() =>
				{
					View.ShowWindowInFront(true);
					if (Scanner.ScannerStatus != ScannerStatus.ScanningInProgress)
					{
						StartButtonClicked();
					}
				}));
			}
		}

		/*      Start scan when user logon through the SystemEvents.SessionSwitch   */

		public void SystemLockStateChanged(SystemLockEventArg arg)
		{
			Form parent = (Form)View;

			// Same daily rule as the idle handler, triggered when the session is unlocked.
			if (arg.State != SystemLockState.Unlocked)
				return;

			if (_license.Status == LicenseStatus.Valid || SystemEvents.Get().IsLocked)
				return;

			DateTime nextScanTime = DateTime.MinValue;
			DateTime.TryParse(GeneralSettings.GetInstance().LastAutoPopupTime.Value, out nextScanTime);

			if (nextScanTime == DateTime.MinValue || nextScanTime.Date < DateTime.Now.Date)
			{
				GeneralSettings.GetInstance().LastAutoPopupTime.Value = DateTime.Now.Date.ToString();

				// wait few seconds after boot to give system time to process all its boot items
				System.Threading.Thread.Sleep(3000);
				parent.BeginInvoke(new MethodInvoker(() =>
				{
					View.ShowWindowInFront(true);
					if (Scanner.ScannerStatus != ScannerStatus.ScanningInProgress)
					{
						StartButtonClicked();
					}
				}));
			}
		}

		#endregion

		#region ScannerEvents

		private void OnScanStarted(object sender, EventArgs e)
		{
			// A RunWorkerCompletedEventArgs carrying an error is logged by EventContainsException,
			// and the scan start is then not reported.
			if (EventContainsException(e, false))
			{
				return;
			}
			Logger.ScanStart();
		}

		private void OnScanCompleted(object sender, EventArgs e)
		{
			try
			{
				// A failed scan is logged and stops here; otherwise the scan end is reported,
				// FirstScanCompleted is set, and the window is brought forward unless the scan
				// covered one device or was a silent daily scan.
				if (EventContainsException(e, false))
				{
					return;
				}

				Logger.ScanEnd();
				if (GeneralSettings.GetInstance().FirstScanCompleted.Value == false)
				{
					GeneralSettings.GetInstance().FirstScanCompleted.Value = true;
				}
				if (Scanner.IsSingleDeviceScan == false && ToastersManager.GetInstance().IsDailySecretScan == false)
				{
					View.ShowWindowInFront(true);
				}
			}
			catch (Exception ex)
			{
				Logger.Report_Error(ex, "Presenter.OnScanComplete");
			}
		}


		public bool EventContainsException(EventArgs e, bool notifyUser)
		{
			// Only RunWorkerCompletedEventArgs can carry an error here; any other EventArgs,
			// including EventArgs.Empty, counts as no error.
			RunWorkerCompletedEventArgs completedArgs = e as RunWorkerCompletedEventArgs;
			if (completedArgs != null)
			{
				if (completedArgs.Error != null)
				{
					Logger.Report_Error(completedArgs.Error, "ScannerEventContainsException");
					return true;
				}
			}
			return false;
		}

		private void OnScannerRebootRequested(object sender, DriverEventArgs e)
		{
			// The driver name fills both {0} places after translation, e.g. a driver named Audio
			// appears twice in the text.
			string popupMessage = String.Format(translate.getLangString("To complete your {0} driver install a system reboot is required. Until a reboot is performed your {0} driver will continue to appear as out-of-date or missing.", AppLanguage) + Environment.NewLine + translate.getLangString("Do you want to reboot now?", AppLanguage), e.EventDriver.Name);
			DialogResult result = MessageBox.Show(popupMessage, "Driver Whiz", MessageBoxButtons.YesNo);
			if (result == DialogResult.Yes)
			{
				Process restart = new Process();
				// shutdown.exe -r -t 0 restarts the machine at once with no countdown; answering
				// No leaves the reboot to the user.
				restart.StartInfo = new ProcessStartInfo("shutdown.exe", "-r -t 0");
				restart.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
				restart.Start();
			}
		}

		#endregion

		#region WebLogicMethods

		/// <summary>
		/// Holds the Windows path produced by FormatPagePath.
		/// </summary>
		public string CurrentPage { get; set; }

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

		public static void UnloadModule(string moduleName) 
        {
            // Module names are compared case-insensitively through ToLower, and FreeLibrary is
            // called on the base address of each match in the current process.
            foreach (ProcessModule mod in Process.GetCurrentProcess().Modules)
            {
                if (mod.ModuleName.ToLower() == moduleName.ToLower())
                {
                    FreeLibrary(mod.BaseAddress);
                }
            }
        }
		#endregion
		public void OpenRegistrationPage(ImageTypeOnCart imageTypeOnCart, string additionalParameters = "")
		{
			// Does nothing when the registration cart setting is off.
			if (!GeneralSettings.GetInstance().ShowRegistrationCart.Value)
			{
				return;
			}
			// Blocks the calling thread for 2.5 seconds before the browser opens.
			System.Threading.Thread.Sleep(2500);
			try
			{
				String regStr = Trackers.Links.RegisterTracker;
				// Device variants add the last clicked driver's hardware id, name and category;
				// landing variants tag imgType=landing, system ones imgType=system. All append the
				// unfixed count and additionalParameters, which should begin with & to form a
				// separate parameter, e.g. <tracker>&errorCount=3&imgType=system.
				switch (imageTypeOnCart)
				{
					case ImageTypeOnCart.DeviceImage:
						regStr = AddHardwareIdToTrackerUrl(Trackers.Links.RegisterTracker);
						regStr = AddDeviceNameAndCategory(regStr);
						OpenUrlInBrowser(regStr + "&errorCount=" + GetTotalUnfixedDrivers() + "&imgType=device" + additionalParameters);
						break;
					case ImageTypeOnCart.LandingPageDeviceImage:
						regStr = AddHardwareIdToTrackerUrl(Trackers.Links.RegisterTracker);
						regStr = AddDeviceNameAndCategory(regStr);
						OpenUrlInBrowser(regStr + "&errorCount=" + GetTotalUnfixedDrivers() + "&imgType=landing" + additionalParameters);
						break;
					case ImageTypeOnCart.LandingPageSystemImage:
						OpenUrlInBrowser(regStr + "&errorCount=" + GetTotalUnfixedDrivers() + "&imgType=landing" + additionalParameters);
						break;
					case ImageTypeOnCart.SystemImage:
						OpenUrlInBrowser(regStr + "&errorCount=" + GetTotalUnfixedDrivers() + "&imgType=system" + additionalParameters);
						break;
				}
			}
			catch (Exception)
			{
				// Any exception while building the URL falls back to the bare tracker with
				// errorCount=-1.
				OpenUrlInBrowser(Trackers.Links.RegisterTracker + "&errorCount=" + -1);
			}
			// The lightbox is set up whenever its setting is on, whether or not the URL opened.
			if (GeneralSettings.GetInstance().ShowActivateLightbox.Value)
				ActivationLightboxFlow.Init(_license, View);
		}
public static void OpenUrlInBrowser(String registerTracker)
{
	try
	{
		// Process.Start with a URL opens it with the shell's default handler; if that throws, a
		// UrlMessageBox shows the URL instead.
		Process.Start(registerTracker);
	}
	catch (Exception)
	{
		new UrlMessageBox(registerTracker).Show();
	}
}
private string AddDeviceNameAndCategory(String registerTracker)
{
	if (Pages.SystemScan.LastClickedDriver != null)
	{
		// The category's enum name is split on underscores and the second piece is used, e.g.
		// Net_Wifi_Card gives Wifi, and a name without an underscore is used whole; a non-empty
		// LandingPageCategory overrides it.
		var categoryValues = Pages.SystemScan.LastClickedDriver.Category.ToString().Split('_');
		var category = categoryValues.Length > 1 ? categoryValues[1] : categoryValues[0];
		var finalCategory = string.IsNullOrEmpty(Pages.SystemScan.LastClickedDriver.LandingPageCategory) ? category : Pages.SystemScan.LastClickedDriver.LandingPageCategory;
		// Name and category are URL-escaped; with no last clicked driver the URL is returned
		// unchanged.
		return string.Format("{0}&deviceName={1}&category={2}",
			registerTracker,
			Uri.EscapeDataString(Pages.SystemScan.LastClickedDriver.Name),
			Uri.EscapeDataString(finalCategory));
	}
	return registerTracker;
}
private static String AddHardwareIdToTrackerUrl(String registerTracker)
{
	if (Pages.SystemScan.LastClickedDriver != null)
	{
		// The hardware id is URL-escaped; with no last clicked driver the URL is returned
		// unchanged.
		return string.Format("{0}&id={1}",
			registerTracker,
			Uri.EscapeDataString(Pages.SystemScan.LastClickedDriver.WindowsHardwareIdentifier));

	}
	return registerTracker;
}
private static int GetTotalUnfixedDrivers()
{
	Pages.SystemScan.ScanSummaryData scanSummaryData = Pages.SystemScan.GetDriversPerState();
	// Each count goes through Convert.ToInt16, so a value that does not fit Int16 throws and
	// OpenRegistrationPage falls back to errorCount=-1.
	int totalIssues = Convert.ToInt16(scanSummaryData.Missing) + Convert.ToInt16(scanSummaryData.OutOfDate);
	int totalDevices = totalIssues + Convert.ToInt16(scanSummaryData.UpToDate);
	// e.g. 2 missing, 1 out of date and 5 up to date give 3; all three at 0 give -1, meaning
	// nothing was counted.
	if (totalDevices <= 0)
	{
		return -1;
	}
	return totalIssues;
}
public void OpenProductPage()
{
	// Unlike the support page, this link opens with no navigation check.
	System.Diagnostics.Process.Start(Trackers.Links.ProductPageTracker);
}
private void OpenSupportPage()
{
	// The support link opens only when no scan is running, fixing or paused.
	if (IsAllowedNavigationToPage())
	{
		System.Diagnostics.Process.Start(Trackers.Links.SupportPageTracker);
	}
}
	}

}
