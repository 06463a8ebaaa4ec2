using System;
using TordaVel.GUI.Forms;
using TordaVel.MVP;
using TordaVel.Scanner;
using TordaVel.Utils;
using Newtonsoft.Json;

namespace TordaVel.UI.Popups
{
    /// <summary>
    /// The driver update popup: starts the update of one driver through the scanner and shows its
    /// progress from the scanner's fix events. Only one update runs at a time. InitPage must run
    /// before StartDriverUpdate or PageClicked.
    /// </summary>
    public class UpdateDrivers
    {
        private const string Domain = "Popups";
        private const string UpdateDriversModel = "UpdateDriversModel";
        private const string SetMethod = "set";
        private const string HideMethod = "hide";

        private static UpdateDrivers _this;
        private static IMainView _view;
        private static DriversScanner _scanner;

        /// <summary>
        /// Values come from the popup and must match the numbers its buttons send.
        /// </summary>
        public enum Buttons
        {
            Close = 0,
            Cancel = 1
        }

        /// <summary>
        /// Sent as numbers, so the popup depends on these exact values.
        /// </summary>
        public enum States
        {
            Updating = 0,
            Completed = 1,
            Failed = 2,
            Aborted = 3
        }

        public class UpdateDriversData
        {
            public States State;
            public Driver Driver;
        }

        private UpdateDrivers()
        {
        }

        public static UpdateDrivers GetInstance()
        {
            return _this ?? (_this = new UpdateDrivers());
        }

        public static void InitPage(IMainView view, DriversScanner scanner)
        {
            _view = view;
            _scanner = scanner;
            _scanner.FixStarted += (sender, e) => GetInstance().OnFixStarted();
            _scanner.FixCompleted += (sender, e) => GetInstance().OnFixEnded();
            _scanner.FixAborted += (sender, e) => GetInstance().OnFixEnded();
        }

        /// <summary>
        /// The driver whose update runs now; null when none runs.
        /// </summary>
        public Driver DriverUnderUpdate { get; private set; }

        public void PageClicked(Buttons button)
        {
            try
            {
                switch (button)
                {
                    // Closing only hides the popup; an update that runs goes on.
                    case Buttons.Close:
                        _view.InvokeObjectMethodOnDomain(Domain, UpdateDriversModel, HideMethod, "");
                        break;
                    case Buttons.Cancel:
                        _scanner.StopFix();
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "UpdateDrivers.PageClicked");
            }
        }

        /// <summary>
        /// The category arrives as its numeric enum value in text, as the pages send it. A second
        /// update asked for while one runs is refused, and the one that runs stays shown.
        /// </summary>
        public void StartDriverUpdate(string name, string category)
        {
            try
            {
                if (DriverUnderUpdate != null || _scanner.ScannerStatus == ScannerStatus.Fixing)
                {
                    return;
                }
                Driver driver = _scanner.DetectedDrivers[(DriverCategory)Convert.ToInt16(category)].Find(drv => drv.Name == name);
                // Set before the fix starts, so the scan page and the popup can name it while it
                // runs; the popup opens on the scanner's FixStarted.
                DriverUnderUpdate = driver;
                _scanner.FixDriver(driver);
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "UpdateDrivers.StartDriverUpdate");
            }
        }

        private void OnFixStarted()
        {
            if (DriverUnderUpdate != null)
            {
                SetState(States.Updating, DriverUnderUpdate);
            }
        }

        /// <summary>
        /// The driver's fix state tells how the update ended. A driver that could not be installed
        /// here is offered from the vendor's web page.
        /// </summary>
        private void OnFixEnded()
        {
            Driver driver = DriverUnderUpdate;
            if (driver == null)
            {
                return;
            }
            DriverUnderUpdate = null;
            switch (driver.FixState)
            {
                case DriverFixState.Completed:
                    SetState(States.Completed, driver);
                    break;
                case DriverFixState.Failed:
                    SetState(States.Failed, driver);
                    new UpdateDriverFromWeb(driver.Name);
                    break;
                default:
                    SetState(States.Aborted, driver);
                    break;
            }
        }

        private void SetState(States state, Driver driver)
        {
            var json = JsonConvert.SerializeObject(new UpdateDriversData()
            {
                State = state,
                Driver = driver
            });
            _view.InvokeObjectMethodOnDomain(Domain, UpdateDriversModel, SetMethod, json);
        }
    }
}
