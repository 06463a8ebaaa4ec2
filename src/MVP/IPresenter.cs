/*
 * Lists every call the presenter takes. Page and popup button callbacks are typed by each page's
 * own Buttons enum. Driver actions identify a driver by its name plus category. Licence and
 * registration calls and app lifetime calls, such as quitting or killing the scanner, complete the
 * set. Being IDisposable, an implementation can be released by its owner through Dispose.
 */
using System;
using TordaVel.Licensing;
using TordaVel.Scanner;
using TordaVel.UI.Pages;
using TordaVel.UI.Popups;

namespace TordaVel.MVP
{
    /// <summary>
    /// What the main window, the tray and the popups call on the presenter; Presenter implements it.
    /// </summary>
    public interface IPresenter : IDisposable
    {
        bool IsLaunchedOnBoot { get; set; }

        void StartScanOnLaunch(bool isDailySecretScan);
        void DisableScanOnLaunch();
        void OnCheckForUpdatesClick();
        void OpenSupportFile();
        void NavigateCompleted(string htmlPage);
        bool IsAllowedNavigationToPage();
        void KillScanner();
        void NotifyJSError(string error);
        void QuitAppClicked();
        void StartButtonClicked();
        void RegisterNowButtonClicked();
        void SubmitActivationKeyClicked(string key);
        void SendQuestionForm(string userName, string userEmail, string messageText, string driverName, bool isSpecificMessage);
        void MainPageNavigateRequest(Main.Pages page);
        void MainPageClicked(Main.Buttons button);
        void UpdatePageClicked(Update.Buttons button);
        void OverviewPageClicked(Overview.Buttons button);
        void RegisterFlowPopupClicked(RegisterFlow.Buttons button);
        void SystemScanPageClicked(SystemScan.Buttons button);
        void DriverSelectedClicked(string deviceName, string category);
        void AboutPageClicked(AboutPage.Buttons button);
        void UpdateDriverClicked(string name, string category);
        /// <summary>
        /// Two overloads: one acts on a single driver named with its category, the other on a
        /// button of the UpdateDrivers page.
        /// </summary>
        void UpdateDriverClicked(UpdateDrivers.Buttons button);
        void IgnoreDriverClicked(string name, string category);
        void DriverFeedback(string name, string category, DriverFeedbackType feedbackType, string comment);
        void ActivationLightboxClicked();
        void ShowMessageBox(string message, string title);
        /// <summary>
        /// The only page callback that hands a string back to its caller; the rest of the button
        /// and sync calls return nothing.
        /// </summary>
        string SettingsPageSync(string syncType, string objectName, string objectJson);
        License getLicense();
        bool EventContainsException(EventArgs e, bool notifyUser = false);
        /// <summary>
        /// additionalParameters defaults to an empty string, not null, for callers that pass only
        /// the image type.
        /// </summary>
        void OpenRegistrationPage(ImageTypeOnCart imageTypeOnCart, string additionalParameters = "");
    }
}
