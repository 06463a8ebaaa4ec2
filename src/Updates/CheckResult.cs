/*
 * Carries one update lookup: the parsed id, URL, tag, version and timestamp, plus the local path
 * and size filled in by the download. The defaults, empty strings, size -1 and version 0.0, fail
 * download validation and never compare as newer than a real version.
 */
using System;

namespace TordaVel.Updates
{
    public class CheckResult
    {
        #region properties
        public String Id { get; set; }
        public String Url { get; set; }
        public String Tag { get; set; }
        public long SizeInBytes { get; set; }
        public String LocalPath { get; set; }
        public DateTime Timestamp { get; set; }
        public Version AvailableVersion { get; set; }
        #endregion

        #region constructor
        public CheckResult()
        {
            Id = "";
            Url = "";
            Tag = "";
            LocalPath = "";
            SizeInBytes = -1;
            Timestamp = DateTime.MinValue;
            AvailableVersion = new Version();
        }
        #endregion
    }
}
