using TordaVel.Licensing;
using TordaVel.MVP;

namespace TordaVel.UI.Popups
{
    // SKELETON: the licence issue writes this class for real.
    public class ActivationLightboxFlow
    {
        public static void Init(License license, IMainView view) { }
        public static void ButtonClicked() { }
    }
}
