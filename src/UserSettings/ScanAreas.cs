/*
 * Keeps the persisted scan-scope options in one lazily created shared instance, with JSON import
 * and export. There are three inclusion flags that default to on and a download folder that
 * defaults to null.
 */
namespace TordaVel.UserSettings
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using TordaVel.Settings;

    public class ScanAreas
    {
        private static ScanAreas _this;
        public PersistentBool IncludeSystemDevices = new PersistentBool("IncludeSystemDevices", "ScanAreas", true);
        public PersistentBool IncludeUnplugged = new PersistentBool("IncludeUnplugged", "ScanAreas", true);
        public PersistentBool IncludeBrandedDriversOnly = new PersistentBool("IncludeBrandedDriversOnly", "ScanAreas", true);
        public PersistentValue DownloadFolder = new PersistentValue("DownloadFolder", "ScanAreas", null);

        private ScanAreas()
        {
        }

        public static ScanAreas GetInstance()
        {
            return _this ?? (_this = new ScanAreas());
        }

        public void parseJSON(string json)
        {
            JObject values = (JObject)JsonConvert.DeserializeObject(json);
            this.IncludeSystemDevices.Value = (bool)values["IncludeSystemDevices"];
            this.IncludeUnplugged.Value = (bool)values["IncludeUnplugged"];
            this.IncludeBrandedDriversOnly.Value = (bool)values["IncludeBrandedDriversOnly"];
            // The string cast lets a missing or null DownloadFolder store null, whereas the three
            // bool casts above throw on a missing key.
            this.DownloadFolder.Value = (string)values["DownloadFolder"];
        }

        public string toJSON()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
