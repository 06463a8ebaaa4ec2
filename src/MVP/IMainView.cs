using System;

namespace TordaVel.MVP
{
    /// <summary>
    /// What the presenter and the page classes call on the main window; WebForm implements it.
    /// </summary>
    public interface IMainView
    {
        event Action OnQuitClicked;
        event Action CheckForUpdatesClick;
        event Action PopupRegisterPasteLicense;
        event Action<string> DeviceDetectedEvent;

        bool Visible { get; set; }

        void InvokeObjectMethodOnDomain(string domain, string objectName, string method, string json);
        void InvokeObjectMethodOnIFrameDomain(string domain, string objectName, string method, string json);
        void NavigateToTab(string tabName, string urlParams = null);
        void ShowWindowInFront(bool force = true);
        void Minimize();
        void Exit();
    }
}
