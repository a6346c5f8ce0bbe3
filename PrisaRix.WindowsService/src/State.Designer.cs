namespace PrisaRix.WindowsService {

    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "12.0.0.0")]
    internal sealed class State : global::System.Configuration.ApplicationSettingsBase {
        
        private static State defaultInstance = ((State)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new State())));
        
        public static State Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(global::PrisaRix.Core.UserlessSettingsProvider))]
        public global::PrisaRix.WindowsService.DownloadManagerImpl.DownloadListWrapper Downloads {
            get {
                return ((global::PrisaRix.WindowsService.DownloadManagerImpl.DownloadListWrapper)(this["Downloads"]));
            }
            set {
                this["Downloads"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(global::PrisaRix.Core.UserlessSettingsProvider))]
        public global::System.DateTime LastPollingTime {
            get {
                return ((global::System.DateTime)(this["LastPollingTime"]));
            }
            set {
                this["LastPollingTime"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(global::PrisaRix.Core.UserlessSettingsProvider))]
        public global::PrisaRix.Core.WCF.AppStateData LastAppState {
            get {
                return ((global::PrisaRix.Core.WCF.AppStateData)(this["LastAppState"]));
            }
            set {
                this["LastAppState"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(global::PrisaRix.Core.UserlessSettingsProvider))]
        public global::PrisaRix.Core.Drivers.Models.PnpDeviceList DriverUpdatesFound {
            get {
                return ((global::PrisaRix.Core.Drivers.Models.PnpDeviceList)(this["DriverUpdatesFound"]));
            }
            set {
                this["DriverUpdatesFound"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(global::PrisaRix.Core.UserlessSettingsProvider))]
        public int DownloadsCompleted {
            get {
                return ((int)(this["DownloadsCompleted"]));
            }
            set {
                this["DownloadsCompleted"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        [global::System.Configuration.SettingsProviderAttribute(typeof(global::PrisaRix.Core.UserlessSettingsProvider))]
        public int InstallationsCompleted {
            get {
                return ((int)(this["InstallationsCompleted"]));
            }
            set {
                this["InstallationsCompleted"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(global::PrisaRix.Core.UserlessSettingsProviderPersistent))]
        public global::System.Collections.Specialized.StringCollection SuccessfulDUPInstalls {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["SuccessfulDUPInstalls"]));
            }
            set {
                this["SuccessfulDUPInstalls"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(global::PrisaRix.Core.UserlessSettingsProviderPersistent))]
        public global::System.Collections.Specialized.StringCollection YellowBangs {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["YellowBangs"]));
            }
            set {
                this["YellowBangs"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10080")]
        [global::System.Configuration.SettingsProviderAttribute(typeof(global::PrisaRix.Core.UserlessSettingsProviderPersistent))]
        public int PollingIntervalMin {
            get {
                return ((int)(this["PollingIntervalMin"]));
            }
            set {
                this["PollingIntervalMin"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        [global::System.Configuration.SettingsProviderAttribute(typeof(global::PrisaRix.Core.UserlessSettingsProviderPersistent))]
        public int NumUpgradesCompleted {
            get {
                return ((int)(this["NumUpgradesCompleted"]));
            }
            set {
                this["NumUpgradesCompleted"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(global::PrisaRix.Core.UserlessSettingsProviderPersistent))]
        public global::System.DateTime LastUpgradeTime {
            get {
                if ((this["LastUpgradeTime"] == null)) {
                    return System.DateTime.MinValue;
                }
                else {
                    return ((global::System.DateTime)(this["LastUpgradeTime"]));
                }
            }
            set {
                this["LastUpgradeTime"] = value;
            }
        }
    }
}
