using System;
using System.Windows.Forms;

namespace TordaVel.GUI.Forms
{
    // SKELETON: the pages issue writes this class for real.
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public class TrayNotificationForm : Form
    {
        public event Action OnPageLoad;
        public event Action<int, string> ButtonClickedEvent;

        public TrayNotificationForm(string page, int width, int height) { }

        public void InvokeObjectMethodOnDomain(string domain, string objectName, string method, string json) { }
        public void Show(int showMs, int stayMs, int hideMs) { }
        public void Hide(bool animate) { }
    }
}
