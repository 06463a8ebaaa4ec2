/*
 * Hosts the whole user interface as an HTML page in a borderless window: a WebBrowser control
 * fills the form, and the form is the view that a Presenter drives. The presenter's calls become
 * JavaScript calls into the page through InvokeScriptMethod, mostly via SetElementValue,
 * SetElementProperty, StartSprite and ShowPopup. The page calls back into the public methods here
 * because the form is the browser's ObjectForScripting, and most of those methods forward straight
 * to the presenter or raise an event. WndProc handles the custom messages from
 * AppMutex.SingleInstance, the end-session query and USB device arrivals. The constructor
 * registers the USB notification and Dispose unregisters it. A close request is turned into a
 * presenter call unless the system is shutting down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Drawing;

using TordaVel.GUI.Forms;
using TordaVel.MVP;
using Microsoft.Win32;


namespace TordaVel.GUI.Forms
{
    /// <summary>
    /// ObjectForScripting only accepts a COM-visible object, so this attribute is what lets page
    /// script reach the form's public methods as window.external.
    /// </summary>
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public class WebForm : System.Windows.Forms.Form, IMainView
    {
        #region Variables

        #region Form Variables
        /// <summary>
        /// True only between a left-button press reported by BrowserMouseDown and the next
        /// BrowserMouseUp or BrowserMouseOut; BrowserMouseMove moves the window only while it is
        /// set.
        /// </summary>
        private bool _dragMouse;
        /// <summary>
        /// Page coordinates of the press that started the drag; they stay fixed for the whole drag
        /// and are the reference point for every move.
        /// </summary>
        private int _mouseX;
        private int _mouseY;
        /// <summary>
        /// Created in the constructor with this form as its view; nearly every method that page
        /// script calls ends up here.
        /// </summary>
        private IPresenter _presenter;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.WebBrowser webBrowser1;
        private System.ComponentModel.BackgroundWorker backgroundWorker1;

        /// <summary>
        /// Gives other code the presenter the constructor created.
        /// </summary>
        public IPresenter Presenter { get { return _presenter; } }

        #endregion

        #region ErrorGroups

        /// <summary>
        /// List of ErrorsGroups tags
        /// it is being used in order to print error group string according to the ErrorGroupId
        /// </summary>
        private String[] errorGroups = { 
                                           "System Errors",
                                           "DLL and Active X Errors",
                                           "Startup Errors",
                                           "Malware",
                                           "Junk Files"
                                       };
        #endregion

        #region Events

        /// <summary>
        /// Raised by ElementClicked for any element id containing "settings_General_", with that
        /// text removed, so the handler gets only the setting's own name.
        /// </summary>
        public event Action<string> OnSettingsClick;
        public event Action OnCompleteScanClicked;
        public event Action OnQuitClicked;
        /// <summary>
        /// Raised by ElementClicked when the element id is "nav_update".
        /// </summary>
        public event Action CheckForUpdatesClick;
        public event Action DownloadUpdatesClick;
        public event Action InstallUpdatesClick;
        /// <summary>
        /// Raised by ElementClicked when the element id is "cancelUpdate".
        /// </summary>
        public event Action UpdatePageClick;
        public event Action PopupAfterWaitFixAll;
        /// <summary>
        /// Raised by PasteLicenseKeyClicked when page script reports the paste action.
        /// </summary>
        public event Action PopupRegisterPasteLicense;
        public event Action PopupRegisterUpgradeToAVPasteLicense;
        /// <summary>
        /// Raised from WndProc on a USB device-interface arrival, with the interface name read from
        /// the broadcast structure.
        /// </summary>
        public event Action<string> DeviceDetectedEvent;

        private Action ScheduledScanEvent;

        #endregion

        #region Const varibles

        /// <summary>
        /// WParam value of a device-change message when a device has arrived; it is the only case
        /// the WndProc switch acts on.
        /// </summary>
        public const int DbtDeviceArrival = 0x8000;
        public const int DbtDeviceRemoveComplete = 0x8004;
        /// <summary>
        /// Device-interface header type. It is written into the filter at registration and checked
        /// again in WndProc, where it is read at byte offset 4 of the broadcast header.
        /// </summary>
        private const int DbtDevtypDeviceInterface = 5;

        /// <summary>
        /// Device-interface class that the registration filter names, so the window is told only
        /// about arrivals in this class.
        /// </summary>
        private static readonly Guid GuidDevinterfaceUSBDevice =
            new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED"); // USB devices

        /// <summary>
        /// For this message WParam holds the device event code and LParam points at a broadcast
        /// header.
        /// </summary>
        public const int WmDeviceChange = 0x0219;                   // device-change message

        #endregion

        #region WmMessages
        /// <summary>
        /// Define the wantted message
        /// Windows will forward it to the approperitaed Actions
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // The three custom message ids come from AppMutex.SingleInstance. This one brings the
            // hidden or minimised window back in front through ShowWindowInFront.
            if (m.Msg == AppMutex.SingleInstance.WM_SHOWFIRSTINSTANCE)
            {
                ShowWindowInFront();
            }
            else if (m.Msg == AppMutex.SingleInstance.WM_SCHEDULEDSCAN)
            {
                // The two scan messages differ only in the flag given to StartScanOnLaunch, false
                // here and true for the next message; what the flag changes is decided by the
                // presenter.
                _presenter.StartScanOnLaunch(false);
            }
            else if (m.Msg == AppMutex.SingleInstance.WM_DAILYSECRETSCAN)
            {
                _presenter.StartScanOnLaunch(true);
            }


            // 0x0011 is the standard Windows end-session query. Recording it lets
            // WebForm_FormClosing allow the close that follows instead of cancelling it.
            int WM_QUERYENDSESSION = 0x0011;

            // Only sets the flag and does not answer the query itself; base.WndProc below still
            // handles the message.
            if (m.Msg == WM_QUERYENDSESSION)
            {
                SystemIsShuttingDown = true;
            }

            // Device events are handled in addition to, not instead of, default processing,
            // because control always reaches base.WndProc.
            if (m.Msg == WmDeviceChange)
            {
                // Every event code other than arrival, including removal, falls out of the switch
                // with no action.
                switch ((int)m.WParam)
                {
                    // Device was plugged in.
                    case DbtDeviceArrival:

                        // Check if data pointer is valid and points to a device interface
                        // (a volume or port arrives with another header type and size)
                        if (m.LParam == System.IntPtr.Zero || Marshal.ReadInt32(m.LParam, 4) != DbtDevtypDeviceInterface) break;
                        {
                            // Extract device event information
                            DEV_BROADCAST_DEVICEINTERFACE dvi =
                                (DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(m.LParam, typeof(DEV_BROADCAST_DEVICEINTERFACE));

                            // Nothing is built or raised when there are no subscribers.
                            if (DeviceDetectedEvent != null)
                            {
                                // GetDeviceUniqueId returns the Name field, so subscribers get the
                                // interface name string copied out of the broadcast buffer.
                                DeviceDetectedEvent(GetDeviceUniqueId(dvi));
                            }
                        }
                        break;
                }
            }

            // Runs for every message, including the ones handled above, so the form keeps its
            // default behaviour for all of them.
            base.WndProc(ref m);
        }
        #endregion

        public event Action<string> ShowBalloonTip;

        #endregion

        #region C'tor and Webkit events

        /// <summary>
        /// Steps depend on order: controls must exist before the browser is configured, and the
        /// window handle must exist before USB registration.
        /// </summary>
        public WebForm()
        {
            InitializeComponent();
            // Reading Handle creates the window handle if needed, so the registration gets a real
            // recipient window.
            RegisterUsbDeviceNotification(Handle);
            // Without a border or title bar the window is moved by the BrowserMouse methods, which
            // page script drives.
            FormBorderStyle = FormBorderStyle.None;


            this.DoubleBuffered = true;

            // The browser's own shortcuts are turned off, so CheckShortcutKey supplies Ctrl+C,
            // Ctrl+V and Ctrl+A itself.
            webBrowser1.WebBrowserShortcutsEnabled = false;
            // With the browser's own context menu off, right-click shows nothing unless the page
            // provides its own menu.
            webBrowser1.IsWebBrowserContextMenuEnabled = false;
            // Script errors do not raise dialogs; page code can report them through
            // OnJavaScriptError.
            webBrowser1.ScriptErrorsSuppressed = true;
            // Makes this form window.external for page script; this is how clicks and mouse events
            // reach the methods below.
            this.webBrowser1.ObjectForScripting = this;
            // Navigate returns before the page loads, so the DocumentCompleted handler attached
            // next still sees this first load.
            webBrowser1.Navigate(new Uri(UIPages.MainContainer));
            webBrowser1.DocumentCompleted += webBrowser1_DocumentCompleted;
            // The presenter is built after navigation has started and receives this form as its
            // view.
            _presenter = new Presenter(this);
            this.webBrowser1.PreviewKeyDown += new PreviewKeyDownEventHandler(CheckShortcutKey);
            //Hide form until first time Showed.
            Visible = true;
            // Ends the constructor hidden; ShowWindowInFront is what makes the form visible later.
            Visible = false;
            FormClosing += WebForm_FormClosing;


            // Starts false, so every close is cancelled until a WM_QUERYENDSESSION message sets
            // it.
            SystemIsShuttingDown = false;
        }

        /// <summary>
        /// Exit() and any other Close() come through here. Unless the system is ending the session
        /// the close is cancelled and handled as the CloseApplication button, so the presenter
        /// decides what happens.
        /// </summary>
        private void WebForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (SystemIsShuttingDown)
            {
                e.Cancel = false;
                // During shutdown the scanner is stopped and the whole application exits, not just
                // this window.
                _presenter.KillScanner();
                Application.Exit();
            }
            else
            {
                e.Cancel = true;
                _presenter.MainPageClicked(UI.Pages.Main.Buttons.CloseApplication);
            }
        }

        /// <summary>
        /// DocumentCompleted fires for frames as well as the top page, so two filters keep only the
        /// top document's completion.
        /// </summary>
        public void webBrowser1_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {

            WebBrowser webBrowser = (WebBrowser)sender;
            // Skips notifications raised while the browser as a whole is still loading.
            if (webBrowser.ReadyState != WebBrowserReadyState.Complete)
            {
                return;
            }

            // Drops completions whose path differs from the browser's current top-level URL; for
            // example, an iframe that finishes loading its own page is ignored.
            if (e.Url.AbsolutePath != webBrowser.Url.AbsolutePath)
            {
                return;
            }
            // Page script can report the same thing through OnCompleteLoading, which calls the
            // same presenter method.
            _presenter.NavigateCompleted(e.Url.AbsolutePath);
        }

        /// <summary>
        /// Needed because the constructor turns off the browser's built-in shortcuts.
        /// </summary>
        private void CheckShortcutKey(object sender, PreviewKeyDownEventArgs e)
        {
            // Compares exactly against Control, so Ctrl+Shift+C or Ctrl+Alt+V do nothing here.
            if (e.Modifiers == Keys.Control)
            {
                if (e.KeyCode == Keys.C)
                {
                    webBrowser1.Document.ExecCommand("Copy", false, null);
                }
                else if (e.KeyCode == Keys.V)
                {
                    webBrowser1.Document.ExecCommand("Paste", false, null);
                }
                else if (e.KeyCode == Keys.A)
                {
                    webBrowser1.Document.ExecCommand("SelectAll", false, null);
                }
            }

            // Checked separately from the Control branch, so Delete with or without modifiers asks
            // the page to empty the selected text area.
            if (e.KeyValue == (int)Keys.Delete)
            {
                InvokeScriptMethod("emptySelectedTextArea", null);
            }
        }

        #endregion

        #region WinForm Functions

        /// <summary>
        /// BeginInvoke runs the body on the UI thread and returns at once. When no handle exists
        /// yet the call does nothing at all, so it cannot make the form appear.
        /// </summary>
        public void ShowWindowInFront(bool force = true)
        {
            //WMI callback is on different thread so in order to invoke BeginInvoke mast be called
            if (IsHandleCreated)
            {
                BeginInvoke(new Action(() =>
                {
                    Visible = true;
                    Activate();
                    Focus();
                    Show();
                    WindowState = FormWindowState.Normal;
                    if (force)
                    {
                        // Only when force is true, which is the default WndProc uses, does a
                        // helper push the window ahead of other applications.
                        Utils.Helpers.WindowFocus.ForceWindowToForeground(Handle);
                    }
                }));
            }

        }

        /// <summary>
        /// Explicit interface implementation, so the view's Visible maps straight onto the form's
        /// own Visible.
        /// </summary>
        bool IMainView.Visible
        {
            get { return base.Visible; }
            set { base.Visible = value; }
        }

        /// <summary>
        /// USB unregistration runs whether disposing is true or false, using the static handle
        /// saved at registration.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            UnregisterUsbDeviceNotification();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-style layout: the browser fills an 800 by 630 client area with no scroll bars
        /// and no drag-and-drop onto it.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WebForm));
            this.webBrowser1 = new System.Windows.Forms.WebBrowser();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.SuspendLayout();
            // 
            // webBrowser1
            // 
            this.webBrowser1.AllowWebBrowserDrop = false;
            this.webBrowser1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webBrowser1.Location = new System.Drawing.Point(0, 0);
            this.webBrowser1.Name = "webBrowser1";
            this.webBrowser1.ScrollBarsEnabled = false;
            this.webBrowser1.Size = new System.Drawing.Size(800, 630);
            this.webBrowser1.TabIndex = 0;
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.WorkerReportsProgress = true;
            this.backgroundWorker1.WorkerSupportsCancellation = true;
            // 
            // WebForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.ClientSize = new System.Drawing.Size(800, 630);
            this.ControlBox = false;
            this.Controls.Add(this.webBrowser1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "WebForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Driver Whiz";
            this.ResumeLayout(false);
        }

        #endregion

        #region Interface Implemintation
        #region Loading

        /// <summary>
        /// Element ids are built by suffix, for example group 2 with value 14 writes "14" into
        /// "resultsErrGroup2".
        /// </summary>
        public void UpdateErrorGroupValue(int groupId, int value)
        {
            SetElementValue("resultsErrGroup" + groupId, "" + value);
        }

        public void UpdateErrorGroupProgress(int groupId, int progress)
        {
            // The sprite calls take a '#'-prefixed id, while SetElementValue and
            // SetElementProperty take bare ids.
            StartSprite("#resultsSprite" + groupId, progress, "down");
        }

        public void UpdateSpeedMeterProgress(int progress)
        {
            StartSprite("#speedMeter", progress, "left");
        }

        public void UpdateTotalErrors(string value)
        {
            SetElementValue("buttonsTotalErrors", value);
        }

        /// <summary>
        /// Returns whatever the page's OverviewPageSync gives back as text, or null when that call
        /// fails.
        /// </summary>
        public string UpdateProgressColor(string value, string type)
        {

            return SetProgressBarColor(value, type);
        }


        public void UpdateProgressSection(string status)
        {
            SetElementValue("progressInfo", status);
        }

        public void UpdateLastIssueFound(string issue)
        {
            SetElementValue("progressInfoLastIssueFound", issue);
        }


        public void UpdateSystemStatus(string status)
        {
            SetElementValue("summaryStatus", status);
        }

        public void UpdateSystemLastScanTime(string time)
        {
            SetElementValue("summaryLastScanTime", time);
        }

        public void UpdateThreatsDetected(int value)
        {
            SetElementValue("summaryThreats", ("" + value));
        }

        public void UpdateTotalIssuesCorrected(int value)
        {
            SetElementValue("summaryCorrected", ("" + value));
        }

        public void UpdateSummaryTotalIssues(int value)
        {
            SetElementValue("summaryErrors", ("" + value));
        }

        public void EnableStartButton(bool state)
        {
            // SetElementProperty takes a JavaScript literal, so the class string carries its own
            // quotes; state false gives "'button start disabled'".
            SetElementProperty("buttonsStart", "className", "'button start" + (state ? "" : " disabled") + "'");
        }

        public void EnableStopButton(bool state)
        {
            SetElementProperty("buttonsStop", "className", "'button stop" + (state ? "" : " disabled") + "'");
        }

        public void EnablePauseButton(bool state)
        {
            SetElementProperty("buttonsPause", "className", "'button pause" + (state ? "" : " disabled") + "'");
        }

        public void ShowArticle(bool state)
        {

            // Selects by class name "home" rather than by id, and the value is passed without the
            // quotes other calls use.
            SetElementPropertyByClassName("home", "display", state ? "block" : "hide");
        }

        public void EnableFixButton(bool state)
        {
            SetElementProperty("buttonFix", "className", "'button pause" + (state ? "" : " disabled") + "'");
        }

        public void ShowFixButton(bool show)
        {
            // An empty style.display removes the inline value so the stylesheet decides the
            // display, while 'none' hides the element.
            SetElementProperty("buttonFix", "style.display", show ? "''" : "'none'");
            SetElementProperty("underfillingbutton", "style.display", show ? "''" : "'none'");
            // The navigation block moves down 43px while the fix button is shown and returns to
            // 0px when it is hidden.
            if (show)
            {
                SetElementProperty("aside_nav", "style.marginTop", "'43px'");
            }
            else
            {
                SetElementProperty("aside_nav", "style.marginTop", "'0px'");
            }

        }

        public void ShowBottomRegisterButton(bool show)
        {
            SetElementProperty("bottom_register_button", "style.display", show ? "''" : "'none'");
        }

        public void ShowStartButton(bool show)
        {
            SetElementProperty("buttonsStart", "style.display", show ? "''" : "'none'");
        }

        public void ShowPauseButton(bool show)
        {
            SetElementProperty("buttonsPause", "style.display", show ? "''" : "'none'");
        }

        public void ShowResumeButton(bool show)
        {
            SetElementProperty("buttonsResume", "style.display", show ? "''" : "'none'");
        }

        public void ShowStopButton(bool show)
        {
            SetElementProperty("buttonsStop", "style.display", show ? "''" : "'none'");
        }

        public void ShowBigFixButton(bool state)
        {
            SetElementProperty("bigButtonFix", "style.display", state ? "''" : "'none'");
        }


        public void StartStopScanProgressBar(string state)
        {

            // The state string is passed through unchanged; the page's changeScanProgressBarStatus
            // interprets it.
            InvokeScriptMethod("changeScanProgressBarStatus", new object[] { state });
        }

        public void StartStopDownloadProgressBar(int state)
        {
            // The integer state codes for progressBar2 and progressBar3 are understood only by the
            // page script.
            StartStopProgressBar("progressBar2", state);
        }

        public void StartStopFixProgressBar(int state, int pLength)
        {
            StartStopProgressBarReparing("progressBar3", state, pLength);
        }

        #endregion


        /// <summary>
        /// this function is using by different functions
        /// so new functionallity can be added
        /// </summary>
        private void StartStopProgressBar(string id, int state)
        {
            // Shared by the download progress bar; the page function receives the element id and
            // state.
            InvokeScriptMethod("StartStopProgressBar", new object[] { id, state });
        }
        private void StartStopProgressBarReparing(string id, int state, int pLength)
        {
            // Same as above plus the length value used by the repairing bar.
            InvokeScriptMethod("StartStopProgressBarReparing", new object[] { id, state, pLength });
        }


        /// <summary>
        /// Close the container
        /// </summary>
        public void Exit()
        {
            // Goes through WebForm_FormClosing, so outside a system shutdown this does not close
            // the window and becomes the presenter's CloseApplication handling.
            Close();
        }

        /// <summary>
        /// this function is minimize the application
        /// </summary>
        public void Minimize()
        {
            WindowState = FormWindowState.Minimized;
        }

        public void LoadHtmlPage(string path)
        {
            // Once the new page finishes, DocumentCompleted reports its path to the presenter.
            webBrowser1.Navigate(path);
        }

        /// <summary>
        /// this function is show or hide the popup shadow
        /// uses display
        /// </summary>
        /// <param name="show">
        /// if show = true the shadow will show
        /// if show = false the shadow will hide
        /// </param>
        private void ShowPopupShadow(bool show)
        {

            // Called only from ShowPopup, which decides which popups get the shadow.
            SetElementProperty("popupShadow", "style.display", show ? "''" : "'none'");

        }

        #region Shared Popups

        public void ShowPopupWait(bool show)
        {
            // Every wrapper goes through ShowPopup, which hides all popups first, so showing one
            // replaces any other.
            ShowPopup("popupWait", show);
        }

        public void ShowPopupSubmitKey(bool show)
        {
            // Targets the same element as the ShowPopupRegister property.
            ShowPopup("popupRegister", show);
        }

        public void ShowPopupRegisterNow(bool show)
        {
            ShowPopup("popupRegister0", show);
        }

        public void ShowPopupContinueRegistration(bool show)
        {
            ShowPopup("popupRegister1", show);
        }

        public void ShowPopupErrorDetails(bool show)
        {
            ShowPopup("popupErrorDetails", show);
        }

        #endregion

        #region Settings Interface

        public void ClearErrorDetailsTable()
        {
            InvokeScriptMethod("clearErrorDetailsTable", null);
        }

        public void SetErrorDetailsBody(string value)
        {
            InvokeScriptMethod("detailsTableAddBody", new object[] { value });
        }

        public void AddErrorToDetailsTable(bool isChecked, string value, string location, int id)
        {
            // Inserts "\r\n" breaks so no line of the location is longer than 50 characters; see
            // WordWrap.
            location = WordWrap(location, 50);
            InvokeScriptMethod("detailsTableAddRow", new object[] { isChecked, value, location, id.ToString() });
        }

        public void UpdateTotalErrorsSelectedDetails(int total)
        {
            // For example, total 3 displays "3 Items selected for repair".
            SetElementValue("totalErrorSelectedDetails", total.ToString() + " Items selected for repair");

        }

        public void UpdateTotalErrorsDetectedDetails(int total, int errorGroup)
        {
            // Only groups 1 to 5 map onto errorGroups, which is indexed by group minus one; 0 or 6
            // throws before anything reaches the page.
            if (errorGroup < 1 || errorGroup > 5)
            {
                throw new Exception("Unknown Error Group was passed to 'UpdateTotalErrorsDetectedDetails' method!");
            }

            // The label and count go in as markup. For example, group 3 with total 7 gives
            // "Startup Errors&nbsp;<span>7  issues detected. View full details below</span>".
            SetElementValue("totalErrorsDetectedDetails", errorGroups[errorGroup - 1]
                                                        + "&nbsp;<span>"
                                                        + total.ToString() + "  issues detected. View full details below"
                                                        + "</span>");

        }

        public void AddSectionToDetailsTable(string name, string description)
        {
            InvokeScriptMethod("detailsTableAddSection", new object[] { name, description });
        }

        public void CheckErrorInDetailsTable(int id, bool check)
        {
            // Passed in the literal form SetElementProperty expects: bare true to check, an empty
            // string literal to clear.
            string cssBoolean = check ? "true" : "''";

            SetElementProperty("errorCheckBox" + id, "checked", cssBoolean);
        }

        public void CheckAllErrorsInDetailsTable()
        {
            InvokeScriptMethod("checkAllErrorsInDetailsTable", null);
        }

        public void CheckThreatInDetailsTable(int id, bool check)
        {
            string cssBoolean = check ? "true" : "''";

            // Same checked or empty literal as CheckErrorInDetailsTable, on the threat table's
            // checkbox ids.
            SetElementProperty("threatDetailsCheckBox" + id, "checked", cssBoolean);
        }

        #endregion

        #region SummaryPage

        public void UpdateSystemInformation(string OS, string OSArchitecture,
                                            string RAM, string CPU)
        {
            // The four values are joined into markup with <br /> and written as inner HTML, so any
            // markup in them is rendered.
            SetElementValue("systemInfo", "<h3>System Information</h3>" + OS + "<br />" + OSArchitecture + "<br />" + RAM + "<br />" + CPU);
        }


        #endregion

        #region Register Interface
        public void UpdateTotalErrosOnRegisterNow(int total)
        {
            // The same count, padded with non-breaking spaces, goes into all three places on the
            // register page.
            SetElementValue("registerNowTotalErrors1", "&nbsp;" + total + "&nbsp;");
            SetElementValue("registerNowTotalErrors2", "&nbsp;" + total + "&nbsp;");
            SetElementValue("registerNowTotalErrors3", "&nbsp;" + total + "&nbsp;");
        }

        public void PasteLicenseKeyFromClipboard(string key)
        {
            // JsonConvert.ToString with a single-quote delimiter turns the key into a quoted,
            // escaped JavaScript string literal, for example AB-12 becomes 'AB-12'; a quote inside
            // the key is escaped and does not end the literal.
            SetElementProperty("licenseKeyRegister", "value", JsonConvert.ToString(key, '\''));

        }
        #endregion

        public void UpdateLicenseKeyInRegister(string key)
        {
            SetElementProperty("licenseKeyRegister", "value", JsonConvert.ToString(key, '\''));
        }

        public void UpdateLicenseKeyInAbout(string key)
        {
            SetElementProperty("licenseKeyAbout", "value", JsonConvert.ToString(key, '\''));
        }

        public void NavigateToTab(string tabName, string urlParams = null)
        {
            // urlParams may stay null; it is passed to the page's navigateToTab as given.
            InvokeScriptMethod("navigateToTab", new object[] { tabName, urlParams });

        }
        #region ThreatDetails

        public bool ThreatDetailsShow { set { ShowPopup("popupThreatDetails", value); } }
        /// <summary>
        /// These write-only properties each turn their value into text with "" + value, so a null
        /// string shows as empty.
        /// </summary>
        public uint ThreatDetailsTotalTitle { set { SetElementValue("threatDetailsTotalTitle", "" + value); } }
        public uint ThreatDetailsTotalSubtitle { set { SetElementValue("threatDetailsTotalSubtitle", "" + value); } }
        /// <summary>
        /// A DateTime here, like the TimeSpan below, is shown in its default ToString form for the
        /// current culture.
        /// </summary>
        public DateTime ThreatDetailsStartTime { set { SetElementValue("threatDetailsTime", "" + value); } }
        public TimeSpan ThreatDetailsDuration { set { SetElementValue("threatDetailsDuration", "" + value); } }
        public string ThreatDetailsRunType { set { SetElementValue("threatDetailsRunType", "" + value); } }
        public string ThreatDetailsScanType { set { SetElementValue("threatDetailsScanType", "" + value); } }
        public string ThreatDetailsDefVersion { set { SetElementValue("threatDetailsDefVersion", "" + value); } }

        public uint ThreatDetailsProcess { set { SetElementValue("threatDetailsProc", "" + value); } }
        public uint ThreatDetailsFiles { set { SetElementValue("threatDetailsFiles", "" + value); } }
        public uint ThreatDetailsRegistry { set { SetElementValue("threatDetailsRegs", "" + value); } }
        public uint ThreatDetailsCookies { set { SetElementValue("threatDetailsCookies", "" + value); } }

        public uint ThreatDetailsProcessTraces { set { SetElementValue("threatDetailsProcTraces", "" + value); } }
        public uint ThreatDetailsFilesTraces { set { SetElementValue("threatDetailsFilesTraces", "" + value); } }
        public uint ThreatDetailsRegistryTraces { set { SetElementValue("threatDetailsRegsTraces", "" + value); } }
        public uint ThreatDetailsCookiesTraces { set { SetElementValue("threatDetailsCookiesTraces", "" + value); } }

        public void ThreatDetailsAddThreat(bool isChecked, string recommendedAction,
                    string riskName, int id, string riskCategory, int riskTraces,
                    string riskLevelDescription, int riskLevel)
        {
            // Unlike AddErrorToDetailsTable, the id is passed as a number, not as a string.
            InvokeScriptMethod("threatDetailsTableAddRow", new object[] {
                                                        isChecked, recommendedAction, riskName, id, riskCategory,
                                                        riskTraces, riskLevelDescription, riskLevel});
        }

        public void ThreatDetailsClearTable()
        {
            InvokeScriptMethod("clearThreatDetailsTable", null);
        }

        public void SetSettingsCheckBox(string name, bool value)
        {
            // Here the checked case is a quoted 'true' string rather than the bare true used for
            // the details-table checkboxes.
            SetElementProperty("settings_General_" + name, "checked", "" + (value ? "'true'" : "''"));
        }
        #endregion


        #region ON CLOSE POPUP

        #region Publisher
        public bool ShowCompleteScanPopup { set { ShowPopup("popupOnClose_CompleteScan", value); } }
        public bool ShowFixErrorsPopup { set { ShowPopup("popupOnClose_FixErrors", value); } }
        public bool ShowZeroErrorPopup { set { ShowPopup("popupOnClose_ZeroError", value); } }

        /// <summary>
        /// ShowPopup calls this before every show or hide.
        /// </summary>
        public void HideAllPopups() { InvokeScriptMethod("HideAllPopups", null); }


        /// <summary>
        /// Zero shows "Excellent" in green; any other value, negatives included, shows "Poor" in
        /// red. For example, 5 writes "5" and "Poor" and colours both red.
        /// </summary>
        public int TotalErrorsInFixErrorsPopup
        {
            set
            {
                SetElementValue("popupOnClose_TotalErrors", value.ToString());
                if (value == 0)
                {

                    SetElementValue("popupOnClose_systemHealth", "Excellent");
                    SetElementProperty("popupOnClose_TotalErrors", "style.color", "'#008000 !important'");
                    SetElementProperty("popupOnClose_systemHealth", "style.color", "'#008000 !important'");

                }
                else
                {
                    SetElementValue("popupOnClose_systemHealth", "Poor");
                    SetElementProperty("popupOnClose_TotalErrors", "style.color", "'#FF0000 !important'");
                    SetElementProperty("popupOnClose_systemHealth", "style.color", "'#FF0000 !important'");
                }


            }

        }

        /// <summary>
        /// Starts the fix-errors sprite at the given progress, animating downward like the error
        /// group sprites.
        /// </summary>
        public int ProgressInFixErrorsPopup { set { StartSprite("#popupOnClose_FixErrorsSprite", value, "down"); } }

        #endregion
        #endregion

        #region Upate Popups
        #region Publisher
        /// <summary>
        /// Each of these goes through ShowPopup, so turning one on hides whichever popup was open.
        /// </summary>
        public bool ShowUpdateWaitPopup { set { ShowPopup("popupUpdates_Wait", value); } }
        public bool ShowUpdatesAvailablePopup { set { ShowPopup("popupUpdates_Available", value); } }
        public bool ShowUpdatesUptodatePopup { set { ShowPopup("popupUpdates_Uptodate", value); } }
        public bool ShowUpdateDownloadingPopup { set { ShowPopup("popupUpdates_Downloading", value); } }
        public bool ShowUpdateDownloadCompletedPopup { set { ShowPopup("popupUpdates_DownloadCompleted", value); } }

        #endregion
        #endregion

        #region About Popup

        /// <summary>
        /// value.ToString() runs before InvokeScriptMethod's try block, so a null value throws here
        /// instead of being logged.
        /// </summary>
        public System.Version UpdateProductVersionInAbout { set { SetElementValue("aboutPage_ProductVersion", value.ToString()); } }
        public string UpdateLicenseVersionInAbout { set { SetElementValue("aboutLicenseVersion", value.ToString()); } }
        public string UpdateSubscriptionTypeInAbout { set { SetElementValue("aboutSubscription", value.ToString()); } }
        /// <summary>
        /// Same empty or 'none' display toggle as the other show methods, applied to one element.
        /// </summary>
        public bool ShowGetLicenseButton { set { SetElementProperty("aboutGetLicenseButton", "style.display", value ? "''" : "'none'"); } }

        #endregion

        #region Popup After Wait

        #region Publisher
        public bool ShowAfterWaitFixAllPopup { set { ShowPopup("popupAfterWait", value); } }
        public int AfterWaitFixAllPopup_TotalErrorsInTitle
        {
            set
            {
                // For example, 12 displays "12 ERRORS FOUND!".
                SetElementValue("popupAfterWait_TotalErrorCount1", value.ToString() + " ERRORS FOUND!");
            }
        }
        public int AfterWaitFixAllPopup_TotalErrorsInContent
        {
            set
            {
                SetElementValue("popupAfterWait_TotalErrorCount2", value.ToString());
            }
        }
        public string AfterWaitFixAllPopup_SystemHealth
        {
            set
            {
                SetElementValue("popupAfterWait_SystemHealth", value.ToString());
            }
        }
        /// <summary>
        /// The damage level is shown as a sprite position rather than as text.
        /// </summary>
        public int AfterWaitFixAllPopup_DamageLevel { set { StartSprite("#popupAfterWait_DamageLevel", value, "down"); } }

        #endregion
        #endregion

        #region Register Popup

        #region Page Starts Here
        public bool ShowPopupRegister { set { ShowPopup("popupRegister", value); } }
        /// <summary>
        /// Uses the licenseKeyRegister1 field of this popup, not the licenseKeyRegister field used
        /// by the paste and update methods.
        /// </summary>
        public string SetPopupRegisterLicense { set { SetElementProperty("licenseKeyRegister1", "value", JsonConvert.ToString(value, '\'')); } }


        #region Start of Ugrade to AV Popup

        public bool ShowPopupRegisterUpgradeToAV { set { ShowPopup("popupRegister_upgradeToAV", value); } }
        /// <summary>
        /// Same quoted literal as above, written into licenseKeyRegister2 of the upgrade popup.
        /// </summary>
        public string SetPopupRegisterUpgradeToAVLicense { set { SetElementProperty("licenseKeyRegister2", "value", JsonConvert.ToString(value, '\'')); } }


        #endregion

        #endregion

        public bool HilightRegisterAntivirusErrorGroup
        {
            set
            {
                // The bool goes to the page function unchanged.
                InvokeScriptMethod("HilightRegisterAntivirusErrorGroup", new object[] { value });
            }
        }
        #endregion

        #region Fix Details Popup

        public void ClearFixDetailsTable()
        {
            InvokeScriptMethod("clearFixDetailsTable", null);
        }

        public void AddFixToDetailsTable(bool isFixed, string value, string location, int id)
        {
            // Same 50-column wrap as the error details table.
            location = WordWrap(location, 50);
            InvokeScriptMethod("fixDetailsTableAddRow", new object[] { isFixed, value, location, id.ToString() });
        }


        #endregion

        #region Fixing Progress Popup

        public bool ShowFixingProgress { set { ShowPopup("fixErrorsWaiting", value); } }

        #endregion

        #region Popup Fix Details
        public bool ShowPopupFixDetailes { set { ShowPopup("popupFixDetails", value); } }
        /// <summary>
        /// THIS METHOD SHOWS AND HIDES THE DAMAGE LEVEL SPRITE
        /// </summary>
        /// <param name="section"></param>
        /// <param name="show"></param>
        public void ShowDamageLevel(int section, bool show)
        {
            // This toggles the element that UpdateErrorGroupProgress animates through
            // "#resultsSprite" plus the same number.
            SetElementProperty("resultsSprite" + section, "style.display", show ? "''" : "'none'");
        }

        public string UpdatePopupFixTitle { set { SetElementValue("totalFixedProblemsDetails", value); } }

        public void AddSectionToFixDetailsTable(string name, string description)
        {
            InvokeScriptMethod("fixDetailsTableAddSection", new object[] { name, description });
        }

        #endregion

        #region Page 3
        #region Sync For Settings Page
        /// <summary>
        /// Called from page script, which gets the presenter's string result back in the same call.
        /// </summary>
        public string SettingsSync(string syncType, string objectName, string objectJson)
        {
            return _presenter.SettingsPageSync(syncType, objectName, objectJson);
        }
        #endregion
        #endregion

        #region Zero Error Screen
        public bool ShowZeroErrorsScreen { set { ShowPopup("zeroErrorsScreen", value); } }
        public string UpdateZeroErrorsScreenScanTime { set { SetElementValue("zeroErrorsScreenTime", value); } }
        #endregion

        #region Fix Complete

        public bool ShowFixComplete { set { ShowPopup("fixErrorsComplete", value); } }

        #region Fixing Progress

        public int FixingProgressTotalErrors { set { SetElementValue("fixErrorsWaitingTotalErrors", value.ToString() + "&nbsp"); } }

        /// <summary>
        /// State 0, 1 and 2 each pick a status class; any other state leaves the element unchanged.
        /// For example, id 3 with state 2 sets fixErrorsWaitingGroup3 to 'level status_skipped'.
        /// </summary>
        public void FixingProgressGroupStatus(int id, int state)
        {


            if (state == 0)
            {
                SetElementProperty("fixErrorsWaitingGroup" + id.ToString(), "className", "'level status_img_1'");
            }
            else if (state == 1)
            {
                SetElementProperty("fixErrorsWaitingGroup" + id.ToString(), "className", "'level status_img'");
            }
            else if (state == 2)
            {
                SetElementProperty("fixErrorsWaitingGroup" + id.ToString(), "className", "'level status_skipped'");
            }
        }
        #endregion




        #endregion
        #region LicenceStatus

        /// <summary>
        /// The license is fetched through the presenter on every call.
        /// </summary>
        public bool islicenceStatusValid()
        {
            // Any status other than Valid counts as invalid.
            if (_presenter.getLicense().Status != Licensing.LicenseStatus.Valid)
            {
                return false;
            }
            else
            {
                return true;
            }
        }
        #endregion

        #region Live Help

        public bool ShowLiveHelpNumber
        {
            set
            {
                if (value)
                {
                    // Calls the page's global eval with a jQuery snippet, which shows or hides
                    // every element with the liveHelp class.
                    InvokeScriptMethod("eval", new object[] { "$('.liveHelp').show();" });
                }
                else
                {
                    InvokeScriptMethod("eval", new object[] { "$('.liveHelp').hide();" });
                }
            }
        }
        #endregion
        #region ADD Register nav

        /// <summary>
        /// Besides the two nav elements, the aside_nav class switches between 'aside_nav' and
        /// 'aside_nav_4rows' depending on whether the register entry is shown.
        /// </summary>
        public bool ShowRegisterNowNavigation 
        {
            set
            {
                SetElementProperty("register_now_nav", "style.display", value ? "''" : "'none'");
                SetElementProperty("bottom_register_buttontohide", "style.display", value ? "''" : "'none'");
                if (value)
                {
                    SetElementProperty("aside_nav", "className", "'aside_nav'");
                }
                else
                {
                    SetElementProperty("aside_nav", "className", "'aside_nav_4rows'");
                }
            }
        }

        #endregion

        #region downloadAnimation

        public void SetDownloadProgressBar(int progress)
        {
            InvokeScriptMethod("SetDownloadProgressBar", new object[] { progress });
        }

        #endregion

        #region On Application Close

        /// <summary>
        /// Set true by WndProc on WM_QUERYENDSESSION and read by WebForm_FormClosing; only the
        /// constructor sets it false.
        /// </summary>
        public bool SystemIsShuttingDown { get; set; }

        #endregion

        #region Domain Objects

        public void InvokeObjectMethodOnIFrameDomain(string domain, string objectName, string method, string json)
        {
            // The JSON string is passed as is; the page function works out which object and method
            // it targets.
            InvokeScriptMethod("callObjectMethodInIframeDomain", new object[] { domain, objectName, method, json });
        }

        public void InvokeObjectMethodOnDomain(string domain, string objectName, string method, string json)
        {
            InvokeScriptMethod("callObjectMethodOnDomain", new object[] { domain, objectName, method, json });
        }

        #endregion
        #endregion

        #region Custom Events

        #region DotNet to JavaScript Interface

        /// <summary>
        /// Calls a java  script method by a given name and array of arguments 
        /// </summary>
        /// <param name="name"> method name </param>
        /// <param name="args"> method arguments</param>
        private void InvokeScriptMethod(String name, Object[] args)
        {
            // Any exception, including one thrown inside the delegate on the UI thread and
            // rethrown by Invoke, is logged and not rethrown, so callers get no sign that the page
            // call failed.
            try
            {

                EmptyDelegate invoker = delegate
                {
                    webBrowser1.Document.InvokeScript(name, args);
                };
                // From another thread, Invoke blocks until the script call has run on the UI
                // thread; on the UI thread the delegate runs directly.
                if (InvokeRequired)
                    Invoke(invoker);
                else
                    invoker();
            }
            catch (Exception e)
            {
                Utils.Logger.Report_Error(e, "WebForm \nInvokeScriptMethod");
            }
        }

        /// <summary>
        /// Unlike InvokeScriptMethod, this runs on the calling thread. A null script result makes
        /// ToString throw, which is logged and turns into a null return.
        /// </summary>
        private string InvokeScriptMethodWithReturnValue(String name, Object[] args)
        {
            try
            {
                return webBrowser1.Document.InvokeScript(name, args).ToString();
            }
            catch (Exception e)
            {
                Utils.Logger.Report_Error(e, "WebForm \nInvokeScriptMethod");
            }

            return null;
        }


        #region Functions sended abroad

        public void OnJavaScriptError(string error)
        {
            // Page script reports its errors here, since script error dialogs are suppressed.
            _presenter.NotifyJSError(error);
        }

        public void EnableZeroError()
        {
        }

        public void OnCompleteLoading(string path)
        {
            // The page's own completion report goes to the same presenter method as
            // webBrowser1_DocumentCompleted.
            _presenter.NavigateCompleted(path);
        }

        public bool checkIsScannerOrFixedStatus(string selectedTab)
        {
            return _presenter.IsAllowedNavigationToPage();
        }

        public void AddDisableclassTotable(bool[] values)
        {
            // Only the first four entries are sent. A shorter array throws
            // IndexOutOfRangeException before InvokeScriptMethod's try block, so the error goes
            // back to the calling script.
            InvokeScriptMethod("addDisableclassToDisableArea", new object[] { values[0], values[1], values[2], values[3] });
        }

        #endregion

        #endregion
        #endregion

        #region Private Helper functions

        #region Codebehind updates Webkit
        #region Calling From Code
        /// <summary>
        /// Starts sprite animation
        /// </summary>
        /// <param name="spriteId"></param>
        /// <param name="progress"></param>
        /// <param name="direction"></param>
        private void StartSprite(string spriteId, int progress, string direction)
        {
            // progress is passed twice, as two separate arguments of the page's setSprite.
            InvokeScriptMethod("setSprite", new object[] { spriteId, progress, progress, direction });
        }

        /// <summary>
        /// Set html element value by the given ellement id
        /// </summary>
        /// <param name="id"></param>
        /// <param name="value"></param>
        private void SetElementValue(string id, string value)
        {
            // The value is written as inner HTML, so text containing '<' or '&' is parsed as
            // markup. Callers rely on this for &nbsp; and <span>.
            InvokeScriptMethod("SetElementInnerHtml", new object[] { id, value });
        }

        /// <summary>
        /// Set html element value by the given ellement id and property
        /// </summary>
        /// <param name="id"></param>
        /// <param name="property"></param>
        /// <param name="value"></param>
        private void SetElementProperty(string id, string property, string value)
        {
            // value is JavaScript literal text: callers wrap strings in single quotes, as in
            // "'none'", and pass bare true for booleans.
            InvokeScriptMethod("SetElementProperty", new object[] { id, property, value });
        }

        private void SetElementPropertyByClassName(string id, string property, string value)
        {
            // Same as SetElementProperty but selects by class name instead of by id.
            InvokeScriptMethod("SetElementPropertyByClassName", new object[] { id, property, value });
        }


        private string SetProgressBarColor(string id, string type)
        {

            // The only helper that reads a value back from the page, so it goes through
            // InvokeScriptMethodWithReturnValue.
            return InvokeScriptMethodWithReturnValue("OverviewPageSync", new object[] { id, type });
        }

        #endregion

        #region Shared Popups
        /// <summary>
        /// Show/Hide popup
        /// </summary>
        /// <param name="id">Id of popup container element</param>
        /// <param name="visible">Is visible</param>
        private void ShowPopup(string id, bool visible)
        {
            // Every call starts by hiding all popups, so at most one remains visible afterwards,
            // and a call with false leaves none shown.
            HideAllPopups();

            // The listed popups never touch the shadow. For example, ShowPopup("popupWait", true)
            // also shows the shadow, while ShowPopup("popupFixDetails", true) leaves it as it is.
            if (id != "popupErrorDetails" &&
                id != "popupThreatDetails" &&
                 id != "popupFixDetails" &&
                  id != "zeroErrorsScreen" &&
                   id != "fixErrorsComplete" &&
                    id != "fixErrorsWaiting")
            {
                ShowPopupShadow(visible);
            }

            SetElementProperty(id, "style.display", visible ? "''" : "'none'");


        }
        #endregion

        #region Word wrap
        /// <summary>
        /// Splits the text at existing "\r\n" breaks, cuts each segment into chunks of at most
        /// width characters at the last whitespace, and ends every chunk with "\r\n". For example,
        /// "hello world foo" at width 11 gives "hello\r\nworld foo\r\n". An empty string returns
        /// empty and null throws.
        /// </summary>
        public static string WordWrap(string the_string, int width)
        {
            int pos, next;
            string _break = "\r\n";
            StringBuilder sb = new StringBuilder();

            // A width below 1 returns the input unchanged, with no breaks added.
            if (width < 1)
                return the_string;

            for (pos = 0; pos < the_string.Length; pos = next)
            {
                int eol = the_string.IndexOf(_break, pos);

                // With no further break the segment runs to the end of the string, and the outer
                // loop stops after it.
                if (eol == -1)
                    next = eol = the_string.Length;
                else
                    next = eol + _break.Length;

                // An empty segment, as between two consecutive breaks, produces just one break.
                if (eol > pos)
                {
                    do
                    {
                        int len = eol - pos;

                        // BreakLine only runs when the segment is longer than width, so all the
                        // characters it reads are inside the segment.
                        if (len > width)
                            len = BreakLine(the_string, pos, width);

                        sb.Append(the_string, pos, len);
                        sb.Append(_break);

                        pos += len;

                        // Skips the whitespace the cut fell on so the next chunk starts at a
                        // non-blank character.
                        for (; pos < eol && char.IsWhiteSpace(the_string[pos]); pos++)
                            ;
                    } while (eol > pos);
                }
                else sb.Append(_break);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns how many characters to take from pos: up to the last whitespace within max
        /// characters, without the whitespace run before it, or exactly max when there is none. It
        /// returns 0 when the only whitespace is at the very start, and WordWrap then writes an
        /// empty line and skips that whitespace.
        /// </summary>
        static int BreakLine(string text, int pos, int max)
        {
            // Find last whitespace in line
            int i = max - 1;
            while (i >= 0 && !char.IsWhiteSpace(text[pos + i]))
                i--;
            if (i < 0)
                return max; // No whitespace found; break at maximum length

            // Find start of whitespace
            while (i >= 0 && char.IsWhiteSpace(text[pos + i]))
                i--;

            // Return length of text before whitespace
            return i + 1;
        }
        #endregion
        #endregion
        #endregion

        #region Events and Delegates

        /// <summary>
        /// Lets InvokeScriptMethod hand its script call to Invoke as a delegate.
        /// </summary>
        private delegate void EmptyDelegate();

        #endregion

        #region Page Two Like Button Event

        #region USB Device Notification

        /// <summary>
        /// The flags value 0 used below asks for notifications as window messages to the given
        /// handle.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);

        [DllImport("user32.dll")]
        static extern bool UnregisterDeviceNotification(IntPtr handle);

        /// <summary>
        /// Static, so it holds the handle from the most recent registration, and the unregistration
        /// uses that handle.
        /// </summary>
        static IntPtr notificationHandle;

        public static void RegisterUsbDeviceNotification(IntPtr windowHandle)
        {
            DEV_BROADCAST_DEVICEINTERFACE dbi = new DEV_BROADCAST_DEVICEINTERFACE
            {
                DeviceType = DbtDevtypDeviceInterface,
                Reserved = 0,
                ClassGuid = GuidDevinterfaceUSBDevice,
                Name = string.Empty
            };

            // Size covers the whole struct, including the fixed 255-character Name buffer, and
            // must be set before the struct is copied into unmanaged memory.
            dbi.Size = Marshal.SizeOf(dbi);
            IntPtr buffer = Marshal.AllocHGlobal(dbi.Size);
            Marshal.StructureToPtr(dbi, buffer, true);

            notificationHandle = RegisterDeviceNotification(windowHandle, buffer, 0);
            // The unmanaged copy is used only for the registration call and is freed as soon as it
            // returns.
            Marshal.FreeHGlobal(buffer);
        }

        public static void UnregisterUsbDeviceNotification()
        {
            // Called from Dispose with the stored handle.
            UnregisterDeviceNotification(notificationHandle);
        }

        private string GetDeviceUniqueId(DEV_BROADCAST_DEVICEINTERFACE dvi)
        {
            return dvi.Name;
        }

        /// <summary>
        /// Sequential layout mirrors the Windows device-interface broadcast header: size, device
        /// type at offset 4 (the field WndProc reads), reserved, class GUID, then the name inline
        /// as a fixed-size 255-character buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public int Size;
            public int DeviceType;
            public int Reserved;
            public Guid ClassGuid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string Name;
        }

        #endregion

        #region Browser Mouse events

        /// <summary>
        /// Called from page script with page coordinates; 1 is taken as the left button, and other
        /// buttons do not start a drag.
        /// </summary>
        public void BrowserMouseDown(int X, int Y, int button)
        {
            if (button == 1)                //  1 = left button
            {
                _dragMouse = true;
                _mouseX = X;
                _mouseY = Y;
            }
        }

        public void BrowserMouseUp(int X, int Y)
        {
            _dragMouse = false;
        }

        public void BrowserMouseOut(int X, int Y)
        {
            _dragMouse = false;
        }

        public void BrowserMouseMove(int X, int Y)
        {
            if (_dragMouse)
            {
                // Moves the window by how far the cursor has moved from the press point. For
                // example, at location (100,100) with a press at (10,20), a move to (15,18) puts
                // the window at (105,98).
                this.Location = new Point((this.Location.X - _mouseX) + X, (this.Location.Y - _mouseY) + Y);
            }
        }

        /// <summary>
        /// Called from page script for clicks. A null id is ignored, ids matching none of the
        /// branches do nothing, and exact ids are tested before the settings-prefix branch.
        /// </summary>
        public void ElementClicked(string text, string id, string className, string parentClassName)
        {
            if (id == null)
            {
                return;
            }

            if (id == "nav_update")
            {
                if (CheckForUpdatesClick != null)
                {
                    CheckForUpdatesClick();
                }
            }
            else if (id == "register_now_naw")
            {
                _presenter.RegisterNowButtonClicked();
            }
            else if (id.Contains("settings_General_"))
            {
                if (OnSettingsClick != null)
                {
                    // For example, "settings_General_autoStart" passes "autoStart" to the handler.
                    OnSettingsClick(id.Replace("settings_General_", ""));
                }
            }
            else if (id == "cancelUpdate")
            {
                if (UpdatePageClick != null)
                {
                    UpdatePageClick();
                }
            }
            else if (id == "bottom_register_button")
            {
                _presenter.RegisterNowButtonClicked();
            }
            else if (id == "scanAreasStartScan")
            {
                _presenter.StartButtonClicked();
            }
        }
        #endregion

        #region Page Three Like Button Event

        public void SubmitActivationKey(string key)
        {
            // Page script hands the typed key to the presenter, which does the checking.
            _presenter.SubmitActivationKeyClicked(key);
        }
        #endregion

        #region feedback FrameCubeJosn Event

        public void SendQuestionForm(string userName, string userEmail, string messageText, string driverName, bool isSpecificMessage)
        {
            _presenter.SendQuestionForm(userName, userEmail, messageText, driverName, isSpecificMessage);
        }
        #endregion

        #region GUI Updates

        /// <summary>
        /// These methods are entry points for page script through window.external, and each passes
        /// its arguments straight to the presenter.
        /// </summary>
        public void MainPageNavigateRequest(UI.Pages.Main.Pages page)
        {
            _presenter.MainPageNavigateRequest(page);
        }

        public void MainPageClicked(UI.Pages.Main.Buttons button)
        {
            _presenter.MainPageClicked(button);
        }

        public void UpdatePageClicked(UI.Pages.Update.Buttons button)
        {
            _presenter.UpdatePageClicked(button);
        }

        public void OverviewPageClicked(UI.Pages.Overview.Buttons button)
        {
            _presenter.OverviewPageClicked(button);
        }

        public void RegisterFlowPopupClicked(UI.Popups.RegisterFlow.Buttons button)
        {
            _presenter.RegisterFlowPopupClicked(button);
        }

        public void SystemScanPageClicked(UI.Pages.SystemScan.Buttons button)
        {
            _presenter.SystemScanPageClicked(button);
        }

        public void DriverSelectedClicked(string deviceName, string category)
        {
            _presenter.DriverSelectedClicked(deviceName, category);
        }

        public void AboutPageClicked(UI.Pages.AboutPage.Buttons button)
        {
            _presenter.AboutPageClicked(button);
        }

        public void UpdateDriverClicked(string name, string category)
        {
            _presenter.UpdateDriverClicked(name, category);
        }

        public void IgnoreDriverClicked(string name, string category)
        {
            _presenter.IgnoreDriverClicked(name, category);
        }

        public void DriverFeedback(string name, string category, Scanner.DriverFeedbackType feedbackType, string comment)
        {
            _presenter.DriverFeedback(name, category, feedbackType, comment);
        }

        public void UpdateDriverPopupClicked(UI.Popups.UpdateDrivers.Buttons button)
        {
            // Goes to the presenter's UpdateDriverClicked overload that takes a popup button, not
            // the one that takes a driver name.
            _presenter.UpdateDriverClicked(button);
        }

        public void ActivationLightboxClicked()
        {
            _presenter.ActivationLightboxClicked();
        }

        public void PasteLicenseKeyClicked()
        {
            // Does nothing when no handler is subscribed.
            if (PopupRegisterPasteLicense != null) PopupRegisterPasteLicense();
        }

        public void ShowMessageBox(string message, string title)
        {
            _presenter.ShowMessageBox(message, title);
        }
        #endregion
        #endregion
    }
}
