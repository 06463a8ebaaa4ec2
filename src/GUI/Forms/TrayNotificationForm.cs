using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using TordaVel.Utils;

namespace TordaVel.GUI.Forms
{
    /// <summary>
    /// The toaster window: a borderless web page that slides in at the bottom right of the screen.
    /// COM-visible so the page script can call the public methods below through
    /// ObjectForScripting.
    /// </summary>
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public class TrayNotificationForm : Form
    {
        /// <summary>
        /// Interval of the slide animation steps, in milliseconds.
        /// </summary>
        private const int AnimationInterval = 15;

        public event Action OnPageLoad;
        public event Action<int, string> ButtonClickedEvent;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.WebBrowser webBrowser1;
        private Timer _animationTimer;
        private Timer _stayTimer;
        private Stopwatch _animationClock = new Stopwatch();
        private int _animationFromY;
        private int _animationToY;
        private int _animationMs;
        private Action _animationEnded;
        private int _hideMs;

        public TrayNotificationForm(string page, int width, int height)
        {
            InitializeComponent();
            // A size of 0 keeps the designer size.
            if (width > 0 && height > 0)
            {
                ClientSize = new Size(width, height);
            }

            webBrowser1.WebBrowserShortcutsEnabled = false;
            webBrowser1.IsWebBrowserContextMenuEnabled = false;
            webBrowser1.ScriptErrorsSuppressed = true;
            webBrowser1.ObjectForScripting = this;
            // The window is shown only once the page has loaded and its owner calls Show.
            webBrowser1.Navigate(new Uri(page));
        }

        /// <summary>
        /// A toaster appears without taking the focus from the window the user works in.
        /// </summary>
        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        #region Called from page script

        /// <summary>
        /// Called by the page when it has loaded.
        /// </summary>
        public void OnCompleteLoading(string path)
        {
            OnPageLoad?.Invoke();
        }

        /// <summary>
        /// Called by the page's buttons: the button's number and the value the page passes with it.
        /// </summary>
        public void ButtonClicked(int button, string json)
        {
            ButtonClickedEvent?.Invoke(button, json);
        }

        public void OnJavaScriptError(string error)
        {
        }

        #endregion

        public void InvokeObjectMethodOnDomain(string domain, string objectName, string method, string json)
        {
            InvokeScriptMethod("callObjectMethodOnDomain", new object[] { domain, objectName, method, json });
        }

        /// <summary>
        /// Slides the window up from below the bottom right of the working area over showMs, keeps
        /// it there stayMs (Int32.MaxValue: until hidden), then slides it out over hideMs.
        /// </summary>
        public void Show(int showMs, int stayMs, int hideMs)
        {
            _hideMs = hideMs;
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(area.Right - Width, area.Bottom);
            Show();
            Slide(area.Bottom, area.Bottom - Height, showMs, () =>
            {
                if (stayMs == Int32.MaxValue)
                {
                    return;
                }
                _stayTimer = new Timer(components) { Interval = Math.Max(stayMs, 1) };
                _stayTimer.Tick += (sender, e) =>
                {
                    _stayTimer.Stop();
                    Hide(true);
                };
                _stayTimer.Start();
            });
        }

        /// <summary>
        /// Slides the window out (animate) or closes it at once; a hidden toaster is not shown
        /// again.
        /// </summary>
        public void Hide(bool animate)
        {
            if (_stayTimer != null)
            {
                _stayTimer.Stop();
            }
            if (animate)
            {
                Slide(Top, Screen.PrimaryScreen.WorkingArea.Bottom, _hideMs, Close);
            }
            else
            {
                _animationTimer.Stop();
                Close();
            }
        }

        /// <summary>
        /// Moves the window vertically from fromY to toY over ms milliseconds, then calls ended.
        /// </summary>
        private void Slide(int fromY, int toY, int ms, Action ended)
        {
            _animationTimer.Stop();
            _animationFromY = fromY;
            _animationToY = toY;
            _animationMs = ms;
            _animationEnded = ended;
            _animationClock.Restart();
            _animationTimer.Start();
        }

        private void AnimationTimer_Tick(object sender, EventArgs e)
        {
            double fraction = _animationMs <= 0 ? 1 : Math.Min(1.0, _animationClock.ElapsedMilliseconds / (double)_animationMs);
            Top = _animationFromY + (int)((_animationToY - _animationFromY) * fraction);
            if (fraction >= 1)
            {
                _animationTimer.Stop();
                _animationEnded?.Invoke();
            }
        }

        /// <summary>
        /// Script calls must run on the UI thread, so calls from other threads are marshalled with
        /// Invoke; failures are only logged.
        /// </summary>
        private void InvokeScriptMethod(string name, object[] args)
        {
            Action callback = () =>
            {
                webBrowser1.Document.InvokeScript(name, args);
            };
            try
            {
                if (InvokeRequired)
                {
                    Invoke(callback);
                }
                else
                {
                    callback();
                }
            }
            catch (Exception e)
            {
                Logger.Report_Error(e, "TrayNotificationForm.InvokeScriptMethod");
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
            this.components = new System.ComponentModel.Container();
            this.webBrowser1 = new System.Windows.Forms.WebBrowser();
            this._animationTimer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // webBrowser1
            // 
            this.webBrowser1.AllowWebBrowserDrop = false;
            this.webBrowser1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webBrowser1.Location = new System.Drawing.Point(0, 0);
            this.webBrowser1.Name = "webBrowser1";
            this.webBrowser1.ScrollBarsEnabled = false;
            this.webBrowser1.Size = new System.Drawing.Size(300, 250);
            this.webBrowser1.TabIndex = 0;
            // 
            // _animationTimer
            // 
            this._animationTimer.Interval = AnimationInterval;
            this._animationTimer.Tick += new System.EventHandler(this.AnimationTimer_Tick);
            // 
            // TrayNotificationForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(300, 250);
            this.ControlBox = false;
            this.Controls.Add(this.webBrowser1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "TrayNotificationForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Driver Whiz";
            this.TopMost = true;
            this.ResumeLayout(false);
        }
    }
}
