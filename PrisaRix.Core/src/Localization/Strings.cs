/*
 * Exposes the entries of the Strings resource set as static properties, each looking up the key of
 * the same name in Culture. The ResourceManager is built on first use and kept for the process.
 * Every property reads through it on each access, so a change to Culture applies to the next read.
 */
using System.Globalization;
using System.Resources;

namespace PrisaRix.Core.Localization {
    /// <summary>
    /// The localized texts of the service and the tray app (Strings.resx).
    /// </summary>
    public static class Strings {
        /// <summary>
        /// Shared by all properties; set once by the ResourceManager getter.
        /// </summary>
        private static ResourceManager _resourceManager;

        public static ResourceManager ResourceManager {
            get {
                // The base name must equal the embedded resource's namespace-qualified name;
                // otherwise every lookup throws MissingManifestResourceException.
                if (_resourceManager == null)
                    _resourceManager = new ResourceManager("PrisaRix.Core.Localization.Strings", typeof(Strings).Assembly);
                return _resourceManager;
            }
        }

        /// <summary>
        /// Null, the initial value, makes lookups use the thread's current UI culture. Since it is
        /// static, setting it changes the language for every caller in the process.
        /// </summary>
        public static CultureInfo Culture { get; set; }

        /// <summary>
        /// Each lookup falls back from the requested culture through its parents to the neutral
        /// resources, and returns null when no level has the key.
        /// </summary>
        public static string ButtonTextClose {
            get { return ResourceManager.GetString("ButtonTextClose", Culture); }
        }

        public static string ButtonTextDownloadNow {
            get { return ResourceManager.GetString("ButtonTextDownloadNow", Culture); }
        }

        /// <summary>
        /// Any format placeholders in these texts are defined in the resource file, not here, so
        /// callers that format them must match its arguments.
        /// </summary>
        public static string EventLogEntryDownloadComplete {
            get { return ResourceManager.GetString("EventLogEntryDownloadComplete", Culture); }
        }

        public static string EventLogEntryDriverUpdatesFound {
            get { return ResourceManager.GetString("EventLogEntryDriverUpdatesFound", Culture); }
        }

        public static string EventLogEntryInstallationFailed {
            get { return ResourceManager.GetString("EventLogEntryInstallationFailed", Culture); }
        }

        public static string EventLogEntryInstallationInterrupted {
            get { return ResourceManager.GetString("EventLogEntryInstallationInterrupted", Culture); }
        }

        public static string EventLogEntryInstallationSuccessful {
            get { return ResourceManager.GetString("EventLogEntryInstallationSuccessful", Culture); }
        }

        public static string EventLogEntryInstalling {
            get { return ResourceManager.GetString("EventLogEntryInstalling", Culture); }
        }

        public static string EventLogEntryScanningForUpdates {
            get { return ResourceManager.GetString("EventLogEntryScanningForUpdates", Culture); }
        }

        public static string EventLogEntryWindowsServiceStarted {
            get { return ResourceManager.GetString("EventLogEntryWindowsServiceStarted", Culture); }
        }

        public static string EventLogEntryWindowsServiceStopped {
            get { return ResourceManager.GetString("EventLogEntryWindowsServiceStopped", Culture); }
        }

        /// <summary>
        /// MessageInstallingBios and ToolTipInstallingBios are distinct keys, so the two texts can
        /// differ per culture.
        /// </summary>
        public static string MessageInstallingBios {
            get { return ResourceManager.GetString("MessageInstallingBios", Culture); }
        }

        public static string MessageIntro {
            get { return ResourceManager.GetString("MessageIntro", Culture); }
        }

        public static string MessageNoConnection {
            get { return ResourceManager.GetString("MessageNoConnection", Culture); }
        }

        /// <summary>
        /// Single and Multiple variants are separate keys; choosing between them by count is left
        /// to the caller.
        /// </summary>
        public static string MessageReadyToDownloadMultiple {
            get { return ResourceManager.GetString("MessageReadyToDownloadMultiple", Culture); }
        }

        public static string MessageReadyToDownloadSingle {
            get { return ResourceManager.GetString("MessageReadyToDownloadSingle", Culture); }
        }

        public static string MessageReadyToInstallMultiple {
            get { return ResourceManager.GetString("MessageReadyToInstallMultiple", Culture); }
        }

        public static string MessageReadyToInstallSingle {
            get { return ResourceManager.GetString("MessageReadyToInstallSingle", Culture); }
        }

        public static string StringDetails {
            get { return ResourceManager.GetString("StringDetails", Culture); }
        }

        public static string StringNextScan {
            get { return ResourceManager.GetString("StringNextScan", Culture); }
        }

        public static string SysTrayMenuAbout {
            get { return ResourceManager.GetString("SysTrayMenuAbout", Culture); }
        }

        public static string TextAbout {
            get { return ResourceManager.GetString("TextAbout", Culture); }
        }

        public static string ToasterMessageRebootRequired {
            get { return ResourceManager.GetString("ToasterMessageRebootRequired", Culture); }
        }

        public static string ToasterMessageUpdateBios {
            get { return ResourceManager.GetString("ToasterMessageUpdateBios", Culture); }
        }

        /// <summary>
        /// The ToolTipAppStatus texts match status names only by their key names; nothing here ties
        /// them to a status value.
        /// </summary>
        public static string ToolTipAppStatusCanceled {
            get { return ResourceManager.GetString("ToolTipAppStatusCanceled", Culture); }
        }

        public static string ToolTipAppStatusChecking {
            get { return ResourceManager.GetString("ToolTipAppStatusChecking", Culture); }
        }

        public static string ToolTipAppStatusDownloading {
            get { return ResourceManager.GetString("ToolTipAppStatusDownloading", Culture); }
        }

        public static string ToolTipAppStatusInitializing {
            get { return ResourceManager.GetString("ToolTipAppStatusInitializing", Culture); }
        }

        public static string ToolTipAppStatusInstalling {
            get { return ResourceManager.GetString("ToolTipAppStatusInstalling", Culture); }
        }

        public static string ToolTipAppStatusUpToDate {
            get { return ResourceManager.GetString("ToolTipAppStatusUpToDate", Culture); }
        }

        /// <summary>
        /// The key string must match the resource name exactly, including case, since
        /// ResourceManager lookups are case-sensitive by default.
        /// </summary>
        public static string ToolTipInstallingBios {
            get { return ResourceManager.GetString("ToolTipInstallingBios", Culture); }
        }
    }
}
