using TordaVel.Licensing;
using TordaVel.MVP;
using TordaVel.Scanner;

namespace TordaVel.UI.Pages
{
    // SKELETON: the pages issue writes this class for real.
    public class Main
    {
        public enum Buttons { CloseApplication = 0, MinimizeApplication }
        public enum Pages { SystemScan = 0, Overview, Settings, About, Update }

        public static void InitPage(IMainView view, License license, Presenter presenter, DriversScanner scanner) { }
        public static void Load() { }
        public static void PageClicked(Buttons button) { }
        public static void NavigateToPage(Pages page) { }
    }
}
