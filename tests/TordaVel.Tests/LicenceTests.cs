using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using TordaVel.Licensing;
using TordaVel.MVP;
using TordaVel.Scanner;
using TordaVel.Scheduling;
using TordaVel.Settings;
using TordaVel.StandIns;
using TordaVel.Trackers;
using TordaVel.UI.Pages;
using TordaVel.UI.Popups;
using TordaVel.UserSettings;
using Xunit;

namespace TordaVel.Tests
{
    /// <summary>
    /// The licence and the registration jobs, through the page's window.external calls on the
    /// running program. The licence server stand-in refuses every key; a valid licence is built
    /// only from an answer the test makes, given to the licence's own members.
    /// </summary>
    [Collection("Program")]
    public class LicenceTests
    {
        /// <summary>
        /// ApplyAnswer treats this answer as valid; the ExpirationDate and About SubscriptionType
        /// assertions below expect its expirationDate and type fields.
        /// </summary>
        const string ValidAnswer = "{\"status\":\"valid\",\"expirationDate\":\"2030-01-31\",\"type\":\"Annual\"}";
        /// <summary>
        /// Makes ApplyAnswer return false; Restore gives it under a licence's own key to end that
        /// licence.
        /// </summary>
        const string RefusedAnswer = "{\"status\":\"invalid\"}";
        readonly ProgramFixture _program;

        public LicenceTests(ProgramFixture program)
        {
            _program = program;
        }

        /// <summary>
        /// One shared instance, so a licence one test makes valid stays valid for the next test
        /// unless Restore ends it.
        /// </summary>
        static License Licence { get { return License.GetInstance(); } }

        /// <summary>
        /// Polls the recorded boxes for up to 20 seconds and returns null if none appears, so
        /// callers assert NotNull; the lambda assigns box as it tests it, so the match is returned
        /// without a second search.
        /// </summary>
        Box WaitForBox(string text)
        {
            Box box = null;
            ProgramFixture.WaitFor(() => (box = _program.Boxes.FirstOrDefault(b => b.Text.Contains(text))) != null, 20000);
            return box;
        }

        static string[] LicenceRequests()
        {
            string state = Environment.GetEnvironmentVariable("STANDIN_STATE") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../out/test/server");
            string log = Path.Combine(state, "requests.log");
            // Only lines naming the licence host are counted, and a missing log counts as zero, so
            // before-and-after counts still compare when nothing was logged.
            return File.Exists(log) ? File.ReadAllLines(log).Where(l => l.Contains("\"license.example\"")).ToArray() : new string[0];
        }

        /// <summary>Makes the licence refused again and restores the stored key.</summary>
        static void Restore(string key, string storedKey)
        {
            // The key must be the one the valid answer used: a refused answer under another key
            // leaves the licence valid, as the test below shows.
            Licence.ApplyAnswer(key, RefusedAnswer);
            // A valid answer replaces the stored key, so the saved one is written back.
            GeneralSettings.GetInstance().RegistrationKey.Value = storedKey;
        }

        [Fact]
        public void EmptyKeyShowsItsBoxAndAsksNoServer()
        {
            // Cleared first so that Single below sees only the box this submit shows, which must
            // already be recorded when Ui returns.
            _program.ClearBoxes();
            int requests = LicenceRequests().Length;
            _program.Ui(() => _program.Form.SubmitActivationKey(""));
            Assert.Contains("Empty activation key detected", _program.Boxes.Single().Text);
            // An unchanged count shows the empty key was refused before any request.
            Assert.Equal(requests, LicenceRequests().Length);
        }

        [Fact]
        public void RefusedKeyReachesTheLicenceHostAndShowsTheInvalidKeyBox()
        {
            _program.ClearBoxes();
            _program.ClearCalls();
            // The spaces are trimmed before sending: the logged form key below is "ABCD-1234".
            _program.Ui(() => _program.Form.SubmitActivationKey(" ABCD-1234 "));
            Box box = WaitForBox("Invalid Activation Key");
            Assert.NotNull(box);
            Assert.Equal("Driver Whiz", box.Caption);
            // The last licence-host line is taken as this submit's request; each line is a JSON
            // record with path and form.
            var request = JObject.Parse(LicenceRequests().Last());
            Assert.Equal("/license/validate", (string)request["path"]);
            Assert.Equal("ABCD-1234", (string)request["form"]["key"]);
            Assert.NotEqual(LicenseStatus.Valid, Licence.Status);
            Assert.NotEqual(LicenseStatus.NotActivated, Licence.Status);
            // A refused key is not stored as the registration key.
            Assert.NotEqual("ABCD-1234", GeneralSettings.GetInstance().RegistrationKey.Value);
            // The wait cursor is shown for the request and taken away with its answer.
            var cursor = _program.CallsNamed("callObjectMethodOnDomain").Where(c => (string)c.Args[2] == "showWaitCursor").Select(c => (string)c.Args[3]);
            // Exactly two wait-cursor calls since ClearCalls: shown with True, then hidden with
            // False when the answer arrives.
            Assert.Equal(new[] { "True", "False" }, cursor);
            // The same key again is asked again (the submit button was freed by the answer).
            _program.ClearBoxes();
            _program.Ui(() => _program.Form.SubmitActivationKey("ABCD-1234"));
            Assert.NotNull(WaitForBox("Invalid Activation Key"));
        }

        [Fact]
        public void ActiveKeyIsNotAskedAgainAndAWrongKeyLeavesTheLicence()
        {
            string stored = GeneralSettings.GetInstance().RegistrationKey.Value;
            try
            {
                // A valid answer returns true, sets the status and expiry, and stores the key in
                // the settings.
                Assert.True(Licence.ApplyAnswer("TEST-ACTIVE", ValidAnswer));
                Assert.Equal(LicenseStatus.Valid, Licence.Status);
                Assert.Equal("TEST-ACTIVE", GeneralSettings.GetInstance().RegistrationKey.Value);
                Assert.Equal(new DateTime(2030, 1, 31), Licence.ExpirationDate);

                _program.ClearBoxes();
                int requests = LicenceRequests().Length;
                // The trailing space is trimmed, so the key matches the active licence and no
                // request is sent.
                _program.Ui(() => _program.Form.SubmitActivationKey("TEST-ACTIVE "));
                Assert.Contains("license is active", _program.Boxes.Single().Text);
                Assert.Equal(requests, LicenceRequests().Length);

                // A refused other key leaves the valid licence and its stored key.
                Assert.False(Licence.ApplyAnswer("OTHER-KEY", RefusedAnswer));
                Assert.Equal(LicenseStatus.Valid, Licence.Status);
                Assert.Equal("TEST-ACTIVE", GeneralSettings.GetInstance().RegistrationKey.Value);

                // The About page shows the licence and the version.
                _program.ClearCalls();
                _program.Ui(() => AboutPage.GetInstance().Load());
                // The About model travels as JSON in the fourth argument of the last iframe-domain
                // call.
                var about = JObject.Parse((string)_program.CallsNamed("callObjectMethodInIframeDomain").Last().Args[3]);
                Assert.True((bool)about["IsRegistered"]);
                Assert.Equal("Annual", (string)about["SubscriptionType"]);
                Assert.Equal(Utils.Logger.ApplicationVersion, (string)about["ProductVersion"]);

                // The licence's own key refused (e.g. at the next start) ends the licence.
                Assert.False(Licence.ApplyAnswer("TEST-ACTIVE", "{\"status\":\"expired\",\"expirationDate\":\"2020-01-31\"}"));
                Assert.Equal(LicenseStatus.Expired, Licence.Status);
            }
            finally
            {
                Restore("TEST-ACTIVE", stored);
            }
        }

        /// <summary>
        /// A valid licence state, built from an answer the test makes through the licence's own
        /// member (the licence server refuses every key), reaches the registered user's settings
        /// as the program applies them after a valid key.
        /// </summary>
        [Fact]
        public void ValidLicenceReachesTheRegisteredUserSettings()
        {
            var settings = GeneralSettings.GetInstance();
            // Saves everything the registered-user settings change, so the finally block can put
            // it back.
            string stored = settings.RegistrationKey.Value, date = settings.RegistrationDate.Value, schedule = ScheduleType.GetInstance().Id.Value;
            bool atStartup = settings.RunApplicationAtStartupAndStartScan.Value;
            // Takes every public PersistentBool field of DaysOfTheWeek; days and dayValues keep
            // this field order, and the restore loop relies on it.
            var dayFields = typeof(DaysOfTheWeek).GetFields().Where(f => f.FieldType == typeof(PersistentBool)).ToList();
            var days = dayFields.Select(f => (PersistentBool)f.GetValue(DaysOfTheWeek.GetInstance())).ToList();
            var dayValues = days.Select(d => d.Value).ToList();
            try
            {
                // Emptied, and the startup flag set true, so the test can see the first filled and
                // the second cleared.
                settings.RegistrationDate.Value = "";
                settings.RunApplicationAtStartupAndStartScan.Value = true;
                _program.ClearBoxes();
                Assert.True(Licence.ApplyAnswer("TEST-VALID", ValidAnswer));
                _program.Ui(GeneralSettings.ApplyRegisteredUserSettings);
                Assert.Equal(LicenseStatus.Valid, Licence.Status);
                Assert.Equal("TEST-VALID", settings.RegistrationKey.Value);
                Assert.NotEqual("", settings.RegistrationDate.Value);
                Assert.Equal("option3", ScheduleType.GetInstance().Id.Value);
                // Exactly one day is ticked, today's; field names are compared with DayOfWeek
                // names, so they must be spelled the same.
                Assert.Equal(new[] { DateTime.Now.DayOfWeek.ToString() }, dayFields.Where(f => days[dayFields.IndexOf(f)].Value).Select(f => f.Name));
                Assert.False(settings.RunApplicationAtStartupAndStartScan.Value);
                Assert.Empty(_program.Boxes);
            }
            finally
            {
                Restore("TEST-VALID", stored);
                settings.RegistrationDate.Value = date;
                ScheduleType.GetInstance().Id.Value = schedule;
                settings.RunApplicationAtStartupAndStartScan.Value = atStartup;
                for (int i = 0; i < days.Count; i++) days[i].Value = dayValues[i];
                // The restored values alone do not reschedule; the scheduler is applied again so
                // it follows them rather than the test's values.
                ScanScheduler.GetInstance().Apply(ScheduleType.GetInstance(), DateAndTime.GetInstance(), DaysOfTheWeek.GetInstance());
                ScanScheduler.GetInstance().OnStartup(atStartup);
            }
        }

        [Fact]
        public void RegistrationPagesOpenTheCartAddressForEachImage()
        {
            // These values reach the address URL-encoded: the backslash becomes %5C and spaces
            // %20, as in the device string below.
            var driver = new Driver { Name = "Test NIC", Category = DriverCategory.Network, LandingPageCategory = "Net Cards", WindowsHardwareIdentifier = @"PCI\VEN_1" };
            var last = SystemScan.LastClickedDriver;
            try
            {
                SystemScan.LastClickedDriver = driver;
                _program.ClearCalls();
                string device = "&id=PCI%5CVEN_1&deviceName=Test%20NIC&category=Net%20Cards&errorCount=";
                // Each case pairs an opening action with the expected tail of the address after
                // RegisterTracker; errorCount may be negative.
                var cases = new (Action open, string tail)[]
                {
                    (() => _program.Form.ElementClicked("", "register_now_naw", "", ""), "&errorCount=-?\\d+&imgType=system"),
                    (() => _program.Presenter.OpenRegistrationPage(ImageTypeOnCart.DeviceImage), Regex(device) + "-?\\d+&imgType=device"),
                    (() => _program.Presenter.OpenRegistrationPage(ImageTypeOnCart.LandingPageDeviceImage), Regex(device) + "-?\\d+&imgType=landing"),
                    (() => _program.Presenter.OpenRegistrationPage(ImageTypeOnCart.LandingPageSystemImage), "&errorCount=-?\\d+&imgType=landing"),
                };
                foreach (var c in cases)
                {
                    int opened = _program.Browsed.Count;
                    _program.Ui(c.open);
                    // Exactly one address must open per action, and the anchored pattern must
                    // match all of it.
                    Assert.Matches("^" + Regex(Links.RegisterTracker) + c.tail + "$", _program.Browsed.Skip(opened).Single());
                }
                // Each opening shows the activation lightbox; its button opens the key entry and
                // hides it.
                var lightbox = _program.CallsNamed("callObjectMethodOnDomain").Where(c => (string)c.Args[1] == "ActivationLightboxModel").ToList();
                // One show of the lightbox for each case.
                Assert.Equal(cases.Length, lightbox.Count(c => (string)c.Args[2] == "show"));
                _program.ClearCalls();
                _program.Ui(() => _program.Form.ActivationLightboxClicked());
                var calls = _program.CallsNamed("callObjectMethodOnDomain").Select(c => string.Join("|", c.Args)).ToList();
                // The exact call order: the key-entry popup is shown, then the lightbox is hidden.
                Assert.Equal(new[] { "Popups|RegisterNow|show|0", "Popups|ActivationLightboxModel|hide|" }, calls);
            }
            finally
            {
                SystemScan.LastClickedDriver = last;
            }
        }

        /// <summary>
        /// Escapes text so it matches literally; the full name is needed because this method's name
        /// hides the Regex class.
        /// </summary>
        static string Regex(string text) { return System.Text.RegularExpressions.Regex.Escape(text); }

        [Fact]
        public void RegisterFlowSummarisesTheScanOnCompletionAndOnQuit()
        {
            // Scanner is a private static property of Presenter, so it is read by reflection.
            var scanner = (DriversScanner)typeof(Presenter).GetProperty("Scanner", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            _program.ClearCalls();
            _program.Ui(() => _program.Presenter.StartButtonClicked());
            Func<RegisterFlow.RegisterFlowViewDataModel> model = () =>
            {
                // Null until the flow's model has been set; otherwise the model is deserialised
                // from the fourth argument of the last set call.
                var set = _program.CallsNamed("callObjectMethodOnDomain").LastOrDefault(c => (string)c.Args[1] == "RegistrationFlowModel" && (string)c.Args[2] == "set");
                return set == null ? null : Newtonsoft.Json.JsonConvert.DeserializeObject<RegisterFlow.RegisterFlowViewDataModel>((string)set.Args[3]);
            };
            Assert.True(ProgramFixture.WaitFor(() => model() != null, 60000));
            Assert.Equal(ScannerStatus.ScanCompleted, scanner.ScannerStatus);
            var summary = SystemScan.GetDriversPerState();
            // Missing and OutOfDate are strings; the test data must yield at least one driver to
            // update.
            bool found = int.Parse(summary.Missing) + int.Parse(summary.OutOfDate) > 0;
            Assert.True(found);
            Assert.Equal(RegisterFlow.States.OnScanEndDriversFound, model().State);
            Assert.False(model().IsOnQuit);

            // Closing without a licence shows the register flow on quit instead of quitting.
            _program.ClearCalls();
            _program.Ui(() => ((Presenter)_program.Presenter).CloseApplicationClicked());
            // Without a licence, closing switches the flow to its on-quit state and carries the
            // same scan counts.
            Assert.Equal(RegisterFlow.States.OnQuitScanCompleteDriversFound, model().State);
            Assert.True(model().IsOnQuit);
            Assert.Equal(summary.Missing, model().ScanSummary.Missing);
            // The form is still alive, so closing did not quit the program.
            Assert.True(_program.Form.IsHandleCreated && !_program.Form.IsDisposed);
        }
    }
}
