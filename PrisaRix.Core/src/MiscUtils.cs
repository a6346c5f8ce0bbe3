using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using DawsClient;
using DawsClient.WCF;
using log4net;
using Microsoft.Win32;

namespace PrisaRix.Core {
    public static class MiscUtils {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        #region Telemetry

        /// <summary>
        /// Sends a telemetry event to DAWS and waits for the result. Nothing is sent while the app config's
        /// LogEventsToDaws (saved as ConfigKey.LogEventsToDaws) is 0.
        /// </summary>
        public static bool LogEventToDawsAndWait(Event evt, bool fromWindowsService) {
            var log = fromWindowsService ? Log : Logging.GetClientLogger();
            if (RegistryHelper.GetSetting(Constants.ConfigKey.LogEventsToDaws, 1) == 0) {
                log.DebugFormat("Logging events to DAWS is off; not sending {0}.", evt.EventType);
                return false;
            }
            try {
                DawsRecorder.Record(evt);
                log.DebugFormat("Sent {0} event to DAWS.", evt.EventType);
                return true;
            }
            catch (Exception ex) {
                log.WarnFormat("Unable to send {0} event to DAWS: {1}", evt.EventType, ex.Message);
                return false;
            }
        }

        public static void LogEventToDaws(Event evt, bool fromWindowsService = false) {
            ThreadPool.QueueUserWorkItem(state => LogEventToDawsAndWait(evt, fromWindowsService));
        }

        #endregion

        #region System

        public static bool SystemIsTorritix {
            get { return WMIUtils.QueryFirst(WMIUtils.CimV2Namespace, "SELECT Manufacturer FROM Win32_ComputerSystem", "Manufacturer").IndexOf("Torritix", StringComparison.OrdinalIgnoreCase) >= 0; }
        }

        /// <summary>
        /// The catalogs' OS code of this system: W7/W8/WB for Windows 7/8/8.1, then 32 or 64.
        /// </summary>
        public static string GetTorritixOsVersion() {
            var version = new Version(WMIUtils.QueryFirst(WMIUtils.CimV2Namespace, "SELECT Version FROM Win32_OperatingSystem", "Version"));
            string family;
            switch (version.Major + "." + version.Minor) {
                case "6.1": family = "W7"; break;
                case "6.2": family = "W8"; break;
                case "6.3": family = "WB"; break;
                default: family = "W" + version.Major; break;
            }
            return family + (WMIUtils.QueryFirst(WMIUtils.CimV2Namespace, "SELECT SystemType FROM Win32_ComputerSystem", "SystemType").StartsWith("x64", StringComparison.OrdinalIgnoreCase) ? "64" : "32");
        }

        /// <summary>
        /// The line of business (product line) of this system: its model.
        /// </summary>
        public static string GetTorritixLob() {
            return WMIUtils.QueryFirst(WMIUtils.CimV2Namespace, "SELECT Model FROM Win32_ComputerSystem", "Model");
        }

        /// <summary>
        /// Windows asks for a restart after updates: Component Based Servicing or Windows Update left a
        /// RebootPending/RebootRequired key, or files wait to be renamed at the next boot.
        /// </summary>
        public static bool RebootIsPending() {
            using (var cbs = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
            using (var wu = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
            using (var sessionManager = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager")) {
                return cbs != null || wu != null || (sessionManager != null && sessionManager.GetValue("PendingFileRenameOperations") != null);
            }
        }

        #endregion

        #region Versions and catalog values

        public static string stripLeadingZeros(string value) {
            return value == null ? null : value.TrimStart('0');
        }

        /// <summary>
        /// Keeps the digits and dots of a revision ("6.2.1A" gives "6.2.1").
        /// </summary>
        public static string removeCharactersInRev(string rev) {
            return rev == null ? string.Empty : new string(rev.Where(c => char.IsDigit(c) || c == '.').ToArray());
        }

        /// <summary>
        /// A driver version is digits separated by dots, at least two parts.
        /// </summary>
        public static bool ValidateDriverVersion(string version) {
            return version != null && Regex.IsMatch(version, @"^\d+\.\d+(\.\d+)*$");
        }

        /// <summary>
        /// Drops the characters XML cannot hold and trims the value.
        /// </summary>
        public static string ValidateXMLValue(string value) {
            return value == null ? null : new string(value.Where(XmlConvert.IsXmlChar).ToArray()).Trim();
        }

        /// <summary>
        /// One key for a download: the package ID in the first 8 bytes, the download ID in the last 8.
        /// </summary>
        public static Guid MakeGuid(long packageId, long downloadId) {
            return new Guid(BitConverter.GetBytes(packageId).Concat(BitConverter.GetBytes(downloadId)).ToArray());
        }

        #endregion
    }
}
