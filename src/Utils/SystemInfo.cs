using System;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TordaVel.UI.Pages;

namespace TordaVel.Utils
{
    /// <summary>
    /// The machine's system information as Windows keeps it in the registry
    /// (HARDWARE\DESCRIPTION\System, SOFTWARE\Microsoft\Windows NT\CurrentVersion), read once.
    /// </summary>
    public static class SystemInfo
    {
        #region Constants
        private const string BiosPath = @"HARDWARE\DESCRIPTION\System\BIOS";
        private const string ProcessorPath = @"HARDWARE\DESCRIPTION\System\CentralProcessor\0";
        private const string WindowsPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private const string EnvironmentPath = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
        private const string LanguagePath = @"SYSTEM\CurrentControlSet\Control\Nls\Language";
        // The ACPI control method battery (PNP0C0A) is what makes a machine portable.
        private const string BatteryEnumPath = @"SYSTEM\CurrentControlSet\Enum\ACPI";
        private const string BatteryDeviceId = "PNP0C0A";
        #endregion

        #region Fields
        private static readonly string _manufacturer = ReadString(BiosPath, "SystemManufacturer");
        private static readonly string _model = ReadString(BiosPath, "SystemProductName");
        private static readonly string _osName = ReadString(WindowsPath, "ProductName");
        private static readonly string _osVersion = ReadOsVersion();
        private static readonly string _osArchitecture = ReadOsArchitecture();
        private static readonly string _processor = ReadString(ProcessorPath, "ProcessorNameString").Trim();
        private static readonly string _ram = ReadRam();
        private static readonly bool _isLaptop = ReadIsLaptop();
        #endregion

        #region Properties
        /// <summary>
        /// The operating system as quoted fields: "Caption", "Version", "ServicePackMajorVersion",
        /// "OSArchitecture", "OSLanguage", in the order Presenter reads them.
        /// </summary>
        public static string OS
        {
            get
            {
                return String.Format("\"Caption\" : \"{0}\", \"Version\" : \"{1}\", \"ServicePackMajorVersion\" : \"{2}\", \"OSArchitecture\" : \"{3}\", \"OSLanguage\" : \"{4}\"",
                    _osName, _osVersion, ReadServicePack(), _osArchitecture, ReadOsLanguage());
            }
        }

        public static string VendorName
        {
            get { return _manufacturer; }
        }

        /// <summary>
        /// A JSON object: the reports insert it as it is.
        /// </summary>
        public static string ChosenInfo
        {
            get
            {
                return new JObject(
                    new JProperty("os", _osName),
                    new JProperty("os_version", _osVersion),
                    new JProperty("os_architecture", _osArchitecture),
                    new JProperty("manufacturer", _manufacturer),
                    new JProperty("model", _model),
                    new JProperty("processor", _processor),
                    new JProperty("ram", _ram),
                    new JProperty("laptop", _isLaptop)).ToString(Formatting.None);
            }
        }

        public static SystemScan.SystemInformationData FriendlySystemInfo = new SystemScan.SystemInformationData
        {
            SystemType = (_manufacturer + " " + _model).Trim(),
            OsName = _osName,
            BitVersion = _osArchitecture,
            Ram = _ram,
            Processor = _processor
        };
        #endregion

        #region Public Methods
        public static bool IsLaptop()
        {
            return _isLaptop;
        }
        #endregion

        #region Private Methods
        private static string ReadString(string path, string name)
        {
            object value = ReadValue(path, name);
            return value == null ? "" : value.ToString();
        }

        private static object ReadValue(string path, string name)
        {
            RegistryKeyEx key = Reg64Utils.OpenRegKey(RegistryHive.LocalMachine, path, false);
            if (key == null)
            {
                return null;
            }
            object value = key.GetValue(name);
            key.Close();
            return value;
        }

        /// <summary>
        /// Major.Minor.Build, e.g. 10.0.19045; Windows before 10 keeps "CurrentVersion" (6.1).
        /// </summary>
        private static string ReadOsVersion()
        {
            object major = ReadValue(WindowsPath, "CurrentMajorVersionNumber");
            object minor = ReadValue(WindowsPath, "CurrentMinorVersionNumber");
            string version = major != null && minor != null ? major + "." + minor : ReadString(WindowsPath, "CurrentVersion");
            return version + "." + ReadString(WindowsPath, "CurrentBuild");
        }

        private static string ReadOsArchitecture()
        {
            string architecture = ReadString(EnvironmentPath, "PROCESSOR_ARCHITECTURE").ToUpperInvariant();
            return architecture == "AMD64" || architecture == "ARM64" || architecture == "IA64" ? "64-bit" : "32-bit";
        }

        /// <summary>
        /// "Service Pack 1" gives 1; none gives 0.
        /// </summary>
        private static string ReadServicePack()
        {
            string servicePack = ReadString(WindowsPath, "CSDVersion");
            return servicePack.Length > 0 ? servicePack.Substring(servicePack.LastIndexOf(' ') + 1) : "0";
        }

        /// <summary>
        /// The install language as its decimal LCID: "0409" gives 1033.
        /// </summary>
        private static string ReadOsLanguage()
        {
            string language = ReadString(LanguagePath, "InstallLanguage");
            return language.Length > 0 ? Convert.ToInt32(language, 16).ToString() : "";
        }

        private static string ReadRam()
        {
            ulong bytes = new ComputerInfo().TotalPhysicalMemory;
            return Math.Round(bytes / (1024.0 * 1024 * 1024)) + " GB";
        }

        private static bool ReadIsLaptop()
        {
            RegistryKeyEx acpi = Reg64Utils.OpenRegKey(RegistryHive.LocalMachine, BatteryEnumPath, false);
            if (acpi == null)
            {
                return false;
            }
            bool hasBattery = Array.Exists(acpi.GetSubKeyNames(), name => name.StartsWith(BatteryDeviceId, StringComparison.OrdinalIgnoreCase));
            acpi.Close();
            return hasBattery;
        }
        #endregion
    }
}
