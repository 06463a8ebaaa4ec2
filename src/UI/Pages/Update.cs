/*
 * Drives the update page. It maps the updater's check-ended, download-progress and download-ended
 * callbacks onto one State value and pushes that state, with a progress figure, to the web view as
 * JSON. InitPage must run before Load or PageClicked: it stores the view and updater in static
 * fields, wires the callbacks on the shared instance, and handles a leftover settings.bak file.
 * Button clicks from the page change State and call the matching updater action.
 */
using System;
using System.Windows.Forms;

using TordaVel.Utils;
using TordaVel.Utils.Helpers;
using TordaVel.MVP;
using TordaVel.Licensing;
using TordaVel.Updates;

using Newtonsoft.Json;

namespace TordaVel.UI.Pages
{
    public class Update
    {
        private const string Domain = "Update";
        private const string UpdateModel = "UpdateModel";
        private const string SetMethod = "set";

        private static Update _this = null;
        private static IMainView _view = null;
        private static AppUpdate _updater = null;

        /// <summary>
        /// Lives on the single shared instance and starts at Checking. Only the updater callbacks
        /// and PageClicked change it.
        /// </summary>
        private States State = States.Checking;

        public static void InitPage(IMainView view, AppUpdate updater)
        {
            _view = view;
            _updater = updater;

            GetInstance().ConfigureUpdateEvents();
            CheckForOldSettingsXml();
        }

        /// <summary>
        /// True once InitPage has stored a view. The updater field is not checked.
        /// </summary>
        public static bool IsInitialized
        {
            get { return _view != null; }
        }

        public static Update GetInstance()
        {
            if (_this == null)
            {
                _this = new Update();
            }

            return _this;
        }

        /// <summary>
        /// The current state is pushed before the check starts, so the page has something to show
        /// while CheckEnded is pending.
        /// </summary>
        public void Load()
        {
            UpdatePageState();
            _updater.Check(true);
        }

        public void ConfigureUpdateEvents()
        {
            _updater.CheckEnded += (bool updateAvailable, Version version) =>
            {
                State = (updateAvailable) ? States.IsAvailable : States.NotAvailable;
                UpdatePageState();
            };

            // DownloadProgress is assigned, not added, so it replaces any earlier delegate. It
            // returns true once State is no longer Downloading, for example after Cancel set it to
            // Checking, and the progress is pushed to the page in either case.
            _updater.DownloadProgress = (int progress) =>
            {
                var downloadEnded = State != States.Downloading;
                UpdatePageState(progress);
                return downloadEnded;
            };

            // A failed download (false) returns State to IsAvailable. Success moves it to
            // ReadyToInstall.
            _updater.DownloadEnded += (bool result) =>
            {
                State = (!result) ? States.IsAvailable : States.ReadyToInstall;
                UpdatePageState();
            };
        }

        public void PageClicked(Buttons clickedButton)
        {
            switch (clickedButton)
            {
                // Cancel and Continue change State without calling UpdatePageState, so the page is
                // not sent the new Checking state from here.
                case Buttons.Cancel  : _updater.Cancel();        State = States.Checking; break;
                case Buttons.Download: _updater.Download(true); State = States.Downloading;  UpdatePageState(); break;
                case Buttons.Install : _updater.Install(true);   State = States.Installing;  UpdatePageState(); break;
                case Buttons.Continue: State = States.Checking;     break;
            }
        }

        /// <summary>
        /// progress defaults to 0, so every push except those made from DownloadProgress reports
        /// zero progress.
        /// </summary>
        private void UpdatePageState(int progress = 0)
        {
            var jsonData = JsonConvert.SerializeObject(new UpdateData()
            {
                State = State,
                Progress = progress
            });

            _view.InvokeObjectMethodOnDomain(Domain, UpdateModel, SetMethod, jsonData);
        }

        /// <summary>
        /// Reads a license key from settings.bak in the startup folder, validates it if it is
        /// present, then deletes the file. If reading, validation or deletion throws, the error is
        /// logged and the file stays, so the next InitPage call tries again.
        /// </summary>
        private static void CheckForOldSettingsXml()
        {
            try
            {
                string file = Application.StartupPath + @"\settings.bak";
                if (!System.IO.File.Exists(file))
                {
                    return;
                }

                XmlHelper oldSettings = new XmlHelper(file);
                string licenseKey1 = oldSettings.GetElement("LicenseKey", "LicenseInformation");
                if (!String.IsNullOrEmpty(licenseKey1))
                {
                    License.GetInstance().Validate(licenseKey1, true, null);
                }

                System.IO.File.Delete(file);
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "ClassName.MethodName");
            }
        }

        public class UpdateData
        {
            public States State;
            public int Progress;
        }

        public enum Buttons
        {
            Cancel = 0,
            Download = 1,
            Install = 2,
            Continue = 3,
        }

        /// <summary>
        /// Newtonsoft writes enums as numbers by default, so renumbering these changes the values
        /// the page receives.
        /// </summary>
        public enum States
        {
            Checking = 0,
            IsAvailable = 1,
            NotAvailable = 2,
            Downloading = 3,
            ReadyToInstall = 4,
            Installing = 5,
        }
    }
}
