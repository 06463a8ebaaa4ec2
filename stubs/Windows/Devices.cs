/*
 * Seeds the registry with the devices, device classes, driver keys and user and system values from
 * devices.json beside the launcher, after hooking Process.ExitCode through ExitCodes.Apply. Values
 * and device keys that already exist are kept, so each run adds only what is missing.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace TordaVel.StandIns
{
    /// <summary>
    /// Stand-in for this machine's devices: seeds the registry, where Windows keeps the devices,
    /// their drivers and the system information, from the data file devices.json when they are
    /// absent (a device key or a system value already there is left as it is, so a driver an
    /// installer updated stays updated).
    /// Devices: HKLM\SYSTEM\CurrentControlSet\Enum\&lt;bus&gt;\&lt;device&gt;\&lt;instance&gt; (HardwareID,
    /// DeviceDesc, FriendlyName, ClassGUID, Driver; a "Control" subkey marks a device present);
    /// their drivers: ...\Control\Class\{guid}\NNNN (DriverVersion, DriverDate, ProviderName).
    /// </summary>
    public static class Devices
    {
        private const string EnumPath = @"SYSTEM\CurrentControlSet\Enum";
        private const string ClassPath = @"SYSTEM\CurrentControlSet\Control\Class";

        public static string DataFile
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices.json"); }
        }

        /// <summary>
        /// Also makes a driver installer's 3010 reach the program as on Windows (ExitCodes).
        /// </summary>
        /// <summary>
        /// Each key's values, those absent only.
        /// </summary>
        private static void SeedValues(RegistryKey root, JObject keys)
        {
            foreach (JProperty key in keys.Properties())
            {
                using (RegistryKey subKey = root.CreateSubKey(key.Name))
                {
                    foreach (JProperty value in ((JObject)key.Value).Properties())
                    {
                        if (subKey.GetValue(value.Name) == null)
                        {
                            SetValue(subKey, value.Name, value.Value);
                        }
                    }
                }
            }
        }

        public static void Seed()
        {
            ExitCodes.Apply();
            JObject data = JObject.Parse(File.ReadAllText(DataFile));
            using (RegistryKey user = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            {
                SeedValues(user, (JObject)data["user"]);
            }
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                SeedValues(machine, (JObject)data["system"]);
                foreach (JProperty deviceClass in ((JObject)data["classes"]).Properties())
                {
                    using (RegistryKey classKey = machine.CreateSubKey(ClassPath + "\\" + deviceClass.Name))
                    {
                        classKey.SetValue("Class", (string)deviceClass.Value);
                    }
                }
                foreach (JObject device in data["devices"])
                {
                    SeedDevice(machine, device);
                }
            }
        }

        private static void SeedDevice(RegistryKey machine, JObject device)
        {
            string instancePath = EnumPath + "\\" + (string)device["instance"];
            using (RegistryKey existing = machine.OpenSubKey(instancePath))
            {
                if (existing != null)
                {
                    return;
                }
            }
            using (RegistryKey instance = machine.CreateSubKey(instancePath))
            {
                foreach (string name in new[] { "HardwareID", "DeviceDesc", "FriendlyName", "ClassGUID" })
                {
                    if (device[name] != null)
                    {
                        SetValue(instance, name, device[name]);
                    }
                }
                if ((bool)device["present"])
                {
                    using (RegistryKey control = instance.CreateSubKey("Control"))
                    {
                        // The Control subkey marks the device present. Its ActiveService here is
                        // the bus part of the instance path in lower case, e.g. "usb" for USB\...,
                        // whereas on Windows it names the device's driver service.
                        control.SetValue("ActiveService", ((string)device["instance"]).Split('\\')[0].ToLowerInvariant());
                    }
                }
                JObject driver = device["driver"] as JObject;
                if (driver == null)
                {
                    return;
                }
                string driverKeyName = NextDriverKey(machine, (string)device["ClassGUID"]);
                instance.SetValue("Driver", driverKeyName);
                using (RegistryKey driverKey = machine.CreateSubKey(ClassPath + "\\" + driverKeyName))
                {
                    string description = (string)(device["FriendlyName"] ?? device["DeviceDesc"]);
                    driverKey.SetValue("DriverDesc", description.Substring(description.LastIndexOf(';') + 1));
                    foreach (JProperty value in driver.Properties())
                    {
                        SetValue(driverKey, value.Name, value.Value);
                    }
                }
            }
        }

        /// <summary>
        /// The next free instance of the class, e.g. {4d36e968-...}\0001.
        /// </summary>
        private static string NextDriverKey(RegistryKey machine, string classGuid)
        {
            using (RegistryKey classKey = machine.CreateSubKey(ClassPath + "\\" + classGuid))
            {
                int index = 0;
                while (Array.IndexOf(classKey.GetSubKeyNames(), index.ToString("0000")) >= 0)
                {
                    index++;
                }
                return classGuid + "\\" + index.ToString("0000");
            }
        }

        private static void SetValue(RegistryKey key, string name, JToken value)
        {
            if (value.Type == JTokenType.Integer)
            {
                // JSON integers are written as DWORDs, arrays as multi-strings and anything else
                // as a string.
                key.SetValue(name, (int)value, RegistryValueKind.DWord);
            }
            else if (value.Type == JTokenType.Array)
            {
                key.SetValue(name, value.ToObject<string[]>(), RegistryValueKind.MultiString);
            }
            else
            {
                key.SetValue(name, (string)value);
            }
        }
    }
}
