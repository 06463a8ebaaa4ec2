using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace TordaVel.Scanner
{
    // SKELETON: the scanner issue writes this class for real.
    public class DriversScanner
    {
        public DriversScanner(string uuid, string clickId, bool isLaptop, string vendorName, string buildNumber, string language, string productId, string osVersion, string osBit)
        {
            DetectedDrivers = new Dictionary<DriverCategory, List<Driver>>();
        }

        public event EventHandler<EventArgs> ScanStarted;
        public event EventHandler<EventArgs> ScanCompleted;
        public event EventHandler<EventArgs> ScanAborted;
        public event EventHandler<EventArgs> FixStarted;
        public event EventHandler<EventArgs> FixCompleted;
        public event EventHandler<EventArgs> FixAborted;
        public event EventHandler<ProgressChangedEventArgs> ScanProgressCallback;
        public event EventHandler<DriverEventArgs> RebootRequested;

        public ScannerStatus ScannerStatus { get; private set; }
        public Dictionary<DriverCategory, List<Driver>> DetectedDrivers { get; private set; }
        public bool IsSingleDeviceScan { get; private set; }
        public string SystemImagePath { get; private set; }
        public string LandingPageImagePath { get; private set; }
        public bool UseLeads { get; set; }

        public void StartScan() { }
        public void StartScan(string deviceUniqueId) { }
        public void PauseScan() { }
        public void ResumeScan() { }
        public void StopScan() { }
        public void StopFix() { }
        public void IgnoreDriver(Driver driver) { }
        public void FixDriver(Driver driver) { }
        public void SendFeedback(Driver driver, DriverFeedbackType feedbackType, string comment) { }
        public void Log(Exception ex) { }

        public static List<string> DumpTrackers()
        {
            return new List<string>();
        }
    }
}
