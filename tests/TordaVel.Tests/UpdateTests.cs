using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using TordaVel.Scanner;
using TordaVel.StandIns;
using TordaVel.Trackers;
using TordaVel.UI.Pages;
using TordaVel.Updates;
using TordaVel.UserSettings;
using TordaVel.Utils;
using Xunit;

namespace TordaVel.Tests
{
    /// <summary>
    /// App update (Update page, tray "Update Now"), reports and /DumpConstants against the tracker
    /// host stand-in (stubs/server/hosts/tracker_example.py); the server's record is requests.log,
    /// the install helper's and the setup's record is install.log.
    /// </summary>
    [Collection("Program")]
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// Four directories above the test binary is taken as the source tree holding stubs and
        /// out.
        /// </summary>
        static readonly string Tree = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        static readonly string State = Environment.GetEnvironmentVariable("STANDIN_STATE") ?? Path.Combine(Tree, "out/test/server");
        /// <summary>
        /// Unlike State, this falls back to the temp directory when STANDIN_STATE is unset.
        /// </summary>
        static readonly string Record = Path.Combine(Environment.GetEnvironmentVariable("STANDIN_STATE") ?? Path.GetTempPath(), "install.log");
        /// <summary>
        /// The built setup whose size a full download is compared with.
        /// </summary>
        static readonly string Setup = Path.Combine(Tree, "stubs/DRInstallHelper/Setup/bin/Debug/TordaVelSetup.exe");
        static readonly string Downloaded = Path.Combine(Path.GetTempPath(), "TordaVelSetup_2.7.0.0.exe");
        static readonly string App = System.Windows.Forms.Application.StartupPath;
        readonly ProgramFixture _program;
        /// <summary>
        /// Read at construction, before BuildDaysAgo changes it, so Dispose can restore it.
        /// </summary>
        readonly string _buildDate = GeneralSettings.GetInstance().BuildDate.Value;

        public UpdateTests(ProgramFixture program)
        {
            _program = program;
            BuildDaysAgo(40);
            Offer("2.7.0.0");
        }

        public void Dispose()
        {
            GeneralSettings.GetInstance().BuildDate.Value = _buildDate;
            File.Delete(Path.Combine(State, "tracker_update.json"));
        }

        static void BuildDaysAgo(int days)
        {
            // The month is written out in full, in the current culture.
            GeneralSettings.GetInstance().BuildDate.Value = DateTime.Now.AddDays(-days).ToString("yyyy MMMM dd");
        }

        /// <summary>Offers another newest version (a transfer cut short, a slow one, one of no announced size) in the host's data file.</summary>
        static void Offer(string version, int? served = null, int? delay = null, bool unannounced = false)
        {
            // Starts each time from the base file in the tree, so options from an earlier Offer do
            // not carry over into the copy written to State.
            var data = JObject.Parse(File.ReadAllText(Path.Combine(Tree, "stubs/server/hosts/tracker_update.json")));
            data["version"] = version;
            // served and delay are written only when given, while unannounced is always written,
            // so false clears it.
            if (served != null) data["served"] = served;
            if (delay != null) data["delay"] = delay;
            data["unannounced"] = unannounced;
            File.WriteAllText(Path.Combine(State, "tracker_update.json"), data.ToString());
        }

        static List<JObject> Requests(string leadTrackerId)
        {
            var log = Path.Combine(State, "requests.log");
            // Each log line is one JSON request; a missing log counts as no requests, and only
            // tracker.example hits with the given leadTrackerId are kept.
            return (File.Exists(log) ? File.ReadAllLines(log) : new string[0]).Select(JObject.Parse)
                .Where(r => (string)r["host"] == "tracker.example" && (string)r["query"]["leadTrackerId"] == leadTrackerId).ToList();
        }

        /// <summary>Waits for the report threads: the hits of a tracker after the first before.</summary>
        static List<JObject> NewRequests(string leadTrackerId, int before)
        {
            // The log is read again after the wait and the first before hits skipped: with before
            // 3 and four matching hits, only the fourth is returned.
            ProgramFixture.WaitFor(() => Requests(leadTrackerId).Count > before);
            return Requests(leadTrackerId).Skip(before).ToList();
        }

        /// <summary>The uuid (under its name, or actdesc), clkid and language as Logger builds them.</summary>
        static void AssertIds(JObject request, string uuidName)
        {
            var lang = GeneralSettings.GetInstance().Language.Value;
            // Compared with Logger.UUID stripped of its braces.
            Assert.Equal(Logger.UUID.Replace("{", "").Replace("}", ""), (string)request["query"][uuidName]);
            Assert.Equal(Logger.ClickID, (string)request["query"]["clkid"]);
            // The language "bp" is sent as "pt"; any other goes as it is.
            Assert.Equal(lang == "bp" ? "pt" : lang, (string)request["query"]["bid_lang"]);
        }

        /// <summary>The (State, Progress) pushes to the Update page's model.</summary>
        List<JObject> Pushes()
        {
            // Args[0] is the domain, Args[1] the method and Args[3] the model's JSON.
            return _program.CallsNamed("callObjectMethodOnDomain").Where(c => (string)c.Args[0] == "Update" && (string)c.Args[1] == "UpdateModel")
                .Select(c => JObject.Parse((string)c.Args[3])).ToList();
        }

        List<Update.States> States()
        {
            return Pushes().Select(p => (Update.States)(int)p["State"]).ToList();
        }

        /// <summary>Continue (as after an earlier flow: the page starts again from Checking), then the click.</summary>
        void Open(Action click)
        {
            // Continue brings the page back to Checking after an earlier test's flow; clearing the
            // calls after it keeps its push out of States.
            _program.Ui(() => _program.Form.UpdatePageClicked(Update.Buttons.Continue));
            _program.ClearCalls();
            _program.Ui(click);
        }

        void WaitForState(Update.States state)
        {
            // On failure the message lists every state pushed so far.
            Assert.True(ProgramFixture.WaitFor(() => States().LastOrDefault() == state), "the page's states: " + string.Join(", ", States()));
        }

        [Theory]
        [InlineData("2.7.0.0", 40, Update.States.IsAvailable)]
        [InlineData("2.6.0.0", 40, Update.States.NotAvailable)]
        [InlineData("2.5.9.9", 40, Update.States.NotAvailable)]
        [InlineData("next", 40, Update.States.NotAvailable)]
        [InlineData("2.7.0.0", 5, Update.States.NotAvailable)]
        public void UpdateTabOffersOnlyANewerVersionToAnOldOrLicensedBuild(string newest, int buildDaysAgo, Update.States offer)
        {
            Offer(newest);
            BuildDaysAgo(buildDaysAgo);
            // Hits with this id before the click are counted so only the check made by this open
            // is looked at.
            var before = Requests("5752").Count;

            Open(() => _program.Form.ElementClicked("", "nav_update", "", ""));

            // Exactly two pushes: Checking, then the offer.
            Assert.True(ProgramFixture.WaitFor(() => States().Count == 2));
            Assert.Equal(new List<Update.States> { Update.States.Checking, offer }, States());
            // Gives the report threads a moment so a late check request would still be counted.
            Thread.Sleep(200);
            var checks = Requests("5752").Skip(before).ToList();
            // A 40-day-old build sends one check whatever the offered version, even one equal,
            // older or unparsable that ends NotAvailable; a 5-day-old build sends none and is
            // offered nothing.
            Assert.Equal(buildDaysAgo > 30 ? 1 : 0, checks.Count);
            if (checks.Count > 0) AssertIds(checks[0], "actdesc");
        }

        [Fact]
        public void TrayUpdateNowDownloadsAndInstallsThroughTheHelper()
        {
            // Lines already in install.log are skipped later, so only this install's lines are
            // read.
            var installed = File.Exists(Record) ? File.ReadAllLines(Record).Length : 0;
            // The tray's NotifyIcon sits in a private field of the tray context, reached by
            // reflection to click its "Update Now" item.
            var tray = (NotifyIcon)StandIn.TrayContext.GetType().GetField("notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(StandIn.TrayContext);

            Open(() => tray.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Update Now").PerformClick());
            WaitForState(Update.States.IsAvailable);
            _program.Ui(() => _program.Form.UpdatePageClicked(Update.Buttons.Download));
            WaitForState(Update.States.ReadyToInstall);

            var pushes = Pushes();
            Assert.Equal(new List<Update.States> { Update.States.Checking, Update.States.IsAvailable, Update.States.Downloading }, States().Take(3).ToList());
            // The push just before ReadyToInstall carries Progress 100.
            Assert.Equal(100, (int)pushes[pushes.Count - 2]["Progress"]);
            // A complete download is exactly as long as the built setup.
            Assert.Equal(new FileInfo(Setup).Length, new FileInfo(Downloaded).Length);

            _program.Ui(() => _program.Form.UpdatePageClicked(Update.Buttons.Install));
            string[] lines = new string[0];
            // Each poll reassigns lines to this install's lines, so after the wait it holds the
            // last read, ending with the "would start" line.
            ProgramFixture.WaitFor(() => (lines = File.Exists(Record) ? File.ReadAllLines(Record).Skip(installed).ToArray() : lines).Any(l => l.Contains("would start")));
            Assert.Equal(Update.States.Installing, States().Last());
            // The helper gets the downloaded path with silent, run-program and install-directory
            // arguments pointing at the program's own directory.
            Assert.Contains(lines, l => l.EndsWith("helper started: updateTordaVel;setupPath=" + Downloaded + " /S /runprogram /D=" + App));
            Assert.Contains(lines, l => l.EndsWith("setup ran: /S /D=" + App));
            Assert.Contains(lines, l => l.EndsWith("would start " + Path.Combine(App, "TordaVel.exe")));
        }

        [Fact]
        public void CancelStopsTheDownload()
        {
            // A delay slows the transfer so Cancel arrives while it runs; the old file is deleted
            // so the size check concerns this download alone.
            Offer("2.7.0.0", delay: 1);
            File.Delete(Downloaded);
            Open(() => _program.Form.ElementClicked("", "nav_update", "", ""));
            WaitForState(Update.States.IsAvailable);

            _program.Ui(() => _program.Form.UpdatePageClicked(Update.Buttons.Download));
            _program.Ui(() => _program.Form.UpdatePageClicked(Update.Buttons.Cancel));

            Assert.True(ProgramFixture.WaitFor(() => States().Count == 4));
            // After the cancel the page goes back to IsAvailable.
            Assert.Equal(new List<Update.States> { Update.States.Checking, Update.States.IsAvailable, Update.States.Downloading, Update.States.IsAvailable }, States());
            // The cancelled download leaves either no file or one shorter than the setup.
            Assert.True(!File.Exists(Downloaded) || new FileInfo(Downloaded).Length < new FileInfo(Setup).Length);
            // The Update page keeps its AppUpdate in a private static field.
            var updater = (AppUpdate)typeof(Update).GetField("_updater", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Equal(UpdateTerminationStatus.Canceled, updater.Result.ExitStatus);

            // A cancel asked for before a download starts stops that download alone.
            Offer("2.7.0.0");
            File.Delete(Downloaded);
            var early = new AppUpdate();
            early.Cancel();
            // This first Download is cancelled at once and writes no file.
            early.Download(false);
            Assert.Equal(UpdateTerminationStatus.Canceled, early.Result.ExitStatus);
            Assert.False(File.Exists(Downloaded));
            // A second Download on the same object completes, so the early cancel applied to one
            // download only.
            early.Download(false);
            Assert.Equal(UpdateTerminationStatus.Completed, early.Result.ExitStatus);
        }

        [Theory]
        [InlineData(null, false, UpdateTerminationStatus.Completed)]
        [InlineData(1000, false, UpdateTerminationStatus.Corrupted)]
        [InlineData(null, true, UpdateTerminationStatus.Corrupted)]
        public void DownloadOfAnotherOrAnUnknownSizeIsCorrupted(int? served, bool unannounced, UpdateTerminationStatus status)
        {
            // served 1000 cuts the transfer at 1000 bytes; unannounced serves it with no size
            // given; each is reported Corrupted.
            Offer("2.7.0.0", served, unannounced: unannounced);
            var updater = new AppUpdate();
            bool? ended = null;
            // Stays null if DownloadEnded is never raised; the assert needs true for Completed and
            // false for Corrupted.
            updater.DownloadEnded += ok => ended = ok;

            updater.Check(false);
            updater.Download(false);

            Assert.Equal(status, updater.Result.ExitStatus);
            Assert.Equal(status == UpdateTerminationStatus.Completed, ended);
            // The file is left on disk either way: 1000 bytes when cut short, full length when no
            // size was announced.
            Assert.Equal(served ?? new FileInfo(Setup).Length, new FileInfo(Downloaded).Length);
        }

        [Fact]
        public void ReportsCarryUuidClickIdAndLanguage()
        {
            // The launch and first install reports were sent when the program started.
            var launch = NewRequests("6061", 0).Single(r => ((string)r["form"]["log"] ?? "").Contains("Application Launched"));
            Assert.Equal("POST", (string)launch["method"]);
            AssertIds(launch, "uuid");
            // The log form field is itself a JSON document.
            var log = JObject.Parse((string)launch["form"]["log"]);
            Assert.Equal("simple", (string)log["log_type"]);
            Assert.Equal("Main", (string)log["exception_source"]);
            Assert.Equal("success", (string)log["result"]);

            var install = NewRequests("5612", 0).First();
            AssertIds(install, "uuid");
            Assert.Equal("First Launch", (string)JObject.Parse((string)install["query"]["report"])["log_type"]);

            var scanStarts = Requests("5572").Count;
            var firstScans = Requests("5672").Count;
            // ScanStart and Report_Custom each send one hit to their own tracker, counted from the
            // totals taken just before.
            Logger.ScanStart();
            Logger.Report_Custom("First Scan After Install", Links.FirstScanLaunchTracker);
            AssertIds(NewRequests("5572", scanStarts).Single(), "actdesc");
            var custom = NewRequests("5672", firstScans).Single();
            AssertIds(custom, "actdesc");
            // Matched as text, including the spaces around the colon, so the report's exact
            // formatting matters.
            Assert.Contains("\"log_type\" : \"First Scan After Install\"", (string)custom["query"]["report"]);

            // An error report reaches the host whole, whatever its text holds; the program then ends.
            var errors = Requests("6061").Count;
            // Report_Error ends in ProgramExitException here; the boxes shown are then cleared for
            // the tests that follow.
            Assert.Throws<ProgramExitException>(() => Logger.Report_Error(new Exception("50% of a+b & c #1"), "Outer+Inner&Type"));
            _program.ClearBoxes();
            // The error hit is the one whose query has a log; its '+', '&', '%' and '#' must come
            // through unchanged.
            var error = JObject.Parse((string)NewRequests("6061", errors).Single(r => r["query"]["log"] != null)["query"]["log"]);
            Assert.Equal("Outer+Inner&Type", (string)error["error"]);
            Assert.Equal("50% of a+b & c #1", (string)error["exception_message"]);
        }

        [Fact]
        public void DumpConstantsPrintsTheVersionTrackersAndTheHelpersDump()
        {
            var output = new StringWriter();
            // DumpConstants writes to the console and waits for a key, so output is captured, a
            // newline supplied, and both restored in finally.
            var (stdout, stdin) = (Console.Out, Console.In);
            Console.SetOut(output);
            Console.SetIn(new StringReader("\n"));
            try
            {
                new AppUpdate().DumpConstants();
            }
            finally
            {
                Console.SetOut(stdout);
                Console.SetIn(stdin);
            }

            var text = output.ToString();
            Assert.Contains("Driver Whiz version: 2.6.0.0", text);
            Assert.Contains("UUID: " + Logger.UUID, text);
            Assert.Contains("Install helper version: ", text);
            Assert.Contains("Check for updates: " + Links.DownloadTracker, text);
            Assert.Contains("Report: " + Links.ReportUrlTracker, text);
            // Every tracker that DriversScanner.DumpTrackers lists appears in the dump.
            Assert.All(DriversScanner.DumpTrackers(), tracker => Assert.Contains(tracker, text));
            Assert.EndsWith("Click to exit...", text.TrimEnd());
        }
    }
}
