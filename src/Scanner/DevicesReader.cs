/*
 * Reads Plug and Play devices straight from the registry. ReadDevices walks every bus, device and
 * instance key under Enum and hands each instance path to ReadDevice. ReadDevice also resolves a
 * missing class name through the class GUID key, and reads the driver's version, provider and date
 * from the Control\Class key that the Driver value names. ReadDeviceFromInterfaceName first turns
 * a broadcast interface name into the same kind of instance path. CategoryFromClass and
 * CompareVersions are pure helpers over strings the reader returns; no state is kept between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Win32;
using TordaVel.Utils;

namespace TordaVel.Scanner
{
    /// <summary>
    /// One device as Windows keeps it under HKLM\SYSTEM\CurrentControlSet\Enum, with the driver
    /// installed for it (the ...\Control\Class\{guid}\NNNN key its Driver value names).
    /// </summary>
    internal class DeviceInfo
    {
        /// <summary>
        /// Relative to Enum, as bus\device\instance; the same string ReadDevice was given.
        /// </summary>
        public string InstancePath;
        public string Name;
        /// <summary>
        /// Never null or empty for a DeviceInfo that ReadDevice returns; the first entry is the
        /// last fallback for Name.
        /// </summary>
        public string[] HardwareIds;
        public string ClassName;
        public string Provider;
        public string DriverVersion;
        /// <summary>
        /// Null when the driver key has no DriverDate or it matches none of DriverDateFormats.
        /// </summary>
        public DateTime? DriverDate;
        /// <summary>
        /// True when the instance key has a subkey named Control, compared case-insensitively.
        /// </summary>
        public bool IsPresent;

        /// <summary>
        /// False both when the Driver value is missing or names an unreadable key and when that key
        /// lacks DriverVersion.
        /// </summary>
        public bool HasDriver
        {
            get { return !String.IsNullOrEmpty(DriverVersion); }
        }
    }

    /// <summary>
    /// Reads the installed devices and their drivers from the registry, where Windows keeps them.
    /// </summary>
    internal static class DevicesReader
    {
        #region Constants
        private const string EnumPath = @"SYSTEM\CurrentControlSet\Enum";
        /// <summary>
        /// Holds both the class keys named by ClassGUID and the driver keys named by an instance's
        /// Driver value.
        /// </summary>
        private const string ClassPath = @"SYSTEM\CurrentControlSet\Control\Class";
        // The PnP manager gives every device that is present a volatile "Control" subkey.
        private const string PresentMarkerKey = "Control";
        /// <summary>
        /// TryParseExact accepts a value that matches any one of these, read with the invariant
        /// culture.
        /// </summary>
        private static readonly string[] DriverDateFormats = { "M-d-yyyy", "MM-dd-yyyy", "M/d/yyyy", "MM/dd/yyyy", "yyyy-MM-dd" };
        #endregion

        #region Public Methods
        /// <summary>
        /// Every device instance of every bus (Enum\&lt;bus&gt;\&lt;device&gt;\&lt;instance&gt;).
        /// </summary>
        public static List<DeviceInfo> ReadDevices()
        {
            var devices = new List<DeviceInfo>();
            // An unreadable Enum key yields an empty list, never null.
            RegistryKeyEx enumKey = Reg64Utils.OpenRegKey(RegistryHive.LocalMachine, EnumPath, false);
            if (enumKey == null)
            {
                return devices;
            }
            foreach (string bus in enumKey.GetSubKeyNames())
            {
                RegistryKeyEx busKey = enumKey.OpenSubKey(bus);
                // A subkey that cannot be opened is skipped rather than ending the walk.
                if (busKey == null) continue;
                foreach (string device in busKey.GetSubKeyNames())
                {
                    RegistryKeyEx deviceKey = busKey.OpenSubKey(device);
                    if (deviceKey == null) continue;
                    foreach (string instance in deviceKey.GetSubKeyNames())
                    {
                        // Reopens the instance by its full path from the root, so
                        // ReadDeviceFromInterfaceName shares the same code. An instance without
                        // HardwareID values returns null and is left out.
                        DeviceInfo info = ReadDevice(bus + "\\" + device + "\\" + instance);
                        if (info != null)
                        {
                            devices.Add(info);
                        }
                    }
                    deviceKey.Close();
                }
                busKey.Close();
            }
            enumKey.Close();
            return devices;
        }

        /// <summary>
        /// The device a device interface name belongs to, as Windows broadcasts it on arrival:
        /// \\?\USB#VID_046D&amp;PID_C52B#5&amp;1a2b3c&amp;0&amp;2#{a5dcbf10-...} names
        /// Enum\USB\VID_046D&amp;PID_C52B\5&amp;1a2b3c&amp;0&amp;2. Null when no such device is
        /// known.
        /// </summary>
        public static DeviceInfo ReadDeviceFromInterfaceName(string deviceUniqueId)
        {
            string instancePath = InstancePathFromInterfaceName(deviceUniqueId);
            return instancePath == null ? null : ReadDevice(instancePath);
        }

        /// <summary>
        /// Only reshapes the string; whether the path exists is checked later, when ReadDevice
        /// opens it.
        /// </summary>
        public static string InstancePathFromInterfaceName(string deviceUniqueId)
        {
            if (String.IsNullOrEmpty(deviceUniqueId))
            {
                return null;
            }
            string name = deviceUniqueId;
            // Both prefixes are four characters long, so one Substring(4) removes either.
            if (name.StartsWith(@"\\?\") || name.StartsWith(@"\\.\"))
            {
                name = name.Substring(4);
            }
            // The example name splits into four parts: USB, VID_046D&PID_C52B, the instance id,
            // and the interface class GUID, which is dropped. With fewer than three parts there is
            // no instance to name.
            string[] parts = name.Split('#');
            if (parts.Length < 3)
            {
                return null;
            }
            return parts[0] + "\\" + parts[1] + "\\" + parts[2];
        }

        /// <summary>
        /// Devices Windows sorts in no class ("Other devices") map to Unknown.
        /// </summary>
        public static DriverCategory CategoryFromClass(string className)
        {
            if (String.IsNullOrEmpty(className))
            {
                return DriverCategory.Unknown;
            }
            // Lower-cased once so that stored names such as Net or HIDClass match. Several classes
            // share a category (FloppyDisk and FDC, HDC and SCSIAdapter, Image and Camera, System
            // and Battery), and any class not listed falls to Unknown.
            switch (className.ToLowerInvariant())
            {
                case "biometric": return DriverCategory.Biometric;
                case "bluetooth": return DriverCategory.Bluetooth;
                case "cdrom": return DriverCategory.CDROM;
                case "display": return DriverCategory.Display;
                case "diskdrive": return DriverCategory.DiskDrive;
                case "floppydisk":
                case "fdc": return DriverCategory.Floppy;
                case "1394": return DriverCategory.Firewire;
                case "hdc":
                case "scsiadapter": return DriverCategory.HDC;
                case "hidclass": return DriverCategory.HIDDevice;
                case "image":
                case "camera": return DriverCategory.Imaging;
                case "infrared": return DriverCategory.Infrared;
                case "keyboard": return DriverCategory.Keyboard;
                case "modem": return DriverCategory.Modem;
                case "multifunction": return DriverCategory.MultiFunction;
                case "mouse": return DriverCategory.Mouse;
                case "mtd": return DriverCategory.MTD;
                case "net": return DriverCategory.Network;
                case "pcmcia": return DriverCategory.PCMCIA;
                case "ports": return DriverCategory.Ports;
                case "printer": return DriverCategory.Printer;
                case "sdhost": return DriverCategory.SDHost;
                case "media": return DriverCategory.Sound;
                case "smartcardreader": return DriverCategory.SmartCard;
                case "system":
                case "battery": return DriverCategory.System;
                case "tapedrive": return DriverCategory.TapeDrive;
                case "usb": return DriverCategory.Usb;
                case "wceusbs": return DriverCategory.WinCE;
                case "wpd": return DriverCategory.WPD;
                case "monitor": return DriverCategory.Monitors;
                case "processor": return DriverCategory.Processors;
                case "printqueue": return DriverCategory.Printers;
                default: return DriverCategory.Unknown;
            }
        }

        /// <summary>
        /// Dotted driver versions compared part by part as numbers (10.18.0.9 is newer than
        /// 10.2.0.1); a missing part counts as 0.
        /// </summary>
        public static int CompareVersions(string left, string right)
        {
            string[] leftParts = (left ?? "").Split('.');
            string[] rightParts = (right ?? "").Split('.');
            for (int i = 0; i < Math.Max(leftParts.Length, rightParts.Length); i++)
            {
                long leftValue = i < leftParts.Length ? ParseVersionPart(leftParts[i]) : 0;
                long rightValue = i < rightParts.Length ? ParseVersionPart(rightParts[i]) : 0;
                if (leftValue != rightValue)
                {
                    return leftValue < rightValue ? -1 : 1;
                }
            }
            return 0;
        }
        #endregion

        #region Private Methods
        private static DeviceInfo ReadDevice(string instancePath)
        {
            RegistryKeyEx instanceKey = Reg64Utils.OpenRegKey(RegistryHive.LocalMachine, EnumPath + "\\" + instancePath, false);
            if (instanceKey == null)
            {
                return null;
            }
            try
            {
                // HardwareID is a multi-string value and comes back as string[]. Without it the
                // instance is not reported as a device.
                string[] hardwareIds = instanceKey.GetValue("HardwareID") as string[];
                if (hardwareIds == null || hardwareIds.Length == 0)
                {
                    return null;
                }
                // Name falls back from FriendlyName to DeviceDesc, each passed through
                // StripIndirectString, then to the first hardware ID.
                var info = new DeviceInfo
                {
                    InstancePath = instancePath,
                    HardwareIds = hardwareIds,
                    Name = StripIndirectString(instanceKey.GetValue("FriendlyName") as string) ?? StripIndirectString(instanceKey.GetValue("DeviceDesc") as string) ?? hardwareIds[0],
                    ClassName = instanceKey.GetValue("Class") as string,
                    IsPresent = Array.Exists(instanceKey.GetSubKeyNames(), name => String.Equals(name, PresentMarkerKey, StringComparison.OrdinalIgnoreCase))
                };
                string classGuid = instanceKey.GetValue("ClassGUID") as string;
                // A Class value on the instance wins; the class GUID key is opened only when that
                // value is missing.
                if (String.IsNullOrEmpty(info.ClassName) && !String.IsNullOrEmpty(classGuid))
                {
                    RegistryKeyEx classKey = Reg64Utils.OpenRegKey(RegistryHive.LocalMachine, ClassPath + "\\" + classGuid, false);
                    if (classKey != null)
                    {
                        info.ClassName = classKey.GetValue("Class") as string;
                        classKey.Close();
                    }
                }
                // The Driver value is a path under Control\Class. Without it the driver fields
                // stay null and HasDriver is false.
                string driverKeyName = instanceKey.GetValue("Driver") as string;
                if (!String.IsNullOrEmpty(driverKeyName))
                {
                    RegistryKeyEx driverKey = Reg64Utils.OpenRegKey(RegistryHive.LocalMachine, ClassPath + "\\" + driverKeyName, false);
                    if (driverKey != null)
                    {
                        info.DriverVersion = driverKey.GetValue("DriverVersion") as string;
                        info.Provider = driverKey.GetValue("ProviderName") as string;
                        info.DriverDate = ParseDriverDate(driverKey.GetValue("DriverDate") as string);
                        driverKey.Close();
                    }
                }
                return info;
            }
            finally
            {
                // Runs on the early null return and on exceptions too, so the instance key is
                // always closed.
                instanceKey.Close();
            }
        }

        /// <summary>
        /// "@oem12.inf,%desc%;Intel(R) UHD Graphics 620" gives the text after the last ';'.
        /// </summary>
        private static string StripIndirectString(string value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return null;
            }
            // A value not starting with '@', or one with no ';', is returned unchanged. Null or
            // empty gives null, so the ?? chain in ReadDevice moves on to its next source.
            return value.StartsWith("@") && value.Contains(";") ? value.Substring(value.LastIndexOf(';') + 1) : value;
        }

        private static DateTime? ParseDriverDate(string value)
        {
            DateTime date;
            // Any other format gives null instead of throwing.
            if (!String.IsNullOrEmpty(value) && DateTime.TryParseExact(value, DriverDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                return date;
            }
            return null;
        }

        private static long ParseVersionPart(string part)
        {
            long value;
            // A part that is empty, non-numeric or too large for a long counts as 0, so "1.a"
            // equals "1.0". A leading sign is accepted, so "-1" is -1.
            return long.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }
        #endregion
    }
}
