/*
 * Runs the application from a notification-area icon. The context builds the icon and its menu,
 * then creates the main web form and tells its presenter whether to scan on launch. It also hands
 * the icon to the toaster manager for notifications. Icon clicks and menu items route to the form
 * and its presenter; Exit ends the message loop and closes the form, and disposal ends the
 * process.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using System.Reflection;
using TordaVel.UI.Toasters;
using TordaVel.GUI.Forms;

namespace TordaVel.SystemTray
{
    public class CustomApplicationContext : ApplicationContext
    {
        /// <summary>
        /// Read once at type initialisation, so menu labels use the language that was set when the
        /// class was first touched.
        /// </summary>
        public static string AppLanguage = UserSettings.GeneralSettings.GetInstance().Language.Value.ToString();
        #region fields
        /// <summary>
        /// Loaded in InitializeContext; a missing icon file makes the Icon constructor throw, so
        /// the context cannot be built.
        /// </summary>
        private static readonly string IconFileName = System.Windows.Forms.Application.StartupPath +"\\icon.ico";
        private static readonly string DefaultTooltip = "Driver Whiz";
        private IContainer components;
        private NotifyIcon notifyIcon;
        private WebForm mainForm;
        #endregion

        #region constructors
        /// <summary>
        /// silent disables the scan on launch; otherwise StartScanOnLaunch receives isDailyScan.
        /// InitializeContext must run before the toaster manager is given notifyIcon.
        /// </summary>
        public CustomApplicationContext(bool silent, bool isLaunchOnBoot, bool isScheduled, bool isDailyScan)
        {
            InitializeContext();

            mainForm = new WebForm();
            
            if (silent)
            {
                mainForm.Presenter.DisableScanOnLaunch();
            }
            else
            {
                mainForm.Presenter.StartScanOnLaunch(isDailyScan);
            }

            mainForm.Presenter.IsLaunchedOnBoot = isLaunchOnBoot;

            ToastersManager.GetInstance().SetNotifyIcon(notifyIcon);
        }
        #endregion

        #region GUIEvents
        private void ContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            // Always lets the context menu open.
            e.Cancel = false;
        }

        private void ShowMainForm()
        {
            // Does nothing once mainForm has been cleared.
            if (mainForm == null)
                return;

            mainForm.ShowWindowInFront(true);     
        }

        private void notifyIcon_DoubleClick(object sender, EventArgs e)
        {
            ShowMainForm();
        }

        private void notifyIcon_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                // Calls NotifyIcon's non-public ShowContextMenu through reflection; if the
                // framework has no such method, GetMethod returns null and Invoke throws.
                MethodInfo mi = typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic);
                mi.Invoke(notifyIcon, null);
            }
            else if (e.Button == MouseButtons.Left)
            {
                ShowMainForm();
            }
        }

        private void runScanToolStrip_Click(object sender, EventArgs e)
        {
            ShowMainForm();
        }

        private void updateToolStrip_Click(object sender, EventArgs e)
        {
            // Shows the window, then asks the presenter to check for updates.
            mainForm.ShowWindowInFront(true);

            mainForm.Presenter.OnCheckForUpdatesClick();
        }

        private void helpToolStrip_Click(object sender, EventArgs e)
        {
            
            // Only the presenter is called; the window is not brought forward.
            mainForm.Presenter.OpenSupportFile();
        }

        private void exitToolStrip_Click(object sender, EventArgs e)
        {
            // ExitThread ends the message loop, and hiding the icon removes it from the
            // notification area before the form is closed.
            ExitThread();
            notifyIcon.Visible = false;
            if (mainForm != null)
            {
                mainForm.Close();
            }
        }

        private void mainForm_Closed(object sender, EventArgs e)
        {
            mainForm = null;
        }
        #endregion

        #region privates
        /// <summary>
        /// Builds the icon with an empty menu strip, hooks its events, then fills the strip with
        /// Update Now, Help, a separator and Exit, in that order.
        /// </summary>
        private void InitializeContext()
        {
            components = new System.ComponentModel.Container();

            notifyIcon = new NotifyIcon(components)
            {
                ContextMenuStrip = new ContextMenuStrip(),
                Icon = new Icon(IconFileName),
                Text = DefaultTooltip,
                Visible = true
            };

            notifyIcon.ContextMenuStrip.Opening += ContextMenuStrip_Opening;
            notifyIcon.DoubleClick += notifyIcon_DoubleClick;
            notifyIcon.MouseUp += notifyIcon_MouseUp;

            var runScanMenuItem = new ToolStripMenuItem(Language.translate.getLangString("Run TordaVel", AppLanguage));
            var updateToolStripMenuItem = new ToolStripMenuItem(Language.translate.getLangString("Update Now", AppLanguage));
            var helpToolStripMenuItem = new ToolStripMenuItem(Language.translate.getLangString("Help", AppLanguage));
            var exitMenuItem = new ToolStripMenuItem(Language.translate.getLangString("Exit", AppLanguage));

            runScanMenuItem.Click += runScanToolStrip_Click;
            updateToolStripMenuItem.Click += updateToolStrip_Click;
            helpToolStripMenuItem.Click += helpToolStrip_Click;
            exitMenuItem.Click += exitToolStrip_Click;

            notifyIcon.ContextMenuStrip.Items.Add(updateToolStripMenuItem);            
            notifyIcon.ContextMenuStrip.Items.Add(helpToolStripMenuItem);
            notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
            notifyIcon.ContextMenuStrip.Items.Add(exitMenuItem);
        }

        /// <summary>
        /// Disposes the icon container and the presenter, then kills the current process, so
        /// disposing the context ends the application outright.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (mainForm != null)
            {
                mainForm.Presenter.Dispose();
            }
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }
        #endregion
    }
}
