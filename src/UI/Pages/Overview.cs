using System;
using TordaVel.Licensing;
using TordaVel.MVP;
using TordaVel.Scanner;
using TordaVel.Utils;
using Newtonsoft.Json;
using License = TordaVel.Licensing.License;

namespace TordaVel.UI.Pages
{
    /// <summary>
    /// The overview page: the system, the licence and the summary of the last scan. InitPage must
    /// run before any other member, since all of them use the static fields.
    /// </summary>
    public class Overview
    {
        private const string Domain = "Overview";
        private const string OverviewModel = "OverviewModel";
        private const string SetMethod = "set";

        private static IMainView _view;
        private static DriversScanner _scanner;
        private static License _license;
        private static Presenter _presenter;

        /// <summary>
        /// Values come from the page and must match the numbers its buttons send.
        /// </summary>
        public enum Buttons
        {
            StartScan = 0,
            RegisterNow = 1
        }

        public class OverviewData
        {
            public bool IsRegistered;
            public SystemScan.SystemInformationData SystemInfo;
            public SystemScan.ScanSummaryData ScanSummary;
        }

        public static void InitPage(IMainView view, DriversScanner scanner, License license, Presenter presenter)
        {
            _view = view;
            _scanner = scanner;
            _license = license;
            _presenter = presenter;

            // The page keeps showing the last summary, so it is sent again whenever a scan or fix
            // ends or the licence changes.
            _scanner.ScanCompleted += (sender, e) => Load();
            _scanner.FixCompleted += (sender, e) => Load();
            _license.ValidateComplete += isLicensed => Load();
        }

        public static void Load()
        {
            try
            {
                var data = new OverviewData()
                {
                    IsRegistered = _license.Status == LicenseStatus.Valid,
                    SystemInfo = SystemInfo.FriendlySystemInfo,
                    ScanSummary = GetScanSummary()
                };
                _view.InvokeObjectMethodOnIFrameDomain(Domain, OverviewModel, SetMethod, JsonConvert.SerializeObject(data));
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Overview.Load");
            }
        }

        public static void PageClicked(Buttons button)
        {
            try
            {
                switch (button)
                {
                    case Buttons.StartScan:
                        _presenter.StartButtonClicked();
                        break;
                    case Buttons.RegisterNow:
                        _presenter.RegisterNowButtonClicked();
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Overview.PageClicked");
            }
        }

        /// <summary>
        /// The counts of the drivers found so far; UpToDate is left empty until a scan has
        /// completed (the register flow reads an empty UpToDate as an incomplete scan), while
        /// Missing and OutOfDate stay numbers so they can always be added up.
        /// </summary>
        public static SystemScan.ScanSummaryData GetScanSummary()
        {
            SystemScan.ScanSummaryData summary = SystemScan.GetDriversPerState();
            bool isScanCompleted = _scanner.ScannerStatus == ScannerStatus.ScanCompleted
                                   || _scanner.ScannerStatus == ScannerStatus.Fixing
                                   || _scanner.ScannerStatus == ScannerStatus.FixCompleted
                                   || _scanner.ScannerStatus == ScannerStatus.FixAborted;
            if (!isScanCompleted)
            {
                summary.UpToDate = "";
            }
            return summary;
        }
    }
}
