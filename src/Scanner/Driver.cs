using System;

namespace TordaVel.Scanner
{
    /// <summary>
    /// One device and its driver as the scan found it; serialised as it is to the pages (only the
    /// public members; the internal ones are what the scanner keeps for the fix).
    /// </summary>
    public class Driver
    {
        public string Name { get; set; }
        public DriverCategory Category { get; set; }
        public string LandingPageCategory { get; set; }
        public string WindowsHardwareIdentifier { get; set; }
        public bool Ignore { get; set; }
        public DriverScanState ScanState { get; set; }
        public DriverFixState FixState { get; set; }
        public bool IsDetectedUSBDevice { get; set; }
        public string ImagePath { get; set; }
        public string LandingImagePath { get; set; }

        internal string DeviceInstancePath { get; set; }
        internal string InstalledVersion { get; set; }
        internal DateTime? InstalledDate { get; set; }
        internal string LatestVersion { get; set; }
        internal string PackageUrl { get; set; }
    }
}
