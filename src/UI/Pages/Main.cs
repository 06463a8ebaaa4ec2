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
    /// The main container page: its window buttons, the tabs other pages ask to switch to and the
    /// licence state that shows or hides the register tab. InitPage must run before any other
    /// member, since all of them use the static fields.
    /// </summary>
    public class Main
    {
        private const string Domain = "Main";
        private const string MainModel = "MainModel";
        private const string SetMethod = "set";

        private static IMainView _view;
        private static License _license;
        private static Presenter _presenter;
        private static DriversScanner _scanner;

        /// <summary>
        /// Values come from the page and must match the numbers its buttons send.
        /// </summary>
        public enum Buttons
        {
            CloseApplication = 0,
            MinimizeApplication = 1
        }

        /// <summary>
        /// Values come from the pages (MainPageNavigateRequest) and must match their numbers.
        /// </summary>
        public enum Pages
        {
            SystemScan = 0,
            Overview,
            Settings,
            About,
            Update
        }

        public class MainData
        {
            public bool IsRegistered;
            public string ProductVersion;
        }

        public static void InitPage(IMainView view, License license, Presenter presenter, DriversScanner scanner)
        {
            _view = view;
            _license = license;
            _presenter = presenter;
            _scanner = scanner;
            // A licence check changes whether the register tab is shown.
            _license.ValidateComplete += isLicensed => Load();
        }

        public static void Load()
        {
            try
            {
                var data = new MainData()
                {
                    IsRegistered = _license.Status == LicenseStatus.Valid,
                    ProductVersion = Logger.ApplicationVersion
                };
                _view.InvokeObjectMethodOnDomain(Domain, MainModel, SetMethod, JsonConvert.SerializeObject(data));
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Main.Load");
            }
        }

        public static void PageClicked(Buttons button)
        {
            try
            {
                switch (button)
                {
                    // Closing is decided by the presenter: the register flow, the tray or an exit.
                    case Buttons.CloseApplication:
                        _presenter.CloseApplicationClicked();
                        break;
                    case Buttons.MinimizeApplication:
                        _presenter.MinimizeApplicationClicked();
                        _view.Minimize();
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Main.PageClicked");
            }
        }

        /// <summary>
        /// Leaving the scan tab is refused (with the presenter's message) while a scan or fix is
        /// running or paused; Update opens the update popup over the current tab after the
        /// presenter's own check of the same rule.
        /// </summary>
        public static void NavigateToPage(Pages page)
        {
            try
            {
                if (page != Pages.SystemScan && page != Pages.Update && !_presenter.IsAllowedNavigationToPage())
                {
                    return;
                }
                switch (page)
                {
                    case Pages.SystemScan:
                        _view.NavigateToTab(Tabs.SystemScan);
                        break;
                    case Pages.Overview:
                        _view.NavigateToTab(Tabs.Overview);
                        break;
                    case Pages.Settings:
                        _view.NavigateToTab(Tabs.Settings);
                        break;
                    case Pages.About:
                        _view.NavigateToTab(Tabs.About);
                        break;
                    case Pages.Update:
                        _presenter.OnCheckForUpdatesClick();
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Main.NavigateToPage");
            }
        }
    }
}
