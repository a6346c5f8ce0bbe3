namespace PrisaRix.Core.WCF {
    /// <summary>
    /// The state the service reports to the tray app. The service and the tray name the same states differently;
    /// each alias has its state's value (DataContractSerializer sends the name, any alias reads back as the value).
    /// </summary>
    public enum AppState {
        Initializing = 0,
        Checking = 1,
        PollingForUpdates = Checking,
        ReadyToDownload = 2,
        IdleDriversFound = ReadyToDownload,
        Downloading = 3,
        DownloadTaskInitializing = Downloading,
        ReadyToInstall = 4,
        DownloadTaskComplete = ReadyToInstall,
        Installing = 5,
        InstallationTaskInitializing = Installing,
        INSTALLING = Installing,
        UpdatesComplete = 6,
        InstallationTaskComplete = UpdatesComplete,
        IdleNoPollResults = UpdatesComplete,
        UpdateCheckCancelling = 7,
        UpdateCheckCancelled = 8,
        ScanCanceled = UpdateCheckCancelled,
        InstallingBios = 9,
        PendingReboot = InstallingBios
    }

    public enum UpdateStatus {
        Pending,
        Downloaded,
        PendingInstallation,
        Failed,
        ReadyToView,
        PendingReboot,
        PENDING_REBOOT = PendingReboot
    }

    public enum Criticality {
        Urgent,
        Recommended
    }

    /// <summary>
    /// Which updates the scan offers; saved as its int value under ConfigKey.Criticality (the catalog readers
    /// skip everything but urgent updates when it is 1; 2 is their default).
    /// </summary>
    public enum CriticalityFilter {
        UrgentOnly = 1,
        All = 2
    }
}
