/*
 * Collects the fixed names the service and tray app share: the named-pipe endpoint parts, the
 * registry value names with their defaults, and the local folders and server addresses. The server
 * addresses are properties recomputed on each access from the UpdateServerUri app setting. Each
 * test variant adds a "test/" segment before the same path.
 */
using System;
using System.Configuration;
using System.IO;

namespace PrisaRix.Core {
    /// <summary>
    /// The product's constants: registry value names, their defaults, files and server addresses.
    /// </summary>
    public class Constants {
        public const string AppDisplayName = "PrisaRix";
        public const string WcfAuthKey = "7D0C4A55-PrisaRix-TrayApp";
        public const string WinSvcPipeBaseUri = "net.pipe://localhost/";
        public const string WinSvcPipeName = "PrisaRix";
        public const string WinSvcEndpointName = "UiSession";
        public const string RegistryKeyPath = @"SOFTWARE\Torritix\PrisaRix";

        #region Registry value names

        /// <summary>
        /// Value names passed to RegistryHelper.GetSetting and SaveSetting; the Debug_ switches are
        /// checked against 1, as AppConfigUtil does.
        /// </summary>
        public class ConfigKey {
            public const string Debug_EnableDebugLogging = "Debug_EnableDebugLogging";
            public const string Debug_UseTestServerCatalogs = "Debug_UseTestServerCatalogs";
            public const string Debug_UseTestServerAppConfig = "Debug_UseTestServerAppConfig";
            public const string Debug_UseTestServerDaws = "Debug_UseTestServerDaws";
            public const string Debug_ForceSelfUpdateInstallerFailure = "Debug_ForceSelfUpdateInstallerFailure";
            public const string LastAppConfigRetrievalDate = "LastAppConfigRetrievalDate";
            public const string LoggedOneTimePing = "LoggedOneTimePing";
            public const string OobeDate = "OobeDate";
            public const string RunCount = "RunCount";
            public const string LastPingDate = "LastPingDate";
            public const string AutoCheckEnabled = "AutoCheckEnabled";
            public const string AppInstallType = "AppInstallType";
            public const string SuppressUI = "SuppressUI";
            public const string OriginallyFactoryInstalled = "OriginallyFactoryInstalled";
            public const string PollingIntervalMinutes = "PollingIntervalMinutes";
            public const string LogEventsToDaws = "LogEventsToDaws";
            public const string BiosInstallAttempted = "BiosInstallAttempted";
            public const string LastBiosRevInstalled = "LastBiosRevInstalled";
            public const string BiosInstallAttempts = "BiosInstallAttempts";
            public const string Criticality = "Criticality";
            /// <summary>
            /// Unlike its neighbours, this is a key path rather than a value name.
            /// </summary>
            public const string uninstall32RegKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            public const string IntroBalloonShown = "IntroBalloonShown";
        }

        public class ConfigDefault {
            public const int RunCount = 0;
            /// <summary>
            /// 10080 minutes is seven days.
            /// </summary>
            public const int PollingIntervalMinutes = 10080;
        }

        #endregion

        #region Files and server addresses

        public class File {
            public const string AppDataSubDirectory = @"Torritix\PrisaRix\";
            public const string ManualInstallBatchFileName = "ManualInstall.bat";

            /// <summary>
            /// Under the machine-wide common application data folder, so one location serves every
            /// user and the service; AppDataSubDirectory spells the same two folders as a relative
            /// string.
            /// </summary>
            public static readonly string AppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritix", "PrisaRix");
            /// <summary>
            /// Logging writes its files here.
            /// </summary>
            public static readonly string LogPath = Path.Combine(AppDataPath, "Logs");

            /// <summary>
            /// Where the update server is (appSettings "UpdateServerUri", relative to the program's folder unless
            /// absolute); every server address below is built from it.
            /// </summary>
            public static string UpdateServerUri {
                get {
                    // Trimming any trailing separator and adding one "/" makes the base end in
                    // exactly one slash. Without it, resolving a relative setting would replace
                    // the program's last folder instead of appending to it.
                    var baseUri = new Uri(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\') + "/");
                    // An absolute setting is used as is, and a missing one falls back to a local
                    // default. The paths below are appended by plain concatenation, so the setting
                    // must end with "/" for them to form separate segments.
                    return new Uri(baseUri, ConfigurationManager.AppSettings["UpdateServerUri"] ?? "http://localhost:8642/").AbsoluteUri;
                }
            }

            public static string CatalogUri { get { return UpdateServerUri + "catalog/CatalogPC.xml"; } }
            public static string CatalogTestUri { get { return UpdateServerUri + "test/catalog/CatalogPC.xml"; } }
            /// <summary>
            /// The {0} placeholders are filled in by the caller through string formatting.
            /// </summary>
            public static string DevicesUri { get { return UpdateServerUri + "catalog/devices/{0}.gz"; } }
            public static string DevicesTestUri { get { return UpdateServerUri + "test/catalog/devices/{0}.gz"; } }
            public static string DriversUri { get { return UpdateServerUri + "catalog/drivers/{0}.gz"; } }
            public static string DriversTestUri { get { return UpdateServerUri + "test/catalog/drivers/{0}.gz"; } }
            public static string AppsUri { get { return UpdateServerUri + "catalog/Apps.xml"; } }
            public static string AppsTestUri { get { return UpdateServerUri + "test/catalog/Apps.xml"; } }
            public static string DUPsUri { get { return UpdateServerUri + "dups/"; } }
            /// <summary>
            /// Same value as DUPsUri.
            /// </summary>
            public static string DUPsDlUri { get { return UpdateServerUri + "dups/"; } }
            public static string AppConfigUri { get { return UpdateServerUri + "appconfig/AppConfig.xml"; } }
        }

        #endregion
    }

    public enum AppInstallTypes {
        Primary = 0
    }

    public enum Comp {
        L_THAN,
        E_TO,
        G_THAN
    }
}
