/*
 * Builds a four-part machine fingerprint and the nonces tied to it. Components reads the registry
 * machine GUID and WMI values for the processor, baseboard and system disk, then hashes each one
 * with a versioned prefix and its name. Any value that fails IsUsable is replaced by a sentinel
 * built from the GUID. Query swallows WMI errors and returns whatever it collected, so a failure
 * ends in that sentinel rather than an exception. Nonce binds the sorted components to a random
 * value, and IsSameMachine accepts one changed component.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Management;

namespace TallyDues.License
{
    internal static class Machine
    {
        public static string[] Components()
        {
            // Missing values are constant sentinels, not random, so blank or spoofed
            // empty strings do not manufacture uniqueness.
            var machineGuid = MachineGuid();
            return new[] { Component("guid", machineGuid, machineGuid),
                Component("cpu", Wmi("Win32_Processor", "ProcessorId"), machineGuid),
                Component("board", Wmi("Win32_BaseBoard", "SerialNumber"), machineGuid),
                Component("disk", SystemDiskSerial(), machineGuid) };
        }

        public static string Sha256Hex(string text)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                return string.Concat(bytes.Select(b => b.ToString("x2")));
            }
        }

        public static string Nonce(string[] components, string random)
        {
            var sorted = components.OrderBy(c => c, StringComparer.Ordinal).ToArray();
            // Sorting makes the nonce independent of input order: components a, b, c, d with
            // random r always hash the text "a|b|c|d|r".
            return Sha256Hex(string.Join("|", sorted) + "|" + random);
        }

        public static bool IsSameMachine(string[] stored, string[] current)
        {
            // Intersect counts distinct shared hashes. With stored g, c, b, d and current g, c, b,
            // d2, three match and the result is true; if the disk and board both change, only two
            // match and it is false.
            return stored.Intersect(current).Count() >= 3;
        }

        private static string Component(string name, string value, string guid)
        {
            // Usable values are trimmed before hashing. A missing one becomes "missing:" plus the
            // GUID, so it stays stable on this machine, and the name keeps the sentinels of
            // different parts distinct.
            var stable = IsUsable(value) ? value.Trim() : "missing:" + guid;
            return Sha256Hex("TallyDues-machine-v1|" + name + "|" + stable);
        }

        private static bool IsUsable(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            var probe = value.Trim().ToLowerInvariant();
            var placeholders = new[] { "default string", "none", "not applicable", "system serial number", "unknown", "0", "123456789" };
            // Placeholders are matched after trimming and lowercasing. A value made only of zeros,
            // dashes and spaces, such as "0000-0000", trims to nothing and is rejected as well.
            return !placeholders.Contains(probe)
                && !probe.StartsWith("to be filled")
                && probe.Trim('0', '-', ' ').Length > 0;
        }

        private static string MachineGuid()
        {
            using (var hive = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
            using (var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                var value = key == null ? null : key.GetValue("MachineGuid");
                // Without the key or value, every component's sentinel falls back to this same
                // constant text.
                return value == null ? "no-machine-guid" : value.ToString();
            }
        }

        private static string Wmi(string table, string property)
        {
            // Takes the first usable value across all returned instances; if there is none, it
            // returns an empty string, which Component turns into the sentinel.
            return Query("SELECT " + property + " FROM " + table, property).FirstOrDefault(IsUsable) ?? "";
        }

        private static string SystemDiskSerial()
        {
            // Map the OS drive rather than its partition: a second serial-less volume on
            // another drive cannot replace the missing-value sentinel.
            try
            {
                var system = Query("SELECT SystemDrive FROM Win32_OperatingSystem", "SystemDrive").FirstOrDefault();
                // Walks from the OS drive letter to its partitions and then to their physical
                // drives, returning the first usable serial; any failure gives an empty string.
                foreach (var partition in Query("ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + system + "'} WHERE AssocClass=Win32_LogicalDiskToPartition", "DeviceID"))
                    foreach (var serial in Query("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + partition + "'} WHERE AssocClass=Win32_DiskDriveToDiskPartition", "SerialNumber"))
                        if (IsUsable(serial)) return serial;
            }
            catch (Exception) { }
            return "";
        }

        private static List<string> Query(string query, string property)
        {
            var values = new List<string>();
            try
            {
                using (var searcher = new ManagementObjectSearcher(query))
                using (var collection = searcher.Get())
                    foreach (ManagementBaseObject item in collection)
                    {
                        var value = item[property];
                        if (value != null) values.Add(value.ToString());
                    }
            }
            catch (Exception) { }
            return values;
        }
    }
}
