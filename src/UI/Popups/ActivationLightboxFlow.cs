using System;
using TordaVel.Licensing;
using TordaVel.MVP;
using TordaVel.Utils;

using Newtonsoft.Json;

namespace TordaVel.UI.Popups
{
    /// <summary>
    /// The activation lightbox shown over the main window once the registration cart has been
    /// opened: its button leads to the key entry, and it goes away when the licence becomes valid.
    /// </summary>
    public class ActivationLightboxFlow
    {
        private const string Domain = "Popups";
        private const string LightboxModel = "ActivationLightboxModel";
        private const string ShowMethod = "show";
        private const string HideMethod = "hide";

        private static License _license = null;
        private static IMainView _view = null;

        public class ActivationLightboxData
        {
            public LicenseStatus Status;
        }

        /// <summary>
        /// Shows the lightbox. Called each time the cart opens, so the licence handler is attached
        /// once only.
        /// </summary>
        public static void Init(License license, IMainView view)
        {
            try
            {
                _license = license;
                _view = view;
                _license.ValidateComplete -= OnValidateComplete;
                _license.ValidateComplete += OnValidateComplete;
                _view.InvokeObjectMethodOnDomain(Domain, LightboxModel, ShowMethod, JsonConvert.SerializeObject(new ActivationLightboxData() { Status = _license.Status }));
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "ActivationLightboxFlow.Init");
            }
        }

        /// <summary>
        /// The lightbox button opens the key entry and closes the lightbox.
        /// </summary>
        public static void ButtonClicked()
        {
            try
            {
                RegisterNow.Load(RegisterNow.State.AskForRegistration, true);
                Hide();
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "ActivationLightboxFlow.ButtonClicked");
            }
        }

        private static void OnValidateComplete(bool isValid)
        {
            if (isValid)
            {
                Hide();
            }
        }

        private static void Hide()
        {
            _view.InvokeObjectMethodOnDomain(Domain, LightboxModel, HideMethod, "");
        }
    }
}
