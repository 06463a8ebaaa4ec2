/*
 * Holds one shared pair of persisted strings, a scan date and a time of day, and moves them to and
 * from JSON. GetInstance creates the object on first use. parseJSON overwrites both values from an
 * object with Date and Time keys, and toJSON serializes the instance's public fields with
 * Json.NET.
 */
namespace TordaVel.UserSettings {
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using TordaVel.Settings;
    using System;

    public class DateAndTime
    {
        private static DateAndTime _this;

        /// <summary>
        /// Defaults to today's date, formatted with the invariant culture so the day and month
        /// order doesn't follow the user's locale.
        /// </summary>
        public PersistentValue Date = new PersistentValue("Date", "DateAndTime", DateTime.Now.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture));
        /// <summary>
        /// Stored in the form ScanScheduler parses, "dd/MM/yyyy" and "hh:mm tt", e.g. "02:30 PM".
        /// </summary>
        public PersistentValue Time = new PersistentValue("Time", "DateAndTime", DateTime.Now.ToString("hh:mm tt", System.Globalization.CultureInfo.InvariantCulture));

        private DateAndTime()
        {
        }

        public static DateAndTime GetInstance()
        {
            if (_this != null) {
                return _this;
            }
            return _this = new DateAndTime();
        }

        public void parseJSON(string json)
        {
            JObject values = (JObject)JsonConvert.DeserializeObject(json);
            this.Date.Value = values["Date"].ToString();
            this.Time.Value = values["Time"].ToString();
        }

        public string toJSON()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
