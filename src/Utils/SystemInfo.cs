using TordaVel.UI.Pages;

namespace TordaVel.Utils
{
    // SKELETON: the scanner issue writes this class for real.
    public static class SystemInfo
    {
        public static string OS { get { return ""; } }
        public static string VendorName { get { return ""; } }
        public static string ChosenInfo { get { return "{}"; } }
        public static SystemScan.SystemInformationData FriendlySystemInfo = new SystemScan.SystemInformationData();

        public static bool IsLaptop()
        {
            return false;
        }
    }
}
