using System;
using TordaVel.Licensing;
using TordaVel.MVP;
using TordaVel.Scanner;
using TordaVel.Utils;
using License = TordaVel.Licensing.License;

namespace TordaVel.UI.Popups
{
    /// <summary>
    /// Sends the user's feedback on a driver through the scanner. InitPage must run before
    /// DriverFeedback.
    /// </summary>
    public class Feedback
    {
        private static IMainView _view;
        private static DriversScanner _scanner;
        private static Presenter _presenter;
        private static License _license;

        public static void InitPage(IMainView view, DriversScanner scanner, Presenter presenter, License license)
        {
            _view = view;
            _scanner = scanner;
            _presenter = presenter;
            _license = license;
        }

        /// <summary>
        /// The category arrives as its numeric enum value in text, as the pages send it.
        /// </summary>
        public static void DriverFeedback(string name, string category, DriverFeedbackType feedbackType, string comment)
        {
            try
            {
                Driver driver = _scanner.DetectedDrivers[(DriverCategory)Convert.ToInt16(category)].Find(drv => drv.Name == name);
                _scanner.SendFeedback(driver, feedbackType, comment);
            }
            catch (Exception ex)
            {
                Logger.Report_Error(ex, "Feedback.DriverFeedback");
            }
        }
    }
}
