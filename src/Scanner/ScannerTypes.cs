/*
 * Declares the states, categories, event arguments and exception types that the scanner and the
 * drivers database client share.
 */
using System;

namespace TordaVel.Scanner
{
    /// <summary>
    /// DriversScanner sets this as scans and fixes move on, and its pause, resume and stop methods
    /// act only on the scanning and paused values.
    /// </summary>
    public enum ScannerStatus
    {
        Unknown = 0,
        ScanningInProgress = 1,
        ScanPaused = 2,
        ScanStopped = 3,
        ScanCompleted = 4,
        Fixing = 5,
        FixCompleted = 6,
        FixAborted = 7,
        PermissionsError = 8
    }

    /// <summary>
    /// The order matters: SystemScan shows a category with the first state, in this order, that
    /// one of its drivers has.
    /// </summary>
    public enum DriverScanState
    {
        Finding = 0,
        FixInProgress,
        Missing,
        OutOfDate,
        UpToDate,
        /// <summary>
        /// Unknown comes last, so a category shows it only when none of its drivers has any other
        /// state.
        /// </summary>
        Unknown
    }

    /// <summary>
    /// A successful fix moves through None, Downloading, Installing and Completed. Failed and
    /// Aborted are the other two ways it can end.
    /// </summary>
    public enum DriverFixState
    {
        None = 0,
        Downloading,
        Installing,
        Completed,
        Failed,
        Aborted
    }

    public enum DriverFeedbackType
    {
        /// <summary>
        /// The database client formats this into the request, so it is sent as its name, Positive
        /// or Negative.
        /// </summary>
        Positive = 0,
        Negative
    }

    /// <summary>
    /// The scanner orders categories by these values, so Biometric drivers come first and Unknown
    /// drivers last.
    /// </summary>
    public enum DriverCategory
    {
        Biometric = 0,
        Bluetooth,
        CDROM,
        Display,
        DiskDrive,
        Floppy,
        Firewire,
        HDC,
        HIDDevice,
        Imaging,
        Infrared,
        Keyboard,
        Modem,
        MultiFunction,
        Mouse,
        MTD,
        Network,
        PCMCIA,
        Ports,
        Printer,
        SDHost,
        Sound,
        SmartCard,
        System,
        TapeDrive,
        Usb,
        WinCE,
        WPD,
        Monitors,
        Processors,
        Printers,
        Unknown
    }

    /// <summary>
    /// Carries the fixed driver with RebootRequested.
    /// </summary>
    public class DriverEventArgs : EventArgs
    {
        public Driver EventDriver { get; private set; }

        public DriverEventArgs(Driver driver)
        {
            EventDriver = driver;
        }
    }

    /// <summary>
    /// Thrown when the drivers database gives no answer or a driver package cannot be downloaded.
    /// </summary>
    public class HTTPException : Exception
    {
        public HTTPException(string message, Exception inner = null) : base(message, inner) { }
    }

    /// <summary>
    /// Thrown when the database answers with invalid JSON, or reports a found driver without a
    /// version.
    /// </summary>
    public class APIException : Exception
    {
        public APIException(string message, Exception inner = null) : base(message, inner) { }
    }

    /// <summary>
    /// Thrown when a downloaded driver package cannot be unpacked.
    /// </summary>
    public class FileIOException : Exception
    {
        public FileIOException(string message, Exception inner = null) : base(message, inner) { }
    }

    /// <summary>
    /// Thrown when a driver's installer cannot be started.
    /// </summary>
    public class DRException : Exception
    {
        public DRException(string message, Exception inner = null) : base(message, inner) { }
    }
}
