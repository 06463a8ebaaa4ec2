/*
 * Wraps a TrayNotificationForm and sends it one model update when its page loads, then shows it;
 * button clicks from the page are passed to the subclass through ButtonClicked.
 */
using System;
using TordaVel.GUI.Forms;

namespace TordaVel.Toasters
{
    /// <summary>
    /// Base for tray pop-ups backed by a web page; subclasses set ObjectName and JsonData in their
    /// constructor, which runs before the page finishes loading.
    /// </summary>
    public abstract class BaseToaster
    {
        protected string Domain = "Toasters";
        protected string MethodName = "set";
        protected string JsonData = "";

        private TrayNotificationForm _toasterForm;
        protected string ObjectName;

        protected BaseToaster(string pageToLoad, int width = 0, int height = 0)
        {
            _toasterForm = new TrayNotificationForm(pageToLoad, width, height);
            // The lambda reads Domain, ObjectName, MethodName and JsonData when OnPageLoad fires,
            // not when it is subscribed, so values the subclass constructor sets after this base
            // constructor still apply.
            _toasterForm.OnPageLoad += () =>
            {
                _toasterForm.InvokeObjectMethodOnDomain(Domain, ObjectName, MethodName, JsonData);
                Show(800, Int32.MaxValue, 700);
            };

            _toasterForm.ButtonClickedEvent += ButtonClicked;
        }

        protected void Show(int nTimeToShow, int nTimeToStay, int nTimeToHide) => _toasterForm.Show(nTimeToShow, nTimeToStay, nTimeToHide);
        public void Hide() => _toasterForm.Hide(false);

        protected void InvokeJsMethod(string methodName, string serializeObject) => _toasterForm.InvokeObjectMethodOnDomain(Domain, ObjectName, methodName, serializeObject);

        protected abstract void ButtonClicked(int button, string jsonData);
    }
}
