using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TordaVel.Utils;

namespace TordaVel.Scanner
{
    /// <summary>
    /// The latest driver the drivers database knows for a device.
    /// </summary>
    internal class DatabaseDriver
    {
        public bool Found;
        public string HardwareId;
        public string Name;
        public string Version;
        public string Date;
        public string PackageUrl;
        public string ImagePath;
        public string LandingImagePath;
        public string LandingPageCategory;
    }

    /// <summary>
    /// Client of the drivers database: the latest driver per hardware id, the system's images and
    /// the users' feedback on a driver.
    /// </summary>
    internal class DriversDatabase
    {
        #region Constants
        public const string DatabaseUrl = "http://drivers.example/api/";
        #endregion

        #region Fields
        private readonly string _commonParameters;
        #endregion

        #region Constructor
        public DriversDatabase(string uuid, string clickId, string buildNumber, string language, string productId, string osVersion, string osBit)
        {
            _commonParameters = String.Format("uuid={0}&clkid={1}&build={2}&lang={3}&product={4}&os={5}&bit={6}",
                Escape(uuid), Escape(clickId), Escape(buildNumber), Escape(language), Escape(productId), Escape(osVersion), Escape(osBit));
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Asks for the device's hardware ids, most specific first; the database answers for the
        /// first it knows, or "found": false.
        /// </summary>
        public DatabaseDriver FindDriver(string[] hardwareIds)
        {
            JObject answer = Request("driver?hwid=" + Escape(String.Join(";", hardwareIds)) + "&" + _commonParameters, HttpVerb.GET, null);
            var driver = new DatabaseDriver { Found = answer.Value<bool?>("found") ?? false };
            if (!driver.Found)
            {
                return driver;
            }
            driver.HardwareId = answer.Value<string>("hwid");
            driver.Name = answer.Value<string>("name");
            driver.Version = answer.Value<string>("version");
            driver.Date = answer.Value<string>("date");
            driver.PackageUrl = answer.Value<string>("package");
            driver.ImagePath = answer.Value<string>("image");
            driver.LandingImagePath = answer.Value<string>("landing_image");
            driver.LandingPageCategory = answer.Value<string>("landing_category");
            if (String.IsNullOrEmpty(driver.Version))
            {
                throw new APIException("The drivers database answered without a version for " + hardwareIds[0]);
            }
            return driver;
        }

        /// <summary>
        /// The system image and the landing page image for this machine (either may be empty).
        /// </summary>
        public JObject GetSystemImages(string vendorName, bool isLaptop)
        {
            return Request(String.Format("system?vendor={0}&laptop={1}&{2}", Escape(vendorName), isLaptop ? "true" : "false", _commonParameters), HttpVerb.GET, null);
        }

        public void SendFeedback(string hardwareId, string driverName, DriverFeedbackType feedbackType, string comment)
        {
            string postData = String.Format("hwid={0}&name={1}&type={2}&comment={3}&{4}",
                Escape(hardwareId), Escape(driverName), feedbackType, Escape(comment), _commonParameters);
            Request("feedback", HttpVerb.POST, postData);
        }
        #endregion

        #region Private Methods
        private static JObject Request(string parameters, HttpVerb method, string postData)
        {
            var client = new RestClient(DatabaseUrl, method, postData);
            client.ContentType = method == HttpVerb.POST ? "application/x-www-form-urlencoded" : "application/json";
            // RestClient answers null for any failure: no connection or a status other than 200.
            string response = client.MakeRequest(parameters);
            if (response == null)
            {
                throw new HTTPException("The drivers database did not answer " + DatabaseUrl + parameters.Split('?')[0]);
            }
            try
            {
                return JObject.Parse(response);
            }
            catch (JsonException ex)
            {
                throw new APIException("The drivers database answered with no valid JSON: " + response, ex);
            }
        }

        private static string Escape(string value)
        {
            return Uri.EscapeDataString(value ?? "");
        }
        #endregion
    }
}
