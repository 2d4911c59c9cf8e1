/*
 * Derives a fixed-length machine identifier by hashing processor, baseboard and disk values read
 * through WMI.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace Support
{
    internal static class MachineFingerprint
    {
        /// <summary>
        /// Joins the three values with "|", hashes the UTF-8 bytes with SHA-256 and keeps the first
        /// 20 hex characters, which is 10 of the 32 hash bytes. A missing processor value falls
        /// back to the machine name and missing serials to "unknown".
        /// </summary>
        public static string ComputeMachineId()
        {
            var cpu = Query("Win32_Processor", "ProcessorId", "PROCESSORID") ?? Environment.MachineName;
            var board = Query("Win32_BaseBoard", "SerialNumber", "BASEBOARDSERIALNUMBER") ?? "unknown";
            var disk = Query("Win32_DiskDrive", "SerialNumber") ?? "unknown";
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(cpu + "|" + board + "|" + disk)))
                    .Replace("-", String.Empty).Substring(0, 20).ToUpperInvariant();
        }

        /// <summary>
        /// Returns the first non-empty trimmed value of the property, or null when no row has one
        /// or the query throws.
        /// </summary>
        private static string Query(string table, string property, string filter = null)
        {
            try
            {
                var query = "SELECT " + property + " FROM " + table + (String.IsNullOrEmpty(filter) ? String.Empty : " WHERE " + filter);
                using (var searcher = new ManagementObjectSearcher(query))
                    foreach (ManagementObject item in searcher.Get())
                    {
                        var value = item[property]?.ToString()?.Trim();
                        if (!String.IsNullOrEmpty(value)) return value;
                    }
            }
            catch
            {
            }
            return null;
        }
    }
}
