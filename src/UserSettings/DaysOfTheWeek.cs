/*
 * Keeps seven persisted on/off flags, one per weekday and all on by default, in one lazily created
 * shared instance. The flags change by name through Set or all together through parseJSON.
 * GetFlags packs them into a Scheduler.Days bitmask for the task scheduler, and toJSON writes the
 * public flag fields out with Json.NET.
 */
namespace TordaVel.UserSettings {
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using TordaVel.Settings;
    using System;
    using TordaVel.Utils.TaskScheduler;

    public class DaysOfTheWeek
    {
        private static DaysOfTheWeek _this;

        #region getters setters
        public PersistentBool Monday = new PersistentBool("Monday", "DaysOfTheWeek", true);
        public PersistentBool Tuesday = new PersistentBool("Tuesday", "DaysOfTheWeek", true);
        public PersistentBool Wednesday = new PersistentBool("Wednesday", "DaysOfTheWeek", true);
        public PersistentBool Thursday = new PersistentBool("Thursday", "DaysOfTheWeek", true);
        public PersistentBool Friday = new PersistentBool("Friday", "DaysOfTheWeek", true);
        public PersistentBool Saturday = new PersistentBool("Saturday", "DaysOfTheWeek", true);
        public PersistentBool Sunday = new PersistentBool("Sunday", "DaysOfTheWeek", true);
        #endregion

        private DaysOfTheWeek()
        {
        }

        public static DaysOfTheWeek GetInstance()
        {
            if (_this != null) {
                return _this;
            }
            return _this = new DaysOfTheWeek();
        }

        public Scheduler.Days GetFlags()
        {
            int id = 0;
            var result = Scheduler.Days.None;
            // Sunday is bit 0 and Saturday is bit 6. The id++ is a separate statement after each
            // if, so the bit position advances for every day whether or not that day is set. With
            // Sunday and Friday on, the result is 1 + 32 = 33. With all days off, the result stays
            // None.
            if (Sunday.Value)       result |= (Scheduler.Days)(int)Math.Pow(2, id); id++;
            if (Monday.Value)       result |= (Scheduler.Days)(int)Math.Pow(2, id); id++;
            if (Tuesday.Value)      result |= (Scheduler.Days)(int)Math.Pow(2, id); id++;
            if (Wednesday.Value)    result |= (Scheduler.Days)(int)Math.Pow(2, id); id++;
            if (Thursday.Value)     result |= (Scheduler.Days)(int)Math.Pow(2, id); id++;
            if (Friday.Value)       result |= (Scheduler.Days)(int)Math.Pow(2, id); id++;
            if (Saturday.Value)     result |= (Scheduler.Days)(int)Math.Pow(2, id); id++;
            return result;
        }

        public void parseJSON(string json)
        {
            // Each key must be present and boolean, because converting a missing or null token to
            // bool throws. If that happens, the days assigned before it keep their new values.
            JObject values = (JObject)JsonConvert.DeserializeObject(json);
            this.Monday.Value = (bool)values["Monday"];
            this.Tuesday.Value = (bool)values["Tuesday"];
            this.Wednesday.Value = (bool)values["Wednesday"];
            this.Thursday.Value = (bool)values["Thursday"];
            this.Friday.Value = (bool)values["Friday"];
            this.Saturday.Value = (bool)values["Saturday"];
            this.Sunday.Value = (bool)values["Sunday"];
        }

        public void Set(string day, bool value)
        {
            // Names must match exactly, as DayOfWeek.ToString produces them. Any other string,
            // including one with different case, changes nothing.
            if ("Monday" == day) {
                Monday.Value = value;
            } else if ("Tuesday" == day) {
                Tuesday.Value = value;
            } else if ("Wednesday" == day) {
                Wednesday.Value = value;
            } else if ("Thursday" == day) {
                Thursday.Value = value;
            } else if ("Friday" == day) {
                Friday.Value = value;
            } else if ("Saturday" == day) {
                Saturday.Value = value;
            } else if ("Sunday" == day) {
                Sunday.Value = value;
            }
        }

        public string toJSON()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
