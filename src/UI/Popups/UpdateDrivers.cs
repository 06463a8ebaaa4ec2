using TordaVel.MVP;
using TordaVel.Scanner;

namespace TordaVel.UI.Popups
{
    // SKELETON: the pages issue writes this class for real.
    public class UpdateDrivers
    {
        public enum Buttons { Close = 0 }

        private static UpdateDrivers _this;

        public static UpdateDrivers GetInstance()
        {
            return _this ?? (_this = new UpdateDrivers());
        }

        public static void InitPage(IMainView view, DriversScanner scanner) { }

        public Driver DriverUnderUpdate { get; private set; }

        public void PageClicked(Buttons button) { }
        public void StartDriverUpdate(string name, string category) { }
    }
}
