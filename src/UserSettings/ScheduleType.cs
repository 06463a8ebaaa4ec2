/*
 * Holds a single persisted schedule identifier, defaulting to "option4", in one lazily created
 * shared instance. parseJSON reads it from the Id key, and toJSON serializes the instance with
 * Json.NET.
 */
namespace TordaVel.UserSettings {
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using TordaVel.Settings;

    public class ScheduleType
    {
        private static ScheduleType _this;

        public PersistentValue Id = new PersistentValue("Id", "ScheduleType", "option4");

        private ScheduleType()
        {
        }

        public static ScheduleType GetInstance()
        {
            if (_this != null) {
                return _this;
            }
            return _this = new ScheduleType();
        }
        public void parseJSON(string json)
        {
            JObject values = (JObject)JsonConvert.DeserializeObject(json);
            this.Id.Value = values["Id"].ToString();
        }

        public string toJSON()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
