using System;
using System.ComponentModel;
using System.Globalization;
using TordaVel.Trackers;
using TordaVel.UserSettings;
using TordaVel.Utils;
using Newtonsoft.Json.Linq;

namespace TordaVel.Licensing
{
    /// <summary>
    /// NotActivated is the state before any licence answer is known: while the stored key is still
    /// being checked at start. A user with no key, a refused key or a failed connection is Invalid;
    /// Expired is a key the server knows but whose subscription has ended.
    /// </summary>
    public enum LicenseStatus
    {
        NotActivated = 0,
        Valid,
        Invalid,
        Expired
    }

    /// <summary>
    /// What the register popup reads of the licence.
    /// </summary>
    public interface ILicense
    {
        LicenseStatus Status { get; }
    }

    /// <summary>
    /// The program's licence: the stored key is checked against the licence server when the
    /// instance is made, and every key given later goes through Validate. Only a key the server
    /// answers as valid is kept in GeneralSettings.RegistrationKey.
    /// </summary>
    public class License : ILicense
    {
        private const string ValidateUrl = "http://license.example/license/validate";
        private const string StatusValid = "valid";
        private const string StatusExpired = "expired";

        private static License _this;

        public event Action<bool> ValidateComplete;

        #region properties
        public LicenseStatus Status { get; private set; }
        public string Value { get; private set; }
        public DateTime ExpirationDate { get; private set; }
        public string Type { get; private set; }
        #endregion

        #region constructors
        private License()
        {
            Status = LicenseStatus.NotActivated;
            Value = string.Empty;
            ExpirationDate = DateTime.MinValue;
            Type = string.Empty;
            try
            {
                string storedKey = GeneralSettings.GetInstance().RegistrationKey.Value;
                if (String.IsNullOrEmpty(storedKey))
                {
                    Status = LicenseStatus.Invalid;
                }
                else
                {
                    Validate(storedKey, false, null);
                }
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "License.License");
            }
        }

        public static License GetInstance()
        {
            return _this ?? (_this = new License());
        }
        #endregion

        #region validation
        /// <summary>
        /// Asks the licence server about the key on a background worker, applies its answer, then
        /// raises ValidateComplete and calls the callback (which may be null) with whether the key
        /// is valid. Both run on the caller's thread when it has a message loop, otherwise on a
        /// pool thread. A failed request counts as a refusal.
        /// </summary>
        public void Validate(string key, bool isUserAction, Action<bool> callback)
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += (sender, e) =>
            {
                RestClient client = new RestClient(ValidateUrl, HttpVerb.POST,
                                                   "key=" + Uri.EscapeDataString(key) +
                                                   "&uuid=" + Uri.EscapeDataString(Logger.UUID) +
                                                   "&version=" + Uri.EscapeDataString(Links.JenkinsBuildNumber));
                client.ContentType = "application/x-www-form-urlencoded";
                e.Result = client.MakeRequest();
            };
            worker.RunWorkerCompleted += (sender, e) =>
            {
                try
                {
                    if (e.Error != null)
                    {
                        Logger.Report_Error(e.Error, "License.Validate");
                        return;
                    }
                    bool isValid = ApplyAnswer(key, e.Result as string);
                    if (isValid && isUserAction)
                    {
                        Logger.Report_Custom("Registration Complete", Links.RegCompletedTracker);
                    }
                    if (ValidateComplete != null)
                    {
                        ValidateComplete(isValid);
                    }
                    if (callback != null)
                    {
                        callback(isValid);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Report_Error(ex, "License.Validate");
                }
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Applies one answer of the licence server for the key, a JSON object such as
        /// {"status":"valid","expirationDate":"2027-01-31","type":"Annual"}; null (no answer) is
        /// a refusal. A valid key becomes the licence and is stored. A refused key changes the
        /// state only when no valid licence is held or when it is the licence's own key, so a wrong
        /// key typed by a registered user leaves the licence as it was.
        /// </summary>
        internal bool ApplyAnswer(string key, string answer)
        {
            LicenseStatus status = LicenseStatus.Invalid;
            DateTime expirationDate = DateTime.MinValue;
            string type = string.Empty;
            if (answer != null)
            {
                JObject json = JObject.Parse(answer);
                string answerStatus = (string)json["status"];
                if (answerStatus == StatusValid)
                {
                    status = LicenseStatus.Valid;
                }
                else if (answerStatus == StatusExpired)
                {
                    status = LicenseStatus.Expired;
                }
                if (json["expirationDate"] != null)
                {
                    expirationDate = DateTime.ParseExact((string)json["expirationDate"], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
                type = (string)json["type"] ?? string.Empty;
            }

            if (status != LicenseStatus.Valid && Status == LicenseStatus.Valid && key != Value)
            {
                return false;
            }
            Status = status;
            Value = key;
            ExpirationDate = expirationDate;
            Type = type;
            if (status == LicenseStatus.Valid)
            {
                GeneralSettings.GetInstance().RegistrationKey.Value = key;
            }
            return status == LicenseStatus.Valid;
        }
        #endregion
    }
}
