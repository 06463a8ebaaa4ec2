/*
 * Static-backed controller for the About page shown inside an iframe. InitPage stores the view,
 * license and presenter, and reloads the page data whenever license validation completes. Load
 * sends registration status, expiry date, subscription type and version to the page as JSON.
 * PageClicked turns page button indexes into presenter actions. InitPage must run before Load or
 * PageClicked, because both use the static fields it sets.
 */
using System;
using TordaVel.Licensing;
using TordaVel.MVP;
using TordaVel.Trackers;
using TordaVel.Utils;
using Newtonsoft.Json;

namespace TordaVel.UI.Pages
{
    public class AboutPage
    {
        private const string Domain = "About";
        private const string AboutModel = "AboutModel";
        private const string SetMethod = "set";

        /// <summary>
        /// Created lazily by GetInstance; because the constructor is private, GetInstance is the
        /// only way to get an instance.
        /// </summary>
        private static AboutPage _this;
        private static IMainView _view;
        private static License _license;
        private static Presenter _presenter;

        public class AboutData
        {
            public bool IsRegistered;
            public string ExpiryDate;
            public string SubscriptionType;
            public string ProductVersion;
        }

        public enum Buttons
        {
            GoToHomePage = 0,
            GetLicenseKey = 1,
            EulaLink = 2,
            PrivacyLink = 3
        }

        private AboutPage()
        {
        }

        public static void InitPage(IMainView view, License license, Presenter presenter)
        {
            _view = view;
            _license = license;
            _presenter = presenter;
            // Each call adds another handler, so calling InitPage twice makes every validation run
            // Load twice. The validity argument is ignored because Load reads the license state
            // itself.
            _license.ValidateComplete += isLicenseValid => GetInstance().Load();
        }

        /// <summary>
        /// True once InitPage has set the view.
        /// </summary>
        public static bool IsInitialized => _view != null;

        public static AboutPage GetInstance()
        {
            if (_this == null)
            {
                _this = new AboutPage();
            }
            return _this;
        }

        public void Load()
        {
            var data = new AboutData()
            {
                IsRegistered = _license.Status == LicenseStatus.Valid,
                ExpiryDate = _license.ExpirationDate.Date.ToString(),
                SubscriptionType = _license.Type,
                ProductVersion = Logger.ApplicationVersion
            };
            var json = JsonConvert.SerializeObject(data);
            _view.InvokeObjectMethodOnIFrameDomain(Domain, AboutModel, SetMethod, json);
        }

        /// <summary>
        /// Button values with no matching case, such as a cast from an unknown index, do nothing.
        /// </summary>
        public void PageClicked(Buttons button)
        {
            switch (button)
            {
                case Buttons.GetLicenseKey:
                    _presenter.RegisterNowButtonClicked();
                    break;
                case Buttons.GoToHomePage:
                    _presenter.OpenProductPage();
                    break;
                case Buttons.EulaLink:
                    Presenter.OpenUrlInBrowser(Links.EulaLink);
                    break;
                case Buttons.PrivacyLink:
                    Presenter.OpenUrlInBrowser(Links.PrivacyLink);
                    break;

            }
        }
    }
}
