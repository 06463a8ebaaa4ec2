/*
 * Reads driver.inf from the folder of the running executable, looks for a device under the Enum
 * registry tree whose HardwareID matches a model line, and writes the driver's values into that
 * device's class key. Only the first model line that matches a device is installed; later lines
 * are never tried.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace TordaVel.StandIns
{
    /// <summary>
    /// Stand-in for a driver package's installer (setup.exe, run silently with /S): installs the
    /// driver its package describes in driver.inf, beside it, the way Windows records an installed
    /// driver: finds the device whose HardwareID list holds the INF's hardware id under
    /// HKLM\SYSTEM\CurrentControlSet\Enum, and writes DriverVersion, DriverDate, ProviderName and
    /// DriverDesc to the device's driver key (...\Control\Class\{ClassGuid}\NNNN, made and named in
    /// the device's Driver value when the device had no driver). Exits 0, or 3010 when the INF's
    /// install section says Reboot; 2 when the package has no driver.inf, 0xE000020B when no such
    /// device is on this machine.
    /// </summary>
    public static class Setup
    {
        private const string EnumPath = @"SYSTEM\CurrentControlSet\Enum";
        private const string ClassPath = @"SYSTEM\CurrentControlSet\Control\Class";
        private const int ExitRebootRequired = 3010;
        private const int ExitNoInf = 2;
        private const int ExitNoSuchDevice = unchecked((int)0xE000020B);

        public static int Main(string[] args)
        {
            bool silent = args.Any(arg => arg.Equals("/S", StringComparison.OrdinalIgnoreCase));
            string infFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "driver.inf");
            if (!File.Exists(infFile))
            {
                Console.Error.WriteLine("setup: no driver.inf in the package");
                return ExitNoInf;
            }
            Dictionary<string, List<string>> inf = ReadInf(infFile);
            Dictionary<string, string> strings = Entries(inf, "Strings");
            Dictionary<string, string> version = Entries(inf, "Version");
            string classGuid = version["ClassGuid"];
            string[] driverVer = version["DriverVer"].Split(',');
            DateTime date = DateTime.ParseExact(driverVer[0].Trim(), "MM/dd/yyyy", null);
            string provider = Resolve(version["Provider"], strings);

            // [Models...] lines: %DeviceDesc%=Install, HARDWARE\ID
            var models = inf.Where(section => section.Key.StartsWith("Models", StringComparison.OrdinalIgnoreCase))
                            .SelectMany(section => section.Value)
                            .Select(line => line.Split(new[] { '=' }, 2))
                            .Where(parts => parts.Length == 2 && parts[1].Contains(","))
                            .ToList();
            bool reboot = inf.Where(section => section.Key.StartsWith("Install", StringComparison.OrdinalIgnoreCase))
                             .SelectMany(section => section.Value)
                             .Any(line => line.Equals("Reboot", StringComparison.OrdinalIgnoreCase));

            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                foreach (string[] model in models)
                {
                    string hardwareId = model[1].Substring(model[1].IndexOf(',') + 1).Trim();
                    string instancePath = FindDevice(machine, hardwareId);
                    if (instancePath == null)
                    {
                        continue;
                    }
                    Install(machine, instancePath, classGuid, version["Class"], Resolve(model[0].Trim(), strings), provider, driverVer[1].Trim(), date);
                    if (!silent)
                    {
                        Console.WriteLine("setup: installed {0} {1} for {2}", Resolve(model[0].Trim(), strings), driverVer[1].Trim(), instancePath);
                    }
                    return reboot ? ExitRebootRequired : 0;
                }
            }
            Console.Error.WriteLine("setup: no device of this package is on this machine");
            return ExitNoSuchDevice;
        }

        private static void Install(RegistryKey machine, string instancePath, string classGuid, string className, string description, string provider, string version, DateTime date)
        {
            using (RegistryKey instance = machine.OpenSubKey(EnumPath + "\\" + instancePath, true))
            {
                string driverKeyName = instance.GetValue("Driver") as string;
                if (String.IsNullOrEmpty(driverKeyName))
                {
                    using (RegistryKey classKey = machine.CreateSubKey(ClassPath + "\\" + classGuid))
                    {
                        classKey.SetValue("Class", className);
                        int index = 0;
                        while (classKey.GetSubKeyNames().Contains(index.ToString("0000")))
                        {
                            index++;
                        }
                        driverKeyName = classGuid + "\\" + index.ToString("0000");
                    }
                    instance.SetValue("ClassGUID", classGuid);
                    instance.SetValue("Driver", driverKeyName);
                }
                instance.SetValue("DeviceDesc", description);
                using (RegistryKey driverKey = machine.CreateSubKey(ClassPath + "\\" + driverKeyName))
                {
                    driverKey.SetValue("DriverDesc", description);
                    driverKey.SetValue("ProviderName", provider);
                    driverKey.SetValue("DriverVersion", version);
                    driverKey.SetValue("DriverDate", date.Month + "-" + date.Day + "-" + date.Year);
                }
            }
        }

        private static string FindDevice(RegistryKey machine, string hardwareId)
        {
            using (RegistryKey enumKey = machine.OpenSubKey(EnumPath))
            {
                foreach (string bus in enumKey.GetSubKeyNames())
                    using (RegistryKey busKey = enumKey.OpenSubKey(bus))
                        foreach (string device in busKey.GetSubKeyNames())
                            using (RegistryKey deviceKey = busKey.OpenSubKey(device))
                                foreach (string instance in deviceKey.GetSubKeyNames())
                                    using (RegistryKey instanceKey = deviceKey.OpenSubKey(instance))
                                    {
                                        string[] ids = instanceKey.GetValue("HardwareID") as string[];
                                        if (ids != null && ids.Any(id => id.Equals(hardwareId, StringComparison.OrdinalIgnoreCase)))
                                        {
                                            return bus + "\\" + device + "\\" + instance;
                                        }
                                    }
            }
            return null;
        }

        /// <summary>
        /// Sections of the INF, each its lines without comments.
        /// </summary>
        private static Dictionary<string, List<string>> ReadInf(string file)
        {
            var sections = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            List<string> current = null;
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Split(';')[0].Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = new List<string>();
                    sections[line.Substring(1, line.Length - 2)] = current;
                }
                else if (current != null)
                {
                    current.Add(line);
                }
            }
            return sections;
        }

        private static Dictionary<string, string> Entries(Dictionary<string, List<string>> inf, string section)
        {
            var entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in inf[section])
            {
                string[] parts = line.Split(new[] { '=' }, 2);
                if (parts.Length == 2) entries[parts[0].Trim()] = parts[1].Trim().Trim('"');
            }
            return entries;
        }

        private static string Resolve(string value, Dictionary<string, string> strings)
        {
            return value.StartsWith("%") && value.EndsWith("%") ? strings[value.Trim('%')] : value;
        }
    }
}
