/*
 * Holds fixed tracking URLs, each built at compile time from a tracker id plus the affiliate code.
 * Read-only properties expose them and append query parameters taken from Logger at the moment
 * each property is read. Because that suffix is fetched on every read, a property read just before
 * a hit is sent carries the current Logger values. Three link properties return plain legal and
 * partner addresses with nothing appended.
 */
using TordaVel.Utils;

namespace TordaVel.Trackers
{
    public struct Links
    {
        /// <summary>
        /// Constant concatenation happens at compile time, so every private URL below embeds this
        /// code. C# const values are also inlined into any assembly that references them, so
        /// changing one means recompiling those assemblies.
        /// </summary>
        public const string AffiliateId = "AFFILIATE_CODE";
        public const string JenkinsBuildNumber = "7";
        public const string BaseLogUrl = "http://tracker.example";

        /// <summary>
        /// Register, Download, ProductPage and SupportPage carry no unique=true parameter, unlike
        /// the action URLs further down.
        /// </summary>
        private const string Register = "http://tracker.example/leads/tracker-action.jsp?leadTrackerId=5682&affCode=" + AffiliateId;

        private const string Download = "http://tracker.example/leads/tracker-action.jsp?leadTrackerId=5752&affCode=" + AffiliateId;
        private const string ProductPage = "http://tracker.example/leads/tracker-action.jsp?leadTrackerId=5732&affCode=" + AffiliateId;
        private const string SupportPage = "http://tracker.example/leads/tracker-action.jsp?leadTrackerId=5742&affCode=" + AffiliateId;

        private const string LogUrl = "http://tracker.example/leads/tracker-action.jsp?leadTrackerId=6061&unique=true&affCode=" + AffiliateId;
        /// <summary>
        /// ReportUrl targets a different endpoint and puts a lead definition id in front of the
        /// tracker id.
        /// </summary>
        private const string ReportUrl = "http://tracker.example/leads/driversproduct/system_install.jsp?leadDefinitionId=1532&leadTrackerId=5612&unique=true&affCode=" + AffiliateId;

        private const string ScanStart = "http://tracker.example/leads/tracker-action.jsp?leadTrackerId=5572&unique=true&affCode=" + AffiliateId;
        private const string ScanCompleted = "http://tracker.example/leads/tracker-action.jsp?leadTrackerId=5582&unique=true&affCode=" + AffiliateId;
        private const string Repair = "http://tracker.example/leads/tracker-action.jsp?leadTrackerId=5622&unique=true&affCode=" + AffiliateId;
        private const string Quit = "http://tracker.example/leads/tracker-action.jsp?leadTrackerId=5642&unique=true&affCode=" + AffiliateId;
        private const string IncompleteScan = "http://tracker.example/leads/tracker-action.jsp?leadTrackerId=5652&unique=true&affCode=" + AffiliateId;
        private const string Details = "http://tracker.example/leads/tracker-action.jsp?leadTrackerId=5662&unique=true&affCode=" + AffiliateId;
        private const string FirstScanLaunch = "http://tracker.example/leads/tracker-action.jsp?leadTrackerId=5672&unique=true&affCode=" + AffiliateId;
        /// <summary>
        /// RegComplete uses another endpoint with a trackerId parameter and no affiliate code, yet
        /// its property still appends the ActDesc suffix.
        /// </summary>
        private const string RegComplete = "http://tracker.example/leads/tracker-hit.jsp?trackerId=5722";
        private const string MicrosoftUrl = @"http://vendor.example/microsoft-partner-link";
        private const string EulaUrl = "http://product.example/legal/eula/";
        private const string PrivacyUrl = "http://product.example/legal/privacy-policy";

        /// <summary>
        /// Register, LogUrl and ReportUrl take the UUID suffix, the product and support pages take
        /// their own UUID variant, and every other Tracker property takes the ActDesc suffix.
        /// </summary>
        public static string RegisterTracker { get { return Register + Logger.UUIDAndClickIdWithParamName; } }

        //Trackers
        public static string DownloadTracker { get { return Download + Logger.ActDescAndClickIdWithParamName; } }
        public static string ProductPageTracker { get { return ProductPage + Logger.UUIDAndClickIdWithParamNameForSupportandProduct; } }
        public static string SupportPageTracker { get { return SupportPage + Logger.UUIDAndClickIdWithParamNameForSupportandProduct; } }
        public static string LogUrlTracker { get { return LogUrl + Logger.UUIDAndClickIdWithParamName; } }
        public static string ReportUrlTracker { get { return ReportUrl + Logger.UUIDAndClickIdWithParamName; } }
        public static string ScanStartTracker { get { return ScanStart + Logger.ActDescAndClickIdWithParamName; } }
        public static string RepairTracker { get { return Repair + Logger.ActDescAndClickIdWithParamName; } }
        public static string QuitTracker { get { return Quit + Logger.ActDescAndClickIdWithParamName; } }
        public static string ScanCompletedTracker { get { return ScanCompleted + Logger.ActDescAndClickIdWithParamName; } }
        public static string IncompleteScanTracker { get { return IncompleteScan + Logger.ActDescAndClickIdWithParamName; } }
        public static string DetailsTracker { get { return Details + Logger.ActDescAndClickIdWithParamName; } }
        public static string FirstScanLaunchTracker { get { return FirstScanLaunch + Logger.ActDescAndClickIdWithParamName; } }
        public static string RegCompletedTracker { get { return RegComplete + Logger.ActDescAndClickIdWithParamName; } }
        /// <summary>
        /// These three return their constants unchanged, with no Logger suffix.
        /// </summary>
        public static string MicrosoftLink { get { return MicrosoftUrl; } }
        public static string EulaLink { get { return EulaUrl; } }
        public static string PrivacyLink { get { return PrivacyUrl; } }
    }
}
