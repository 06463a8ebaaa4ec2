using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using HarmonyLib;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using TordaVel.GUI.Forms;
using TordaVel.Licensing;
using TordaVel.MVP;
using TordaVel.Scanner;
using TordaVel.StandIns;
using TordaVel.Trackers;
using TordaVel.UI.Pages;
using TordaVel.UI.Popups;
using TordaVel.UserSettings;
using Xunit;
using Dismissed = TordaVel.Toasters.Dismissed;

namespace TordaVel.Tests
{
    /// <summary>
    /// The pages, popups and toasters: the jobs through the running program (fixture), then the
    /// rules they rest on, then what the HTML views must hold for the C# that calls them.
    /// </summary>
    [Collection("Program")]
    public class PagesTests
    {
        const string ValidAnswer = "{\"status\":\"valid\",\"expirationDate\":\"2030-01-31\",\"type\":\"Annual\"}";
        const string Receiver = @"\\?\USB#VID_046D&PID_C52B#5&1a2b3c&0&2#{a5dcbf10-6530-11d2-901f-00c04fb951ed}";
        const string GraphicsId = @"PCI\VEN_8086&DEV_5917&SUBSYS_20688086&REV_07";
        const string GraphicsInstance = GraphicsId + @"\3&11583659&0&10";
        readonly ProgramFixture _program;

        public PagesTests(ProgramFixture program)
        {
            _program = program;
        }

        #region Helpers

        static DriversScanner TheScanner
        {
            get { return (DriversScanner)typeof(Presenter).GetProperty("Scanner", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }
        }

        /// <summary>The data of the last call of the model's method, on any page; null if none.</summary>
        JToken Model(string objectName, string method = "set", string page = null)
        {
            ScriptCall call = _program.Calls.LastOrDefault(c => c.Name.StartsWith("callObjectMethod") && (string)c.Args[1] == objectName
                                                                && (string)c.Args[2] == method && (page == null || c.Page == page));
            return call == null ? null : JToken.Parse((string)call.Args[3] ?? "null");
        }

        /// <summary>Runs start on the UI thread and waits for the scan it starts to end.</summary>
        void Scan(Action start)
        {
            var done = new ManualResetEventSlim();
            EventHandler<EventArgs> ended = (sender, e) => done.Set();
            TheScanner.ScanCompleted += ended;
            _program.Ui(start);
            bool completed = done.Wait(60000);
            TheScanner.ScanCompleted -= ended;
            Assert.True(completed, "the scan did not end");
            _program.Ui(() => { });
        }

        TrayNotificationForm Toaster()
        {
            return _program.Ui(() => Application.OpenForms.OfType<TrayNotificationForm>().LastOrDefault());
        }

        /// <summary>Runs body with a valid licence (from an answer given to the licence's own member).</summary>
        static void Licensed(Action body)
        {
            string stored = GeneralSettings.GetInstance().RegistrationKey.Value;
            Assert.True(License.GetInstance().ApplyAnswer("TEST-PAGES", ValidAnswer));
            try
            {
                body();
            }
            finally
            {
                License.GetInstance().ApplyAnswer("TEST-PAGES", "{\"status\":\"invalid\"}");
                GeneralSettings.GetInstance().RegistrationKey.Value = stored;
            }
        }

        static int _exitThreads;
        static bool ExitThreadCalled() { _exitThreads++; return false; }

        #endregion

        #region Jobs

        /// <summary>About's home page, EULA and privacy links and the tray's Help open in the user's default browser.</summary>
        [Fact]
        public void AboutLinksAndTrayHelpOpenInTheBrowser()
        {
            int opened = _program.Browsed.Count;
            foreach (var button in new[] { AboutPage.Buttons.GoToHomePage, AboutPage.Buttons.EulaLink, AboutPage.Buttons.PrivacyLink })
                _program.Ui(() => _program.Form.AboutPageClicked(button));
            var icon = (NotifyIcon)typeof(SystemTray.CustomApplicationContext).GetField("notifyIcon", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(StandIn.TrayContext);
            _program.Ui(() => icon.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Help").PerformClick());
            Assert.Equal(new[] { Links.ProductPageTracker, Links.EulaLink, Links.PrivacyLink, Links.SupportPageTracker }, _program.Browsed.Skip(opened));
        }

        /// <summary>
        /// The close button: without a licence the register flow on quit; with one, the tray or
        /// the end of the program's thread, as MinimizeToTrayOnClose says.
        /// </summary>
        [Fact]
        public void CloseLeadsToTheRegisterFlowTheTrayOrTheExit()
        {
            var minimize = GeneralSettings.GetInstance().MinimizeToTrayOnClose;
            bool before = minimize.Value;
            var harmony = new Harmony("PagesTests.ExitThread");
            harmony.Patch(typeof(Application).GetMethod("ExitThread", Type.EmptyTypes), prefix: new HarmonyMethod(typeof(PagesTests).GetMethod(nameof(ExitThreadCalled), BindingFlags.NonPublic | BindingFlags.Static)));
            try
            {
                _exitThreads = 0;
                Scan(() => _program.Presenter.StartButtonClicked());
                _program.ClearCalls();
                _program.Ui(() => _program.Form.MainPageClicked(Main.Buttons.CloseApplication));
                Assert.True((bool)Model("RegistrationFlowModel")["IsOnQuit"]);

                Licensed(() =>
                {
                    minimize.Value = true;
                    _program.ClearCalls();
                    _program.Ui(() => { ((IMainView)_program.Form).Visible = true; _program.Form.MainPageClicked(Main.Buttons.CloseApplication); });
                    Assert.Null(Model("RegistrationFlowModel"));
                    Assert.False(_program.Ui(() => _program.Form.Visible));
                    Assert.Equal(0, _exitThreads);

                    minimize.Value = false;
                    _program.Ui(() => _program.Form.MainPageClicked(Main.Buttons.CloseApplication));
                    Assert.Equal(1, _exitThreads);
                });
            }
            finally
            {
                harmony.UnpatchAll("PagesTests.ExitThread");
                minimize.Value = before;
            }
        }

        /// <summary>
        /// A connected device with a newer driver is offered in the InstallAvailable toaster at the
        /// bottom right; Dismiss closes it, and the dismissed driver is not offered again even
        /// when it is no longer ignored.
        /// </summary>
        [Fact]
        public void DeviceScanOffersItsDriverInAToasterUntilDismissed()
        {
            string dismissed = GeneralSettings.GetInstance().DismissedDrivers.Value, ignored = DriversScanner.IgnoredDrivers.Value;
            try
            {
                GeneralSettings.GetInstance().DismissedDrivers.Value = "";
                DriversScanner.IgnoredDrivers.Value = "";
                _program.ClearCalls();
                Scan(() => Commands.Run("device " + Receiver));
                Assert.True(ProgramFixture.WaitFor(() => Model("InstallAvailableModel", page: "installavailable.html") != null));
                Assert.Equal("Logitech USB Unifying Receiver", (string)Model("InstallAvailableModel")["Name"]);
                TrayNotificationForm toaster = Toaster();
                Rectangle area = Screen.PrimaryScreen.WorkingArea;
                Assert.True(ProgramFixture.WaitFor(() => _program.Ui(() => toaster.Visible && toaster.Bounds.Bottom == area.Bottom && toaster.Bounds.Right == area.Right)));

                _program.Ui(() => toaster.ButtonClicked(2, ""));
                Assert.True(toaster.IsDisposed);
                Driver receiver = TheScanner.DetectedDrivers[DriverCategory.Usb].Single(d => d.IsDetectedUSBDevice);
                Assert.True(Dismissed.Instance.IsDismissed(receiver));

                DriversScanner.IgnoredDrivers.Value = "";
                _program.ClearCalls();
                Scan(() => Commands.Run("device " + Receiver));
                Assert.False(TheScanner.DetectedDrivers[DriverCategory.Usb].Single(d => d.IsDetectedUSBDevice).Ignore);
                Assert.Null(Model("InstallAvailableModel"));
                Assert.Null(Toaster());
            }
            finally
            {
                GeneralSettings.GetInstance().DismissedDrivers.Value = dismissed;
                DriversScanner.IgnoredDrivers.Value = ignored;
            }
        }

        /// <summary>
        /// The daily scan offers every driver to update in the UpdatesAvailable toaster, but none
        /// dismissed before; Not now closes it. A daily scan with nothing to offer shows none, nor
        /// does a manual scan after it.
        /// </summary>
        [Fact]
        public void DailyScanOffersTheUpdatesButNotTheDismissedDrivers()
        {
            string dismissed = GeneralSettings.GetInstance().DismissedDrivers.Value, ignored = DriversScanner.IgnoredDrivers.Value;
            try
            {
                GeneralSettings.GetInstance().DismissedDrivers.Value = "";
                Dismissed.Instance.Dismiss(new Driver { WindowsHardwareIdentifier = GraphicsId });
                _program.ClearCalls();
                Scan(() => _program.Presenter.StartScanOnLaunch(true));
                Assert.True(ProgramFixture.WaitFor(() => Model("UpdatesAvailableModel", page: "UpdatesAvailable.html") != null));
                var offered = Model("UpdatesAvailableModel").Select(d => (string)d["Name"]).ToList();
                var expected = TheScanner.DetectedDrivers.Values.SelectMany(l => l)
                    .Where(d => !d.Ignore && d.ScanState != DriverScanState.UpToDate && d.WindowsHardwareIdentifier != GraphicsId).Select(d => d.Name);
                Assert.Equal(expected, offered);
                Assert.DoesNotContain("Intel(R) UHD Graphics 620", offered);

                TrayNotificationForm toaster = Toaster();
                _program.Ui(() => toaster.ButtonClicked(1, "0"));
                Assert.True(toaster.IsDisposed);

                DriversScanner.IgnoredDrivers.Value = new JArray(TheScanner.DetectedDrivers.Values.SelectMany(l => l).Select(d => d.WindowsHardwareIdentifier)).ToString();
                Scan(() => _program.Presenter.StartScanOnLaunch(true));
                DriversScanner.IgnoredDrivers.Value = ignored;
                Scan(() => _program.Presenter.StartButtonClicked());
                Assert.Null(Toaster());
            }
            finally
            {
                GeneralSettings.GetInstance().DismissedDrivers.Value = dismissed;
                DriversScanner.IgnoredDrivers.Value = ignored;
            }
        }

        /// <summary>
        /// A licensed update shows its progress in the popup from the fix events; a second update
        /// asked for while it runs is refused with a box naming the one under update.
        /// </summary>
        [Fact]
        public void UpdateDriversRefusesASecondUpdateWhileOneRuns()
        {
            Scan(() => _program.Presenter.StartButtonClicked());
            Driver graphics = TheScanner.DetectedDrivers[DriverCategory.Display].Single(d => d.WindowsHardwareIdentifier == GraphicsId);
            Driver audio = TheScanner.DetectedDrivers[DriverCategory.Sound].Single();
            try
            {
                Licensed(() =>
                {
                    _program.ClearCalls();
                    _program.ClearBoxes();
                    _program.Ui(() =>
                    {
                        SystemScan.UpdateDriverClicked(graphics.Name, ((int)graphics.Category).ToString());
                        SystemScan.UpdateDriverClicked(audio.Name, ((int)audio.Category).ToString());
                    });
                    Assert.Contains("busy updating your Intel(R) UHD Graphics 620 device", _program.Boxes.Single().Text);
                    Assert.Equal(0, (int)Model("UpdateDriversModel")["State"]);
                    Assert.Equal(graphics.Name, (string)Model("UpdateDriversModel")["Driver"]["Name"]);
                    Assert.True(ProgramFixture.WaitFor(() => (int)Model("UpdateDriversModel")["State"] != 0, 60000));
                    Assert.Equal((int)UpdateDrivers.States.Completed, (int)Model("UpdateDriversModel")["State"]);
                    Assert.Null(UpdateDrivers.GetInstance().DriverUnderUpdate);
                    Assert.Equal(DriverScanState.OutOfDate, audio.ScanState);
                });
            }
            finally
            {
                // The graphics device and its driver back as the data file has them.
                using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    string path = @"SYSTEM\CurrentControlSet\Enum\" + GraphicsInstance;
                    var driver = machine.OpenSubKey(path)?.GetValue("Driver") as string;
                    if (driver != null) machine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Control\Class\" + driver, false);
                    machine.DeleteSubKeyTree(path, false);
                }
                Devices.Seed();
            }
        }

        /// <summary>
        /// A driver the drivers database has no package for ends its update Failed, and the
        /// popup says so while the UpdateDriverFromWeb window offers the vendor's web page.
        /// </summary>
        [Fact]
        public void DriverWithNoPackageIsOfferedFromTheVendorsWebPage()
        {
            Scan(() => _program.Presenter.StartButtonClicked());
            Driver graphics = TheScanner.DetectedDrivers[DriverCategory.Display].Single(d => d.WindowsHardwareIdentifier == GraphicsId);
            graphics.PackageUrl = null;
            Licensed(() =>
            {
                _program.ClearCalls();
                _program.Ui(() => SystemScan.UpdateDriverClicked(graphics.Name, ((int)graphics.Category).ToString()));
                Assert.True(ProgramFixture.WaitFor(() => Model("UpdateFromWebModel", page: "updatefromweb.html") != null, 20000));
                Assert.Equal((int)UpdateDrivers.States.Failed, (int)Model("UpdateDriversModel")["State"]);
                Assert.Equal(graphics.Name, (string)Model("UpdateFromWebModel")["DeviceName"]);
                Assert.Equal((int)BrowserInformation.BrowserApplication.Chrome, (int)Model("UpdateFromWebModel")["BrowserType"]);
                UpdateDriverFromWeb window = _program.Ui(() => Application.OpenForms.OfType<UpdateDriverFromWeb>().Single());
                Assert.True(ProgramFixture.WaitFor(() => _program.Ui(() => window.Visible)));
                _program.Ui(() => window.Exit());
            });
        }

        /// <summary>Main and Overview send their models: the licence, the version, the scan summary.</summary>
        [Fact]
        public void MainAndOverviewLoadsSendTheirModels()
        {
            _program.ClearCalls();
            _program.Ui(() => { Main.Load(); Overview.Load(); });
            Assert.False((bool)Model("MainModel", page: "main.html")["IsRegistered"]);
            Assert.Equal(Utils.Logger.ApplicationVersion, (string)Model("MainModel")["ProductVersion"]);
            JToken overview = Model("OverviewModel");
            Assert.Equal(Utils.SystemInfo.FriendlySystemInfo.SystemType, (string)overview["SystemInfo"]["SystemType"]);
            Assert.Equal(Overview.GetScanSummary().Missing, (string)overview["ScanSummary"]["Missing"]);
        }

        #endregion

        #region Rules

        /// <summary>
        /// While a scan runs the overview summary leaves UpToDate empty (the register flow's mark
        /// of an incomplete scan) and leaving the scan tab is refused with a box; once the scan
        /// has completed the summary is the scan's counts.
        /// </summary>
        [Fact]
        public void WhileAScanRunsTheSummaryIsIncompleteAndTheScanTabStays()
        {
            SystemScan.ScanSummaryData during = null;
            _program.ClearCalls();
            _program.ClearBoxes();
            Scan(() =>
            {
                _program.Presenter.StartButtonClicked();
                during = Overview.GetScanSummary();
                Main.NavigateToPage(Main.Pages.Overview);
            });
            Assert.Equal("", during.UpToDate);
            Assert.True(int.TryParse(during.Missing, out _), "Missing stays a number");
            Assert.Contains("still busy scanning", _program.Boxes.Single().Text);
            Assert.DoesNotContain(_program.CallsNamed("navigateToTab"), c => (string)c.Args[0] == Tabs.Overview);

            SystemScan.ScanSummaryData after = Overview.GetScanSummary();
            Assert.Equal(SystemScan.GetDriversPerState().UpToDate, after.UpToDate);
            Assert.NotEqual("", after.UpToDate);
            _program.Ui(() => Main.NavigateToPage(Main.Pages.Overview));
            Assert.Equal(Tabs.Overview, (string)_program.CallsNamed("navigateToTab").Last().Args[0]);
        }

        #endregion

        #region The views

        static readonly string WebUI = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebUI", "en");

        static string Read(string page) { return File.ReadAllText(Path.Combine(WebUI, page)); }

        /// <summary>Each page, the class its window.external is, and the models the C# sets on it.</summary>
        public static IEnumerable<object[]> Views()
        {
            yield return new object[] { "main.html", typeof(WebForm), "Main:MainModel Popups:RegisterNow Popups:RegistrationFlowModel "
                                                                      + "Popups:ActivationLightboxModel Popups:UpdateDriversModel Update:UpdateModel" };
            yield return new object[] { "system_scan.html", typeof(WebForm), "SystemScan:SystemInfoModel SystemScan:ProgressModel "
                                                                             + "SystemScan:DriversCategoryModel SystemScan:ScanSummaryModel" };
            yield return new object[] { "overview.html", typeof(WebForm), "Overview:OverviewModel" };
            yield return new object[] { "about.html", typeof(WebForm), "About:AboutModel" };
            yield return new object[] { "settings.html", typeof(WebForm), "" };
            yield return new object[] { "toasters/installavailable.html", typeof(TrayNotificationForm), "Toasters:InstallAvailableModel" };
            yield return new object[] { "toasters/UpdatesAvailable.html", typeof(TrayNotificationForm), "Toasters:UpdatesAvailableModel" };
            yield return new object[] { "toasters/updatefromweb.html", typeof(UpdateDriverFromWeb), "Toasters:UpdateFromWebModel" };
        }

        /// <summary>
        /// Every window.external call names a public method of the page's scripting class with as
        /// many parameters, a number given for an enum parameter is one of its values, the page
        /// reports its loading, and the models the C# sets are registered under their domain.
        /// </summary>
        [Theory]
        [MemberData(nameof(Views))]
        public void PageCallsWhatItsWindowHasAndHoldsItsModels(string page, Type external, string models)
        {
            string html = Read(page);
            Assert.Contains("window.external.OnCompleteLoading(location.href)", html);
            Assert.Contains("common.js\"></script>", html);
            // The arguments hold at most one level of parentheses and no comma inside a string.
            foreach (Match call in Regex.Matches(html, @"window\.external\.(\w+)\(((?:[^()]|\([^()]*\))*)\)"))
            {
                string name = call.Groups[1].Value, text = call.Groups[2].Value.Trim();
                string[] args = text == "" ? new string[0] : Regex.Split(text, @",(?![^(]*\))").Select(arg => arg.Trim()).ToArray();
                MethodInfo method = external.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length);
                Assert.True(method != null, page + ": " + external.Name + " has no " + name + " with " + args.Length + " parameters");
                ParameterInfo[] parameters = method.GetParameters();
                for (int i = 0; i < args.Length; i++)
                {
                    if (parameters[i].ParameterType.IsEnum && Regex.IsMatch(args[i], @"^\d+$"))
                        Assert.True(Enum.IsDefined(parameters[i].ParameterType, int.Parse(args[i])), page + ": " + name + "(" + args[i] + ")");
                }
            }
            foreach (string model in models.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = model.Split(':');
                Assert.Matches(@"Domains\." + parts[0] + @" = \{[\s\S]*\b" + parts[1] + @": \{", html);
            }
        }

        /// <summary>The script functions the forms invoke by name (WebForm, the toaster forms).</summary>
        [Fact]
        public void PagesHoldTheFunctionsTheFormsInvoke()
        {
            string common = Read("common.js");
            foreach (string function in new[] { "callObjectMethodOnDomain", "SetElementInnerHtml", "SetElementProperty", "SetElementPropertyByClassName", "setSprite", "HideAllPopups" })
                Assert.Contains("function " + function + "(", common);
            string main = Read("main.html");
            foreach (string function in new[] { "navigateToTab", "callObjectMethodInIframeDomain" })
                Assert.Contains("function " + function + "(", main);
            foreach (string tab in new[] { MVP.Tabs.SystemScan, MVP.Tabs.Overview, MVP.Tabs.Settings, MVP.Tabs.About, "nav_update", "register_now_nav", "register_now_naw" })
                Assert.Contains("id=\"" + tab + "\"", main);
        }

        #endregion
    }
}
