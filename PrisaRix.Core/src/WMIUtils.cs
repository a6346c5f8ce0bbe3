using System;
using System.Management;
using log4net;

namespace PrisaRix.Core {
    /// <summary>
    /// Facts about this machine read through WMI: platform (system) ID, BIOS revision, BIOS password, display.
    /// A failed query is logged and gives the "unknown" answer of each method.
    /// </summary>
    public static class WMIUtils {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        internal const string CimV2Namespace = @"root\CIMV2";
        private const int MonitorRunning = 3;
        /// <summary>The BIOS vendor's WMI provider (BIOS passwords).</summary>
        private const string BiosVendorNamespace = @"root\Torritix\BIOS";

        /// <summary>
        /// The platform (system) ID the BIOS reports as the SMBIOS system SKU, e.g. "06A3"; empty when unknown.
        /// </summary>
        public static string GetPlatformId() {
            return QueryFirst(CimV2Namespace, "SELECT SystemSKUNumber FROM Win32_ComputerSystem", "SystemSKUNumber");
        }

        /// <summary>
        /// The BIOS revision, e.g. "A03"; empty when unknown.
        /// </summary>
        public static string GetBiosInformation() {
            return QueryFirst(CimV2Namespace, "SELECT SMBIOSBIOSVersion FROM Win32_BIOS", "SMBIOSBIOSVersion");
        }

        /// <summary>
        /// Whether an administrator or system password is set in the BIOS (a BIOS update would stop at its prompt).
        /// </summary>
        public static bool IsBiosPasswordSet() {
            try {
                using (var searcher = new ManagementObjectSearcher(BiosVendorNamespace, "SELECT NameId, IsPasswordSet FROM PasswordObject")) {
                    foreach (ManagementBaseObject password in searcher.Get()) {
                        if (password["IsPasswordSet"] != null && Convert.ToBoolean(password["IsPasswordSet"])) {
                            Log.InfoFormat("BIOS password set: {0}", password["NameId"]);
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex) {
                Log.WarnFormat("Unable to read the BIOS password state: {0}", ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Whether a monitor is attached and running (Win32_DesktopMonitor Availability 3 = running / full power).
        /// </summary>
        public static bool IsDisplayAttached() {
            try {
                using (var searcher = new ManagementObjectSearcher(CimV2Namespace, "SELECT Availability FROM Win32_DesktopMonitor")) {
                    foreach (ManagementBaseObject monitor in searcher.Get()) {
                        if (monitor["Availability"] != null && Convert.ToInt32(monitor["Availability"]) == MonitorRunning)
                            return true;
                    }
                }
            }
            catch (Exception ex) {
                Log.WarnFormat("Unable to read the attached displays: {0}", ex.Message);
            }
            return false;
        }

        /// <summary>
        /// The first non-empty value of the property in the query's rows, trimmed; empty when there is none.
        /// </summary>
        internal static string QueryFirst(string wmiNamespace, string query, string property) {
            try {
                using (var searcher = new ManagementObjectSearcher(wmiNamespace, query)) {
                    foreach (ManagementBaseObject row in searcher.Get()) {
                        string value = row[property] == null ? string.Empty : row[property].ToString().Trim();
                        if (value.Length > 0)
                            return value;
                    }
                }
            }
            catch (Exception ex) {
                Log.WarnFormat("WMI query \"{0}\" failed: {1}", query, ex.Message);
            }
            return string.Empty;
        }
    }
}
