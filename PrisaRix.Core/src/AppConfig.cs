/*
 * Fetches the client settings XML from the update server into an AppConfig and uses it to decide
 * on and run a self-upgrade. GetAppConfig comes first; its result feeds UpgradeIsRequired, which
 * compares ClientVersion with the running assembly's version, and then UpgradeClient, which
 * downloads and starts the installer at InstallerUrl. Failures are logged and returned as null or
 * false, never thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml;
using log4net;

namespace PrisaRix.Core {
    /// <summary>
    /// The client settings the update server hands out (appconfig/AppConfig.xml).
    /// </summary>
    public class AppConfig {
        public int PollingIntervalMin { get; set; }
        public bool LogEventsToDaws { get; set; }
        public string ClientVersion { get; set; }
        public string InstallerUrl { get; set; }
    }

    public static class AppConfigUtil {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        /// <summary>
        /// Reads the app config from the update server (the test server's while Debug_UseTestServerAppConfig is 1);
        /// null when it cannot be read.
        /// </summary>
        public static AppConfig GetAppConfig() {
            // Only a stored value of exactly 1 selects the test path; a missing setting reads as
            // the default 0.
            string uri = RegistryHelper.GetSetting(Constants.ConfigKey.Debug_UseTestServerAppConfig, 0) == 1
                ? Constants.File.UpdateServerUri + "test/appconfig/AppConfig.xml"
                : Constants.File.AppConfigUri;
            try {
                Log.InfoFormat("Reading app config: {0}", uri);
                string path = FileUtils.DownloadToTempFile(uri);
                var doc = new XmlDocument();
                doc.Load(path);
                // The temporary copy is removed once loaded; the parsed XML stays in doc.
                File.Delete(path);
                // A missing element makes SelectSingleNode return null and InnerText throw, which
                // lands in the catch, so a partial file yields null. XmlConvert accepts "true",
                // "false", "1" or "0" for the flag.
                var appConfig = new AppConfig {
                    PollingIntervalMin = XmlConvert.ToInt32(doc.SelectSingleNode("/AppConfig/PollingIntervalMin").InnerText),
                    LogEventsToDaws = XmlConvert.ToBoolean(doc.SelectSingleNode("/AppConfig/LogEventsToDaws").InnerText),
                    ClientVersion = doc.SelectSingleNode("/AppConfig/ClientVersion").InnerText,
                    InstallerUrl = doc.SelectSingleNode("/AppConfig/InstallerUrl").InnerText
                };
                // Stamped only after every field has parsed.
                RegistryHelper.SaveSetting(Constants.ConfigKey.LastAppConfigRetrievalDate, DateTime.Now);
                return appConfig;
            }
            catch (Exception ex) {
                Log.WarnFormat("Unable to read app config {0}: {1}", uri, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The app config names a newer client than the one running.
        /// </summary>
        public static bool UpgradeIsRequired(AppConfig appConfig) {
            Version running = Assembly.GetExecutingAssembly().GetName().Version;
            Version offered;
            bool required = Version.TryParse(appConfig.ClientVersion, out offered) && offered > running;
            Log.InfoFormat("Client version {0}, app config version {1}: upgrade required: {2}", running, appConfig.ClientVersion, required);
            return required;
        }

        /// <summary>
        /// Downloads the installer the app config names and starts it; false when either fails (or when
        /// Debug_ForceSelfUpdateInstallerFailure is 1).
        /// </summary>
        public static bool UpgradeClient(AppConfig appConfig) {
            try {
                if (RegistryHelper.GetSetting(Constants.ConfigKey.Debug_ForceSelfUpdateInstallerFailure, 0) == 1)
                    throw new InvalidOperationException("Debug_ForceSelfUpdateInstallerFailure is set.");
                // InstallerUrl is resolved against the server base, so a relative value lands
                // under it and an absolute one replaces it.
                string downloaded = FileUtils.DownloadToTempFile(new Uri(new Uri(Constants.File.UpdateServerUri), appConfig.InstallerUrl));
                string installer = Path.ChangeExtension(downloaded, ".exe");
                // Renamed so the file runs as an executable; the move throws if that name already
                // exists, and that returns false.
                File.Move(downloaded, installer);
                Log.InfoFormat("Starting client installer {0}", installer);
                // True means only that the installer process started, not that it installed.
                Process.Start(new ProcessStartInfo(installer, "/s") { UseShellExecute = false });
                return true;
            }
            catch (Exception ex) {
                Log.ErrorFormat("Client upgrade failed: {0}", ex.Message);
                return false;
            }
        }
    }
}
