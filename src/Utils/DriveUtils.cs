/*
 * Classifies drives for scanning and reports whether a drive letter belongs to an external disk.
 * GetValidDriveType maps a path's DriveInfo type to Valid, Invalid or Skip. IsExternalDrive walks
 * WMI associations from physical disks down to logical drive letters. GetDrivesRoots lists the
 * root directories of one drive type. All three static methods catch failures and fall back to a
 * default result.
 */
namespace TordaVel.Utils
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Management;
    using System.Linq;

    public class DriveUtils
    {
        /// <summary>
        /// Skip marks drives left out of scanning (removable, network, optical, or with no root
        /// directory), Invalid marks an unknown type, and Valid covers everything else.
        /// </summary>
        public enum ValidDriveType
        {
            Valid,
            Invalid,
            Skip
        }

        public static ValidDriveType GetValidDriveType(string path)
        {
            if (string.IsNullOrEmpty(path)) {
                return ValidDriveType.Skip;
            }
            try {
                // DriveInfo accepts a letter or a root such as "C" or "C:\". An unusable path
                // throws, is logged, and ends as Skip. A fixed disk gives Valid, and a DVD drive
                // gives Skip.
                DriveInfo currentDrive = new DriveInfo(path);
                switch (currentDrive.DriveType) {
                    case DriveType.NoRootDirectory:
                    case DriveType.Removable:
                    case DriveType.Network:
                    case DriveType.CDRom:return ValidDriveType.Skip;
                    case DriveType.Unknown:return ValidDriveType.Invalid;
                    default:return ValidDriveType.Valid;
                }
            } catch (Exception ex) { Logger.Report_Error(ex, "DriveUtils\nGetValidDriveType"); }
            return ValidDriveType.Skip;
        }

        public static bool IsExternalDrive(string driveLetter)
        {
            if (string.IsNullOrEmpty(driveLetter)) {
                return false;
            }
            try
            {
                // WMI reports logical disk IDs in the form "E:", so "E:\" or "E:/" is trimmed to
                // match.
                driveLetter = driveLetter.TrimEnd('\\', '/');
                // For each physical disk, association queries find its partitions and then each
                // partition's logical disks. A letter matches case-insensitively, and the drive
                // counts as external when the disk's MediaType contains "external" or its
                // InterfaceType contains "usb". A match on an internal disk keeps the loop going,
                // and any WMI error ends in false.
                foreach (ManagementObject drive in new ManagementObjectSearcher(@"select DeviceID, MediaType, InterfaceType from Win32_DiskDrive").Get())
                {
                    if (drive == null)
                        continue;

                    ManagementObjectCollection partitions = new ManagementObjectSearcher($@"associators of {{Win32_DiskDrive.DeviceID='{drive["DeviceID"] }'}} where AssocClass=Win32_DiskDriveToDiskPartition").Get();
                    foreach (ManagementObject partition in partitions)
                    {
                        if (partition == null)
                            continue;

                        ManagementObjectCollection logicalparts = new ManagementObjectSearcher($@"associators of {{Win32_DiskPartition.DeviceID='{partition["DeviceID"] }'}} where AssocClass=Win32_LogicalDiskToPartition").Get();
                        foreach (ManagementObject logicalpart in logicalparts)
                        {
                            if (logicalpart == null)
                                continue;

                            ManagementObjectCollection logicalDisks = new ManagementObjectSearcher($"select DeviceID from Win32_LogicalDisk where Name = '{logicalpart["Name"] }'").Get();
                            foreach (ManagementObject logicalDisk in logicalDisks)
                            {
                                if (logicalDisk != null && (driveLetter.ToLower().Equals(logicalDisk["DeviceID"].ToString().ToLower())))
                                {
                                    if (Convert.ToString(drive["MediaType"]).ToLower().Contains("external") || Convert.ToString(drive["InterfaceType"]).ToLower().Contains("usb"))
                                        return true;
                                }
                            }
                        }
                    }
                }
            } catch { }
            return false;
        }

        public static List<string> GetDrivesRoots(DriveType type)
        {
            List<string> roots = new List<string>();
            try {
                // If an exception occurs, the roots collected before it are still returned. Names
                // come from RootDirectory, so a fixed C drive appears as "C:\".
                DriveInfo[] allDrives = DriveInfo.GetDrives();
                foreach (DriveInfo d in allDrives) {
                    if (d.DriveType == type) {
                        roots.Add(d.RootDirectory.Name);
                    }
                }
            } catch (Exception ex) { Logger.Report_Error(ex, "DriveUtils\nGetDrivesRoots"); }
            return roots;
        }
    }
}
