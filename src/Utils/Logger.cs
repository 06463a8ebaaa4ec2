/*
 * Builds diagnostic and usage reports as JSON and sends them to tracker URLs on new threads, so
 * callers never wait on the network. The static constructor reads the session time and three
 * registry identifiers once, and every report and query-string property reuses them. Report_Error,
 * Report_Install, Report_Custom, ScanStart and ScanEnd send by GET with any payload escaped into
 * the URL, while Report sends its payload as a form POST body. Text fields pass through the
 * RemoveInvalidCharacters helpers first. Network failures on worker threads go only to
 * NotifyLeadsExceptionEvent, and failures while building an error report go to Notifier.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Net;
using System.IO;
using Newtonsoft.Json.Linq;
using TordaVel.UserSettings;

namespace TordaVel.Utils
{
    public static class Logger
    {
        private const string USER_AGENT = "DriverWhiz/2.6";
        /// <summary>
        /// Raised by Report_Error for each reported exception, on the caller's thread, after the
        /// send thread has started and before Notifier.DebugError runs.
        /// </summary>
        public static event Action<Exception> NotifyExceptionEvent;
        /// <summary>
        /// Raised on the worker thread, not the caller's, when a GET or POST send fails; with no
        /// handler attached the failure is dropped.
        /// </summary>
        public static event Action<Exception> NotifyLeadsExceptionEvent;
        /// <summary>
        /// Set once in the static constructor, so all reports from one process carry the same
        /// session_time.
        /// </summary>
        public static DateTime SessionTime { get; private set; }
        public static string UUID { get; private set; }
        public static string ClickID { get; private set; }
        public static string SubSource { get; private set; }
        /// <summary>
        /// Builds query parameters to append to a URL. Braces are stripped from UUID, so {AB-12}
        /// becomes AB-12; language code "bp" is sent as "pt"; subSource is added only when
        /// SubSource is non-empty. None of the values are URL-escaped.
        /// </summary>
        public static string UUIDAndClickIdWithParamName
        {
            get
            {
                string bidlang = UserSettings.GeneralSettings.GetInstance().Language.Value == "bp" ? "pt" : UserSettings.GeneralSettings.GetInstance().Language.Value;

                return "&uuid=" + UUID.Replace("{", "").Replace("}", "") + "&clkid=" + ClickID + "&bid_lang=" + bidlang + ((SubSource.Length > 0) ? "&subSource=" + SubSource : "");
            }
        }
        /// <summary>
        /// Same as UUIDAndClickIdWithParamName, except the language parameter is named lang instead
        /// of bid_lang.
        /// </summary>
        public static string UUIDAndClickIdWithParamNameForSupportandProduct
        {
            get
            {
                string lang = UserSettings.GeneralSettings.GetInstance().Language.Value == "bp" ? "pt" : UserSettings.GeneralSettings.GetInstance().Language.Value;

                return "&uuid=" + UUID.Replace("{", "").Replace("}", "") + "&clkid=" + ClickID + "&lang=" + lang + ((SubSource.Length > 0) ? "&subSource=" + SubSource : "");
            }
        }
        /// <summary>
        /// Same shape as UUIDAndClickIdWithParamName, but the stripped UUID is sent under the
        /// actdesc parameter name.
        /// </summary>
        public static string ActDescAndClickIdWithParamName
        {
            get
            {
                string bidlang = UserSettings.GeneralSettings.GetInstance().Language.Value == "bp" ? "pt" : UserSettings.GeneralSettings.GetInstance().Language.Value;

                return "&actdesc=" + UUID.Replace("{", "").Replace("}", "") + "&clkid=" + ClickID + "&bid_lang=" + bidlang + ((SubSource.Length > 0) ? "&subSource=" + SubSource : "");
            }
        }

        public static string ApplicationVersion
        {
            get
            {
                return String.Format("{0} Build #{1}", System.Windows.Forms.Application.ProductVersion, Trackers.Links.JenkinsBuildNumber);
            }
        }

        /// <summary>
        /// Runs before the first use of any Logger member, so the identifiers are read from the
        /// registry once per process.
        /// </summary>
        static Logger()
        {
            SessionTime = DateTime.Now;
            UUID = RegistryWorker.GetUID();
            ClickID = RegistryWorker.GetClickID();
            SubSource = RegistryWorker.GetSubSource();
        }

        /// <summary>
        /// Sends an exception report by GET, then hands the exception to NotifyExceptionEvent and
        /// Notifier.DebugError. Null exceptions and ThreadAbortException are ignored.
        /// Notifier.DebugError shows a message box and then calls Environment.Exit, so once this
        /// method gets that far the process ends and code after the Report_Error call does not run.
        /// </summary>
        public static void Report_Error(Exception exception, string source, object specific_data)
        {
            try
            {
                if (exception == null) return;
                if (exception.GetType() == typeof(ThreadAbortException)) return;
                // Fills an empty Source with "None" so exception_source always has text; this
                // changes the caller's exception object.
                if (String.IsNullOrEmpty(exception.Source)) exception.Source = "None";
                if (source == null) source = "";

                string state = "Neutral";
                if (specific_data != null) state = specific_data.ToString();

                // The (object) cast on exception_data selects the object overload of
                // RemoveInvalidCharactersFromJSON, which logs exception.ToString(), including
                // type, message and stack trace. Colons in times become dots, so 10:15:30 is sent
                // as 10.15.30.
                JObject json = new JObject(
                        new JProperty("log_type", "error"),
                        new JProperty("exception_source", RemoveInvalidCharactersFromJSON(exception.Source)),
                        new JProperty("result", ""),
                        new JProperty("error", RemoveInvalidCharactersFromJSON(source)),
                        new JProperty("app_version", RemoveInvalidCharactersFromJSON(ApplicationVersion)),
                        new JProperty("session_time", RemoveInvalidCharactersFromJSON(SessionTime.ToString().Replace(":", "."))),
                        new JProperty("time_stamp", RemoveInvalidCharactersFromJSON(DateTime.Now.ToString().Replace(":", "."))),
                        new JProperty("object_state", RemoveInvalidCharactersAndQuote(state)),
                        new JProperty("exception_data", RemoveInvalidCharactersFromJSON((object)exception)),
                        new JProperty("exception_message", RemoveInvalidCharactersFromJSON(exception.Message))
                     );
                // The whole JSON string is escaped with Uri.EscapeDataString and joined to the
                // tracker URL with '&', not '?'.
                string error = String.Format("{0}&log={1}", Trackers.Links.LogUrlTracker, Uri.EscapeDataString(json.ToString()));
                AsyncReport(error);
                if (NotifyExceptionEvent != null) NotifyExceptionEvent(exception);
                Notifier.DebugError(exception);
            }
            catch (Exception firstException)
            {
                // Any failure above, including one thrown by an event handler, goes to the string
                // overload of DebugError, which also ends the process.
                Notifier.DebugError(firstException.Message);
            }
        }

        public static void Report_Error(Exception exception, string source)
        {
            Report_Error(exception, source, null);
        }

        /// <summary>
        /// Sends a non-error event as a form POST whose body is "log=" followed by the escaped
        /// JSON. success maps to a result of "success" or "failure", and a null or empty source or
        /// description becomes "unknown". Every exception is swallowed, so callers never see a
        /// reporting failure.
        /// </summary>
        public static void Report(string source, string description, bool success, object specific_data, object infected_files = null)
        {
            try
            {
                if (String.IsNullOrEmpty(source)) source = "unknown";
                if (String.IsNullOrEmpty(description)) description = "unknown";
                string res = "success";
                if (!success) res = "failure";
                string state = "Neutral";
                if (specific_data != null) state = specific_data.ToString();
                string infected_files_str = "Neutral";
                // infected_files is logged through ToString and quoted like object_state; when it
                // is null the field holds "Neutral".
                if (infected_files != null) infected_files_str = infected_files.ToString();

                JObject json = new JObject(
                        new JProperty("log_type", "simple"),
                        new JProperty("exception_source", RemoveInvalidCharactersFromJSON(source)),
                        new JProperty("result", res),
                        new JProperty("error", RemoveInvalidCharactersFromJSON(description)),
                        new JProperty("app_version", RemoveInvalidCharactersFromJSON(ApplicationVersion)),
                        new JProperty("session_time", RemoveInvalidCharactersFromJSON(SessionTime.ToString().Replace(":", "."))),
                        new JProperty("time_stamp", RemoveInvalidCharactersFromJSON(DateTime.Now.ToString().Replace(":", "."))),
                        new JProperty("object_state", RemoveInvalidCharactersAndQuote(state)),
                        new JProperty("exception_data", ""),
                        new JProperty("infected_files", RemoveInvalidCharactersAndQuote(infected_files_str))
                     );

                // The URL and body travel together in one KeyValuePair because starting a thread
                // passes only a single object to _asyncReportPost.
                KeyValuePair<string, string> urlAndPostData = new KeyValuePair<string, string>(Trackers.Links.LogUrlTracker, "log=" + Uri.EscapeDataString(json.ToString()));
                AsyncReportPost(urlAndPostData);
            }
            catch { }
        }

        public static void Report(string source, string description, bool success)
        {
            Report(source, description, success, null, null);
        }

        /// <summary>
        /// Sends install-related system info by GET to ReportUrlTracker. The JSON is built as plain
        /// text and system_info is inserted unquoted with its own quotes kept, so
        /// SystemInfo.ChosenInfo must already be a valid JSON value.
        /// </summary>
        public static void Report_Install(string log_type)
        {
            try
            {
                string tempReport = "{" + String.Format("\"log_type\" : \"{0}\", \"app_version\" : \"{1}\", \"time_stamp\" : \"{2}\", \"system_info\" : {3} ",
                                             log_type,
                                             RemoveInvalidCharactersFromJSON(ApplicationVersion),
                                             RemoveInvalidCharactersFromJSON(DateTime.Now.ToString().Replace(":", ".")),
                                             RemoveInvalidCharactersKeepingQuotes(SystemInfo.ChosenInfo)) + '}';

                // The whole document is URL-escaped here, as in Report_Custom.
                string report = String.Format("{0}&report={1}", Trackers.Links.ReportUrlTracker, Uri.EscapeDataString(tempReport));
                
                AsyncReport(report);
                // Blocks the caller for five seconds after the send thread starts; the send itself
                // runs separately and is not waited on.
                Thread.Sleep(5000);
            }
            catch (Exception ex)
            {
                // Report_Error goes on to Notifier, which ends the process after showing its
                // message.
                Report_Error(ex, "Logger \nReport_Install");
            }
        }

        /// <summary>
        /// Calls a fixed tracker URL with no payload. Only a thread-creation failure reaches the
        /// catch, because network errors stay on the worker thread.
        /// </summary>
        public static void ScanStart()
        {
            try
            {
                AsyncReport(Trackers.Links.ScanStartTracker);
            }
            catch (Exception ex)
            {
                Report_Error(ex, "Logger \nScanStart");
            }
        }

        /// <summary>
        /// Same as ScanStart, but calls the scan-completed tracker.
        /// </summary>
        public static void ScanEnd()
        {
            try
            {
                AsyncReport(Trackers.Links.ScanCompletedTracker);
            }
            catch (Exception ex)
            {
                Report_Error(ex, "Logger \nScanCompleted");
            }
        }

        /// <summary>
        /// Builds the same report as Report_Install but sends it to the caller's tracker URL,
        /// without the five-second wait.
        /// </summary>
        public static void Report_Custom(string log_type, string trackerUrl)
        {
            try
            {
                string tempReport = "{" + String.Format("\"log_type\" : \"{0}\", \"app_version\" : \"{1}\", \"time_stamp\" : \"{2}\", \"system_info\" : {3} ",
                                             log_type,
                                             RemoveInvalidCharactersFromJSON(ApplicationVersion),
                                             RemoveInvalidCharactersFromJSON(DateTime.Now.ToString().Replace(":", ".")),
                                             RemoveInvalidCharactersKeepingQuotes(SystemInfo.ChosenInfo)) + '}';

                string report = String.Format("{0}&report={1}", trackerUrl, Uri.EscapeDataString(tempReport));

                AsyncReport(report);
            }
            catch (Exception ex)
            {
                Report_Error(ex, "Logger \nReport_Custom");
            }
        }

        /// <summary>
        /// Performs a blocking GET and returns the response body. It returns "" when the argument
        /// is not a non-empty string or no HTTP response comes back. On an exception it calls
        /// Notifier.DebugError, which ends the process. Unlike the async senders, it sets no
        /// User-Agent.
        /// </summary>
        public static string SyncRequest(object _url)
        {
            string result = "";
        
            try
            {
                string url = _url as string;
                if (url == null || url == "") return result;
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                if (response == null) return result;
                using (StreamReader responseReader = new StreamReader(response.GetResponseStream()))
                {
                    result = responseReader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Notifier.DebugError(ex);
            }

            return result;
        }

        /// <summary>
        /// Starts a new thread for each report. Nothing joins or tracks the thread, so the caller
        /// returns right after Start.
        /// </summary>
        private static void AsyncReport(string url)
        {
            try
            {
                Thread asyncReportThread = new Thread(_asyncReport);
                asyncReportThread.Start(url);
            }
            catch (Exception ex)
            {
                Notifier.DebugError(ex);
            }
        }

        private static void AsyncReportPost(object urlAndPostData)
        {
            try
            {
                Thread asyncReportThread = new Thread(_asyncReportPost);
                asyncReportThread.Start(urlAndPostData);
            }
            catch (Exception ex)
            {
                Notifier.DebugError(ex);
            }
        }

        /// <summary>
        /// GET worker. The response body is read to the end and discarded; only the completed
        /// request matters.
        /// </summary>
        private static void _asyncReport(object _url)
        {
            try
            {
                string url = _url as string;
                if (url == null || url == "") return;

                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                request.UserAgent = USER_AGENT;
                // GetResponse throws WebException for error status codes, which lands in the catch
                // below.
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;

                if (response == null) return;

                using (StreamReader responseReader = new StreamReader(response.GetResponseStream()))
                {
                    responseReader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                // Worker failures go to the event rather than to Notifier, so a network error
                // never shows a message box or ends the process.
                if (NotifyLeadsExceptionEvent != null)
                {
                    NotifyLeadsExceptionEvent(ex);
                }
            }
        }

        private static void _asyncReportPost(object _urlAndPostData)
        {
            try
            {
                // An argument that is not a KeyValuePair<string, string> throws here and is
                // reported the same way as a network failure.
                KeyValuePair<string, string> urlAndPostData = (KeyValuePair<string, string>)_urlAndPostData;
                string url = urlAndPostData.Key;

                if (url == null || url == "") return;

                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                request.ContentType = "application/x-www-form-urlencoded";
                request.Method = "POST";

                byte[] bytes = Encoding.UTF8.GetBytes(urlAndPostData.Value);

                request.UserAgent = USER_AGENT;

                // The body must be written before GetResponse, and the using block closes the
                // request stream before the response is read.
                using (Stream os = request.GetRequestStream())
                {
                    os.Write(bytes, 0, bytes.Length);
                }

                HttpWebResponse response = request.GetResponse() as HttpWebResponse;

                if (response == null) return;

                using (StreamReader responseReader = new StreamReader(response.GetResponseStream()))
                {
                    responseReader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                if (NotifyLeadsExceptionEvent != null)
                {
                    NotifyLeadsExceptionEvent(ex);
                }
            }
        }

        /// <summary>
        /// Object overload: returns "" for null, otherwise cleans the value's ToString(). It
        /// removes double quotes and line breaks, then doubles backslashes, so C:\temp comes out as
        /// C:\\temp.
        /// </summary>
        private static string RemoveInvalidCharactersFromJSON(object data)
        {
            if (data == null) return "";
            return data.ToString().Replace("\"", "").Replace("\n", "").Replace("\r", "").Replace("\\", "\\\\");
        }

        /// <summary>
        /// Keeps inner double quotes, removes line breaks, doubles backslashes and trims. It adds a
        /// leading quote unless the text starts with '{' or a quote, and a trailing quote unless it
        /// ends with '}' or a quote, checking each end separately. So abc becomes "abc", {x} is
        /// unchanged and {x becomes {x". Whitespace-only input returns "".
        /// </summary>
        private static string RemoveInvalidCharactersAndQuote(object data)
        {
            if (data == null) return "";
            string str = data.ToString().Replace("\n", "").Replace("\r", "").Replace("\\", "\\\\").Trim();
            if (String.IsNullOrEmpty(str)) return "";
            if (str[0] != '{' && str[0] != '\"') str = '\"' + str;
            if (str[str.Length - 1] != '}' && str[str.Length - 1] != '\"') str += '\"';
            return str;
        }

        /// <summary>
        /// Used for system_info, which is inserted as raw JSON, so quotes are kept; only line
        /// breaks are removed and backslashes doubled.
        /// </summary>
        private static string RemoveInvalidCharactersKeepingQuotes(object data)
        {
            if (data == null) return "";
            return data.ToString().Replace("\n", "").Replace("\r", "").Replace("\\", "\\\\");
        }

        /// <summary>
        /// Chosen for string arguments. Unlike the object overload, a null string gives "empty"
        /// rather than "".
        /// </summary>
        private static string RemoveInvalidCharactersFromJSON(string text)
        {
            if (text == null) return "empty";
            return text.Replace("\"", "").Replace("\n", "").Replace("\r", "").Replace("\\", "\\\\");
        }
    }
}
