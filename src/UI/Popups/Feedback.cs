using TordaVel.Licensing;
using TordaVel.MVP;
using TordaVel.Scanner;

namespace TordaVel.UI.Popups
{
    // SKELETON: the pages issue writes this class for real.
    public class Feedback
    {
        public static void InitPage(IMainView view, DriversScanner scanner, Presenter presenter, License license) { }
        public static void DriverFeedback(string name, string category, DriverFeedbackType feedbakType, string comment) { }
    }
}
