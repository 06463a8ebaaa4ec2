/*
 * Sends show, set and wait-cursor calls for the registration prompt to the web view that InitPage
 * stores, so InitPage must run before any other method. Load does nothing while the
 * ShowActivateLightbox setting is true, unless the caller forces it.
 */
using System.Windows.Forms;
using System.Net.Mail;

using TordaVel.MVP;
using TordaVel.Utils;
using TordaVel.Licensing;
using TordaVel.UserSettings;

using Newtonsoft.Json;

namespace TordaVel.UI.Popups
{
    internal class RegisterNow
    {
        private const string Domain = "Popups";
        private const string RegisterNowModel = "RegisterNow";
        private const string SetMethod = "set";
        private const string ShowMethod = "show";
        private const string ShowWaitCursorMethod = "showWaitCursor";

        private static IMainView _view = null;

        public static void InitPage(IMainView view)
        {
            _view = view;
        }

        public static void PasteFromClipboard()
        {
            // Windows Forms clipboard access needs an STA thread. The text is passed raw, not
            // JSON-encoded as the state in Load is.
            string clipboardData = Clipboard.GetText(TextDataFormat.Text);
            _view.InvokeObjectMethodOnDomain(Domain, RegisterNowModel, SetMethod, clipboardData);
        }

        public static void Load(State state, bool forced = false)
        {
            if (GeneralSettings.GetInstance().ShowActivateLightbox.Value && forced == false)
            {
                return;
            }

            _view.InvokeObjectMethodOnDomain(Domain, RegisterNowModel, ShowMethod, JsonConvert.SerializeObject(state));
        }

        public static void ShowWaitCursor(bool show = true)
        {
            // bool.ToString gives "True" or "False", which is sent as plain text.
            _view.InvokeObjectMethodOnDomain(Domain, RegisterNowModel, ShowWaitCursorMethod, show.ToString());
        }

        public enum State
        {
            AskForRegistration = 0,
            RegistrationSuccessful
        }
    }
}
