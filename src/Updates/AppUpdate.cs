/*
 * Checks a web endpoint for a newer build, downloads the installer to the temp folder and launches
 * it through an embedded helper, each step on its own thread. All steps share the cached
 * webCheckResult and the _cancelRequest flag, and all take _mutex, so only one runs at a time.
 * Install downloads first when nothing valid is cached, so Check, Download, Install is the usual
 * order but not a required one. Outcomes arrive through Result, the events, the IsUpdateAvailable
 * callback and DownloadProgress, all raised on worker threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using TordaVel.Utils;
using TordaVel.Scanner;
using System.Windows.Forms;
using TordaVel.Utils.Helpers;
using TordaVel.Settings;
using TordaVel.UserSettings;

namespace TordaVel.Updates
{
    public class AppUpdate : IUpdate
    {
        #region privates
        /// <summary>
        /// Serialises the worker threads and is held while events and callbacks run.
        /// </summary>
        private readonly object _mutex = new object();
        /// <summary>
        /// Set by Cancel from any thread; Check, Download and Install each clear it when they end,
        /// so a cancel affects only the step running or the next one started.
        /// </summary>
        private bool _cancelRequest = false;
        /// <summary>
        /// Filled by the check paths and reused by download and install; null until the first
        /// lookup.
        /// </summary>
        private CheckResult webCheckResult;

        private string drHelperPath = Path.GetTempPath() + "DRInstallHelper.exe";
        #endregion

        #region publics
        /// <summary>
        /// Called with a percentage; returning true stops the download and deletes the partial
        /// file.
        /// </summary>
        public DownloadProgressCallback DownloadProgress;
        #endregion

        #region constructors
        public AppUpdate()
        {
            Result = new UpdateResult();
        }
        #endregion

        #region actions
        /// <summary>
        /// With async false the caller blocks until the thread ends, but CheckEnded is still raised
        /// on the worker thread.
        /// </summary>
        public void Check(bool async = true)
        {
            Thread thCheck = new Thread(StartChecking);
            thCheck.Start();
            if (!async)
                thCheck.Join();
        }
        
        public void Download(bool async = true)
        {
            Thread thDownload = new Thread(StartDownloading);
            thDownload.Start();
            if (!async)
                thDownload.Join();
        }

        public void Install(bool async = true)
        {
            Thread thInstall = new Thread(StartInstalling);
            thInstall.Start();
            if (!async)
                thInstall.Join();
        }

        public void Cancel()
        {
            _cancelRequest = true;
        }
        
        /// <summary>
        /// Unlike Check, this ignores _cancelRequest and raises no event; the callback runs on the
        /// new thread while _mutex is held.
        /// </summary>
        public void IsUpdateAvailable(Action<bool> callback)
        {
            new Thread(() =>
            {
                lock (_mutex)
                {
                    webCheckResult = GetLatestVersion();

                    // Versions compare part by part, so 1.2.10 is newer than 1.2.9, and the 0.0.0
                    // returned by a skipped check never counts as newer.
                    var updateAvailable = CurrentVersion < webCheckResult.AvailableVersion;

                    callback(updateAvailable);
                }
            }).Start();
        }
        #endregion

        #region properties
        public Version CurrentVersion
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        public UpdateResult Result
        {
            get;
            private set;
        }  
        #endregion

        #region events
        public event Action<Boolean> DownloadEnded;
        public event Action<Boolean, Version> CheckEnded;
        #endregion

        #region privates
        private CheckResult GetLatestVersion()
        {
            var checkResult = new CheckResult();

            // Returns version 0.0.0 without any request when ShouldSkipUpdateCheck holds, so no
            // update is reported in that case.
            if (ShouldSkipUpdateCheck())
            {
                return new CheckResult { AvailableVersion = new Version(0, 0, 0), Id = "", Url = "", Tag = "", Timestamp = DateTime.Now };
            }

            var request = new RestClient(Trackers.Links.DownloadTracker);

            var resp = request.MakeRequest();

            // An empty response becomes a placeholder with no keys, so parsing leaves the
            // CheckResult constructor defaults.
            if (String.IsNullOrEmpty(resp))
                resp = "dummy_string";

            // Strips newlines, backslashes, quotes and braces so a flat JSON object becomes
            // key:value pairs split by commas, for example {"id":"7","tag":"x"} becomes
            // id:7,tag:x.
            Regex reg = new Regex("(\\n|\\r|\\\\|\\\"|\"|{|})");

            resp = reg.Replace(resp, "");

            String[] tags = resp.Split(',');

            foreach (String tag in tags)
            {
                if (tag.Contains("id:"))
                {
                    checkResult.Id = tag.Replace("id:", "");
                }
                else if (tag.Contains("url:"))
                {
                    checkResult.Url = tag.Replace("url:", "");
                }
                else if (tag.Contains("tag:"))
                {
                    checkResult.Tag = tag.Replace("tag:", "");
                }
                else if (tag.Contains("version:"))
                {
                    string[] version = tag.Replace("version:", "").Split(' ');
                    Version availableVersion;
                    if (Version.TryParse(version[0], out availableVersion))
                        checkResult.AvailableVersion = availableVersion;
                }
                else if (tag.Contains("timestamp:"))
                {
                    DateTime timestamp;
                    // A failed parse stores DateTime.MinValue, which TryParse sets on failure.
                    DateTime.TryParse(tag.Replace("timestamp:", ""), out timestamp);
                    checkResult.Timestamp = timestamp;
                }
            }

            return checkResult;
        }

        /// <summary>
        /// A cancel seen at the start marks Canceled and returns, but the finally block still
        /// stamps EndTime and raises DownloadEnded with false.
        /// </summary>
        private void StartDownloading()
        {
            lock (_mutex)
            {
                long sizeInBytes;
                DownloadProgressCallback progressCallback = null;

                try
                {
                    Result.StartTime = DateTime.Now;

                    if (_cancelRequest)
                    {
                        Result.ExitStatus = UpdateTerminationStatus.Canceled;
                        _cancelRequest = false;
                        return;
                    }

                    // Looks up the version only when nothing is cached, so a download after Check
                    // uses the URL that Check found.
                    if (webCheckResult == null)
                        webCheckResult = GetLatestVersion();

                    webCheckResult.LocalPath = Path.GetTempPath()+webCheckResult.Tag + "_" + webCheckResult.AvailableVersion + ".exe";

                    String url = webCheckResult.Url;
                    String localPath = webCheckResult.LocalPath;

                    if (progressCallback == null)
                    {
                        // Forwards progress to DownloadProgress; with no handler attached the
                        // download never stops early.
                        progressCallback = new DownloadProgressCallback(progress =>
                        {
                            var stop = false;

                            if (DownloadProgress != null)
                            {
                                stop = DownloadProgress.Invoke(progress);
                            }

                            return stop;
                        });
                    }

                    DownloadFile(url, localPath, out sizeInBytes, progressCallback);
                    webCheckResult.SizeInBytes = sizeInBytes;

                    // Canceled takes priority; otherwise the file counts as Completed only if its
                    // length matches the Content-Length read during the download.
                    Result.ExitStatus = _cancelRequest ? UpdateTerminationStatus.Canceled : IsDownloadValid() ? UpdateTerminationStatus.Completed : UpdateTerminationStatus.Corrupted;
                }
                catch (Exception e)
                {
                    Result.ExitStatus = UpdateTerminationStatus.Failed;
                    Logger.Report_Error(e, "AppUpdate\nStartDownloding");
                }
                finally
                {
                    Result.EndTime = DateTime.Now;
                    if (DownloadEnded != null)
                    {
                        DownloadEnded(Result.ExitStatus == UpdateTerminationStatus.Completed);
                    }
                }
                _cancelRequest = false;
            }
        }

        private void StartInstalling()
        {
            lock (_mutex)
            {
                Result.StartTime = DateTime.Now;

                try
                {
                    if (_cancelRequest)
                    {
                        Result.ExitStatus = UpdateTerminationStatus.Canceled;
                        return;
                    }
                    // With no cache or an invalid file, this fetches the version and downloads
                    // synchronously inside the lock; Monitor locks are reentrant, so
                    // StartDownloading can take _mutex again on the same thread, and DownloadEnded
                    // fires from here too.
                    if (webCheckResult == null || !IsDownloadValid())
                    {
                        webCheckResult = GetLatestVersion();
                        StartDownloading();
                    }

                    // Checked again because the download may have failed or been cancelled; if it
                    // is still invalid nothing is launched and ExitStatus keeps what the download
                    // set.
                    if (IsDownloadValid())
                    {
                        ExtractDrHelper();

                        ProcessStartInfo startParams = new ProcessStartInfo();
                        startParams.UseShellExecute = true; 
                        startParams.WorkingDirectory = System.Environment.CurrentDirectory;
                        startParams.FileName = drHelperPath;
                        // runas asks Windows to start the helper elevated, which only applies with
                        // UseShellExecute true.
                        startParams.Verb = "runas";
                        // Passes the helper the downloaded installer path and the startup folder
                        // as the install directory.
                        startParams.Arguments = "updateTordaVel;setupPath=" + webCheckResult.LocalPath + " /S /runprogram /D=" + System.Windows.Forms.Application.StartupPath;

                        // The helper is not awaited, so Result does not reflect whether the
                        // install itself succeeded.
                        Process.Start(startParams);
                    }
                }
                catch (Exception e)
                {
                    Result.ExitStatus = UpdateTerminationStatus.Failed;
                    Logger.Report_Error(e, "AppUpdate\nStartInstalling");
                }
                finally
                {
                    Result.EndTime = DateTime.Now;
                    _cancelRequest = false;
                }
            }
        }

        /// <summary>
        /// On any exception CheckEnded is raised with false and a null version, so handlers must
        /// accept null.
        /// </summary>
        private void StartChecking()
        {
            lock (_mutex)
            {
                try
                {
                    if (_cancelRequest)
                    {
                        Result.ExitStatus = UpdateTerminationStatus.Canceled;
                        _cancelRequest = false;
                        return;
                    }

                    webCheckResult = this.GetLatestVersion();
                    var updateAvailable = CurrentVersion < webCheckResult.AvailableVersion;

                    if (CheckEnded != null)
                    {
                        CheckEnded(updateAvailable, webCheckResult.AvailableVersion);
                    }
                }
                catch (Exception e)
                {
                    Logger.Report_Error(e, "AppUpdate\nStartChecking");
                    if (CheckEnded != null)
                    {
                        CheckEnded(false, null);
                    }
                }

                _cancelRequest = false;
            }
        }

        /// <summary>
        /// Streams the response into localPath in 8 KB chunks, reporting a percentage after each
        /// read. sizeInBytes stays -1 if it returns before the request; otherwise it is the
        /// response's Content-Length, which is -1 when the length is unknown.
        /// </summary>
        private void DownloadFile(String url, String localPath, out long sizeInBytes, DownloadProgressCallback downloadProgress)
        {
            var totalBytesRead = 0L;

            sizeInBytes = -1;

            if (_cancelRequest)
            {
                Result.ExitStatus = UpdateTerminationStatus.Canceled;
                return;
            }

            // An empty URL or path returns without a request, leaving sizeInBytes at -1, which
            // IsDownloadValid treats as invalid.
            if (url == null || url == "")
            {
                return;
            }

            if (localPath == null || localPath == "")
            {
                return;
            }

            var fileRequest = WebRequest.Create(new Uri(url));
            using (var fileResponse = fileRequest.GetResponse())
            {
                sizeInBytes = fileResponse.ContentLength;
                var buffer = new byte[8192];

                using (Stream fileData = fileResponse.GetResponseStream())
                using (var fs = new FileStream(localPath, FileMode.Create, FileAccess.Write))
                {
                    var bytesRead = 0;
                    do
                    {
                        // A cancel here returns with a partial file, which IsDownloadValid then
                        // rejects because its length differs.
                        if (_cancelRequest)
                        {
                            Result.ExitStatus = UpdateTerminationStatus.Canceled;
                            return;
                        }

                        bytesRead = fileData.Read(buffer, 0, buffer.Length);

                        totalBytesRead += bytesRead;
                        // For example 4096 of 8192 bytes gives 50; with Content-Length -1 the
                        // result is negative.
                        var percentProgress = (int)(((double)totalBytesRead / sizeInBytes) * 100.0);

                        // A true return closes and deletes the partial file and leaves the loop.
                        var cancelRequest = downloadProgress(percentProgress);
                        if (cancelRequest)
                        {
                            fs.Close();
                            File.Delete(localPath);
                            break;
                        }

                        // The final Read returns 0, which still produces one more progress report
                        // before the loop ends.
                        if (bytesRead > 0)
                        {
                            fs.Write(buffer, 0, bytesRead);
                        }
                    } while (bytesRead != 0);
                }
            }
        }

        /// <summary>
        /// Requires webCheckResult to be set. Valid only when a path is set, the file exists, a
        /// size was recorded and the file length equals it; the content itself is not checked.
        /// </summary>
        private Boolean IsDownloadValid()
        {
            if (webCheckResult.LocalPath == null || webCheckResult.LocalPath == "")
                return false;

            if (!File.Exists(webCheckResult.LocalPath))
                return false;

            if (webCheckResult.SizeInBytes == -1)
                return false;

            FileInfo fileInfo = new FileInfo(webCheckResult.LocalPath);

            if (fileInfo.Length != webCheckResult.SizeInBytes)
                return false;

            return true;
        }

        /// <summary>
        /// Copies the embedded helper executable to the temp path, replacing any earlier copy; if
        /// the resource is absent it returns before deleting, leaving whatever file is already at
        /// drHelperPath.
        /// </summary>
        private void ExtractDrHelper()
        {
            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TordaVel.Resources.DRInstallHelper.exe");
            if (stream == null)
                return;

            if (File.Exists(drHelperPath))
            {
                File.Delete(drHelperPath);
            }

            var fstream = new FileStream(drHelperPath, FileMode.Create);
            var bytes = new Byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            fstream.Write(bytes, 0, (int)stream.Length);
            fstream.Flush();
            fstream.Close();
        }

        /// <summary>
        /// Diagnostic dump: runs the helper with /DumpConstants and waits, opens a console and
        /// prints build values and tracker links. It inserts the helper's temp dump file and then
        /// deletes it, lists the scanner trackers and waits for Enter.
        /// </summary>
        public void DumpConstants()
        {
            ExtractDrHelper();
            Process helper = new Process();

            String dumpPath = Path.GetTempPath() + "DrHelper_dump.txt";

            helper.StartInfo.FileName = drHelperPath;
            helper.StartInfo.Arguments = "/DumpConstants"; 
            helper.Start();
            helper.WaitForExit();

            WinApi.AllocConsole();

            Console.WriteLine("Driver Whiz version: " + CurrentVersion + "\n");
            Console.WriteLine("Build type: PUBLIC \n");
            Console.WriteLine("UUID: " + Logger.UUID + "\n");
            Console.WriteLine("Affiliate Id: dwinternal2\n");
            Console.WriteLine("ClickID: " + Logger.ClickID + "\n");
            Console.WriteLine("SubSource: " + Logger.SubSource + "\n");
            Console.WriteLine("JenkinsBuildNumber: " + Trackers.Links.JenkinsBuildNumber + "\n");
            Console.WriteLine("Build Language: " + GeneralSettings.GetInstance().Language.Value + "\n");
            Console.WriteLine("\n");

            Console.WriteLine("------------TRACKERS-----------");
            // A missing or unreadable dump file is ignored and the listing goes on.
            try
            {
                using (StreamReader reader = new StreamReader(dumpPath))
                {
                    Console.WriteLine(reader.ReadToEnd());
                }
                File.Delete(dumpPath);
            }
            catch(Exception)
            {

            }
            Console.WriteLine("\n");
            Console.WriteLine("Check for updates: " + Trackers.Links.DownloadTracker + "\n");
            Console.WriteLine("Register: " + Trackers.Links.RegisterTracker + "\n");
            Console.WriteLine("Product page: " + Trackers.Links.ProductPageTracker + "\n");
            Console.WriteLine("Support page: " + Trackers.Links.SupportPageTracker + "\n");
            Console.WriteLine("Exceptions: " + Trackers.Links.LogUrlTracker + "\n");
            Console.WriteLine("Report: " + Trackers.Links.ReportUrlTracker + "\n");
            Console.WriteLine("Scant start:" + Trackers.Links.ScanStartTracker + "\n");
            Console.WriteLine("Repair:" + Trackers.Links.RepairTracker + "\n");
            Console.WriteLine("Quit : " + Trackers.Links.QuitTracker + "\n");
            Console.WriteLine("Incomplete scan: " + Trackers.Links.IncompleteScanTracker + "\n");
            Console.WriteLine("Details: " + Trackers.Links.DetailsTracker + "\n");
            Console.WriteLine("First Scan Launch: " + Trackers.Links.FirstScanLaunchTracker + "\n");
            Console.WriteLine("\nScanner Trackers :\n\n");

            List<String> scannerTracker = DriversScanner.DumpTrackers();

            foreach (String str in scannerTracker)
            {
                Console.WriteLine(str + "\n");
            }

            Console.WriteLine("Click to exit...");
            Console.ReadLine();
        }

        /// <summary>
        /// True when fewer than 30 whole days have passed since the stored build date and the
        /// license is not Valid; for example a build date 10 days back with no valid license gives
        /// true. A date not in year, full month name, day form for the current culture, or any
        /// other error, gives false.
        /// </summary>
        public static Boolean ShouldSkipUpdateCheck()
        {
            var buildDate = DateTime.Now;         
            try
            {
                buildDate = DateTime.ParseExact(TordaVel.UserSettings.GeneralSettings.GetInstance().BuildDate.Value, "yyyy MMMM dd", System.Globalization.CultureInfo.CurrentCulture);
                var currDate = DateTime.Now;
                var installedMoreThan30Days = currDate.Subtract(buildDate).Days < 30;

                var shouldSkip = installedMoreThan30Days && !(Licensing.License.GetInstance().Status == Licensing.LicenseStatus.Valid);
                return shouldSkip;
            }
            catch { }
            return false;
        }
        #endregion
    }
}
