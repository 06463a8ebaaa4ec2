using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using TordaVel.Updates;
using TordaVel.UserSettings;
using TordaVel.Utils;
using Xunit;

namespace TordaVel.Tests
{
    /// <summary>
    /// App update, reports and /DumpConstants against the tracker host stand-in
    /// (stubs/server/hosts/tracker_example.py), reached through http_proxy; the server's record is
    /// $STANDIN_STATE/requests.log.
    /// </summary>
    public class UpdateTests : IDisposable
    {
        static readonly string State = Environment.GetEnvironmentVariable("STANDIN_STATE");
        static readonly string UpdateData = Path.Combine(State, "tracker_update.json");
        readonly string _buildDate = GeneralSettings.GetInstance().BuildDate.Value;

        public UpdateTests()
        {
            BuildDaysAgo(40);
        }

        public void Dispose()
        {
            GeneralSettings.GetInstance().BuildDate.Value = _buildDate;
            File.Delete(UpdateData);
        }

        static void BuildDaysAgo(int days)
        {
            GeneralSettings.GetInstance().BuildDate.Value = DateTime.Now.AddDays(-days).ToString("yyyy MMMM dd");
        }

        /// <summary>Offers another newest version (and a transfer cut short) in the host's data file.</summary>
        static void Offer(string version, int? served = null)
        {
            var data = JObject.Parse(File.ReadAllText(Path.Combine(Tree, "stubs", "server", "hosts", "tracker_update.json")));
            data["version"] = version;
            if (served != null) data["served"] = served;
            File.WriteAllText(UpdateData, data.ToString());
        }

        static string Tree
        {
            get
            {
                var dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                return dir;
            }
        }

        static List<JObject> Requests(Func<JObject, bool> which)
        {
            var log = Path.Combine(State, "requests.log");
            if (!File.Exists(log)) return new List<JObject>();
            return File.ReadAllLines(log).Select(JObject.Parse).Where(which).ToList();
        }

        static bool Tracker(JObject r, string id)
        {
            return (string)r["host"] == "tracker.example" && (string)r["query"]["leadTrackerId"] == id;
        }

        /// <summary>Waits for the report threads: the requests matching which, once more than before.</summary>
        static List<JObject> NewRequests(Func<JObject, bool> which, int before)
        {
            for (var i = 0; i < 100 && Requests(which).Count <= before; i++) Thread.Sleep(100);
            return Requests(which).Skip(before).ToList();
        }

        static Tuple<bool, Version> Check(AppUpdate updater)
        {
            Tuple<bool, Version> result = null;
            updater.CheckEnded += (available, version) => result = Tuple.Create(available, version);
            updater.Check(false);
            return result;
        }

        [Theory]
        [InlineData("2.7.0.0", true)]
        [InlineData("2.6.0.0", false)]
        [InlineData("2.5.9.9", false)]
        public void CheckOffersOnlyANewerVersion(string newest, bool offered)
        {
            Offer(newest);
            var before = Requests(r => Tracker(r, "5752")).Count;

            var result = Check(new AppUpdate());

            Assert.Equal(Tuple.Create(offered, new Version(newest)), result);
            var hit = NewRequests(r => Tracker(r, "5752"), before).Single();
            Assert.Equal(Logger.UUID.Replace("{", "").Replace("}", ""), (string)hit["query"]["actdesc"]);
        }

        [Theory]
        [InlineData(5, true)]
        [InlineData(40, false)]
        public void CheckIsSkippedForARecentUnlicensedBuild(int buildDaysAgo, bool skipped)
        {
            BuildDaysAgo(buildDaysAgo);
            var before = Requests(r => Tracker(r, "5752")).Count;

            var result = Check(new AppUpdate());

            Assert.Equal(!skipped, result.Item1);
            Assert.Equal(skipped, result.Item2 == new Version(0, 0, 0));
            Thread.Sleep(300);
            Assert.Equal(skipped ? 0 : 1, Requests(r => Tracker(r, "5752")).Count - before);
        }

        [Theory]
        [InlineData(null, UpdateTerminationStatus.Completed)]
        [InlineData(1000, UpdateTerminationStatus.Corrupted)]
        public void DownloadOfAnotherSizeIsCorrupted(int? served, UpdateTerminationStatus status)
        {
            Offer("2.7.0.0", served);
            var updater = new AppUpdate();
            bool? ended = null;
            updater.DownloadEnded += ok => ended = ok;
            var progress = new List<int>();
            updater.DownloadProgress = p => { progress.Add(p); return false; };

            Check(updater);
            updater.Download(false);

            Assert.Equal(status, updater.Result.ExitStatus);
            Assert.Equal(status == UpdateTerminationStatus.Completed, ended);
            Assert.Equal(served == null ? 100 : 1000 * 100 / new FileInfo(SetupFile).Length, progress.Max());
        }

        static string SetupFile
        {
            get { return Path.Combine(Tree, "stubs", "DRInstallHelper", "Setup", "bin", "Debug", "TordaVelSetup.exe"); }
        }

        [Fact]
        public void StoppingTheDownloadLeavesNoSetup()
        {
            Offer("2.7.0.0");
            var updater = new AppUpdate();
            bool? ended = null;
            updater.DownloadEnded += ok => ended = ok;
            updater.DownloadProgress = p => true;

            Check(updater);
            updater.Download(false);

            Assert.False(ended);
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "TordaVelSetup_2.7.0.0.exe")));
        }

        [Fact]
        public void InstallRunsTheHelperWithTheSetup()
        {
            Offer("2.7.0.0");
            var record = Path.Combine(State, "install.log");
            var before = File.Exists(record) ? File.ReadAllLines(record).Length : 0;
            var updater = new AppUpdate();

            Check(updater);
            updater.Download(false);
            updater.Install(false);

            string[] lines = new string[0];
            for (var i = 0; i < 100 && !lines.Any(l => l.Contains("would start")); i++)
            {
                Thread.Sleep(100);
                if (File.Exists(record)) lines = File.ReadAllLines(record).Skip(before).ToArray();
            }
            var setup = Path.Combine(Path.GetTempPath(), "TordaVelSetup_2.7.0.0.exe");
            Assert.Contains(lines, l => l.EndsWith("helper started: updateTordaVel;setupPath=" + setup + " /S /runprogram /D=" + System.Windows.Forms.Application.StartupPath));
            Assert.Contains(lines, l => l.EndsWith("setup ran: /S /D=" + System.Windows.Forms.Application.StartupPath));
            Assert.Contains(lines, l => l.EndsWith("would start " + Path.Combine(System.Windows.Forms.Application.StartupPath, "TordaVel.exe")));
        }

        [Fact]
        public void ReportsCarryUuidClickIdAndLanguage()
        {
            var lang = GeneralSettings.GetInstance().Language.Value;
            var uuid = Logger.UUID.Replace("{", "").Replace("}", "");
            var scanStarts = Requests(r => Tracker(r, "5572")).Count;
            var marker = "custom report " + Guid.NewGuid();

            Logger.ScanStart();
            Logger.Report("UpdateTests", marker, true);

            var scanStart = NewRequests(r => Tracker(r, "5572"), scanStarts).First();
            Assert.Equal(uuid, (string)scanStart["query"]["actdesc"]);
            Assert.Equal(Logger.ClickID, (string)scanStart["query"]["clkid"]);
            Assert.Equal(lang == "bp" ? "pt" : lang, (string)scanStart["query"]["bid_lang"]);

            var report = NewRequests(r => Tracker(r, "6061") && ((string)r["form"]["log"] ?? "").Contains(marker), 0).Single();
            Assert.Equal("POST", (string)report["method"]);
            Assert.Equal(uuid, (string)report["query"]["uuid"]);
            Assert.Equal(Logger.ClickID, (string)report["query"]["clkid"]);
            var log = JObject.Parse((string)report["form"]["log"]);
            Assert.Equal("simple", (string)log["log_type"]);
            Assert.Equal("success", (string)log["result"]);
            Assert.Equal("UpdateTests", (string)log["exception_source"]);
            Assert.EndsWith(" Build #7", (string)log["app_version"]);
        }
    }
}
