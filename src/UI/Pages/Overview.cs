using TordaVel.Licensing;
using TordaVel.MVP;
using TordaVel.Scanner;

namespace TordaVel.UI.Pages
{
    // SKELETON: the pages issue writes this class for real.
    public class Overview
    {
        public enum Buttons { StartScan = 0 }

        public static void InitPage(IMainView view, DriversScanner scanner, License license, Presenter presenter) { }
        public static void Load() { }
        public static void PageClicked(Buttons button) { }

        public static SystemScan.ScanSummaryData GetScanSummary()
        {
            return SystemScan.GetDriversPerState();
        }
    }
}
