/*
 * Hosts a borderless, always-on-top window whose whole surface is a web page, and lets that page
 * control the window through script calls. The constructor starts navigation and exposes the form
 * to page script. The page then calls OnCompleteLoading, which sends the device name and browser
 * type to the page as JSON and brings the window to the front. Dragging, minimizing and closing
 * are also requested from the page, using mouse positions reported by script rather than WinForms
 * mouse events. Calls into the page go through InvokeScriptMethod, which moves them to the UI
 * thread and logs any failure.
 */
using System;
using System.Windows.Forms;
using TordaVel.MVP;
using TordaVel.UI.Popups;
using TordaVel.Utils;
using TordaVel.Utils.Helpers;
using Newtonsoft.Json;

namespace TordaVel.GUI.Forms
{
    /// <summary>
    /// Lets the WebBrowser expose this form to page script through ObjectForScripting, so every
    /// public method here can be called from the page.
    /// </summary>
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public class UpdateDriverFromWeb : Form
    {
        /// <summary>
        /// Json.NET serializes this into the payload of OnCompleteLoading, so the field names
        /// become the JSON property names the page reads.
        /// </summary>
        private class UpdateFromWebData
        {
            public string DeviceName;
            public BrowserInformation.BrowserApplication BrowserType;
        }

        /// <summary>
        /// Drag state shared by the four Browser* mouse handlers; _mouseX and _mouseY hold the page
        /// coordinates where the press began.
        /// </summary>
        private bool _dragMouse = false;
        private int _mouseX;
        private int _mouseY;
        private string _deviceName;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.WebBrowser webBrowser1;
        private System.ComponentModel.BackgroundWorker backgroundWorker1;

        public UpdateDriverFromWeb(string deviceName)
        {
            _deviceName = "";
            InitializeComponent();
            this.FormBorderStyle = FormBorderStyle.None;
            this.DoubleBuffered = true;

            webBrowser1.WebBrowserShortcutsEnabled = false;
            webBrowser1.IsWebBrowserContextMenuEnabled = false;
            webBrowser1.ScriptErrorsSuppressed = true;
            webBrowser1.ObjectForScripting = this;
            webBrowser1.Navigate(new Uri(UIPages.UpdateFromWeb));

            webBrowser1.DocumentCompleted += webBrowser1_DocumentCompleted;

            // Showing and then hiding creates the window handle without leaving the form on
            // screen, so ShowWindowInFront's IsHandleCreated check can pass and BeginInvoke has a
            // handle to post to.
            Visible = true;
            Visible = false;
            // Keeps the current X and places the bottom edge 35 pixels above the primary screen's
            // bottom; for example, a screen bottom of 1080 and a height of 265 give Y = 780.
            Location = new System.Drawing.Point(Location.X, Screen.PrimaryScreen.Bounds.Bottom - Height - 35);
            _deviceName = deviceName;
        }

        public void webBrowser1_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            if (((WebBrowser)sender).ReadyState != WebBrowserReadyState.Complete)
                return;

            if (e.Url.AbsolutePath != (sender as WebBrowser).Url.AbsolutePath)
                return;
        }

        public void ShowWindowInFront()
        {
            // Posts the call instead of running it, so the show runs later on the UI thread even
            // when the request comes from page script; if there is no handle yet, nothing happens.
            if (IsHandleCreated)
                BeginInvoke((Action)(() => ShowAndActivate()));
        }

        public void Exit()
        {
            this.Close();
        }

        public void Minimize()
        {
            WindowState = FormWindowState.Minimized;
        }

        public void BrowserMouseDown(int X, int Y, int button)
        {
            // Only a button value of 1 starts a drag; other values leave the drag state as it is.
            if (button == 1)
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
                // X and Y are page coordinates and the page moves with the form, so the anchor
                // stays valid: pressing at (100, 20) and moving to (110, 25) shifts the form 10
                // right and 5 down.
                Location = new System.Drawing.Point(Location.X + X - _mouseX, Location.Y + Y - _mouseY);
            }
        }

        public void OnJavaScriptError(String error)
        {

        }

        public void OnCompleteLoading(String path)
        {
            var data = new UpdateFromWebData()
            {
                DeviceName = _deviceName,
                BrowserType = BrowserInformation.GetBrowserType()
            };
            var json = JsonConvert.SerializeObject(data);
            // Calls the page function callObjectMethodOnDomain with domain "Toasters", object
            // "UpdateFromWebModel" and method "set", passing the JSON as a string.
            InvokeObjectMethodOnDomain("Toasters", "UpdateFromWebModel", "set", json);
            Visible = true;
            ShowWindowInFront();
        }

        public void InvokeObjectMethodOnDomain(string domain, string objectName, string method, string json)
        {
            InvokeScriptMethod("callObjectMethodOnDomain", new object[] { domain, objectName, method, json });
        }
        private void InvokeScriptMethod(string name, params object[] args)
        {
            Action callback = () =>
            {
                webBrowser1.Document.InvokeScript(name, args);
            };
            try
            {
                // The WebBrowser must be used on its owning thread, so calls from other threads
                // are run synchronously through Invoke; an exception raised in the script call is
                // logged, not rethrown.
                if (InvokeRequired)
                {
                    this.Invoke(callback);
                }
                else
                {
                    callback();
                }
            }
            catch (Exception e)
            {
                Logger.Report_Error(e, "WebForm \nInvokeScriptMethod");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UpdateDriverFromWeb));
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
            this.webBrowser1.Size = new System.Drawing.Size(1190, 265);
            this.webBrowser1.TabIndex = 0;
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.WorkerReportsProgress = true;
            this.backgroundWorker1.WorkerSupportsCancellation = true;
            // 
            // UpdateDriverFromWeb
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1190, 265);
            this.ControlBox = false;
            this.Controls.Add(this.webBrowser1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "UpdateDriverFromWeb";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Driver Whiz";
            this.TopMost = true;
            this.ResumeLayout(false);
        }

        private void ShowAndActivate()
        {
            Visible = true;
            Activate();
            Focus();
            Show();
            WindowState = FormWindowState.Normal;
            // Runs last, after the window is visible and restored from minimized, and passes the
            // native handle to the foreground helper.
            WindowFocus.ForceWindowToForeground(Handle);
        }
    }
}
