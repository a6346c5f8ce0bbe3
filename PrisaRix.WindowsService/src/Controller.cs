/*
 * Runs the service-side controller that finds driver updates, hands them to the download and
 * installation managers, and reports progress to the tray app over a WCF named pipe. Initialize
 * wires up the manager and WCF session events, opens the pipe host, launches the tray app and
 * waits for it, loads app config (possibly self-upgrading and stopping the service), and then
 * starts the worker thread. The worker thread drains a queue of actions, and when the queue is
 * empty it waits for a poll signal, a stop signal or a timeout. A poll leads to a scan, whose
 * results are kept in State.Default as DriverUpdatesFoundState and AppStateData.Updates. The tray
 * app then calls OnDownload, OnInstall or OnBiosInstall, and completion events move each Update's
 * status and the AppState forward, persisting through State.Default.Save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using PrisaRix.Core;
using PrisaRix.Core.Drivers;
using PrisaRix.Core.Drivers.Models;
using PrisaRix.Core.WCF;
using PrisaRix.WindowsService.DownloadManagerImpl;
using log4net;
using System.ServiceProcess;
using PrisaRix.Core.Localization;
using ConfigKey = PrisaRix.Core.Constants.ConfigKey;
using ConfigDefault = PrisaRix.Core.Constants.ConfigDefault;

namespace PrisaRix.WindowsService {
    public partial class Controller : IDisposable {
        /// <summary>
        /// When true, the wait action blocks with no timeout, so the worker only wakes for a poll,
        /// stop or interrupt signal. It is set from the SuppressUI registry value in Initialize and
        /// forced on by ClientInitialize when the client key does not match.
        /// </summary>
        private bool _uiSuppresed;
        /// <summary>
        /// Set by ClientInitialize on a WCF call; the first wait loop in Initialize polls it once a
        /// second.
        /// </summary>
        private bool _uiAppConnected;
        /// <summary>
        /// Set by OnRequestState; Initialize polls it in its second wait loop, which only runs once
        /// the tray app has connected.
        /// </summary>
        private bool _uiAppRequestedState;
        /// <summary>
        /// Guards only _uiSuppresed, through the UiSuppressed property.
        /// </summary>
        private readonly object _uiSuppresedSync = new object();
        /// <summary>
        /// Auto-reset: OnPollForUpdates sets it, and one WaitAny in the wait action consumes it
        /// (index 0) and queues a scan. If the worker is busy when it is set, it stays signaled and
        /// the next wait returns at once.
        /// </summary>
        private readonly AutoResetEvent _forcePollForUpdatesEvt = new AutoResetEvent(false);
        /// <summary>
        /// Manual-reset, so once Dispose sets it the worker loop, TimerSingleCycle and a pending
        /// WaitAny (index 1) all see it. WorkingThread resets it on exit so that a thread started
        /// by a later Initialize does not stop straight away.
        /// </summary>
        private readonly EventWaitHandle _stopThreadEvt = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// Index 2 in the wait action's WaitAny; when set, it ends the current wait without queuing
        /// anything, so the worker just runs another cycle.
        /// </summary>
        private readonly EventWaitHandle _interrupWaitEvt = new EventWaitHandle(false, EventResetMode.AutoReset);
        /// <summary>
        /// FIFO work queue used only from the worker thread: TimerSingleCycle removes and runs
        /// actions, and the wait action appends a scan to it. For that reason it has no lock.
        /// </summary>
        private readonly LinkedList<Action> _actions = new LinkedList<Action>();
        /// <summary>
        /// Worker thread created at the end of Initialize; Dispose joins it for up to 10 seconds
        /// and nulls it.
        /// </summary>
        private Thread _thread;
        /// <summary>
        /// Named-pipe WCF host for UiPrisaRixWcfSession; Initialize builds it, ResetWcfConnections
        /// replaces it, and Dispose closes it.
        /// </summary>
        private ServiceHost _host;
        /// <summary>
        /// Singleton managers assigned in Initialize; their events feed the On* handlers below, and
        /// Dispose disposes them.
        /// </summary>
        private IInstallationManager _installationManager;
        private IDownloadManager _downloadManager;

        /// <summary>
        /// Locked accessor for _uiSuppresed, because it is written from WCF calls and Initialize
        /// and read by the wait action on the worker thread.
        /// </summary>
        public bool UiSuppressed {
            get { lock (_uiSuppresedSync) return _uiSuppresed; }
            set { lock (_uiSuppresedSync) _uiSuppresed = value; }
        }

        /// <summary>
        /// Result of the last scan, persisted in State.Default. OnDownload, OnInstall and
        /// OnBiosInstall map each requested Update.UniqueID back to an UpdateInfo by matching
        /// pnpIdString against this list.
        /// </summary>
        public PnpDeviceList DriverUpdatesFoundState {
            get { return State.Default.DriverUpdatesFound; }
            set { State.Default.DriverUpdatesFound = value; }
        }

        /// <summary>
        /// Persisted in State.Default.LastAppState; assigning replaces the stored object, which
        /// OnDownloadCompleted and OnInstallCompleted do with the same reference.
        /// </summary>
        public AppStateData AppStateData {
            get { return State.Default.LastAppState; }
            set { State.Default.LastAppState = value; }
        }

        /// <summary>
        /// Logs which property changed and pushes the whole AppStateData to the tray app, except
        /// when the change is to Updates or the args are null. State is saved on every call,
        /// including those two cases.
        /// </summary>
        private void AppStateData_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e != null)
                Log.DebugFormat("AppStateData.{0} changed!", e.PropertyName);
            else
                Log.Debug("Unknown property in AppStateData changed!");
            if (e != null && e.PropertyName != "Updates")
                UiPrisaRixWcfSession.SetAppStateData(AppStateData);
            State.Default.Save();
        }

        /// <summary>
        /// Persisted polling interval; the setter ignores zero or negative values, so a bad config
        /// value leaves the stored interval as it was and causes no save.
        /// </summary>
        private static int PollingIntervalMin {
            get { return State.Default.PollingIntervalMin; }
            set
            {
                if (value > 0 )
                {
                    Log.InfoFormat("Setting PollingIntervalMin to {0}", value);
                    State.Default.PollingIntervalMin = value;
                    State.Default.Save();
                }

            }
        }

        /// <summary>
        /// Dispose runs first so that a repeated Initialize tears down any earlier worker thread,
        /// host and managers. Returns true after the worker starts, and also when a successful
        /// self-upgrade stops the service; returns false only if something inside the try throws.
        /// The call can block for a long time: 5 minutes in the OOBE case, up to 240 seconds
        /// waiting for the tray app, 10 more seconds, and an unbounded retry loop for app config.
        /// </summary>
        public bool Initialize() {
            Dispose();
            // Ensures AppStateData exists before its Updates are restored and its PropertyChanged
            // event is hooked.
            if (AppStateData == null)
                AppStateData = new AppStateData();

            // Only an exact value of 1 suppresses the UI; a missing key reads as 0 and any other
            // value leaves it enabled.
            int suppressUi = RegistryHelper.GetSetting(ConfigKey.SuppressUI, 0);
            if (suppressUi == 1)
                UiSuppressed = true;
            else
                UiSuppressed = false;

            Log.InfoFormat("AppStateData.LastPollingTime is {0}",AppStateData.LastPollingTime);

            //Carry forwards last drivers found history in case UI app restarted.
            //Otherwise we can show "drivers up-to-date" all the time after reboot.
            if (State.Default.LastAppState != null)
                AppStateData.Updates = State.Default.LastAppState.Updates;

            // Hooked after Updates is restored, so that assignment is not pushed through the
            // handler; the AppState change on the next line and later changes do go through
            // AppStateData_PropertyChanged.
            AppStateData.PropertyChanged += AppStateData_PropertyChanged;
            AppStateData.AppState = AppState.Initializing;

            // Both managers are process-wide singletons; their events are subscribed before their
            // Initialize calls so that anything they raise during initialization reaches this
            // controller.
            _downloadManager = DownloadManager.Instance;
            _installationManager = InstallationManager.Instance;

            _downloadManager.DownloadCompleted += OnDownloadCompleted;
            _downloadManager.Initialize();

            _installationManager.InstallStarted += OnInstallStarted;
            _installationManager.InstallCompleted += OnInstallCompleted;
            _installationManager.InstallInterrupted += OnInstallInterrupted;
            _installationManager.Initialize();

            try {
                // The session events are static and are attached before the host opens, so a tray
                // app that calls in as soon as the pipe is listening already finds its handlers.
                UiPrisaRixWcfSession.OnInitialize += ClientInitialize;
                UiPrisaRixWcfSession.OnSetStringAppSetting += SetAppSetting;
                UiPrisaRixWcfSession.OnSetIntAppSetting += SetAppSetting;
                UiPrisaRixWcfSession.OnPollForUpdates += OnPollForUpdates;
                UiPrisaRixWcfSession.OnCancelDownloads += OnCancelDownloads;
                UiPrisaRixWcfSession.OnRequestState += OnRequestState;
                UiPrisaRixWcfSession.OnRebootMachine += OnRebootMachine;
                UiPrisaRixWcfSession.OnInstall += OnInstall;
                UiPrisaRixWcfSession.OnBiosInstall += OnBiosInstall;
                UiPrisaRixWcfSession.OnDownload += OnDownload;
                UiPrisaRixWcfSession.OnPingService += OnPingService;
                UiPrisaRixWcfSession.OnSetCriticalityFilter += OnSetCriticalityFilter;
                // Pause goes straight to the download manager; resume goes through
                // OnResumeAllOperations so that it is logged.
                UiPrisaRixWcfSession.OnPauseAllOperations += _downloadManager.PauseAll;
                UiPrisaRixWcfSession.OnResumeAllOperations += OnResumeAllOperations;

                // The listening address is the pipe base URI followed by the pipe name; the
                // endpoint name on the AddServiceEndpoint line is added relative to it.
                _host = new ServiceHost(typeof(UiPrisaRixWcfSession), new Uri(string.Format("{0}{1}", Constants.WinSvcPipeBaseUri, Constants.WinSvcPipeName)));
                // The ordered reliable session with infinite inactivity and receive timeouts keeps
                // an idle tray connection open instead of letting WCF drop it.
                var reliableSessionBinding = new ReliableSessionBindingElement {Ordered = true, InactivityTimeout = TimeSpan.MaxValue};
                var binding = new CustomBinding(
                    reliableSessionBinding,
                    new NamedPipeTransportBindingElement()
                ) {ReceiveTimeout = TimeSpan.MaxValue};
                _host.AddServiceEndpoint(typeof(IPrisaRixWcfSession), binding, Constants.WinSvcEndpointName);
                _host.Open();


                // RunCount falls back to ConfigDefault.RunCount; only the
                // OriginallyFactoryInstalled value of exactly 1 counts as a factory install.
                var runCount = RegistryHelper.GetSetting(ConfigKey.RunCount, ConfigDefault.RunCount);
                bool originallyFactoryInstalled = RegistryHelper.GetSetting(ConfigKey.OriginallyFactoryInstalled, 0) == 1;
                Log.InfoFormat("RunCount: {0}", runCount);
                Log.InfoFormat("Originally Factory Installed: {0}", originallyFactoryInstalled);

                // OOBE Case: Delay tray app launch if this is a factory install that was just booted up for the first time.
                // Prevents tray app from launching messing up OOBE work flow.
                if (originallyFactoryInstalled && runCount == 1)
                {
                    Log.Info("OOBE Case: This is the first non-audit-mode launch of the factory-installed windows service.  Forcing 5 minute delay before launching tray app.");
                    // Blocks the whole of Initialize, including the worker start, for the full
                    // five minutes.
                    Thread.Sleep(TimeSpan.FromMinutes(5));
                    Log.Info("OOBE Case: Forced delay complete.");
                }

                // Launch failure skips both wait loops but still falls through to the fixed
                // 10-second pause below.
                bool launched = ImpersonationHelper.LaunchDefaultTrayApp();
                if (!launched)
                    Log.Info("Failed to launched tray app");
                if (launched) {
                    //Wait until tray app notifies us that its initialization is complete.
                    int traySignalWaitCycles = 0;
                    int stateRequestWaitCycles = 0;
                    Log.Info("Waiting for tray app to connect.");
                    // Checks once a second for at most 120 iterations, which is roughly two
                    // minutes, for ClientInitialize to set the flag from a WCF call.
                    while(!_uiAppConnected && traySignalWaitCycles < 120) {
                        traySignalWaitCycles++;
                        Thread.Sleep(1000);
                    }
                    if(!_uiAppConnected) {
                        Log.Warn("Tray app has NOT connected within 120 seconds; continuing with controller initialization.");
                    }
                    else {
                        Log.Info("Tray app has connected;  Waiting for tray app to request state.");
                        // Started only after a connection, so the worst case for both loops
                        // together is about 240 seconds; a tray app that never asks for state only
                        // costs time and does not block startup.
                        while (!_uiAppRequestedState && stateRequestWaitCycles < 120) {
                            stateRequestWaitCycles++;
                            Thread.Sleep(1000);
                        }

                        if (!_uiAppRequestedState) {
                            Log.Warn("Tray app has NOT requested state within 120 seconds; continuing with controller initialization.");
                        }
                        else {
                            Log.Info("Tray app has requested state; continuing with controller initialization.");
                        }
                    }
                }

                Log.Info("Giving tray app additional time to initialize.");
                Thread.Sleep(10000);//Give the tray some additional time to initialize, even if no connection has been detected.

                Log.InfoFormat("_uiAppConnected = {0}, _uiAppRequestedState = {1}", _uiAppConnected, _uiAppRequestedState);

                // Retry delay in minutes doubles after each failed read: 1, 2, 4, 8, 16, 32, and
                // then 32 forever, because the doubling stops once retryTime is no longer below
                // 32.
                int retryTime = 1;
                AppConfig appConfig;
                while ((appConfig = AppConfigUtil.GetAppConfig()) == null)//Will not return until appConfig has been read at least once.
                {
                    Log.WarnFormat("AppConfig not processed; Will retry in {0} minutes.", retryTime);
                    Thread.Sleep(retryTime * 60 * 1000);
                    if(retryTime < 32)//Once retryTime reaches 32, continue retrying on 32 minute interval forever.
                        retryTime *= 2;
                }
                Log.InfoFormat("Saving polling interval of {0} minutes.", appConfig.PollingIntervalMin);
                // Both config values are written to the registry on every successful read; the
                // scan action repeats this.
                RegistryHelper.SaveSetting(ConfigKey.PollingIntervalMinutes, appConfig.PollingIntervalMin);

                Log.InfoFormat("Saving LogEventsToDaws value of '{0}'", appConfig.LogEventsToDaws);
                RegistryHelper.SaveSetting(ConfigKey.LogEventsToDaws, appConfig.LogEventsToDaws ? 1 : 0);

                // The upgrade path counts the attempt through WeShouldSelfUpdate and warns the
                // tray app, with 2-second pauses before and after the notice.
                if (AppConfigUtil.UpgradeIsRequired(appConfig))
                {
                    if (WeShouldSelfUpdate())
                    {
                        Thread.Sleep(2000);
                        Log.InfoFormat("Informing tray app that upgrade is about to start.");
                        UiPrisaRixWcfSession.AboutToUpgrade();
                        Thread.Sleep(2000);

                        bool upgradeSucceeded = AppConfigUtil.UpgradeClient(appConfig);
                        if (upgradeSucceeded)
                        {
                            UiPrisaRixWcfSession.ServiceShuttingDown();
                            Log.InfoFormat("Stopping windows service because upgrade is about to be installed.");
                            // Stops the "PrisaRix" service through the Service Control Manager,
                            // and Initialize returns true without starting the worker thread.
                            using (var sc = new ServiceController("PrisaRix"))
                                sc.Stop();
                            //Let SCM respawn the service once the upgrade is complete.
                            return true;
                        }
                        else
                        {
                            Log.Warn("Upgrade failed.  Continuing with controller initialization.");
                            // After a failed upgrade the tray app is launched again before startup
                            // continues.
                            ImpersonationHelper.LaunchDefaultTrayApp();
                        }
                    }
                }

                // Initial heartbeat; the AppState change that follows is pushed to the tray app
                // through the PropertyChanged handler.
                UpdateService.Heartbeat();
                AppStateData.AppState = AppState.IdleNoPollResults;

                // Runs only when a BIOS install was flagged. It compares the current WMI BIOS
                // string with the last installed revision: equal logs BiosInstallComplete, and
                // otherwise BiosInstallFailed with the current version. The flag is then cleared
                // so the outcome is reported once.
                if (RegistryHelper.GetSetting(ConfigKey.BiosInstallAttempted, 0) == 1)
                {
                    string currentBiosVersion = WMIUtils.GetBiosInformation();
                    string lastBiosInstalled = RegistryHelper.GetSetting(ConfigKey.LastBiosRevInstalled, "");

                    if(currentBiosVersion == lastBiosInstalled)
                    {
                        var evt = new DawsClient.Event
                        {
                            EventType = DawsClient.EventType.BiosInstallComplete,
                            FileVersion = lastBiosInstalled,
                        };
                        MiscUtils.LogEventToDaws(evt, true);
                    }
                    else
                    {
                        var evt = new DawsClient.Event
                        {
                            EventType = DawsClient.EventType.BiosInstallFailed,
                            FileVersion = lastBiosInstalled,
                            AdditionalData1 = currentBiosVersion
                        };
                        MiscUtils.LogEventToDaws(evt, true);
                    }
                    RegistryHelper.SaveSetting(ConfigKey.BiosInstallAttempted, 0);
                }

                //Start main working thread.  It runs until Dispose() is called.
                _thread = new Thread(WorkingThread);
                // The worker runs WorkingThread until Dispose sets _stopThreadEvt.
                _thread.Start();
                return true;
            }
            catch (Exception e) {
                Log.Fatal("Exception", e);
                return false;
            }
        }

        /// <summary>
        /// Returns false only when 10 or more attempts are recorded and the last one was 7 days ago
        /// or less; otherwise it records this attempt (time now, count plus one) and returns true.
        /// For example, a count of 10 with the last attempt 3.5 days ago gives false, while 8 days
        /// ago gives true and a count of 11. Any exception is logged and still yields true.
        /// </summary>
        private static bool WeShouldSelfUpdate()
        {
            try
            {
                int numAttemptedUpgrades = State.Default.NumUpgradesCompleted;
                // With no prior attempt LastUpgradeTime is DateTime.MinValue, giving a very large
                // day count, and it is reported as "Never".
                double timeSinceLastAttempt = DateTime.Now.Subtract(State.Default.LastUpgradeTime).TotalDays;
                string lastAttempt = State.Default.LastUpgradeTime == DateTime.MinValue ? "Never" : State.Default.LastUpgradeTime.ToShortDateString();
                Log.InfoFormat("Last Upgrade Attempt: {0}", lastAttempt);
                Log.InfoFormat("Number of Upgrades Attempted: {0}", numAttemptedUpgrades);

                if (numAttemptedUpgrades >= 10)
                {
                    Log.WarnFormat("\tUpgrade Case: Maximum number of automatic upgrade attempts reached ({0}).  Last attempt was {1} days ago.", 10, timeSinceLastAttempt.ToString("F1", CultureInfo.InvariantCulture));

                    if (timeSinceLastAttempt <= 7)
                    {
                        Log.WarnFormat("\tUpgrade Case: Skipping upgrade; will retry after 7 days have passed.");
                        return false;
                    }
                    else
                    {
                        Log.InfoFormat("\tUpgrade Case: Continuing with upgrade since more than a week has passed since the last attempt.");
                    }
                }

                State.Default.LastUpgradeTime = DateTime.Now;
                State.Default.NumUpgradesCompleted = State.Default.NumUpgradesCompleted + 1;
                State.Default.Save();

            }
            catch (Exception ex)
            {
                Log.WarnFormat("Error determining if upgrade should be skipped: {0}", ex.Message);
            }

            return true;
        }

        /// <summary>
        /// Wakes a waiting worker, or leaves the auto-reset event signaled for the next wait if the
        /// worker is busy; either way the wait action then queues a scan.
        /// </summary>
        private void OnPollForUpdates() {
            Log.Info("\tUI app sent poll request.");
            _forcePollForUpdatesEvt.Set();
        }

        private void OnCancelDownloads() {
            Log.Info("\tUI app sent request to cancel downloads.");
            CancelAllUpdates();
        }

        private void OnResumeAllOperations() {
            Log.Info("\tUI app sent request to resume all operations.");
            // Passes true through to ResumeAll.
            _downloadManager.ResumeAll(true);
        }

        /// <summary>
        /// Used for an explicit cancel and for empty download, install or BIOS requests; it always
        /// ends in ScanCanceled.
        /// </summary>
        private void CancelAllUpdates() {
            ResetController();
            AppStateData.AppState = AppState.ScanCanceled;
        }

        /// <summary>
        /// Each download not yet Acknowledged is deleted, and a failure is logged per item so the
        /// others are still attempted. The download list is then replaced with an empty wrapper and
        /// the download manager singleton is reinitialized; a failure there is logged and not
        /// rethrown.
        /// </summary>
        private void ResetController() {
            //Delete any BITS jobs leftover from the current scan in progress, if any.
            //This method is called when a scan is canceled by the UI app as well as
            //right before the current BITS download queue is discarded at the start
            //of a new scan.
            foreach (var evt in State.Default.Downloads.WorkingList) {
                if (evt.State != GenericDownloadState.Acknowledged) {
                    Log.InfoFormat("Deleting BITS job for PID:{0}.", evt.LinkedPnpDevice.packageID);
                    try {
                        evt.Delete();
                    }
                    catch (Exception ex) {
                        if (evt.State == GenericDownloadState.Cancelled)
                            Log.WarnFormat("BITS job already canceled for PID:{0}", evt.LinkedPnpDevice.packageID);
                        else
                            Log.WarnFormat("Error trying to delete BITS job for PID:{0}: {1}", evt.LinkedPnpDevice.packageID, ex);
                    }
                }
            }

            try {
                Log.Info("Re-initializing download list.");
                State.Default.Downloads = new DownloadListWrapper();

                Log.Info("Re-initializing download manager.");
                DownloadManager.Instance.Initialize();
            }
            catch (Exception ex) {
                Log.WarnFormat("Error trying to reinitialize download manager: {0}", ex);
            }
        }

        /// <summary>
        /// Pushes the current state and then sets the flag that the second wait loop in Initialize
        /// watches.
        /// </summary>
        private void OnRequestState() {
            Log.Info("\tUI app is asking for state information.");
            UiPrisaRixWcfSession.SetAppStateData(AppStateData);//push latest state to tray app
            _uiAppRequestedState = true;//set value to signal tray app that its okay to send this request so that the tray app can begin downloading BITS jobs that the service owns.
        }

        private static void OnRebootMachine() {
            Win32Helper.RebootMachine();
        }

        private void OnSetCriticalityFilter(CriticalityFilter criticalityLevel) {
            // Stored as the enum's integer value under the Criticality key.
            RegistryHelper.SaveSetting(ConfigKey.Criticality, (int)criticalityLevel);
        }

        /// <summary>
        /// An empty request cancels everything. Each requested Update is matched to the first found
        /// UpdateInfo with the same pnpIdString, and unmatched requests are dropped. Valid existing
        /// files become Downloaded and are counted; the rest are queued as Pending. For example, 3
        /// requests with 2 valid files give Downloaded, Downloaded, Pending: not ready, AppState
        /// DownloadTaskInitializing, and the manager is pinged.
        /// </summary>
        private void OnDownload(List<Update> updatesTodownload) {
            if (updatesTodownload.Count == 0) {
                CancelAllUpdates();
                return;
            }

            AppStateData.Updates.Clear();
            var filteredDriverList = new List<SystemUpdateInfo.UpdateInfo>();
            foreach (Update uDownload in updatesTodownload) {
                foreach (SystemUpdateInfo.UpdateInfo pnpDevice in DriverUpdatesFoundState.PnPDeviceList) {
                    if (pnpDevice.pnpIdString == uDownload.UniqueID) {
                        filteredDriverList.Add(pnpDevice);
                        break;
                    }
                }
            }

            // A fresh list replaces the cleared one before it is filled, so Updates holds only
            // this request's entries.
            AppStateData.Updates = new List<Update>();
            bool atLeastOneDownloadQueued = false;
            foreach (var pnpDevice in filteredDriverList) {
                Log.InfoFormat("OnDownload: LocalDestinationFile is: {0}", pnpDevice.LocalDestinationFile);
                // When an existing file is valid, no download is queued and the entry counts as
                // completed right away.
                if (FileUtils.FileExistsAndIsValid(pnpDevice)) {
                    Log.InfoFormat("File already exists for {0}, {1} and is valid; Skipping download; Updating status to 'Downloaded'", pnpDevice.packageID, pnpDevice.display);
                    AppStateData.Updates.Add(UpdateFromPnpDevice(pnpDevice, UpdateStatus.Downloaded));
                    AppStateData.DownloadsCompleted += 1;
                }
                else {
                    Log.InfoFormat("File does not exist, therefore queueing PID:{0}, {1} for download.", pnpDevice.packageID, pnpDevice.display);
                    _downloadManager.QueueForDownload(pnpDevice);
                    AppStateData.Updates.Add(UpdateFromPnpDevice(pnpDevice, UpdateStatus.Pending));
                    atLeastOneDownloadQueued = true;
                }
            }

            // Runs immediately, so if every file already existed, or nothing matched and the list
            // is empty, the state goes straight to DownloadTaskComplete with no download at all.
            CheckIfReadyToInstall();

            if (atLeastOneDownloadQueued) {
                AppStateData.AppState = AppState.DownloadTaskInitializing;
                Log.InfoFormat("Pinging download manager.");
                _downloadManager.PingWorkingThread();
            }

            // Persists the queued list and statuses even when no download was queued.
            State.Default.Save();
        }
        
        /// <summary>
        /// An empty request cancels. The inner loop has no break, so every found UpdateInfo whose
        /// pnpIdString matches is queued, and the requested Update object is added once per match.
        /// The installation manager is pinged even if nothing matched.
        /// </summary>
        private void OnInstall(List<Update> updatesToInstall) {
            if (updatesToInstall.Count == 0) {
                CancelAllUpdates();
                return;
            }

            AppStateData.Updates.Clear();

            Log.InfoFormat("Queueing {0} packages for install.", updatesToInstall.Count);

            foreach (Update update in updatesToInstall)
            {
                foreach (SystemUpdateInfo.UpdateInfo pnpDevice in DriverUpdatesFoundState.PnPDeviceList)
                {
                    if (pnpDevice.pnpIdString == update.UniqueID)
                    {
                        Log.InfoFormat("Queueing {0} for install.", pnpDevice.packageID);
                        _installationManager.QueueForInstall(pnpDevice);
                        AppStateData.Updates.Add(update);
                    }
                }
            }

            AppStateData.AppState = AppState.InstallationTaskInitializing;
            Log.InfoFormat("Pinging installation manager.");
            _installationManager.PingWorkingThread();
        }

        /// <summary>
        /// Updates is not cleared first. For each match it zeroes InstallationsCompleted and sets
        /// PendingReboot before InstallBIOS, then clears Updates and sets InstallationTaskComplete.
        /// An exception while handling one requested update sets ScanCanceled, and the loop goes on
        /// to the next one.
        /// </summary>
        private void OnBiosInstall(List<Update> updatesToInstall)
        {
            if (updatesToInstall.Count == 0)
            {
                CancelAllUpdates();
                return;
            }

            foreach (Update update in updatesToInstall)
            {
                try
                {
                    foreach (SystemUpdateInfo.UpdateInfo pnpDevice in DriverUpdatesFoundState.PnPDeviceList)
                    {
                        if (pnpDevice.pnpIdString == update.UniqueID)
                        {
                            Log.InfoFormat("Attempting to install BIOS Version {0}.", pnpDevice.driverVersion);
                            AppStateData.InstallationsCompleted = 0;
                            AppStateData.AppState = AppState.PendingReboot;
                            _installationManager.InstallBIOS(pnpDevice);
                            AppStateData.Updates.Clear();
                            AppStateData.AppState = AppState.InstallationTaskComplete;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("BIOS install failed.", ex);
                    AppStateData.AppState = AppState.ScanCanceled;
                }
            }
        }

        private string OnPingService(string pingStr) {
            // The ping string is ignored; the reply is the service assembly's four-part version.
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Rebuilds the host with the same address and binding as Initialize. It needs a live
        /// _host, because after Dispose it is null and Close would throw.
        /// </summary>
        public void ResetWcfConnections()
        {
            Log.Debug("Closing WCF connections");
            _host.Close();

            Log.Debug("Opening WCF connections");
            _host = new ServiceHost(typeof(UiPrisaRixWcfSession), new Uri(string.Format("{0}{1}", Constants.WinSvcPipeBaseUri, Constants.WinSvcPipeName)));
            var reliableSessionBinding = new ReliableSessionBindingElement {Ordered = true, InactivityTimeout = TimeSpan.MaxValue};
            var binding = new CustomBinding(
                reliableSessionBinding,
                new NamedPipeTransportBindingElement()
            ) {ReceiveTimeout = TimeSpan.MaxValue};
            _host.AddServiceEndpoint(typeof(IPrisaRixWcfSession), binding, Constants.WinSvcEndpointName);
            _host.Open();
        }

        /// <summary>
        /// Order matters: save, signal the worker to stop and join it for up to 10 seconds
        /// (aborting it if it overruns), tell tray apps the service is stopping, close the host
        /// only if it is Opened, dispose the managers, and save again. The null checks let it run
        /// before Initialize has set these fields.
        /// </summary>
        public void Dispose() {
            Log.Debug("Controller.Dispose()");
            State.Default.Save();

            if (null != _thread) {
                _stopThreadEvt.Set();
                if (!_thread.Join(TimeSpan.FromSeconds(10)))
                    _thread.Abort();
                _thread = null;
            }

            UiPrisaRixWcfSession.ServiceShuttingDown();//Tell any connected tray apps that we're shutting down.

            if (_host != null) {
                if (CommunicationState.Opened == _host.State)
                    _host.Close();
                _host = null;
            }

            if (_downloadManager != null)
                _downloadManager.Dispose();

            if (_installationManager != null)
                _installationManager.Dispose();

            State.Default.Save();
        }
        /// <summary>
        /// The delegate checks UiSuppressed when it runs, not when it is created. With 7200 seconds
        /// the wait is 7,200,000 ms, or two hours. A poll signal appends a scan; stop, interrupt
        /// and timeout append nothing, so after a timeout the next cycle only sends a heartbeat and
        /// queues another wait.
        /// </summary>
        private Action CreateActionWait(int seconds) {
            return delegate {
                var waitMs = seconds * 1000;
                if (UiSuppressed) {
                    waitMs = Timeout.Infinite;
                }
                var waitRes = WaitHandle.WaitAny(new WaitHandle[] {_forcePollForUpdatesEvt, _stopThreadEvt, _interrupWaitEvt}, waitMs);//Wait here until timeout, POLL signal or exit signal.
                Log.DebugFormat("WaitHandle is {0}", waitRes);
                switch (waitRes) {
                    case 0: //Poll Request
                        Log.Info("Executing Manual Poll Request.");
                        _actions.AddLast(CreateActionScanForUpdates());
                        break;
                    case 1:
                    case 2:
                        break;//do nothing, this loop iteration will end without performing an action and the queue check will exit beacuse of setStopThread event set.
                    case WaitHandle.WaitTimeout:
                        break;
                    default:
                        break;
                }
            };
        }

        /// <summary>
        /// The scan is skipped while a download or install is initializing, and also when a reboot
        /// is pending (state becomes IdleNoPollResults). A failed reboot check is only logged and
        /// the scan goes on. It resets state, refreshes config (with the same self-upgrade path as
        /// Initialize), scans, and stores the results through SetupDriverDownloads.
        /// </summary>
        private Action CreateActionScanForUpdates() {
            return delegate {
                switch (AppStateData.AppState) {
                    case AppState.DownloadTaskInitializing:
                    case AppState.InstallationTaskInitializing:
                        Log.Warn("Not doing scan during download or installation.");
                        break;
                    default:
                        try
                        {
                            if (MiscUtils.RebootIsPending())
                            {
                                AppStateData.AppState = AppState.IdleNoPollResults;
                                Log.Warn("Reboot is pending; not doing scan.");
                                break;
                            }
                        }
                        catch (Exception)
                        {
                            Log.Warn("Error checking for pending reboot operations.");
                        }

                        var driverInfo = new ProductDrivers();
                        var driversFound = new PnpDeviceList();
                        try {
                            // Clears the previous state and found list before the scan, so tray
                            // app reads during polling show no stale results.
                            AppStateData.Reset();
                            DriverUpdatesFoundState = new PnpDeviceList();
                            AppStateData.AppState = AppState.PollingForUpdates;
                            AppStateData.LastPollingTime = DateTime.Now;
                            Logging.WriteEventLogEntry(Strings.EventLogEntryScanningForUpdates, System.Diagnostics.EventLogEntryType.Information);

                            try
                            {
                                // A single read with no retry, unlike Initialize; when it returns
                                // null the scan still runs.
                                var appConfig = AppConfigUtil.GetAppConfig();
                                if (appConfig == null) {
                                    Log.Warn("AppConfig not processed; Continuing anyway.");
                                }
                                else {
                                    Log.InfoFormat("Saving polling interval of {0} minutes.", appConfig.PollingIntervalMin);
                                    RegistryHelper.SaveSetting(ConfigKey.PollingIntervalMinutes, appConfig.PollingIntervalMin);
                                    Log.InfoFormat("Saving LogEventsToDaws value of '{0}'", appConfig.LogEventsToDaws);
                                    RegistryHelper.SaveSetting(ConfigKey.LogEventsToDaws, appConfig.LogEventsToDaws ? 1 : 0);

                                    if (AppConfigUtil.UpgradeIsRequired(appConfig))
                                    {
                                        if (WeShouldSelfUpdate())
                                        {
                                            Log.InfoFormat("Informing tray app that upgrade is about to start.");
                                            UiPrisaRixWcfSession.AboutToUpgrade();
                                            Thread.Sleep(2000);

                                            var upgradeSucceeded = AppConfigUtil.UpgradeClient(appConfig);

                                            if (upgradeSucceeded)
                                            {
                                                UiPrisaRixWcfSession.ServiceShuttingDown();
                                                Log.InfoFormat("Stopping windows service because upgrade is about to be installed.");
                                                // After the stop request, the break that follows
                                                // leaves the switch, so no scan runs during an
                                                // upgrade.
                                                using (var sc = new ServiceController("PrisaRix"))
                                                    sc.Stop();
                                                //Let SCM respawn the service once the upgrade is complete.
                                                break;
                                            }
                                            else
                                            {
                                                Log.Warn("Upgrade failed.  Continuing with scan.");
                                                ImpersonationHelper.LaunchDefaultTrayApp();
                                            }
                                        }
                                    }

                                    // The setter ignores zero or negative values, so such a config
                                    // value is logged here but not stored.
                                    if (appConfig.PollingIntervalMin != PollingIntervalMin)
                                    {
                                        Log.InfoFormat("Updating polling interval to {0} minutes.", appConfig.PollingIntervalMin);
                                        PollingIntervalMin = appConfig.PollingIntervalMin;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Config errors are only logged so that the driver scan still
                                // runs.
                                Log.Error("Error processing app config.", ex);
                            }


                            // driversFound is freshly created, so its PnPDeviceList is set to a
                            // new list before the results are copied in, in scan order.
                            var unsortedDrivers = driverInfo.GetDriversByScan();
                            if (driversFound.PnPDeviceList == null)
                                driversFound.PnPDeviceList = new List<SystemUpdateInfo.UpdateInfo>();
                            foreach (var driver in unsortedDrivers) {
                                driversFound.PnPDeviceList.Add(driver);
                            }
                            Logging.WriteEventLogEntry(string.Format(Strings.EventLogEntryDriverUpdatesFound,driversFound.PnPDeviceList.Count), System.Diagnostics.EventLogEntryType.Information);
                            Log.Info(driversFound.PnPDeviceList.Count + " updates found");
                            if (driversFound.PnPDeviceList.Count > 0)
                                Log.Info("---------------------------");
                            foreach (var driver in driversFound.PnPDeviceList) {
                                Log.Info("DriverName: " + driver.display);
                                Log.Info("PackageId: " + driver.packageID);
                                Log.Info("InstallExePath: " + driver.RemoteFilePath);
                                Log.Info("Hash: " + driver.hash);
                                Log.Info("OS Info: " + driver.OSInfo);
                                Log.Info("Driver version: " + driver.driverVersion);
                                Log.Info("Driver Size: " + driver.size);
                                Log.Info("---------------------------");
                            }

                        }
                        catch (Exception ) {
                            // Any exception in the scan block drops the whole scan and leaves the
                            // found list empty.
                            Log.Error("Error scanning for drivers.");
                            AppStateData.AppState = AppState.IdleNoPollResults;
                            break;
                        }

                        // No results leave the state idle; otherwise the results are stored and
                        // offered to the tray app.
                        if (driversFound.PnPDeviceList.Count == 0) {
                            AppStateData.AppState = AppState.IdleNoPollResults;

                        }
                        else
                            SetupDriverDownloads(driversFound);
                        break;
                }
            };
        }


        /// <summary>
        /// Checks the stop event without blocking before each cycle, so shutdown takes effect
        /// between cycles or when a wait returns. The reset on exit clears the manual-reset event
        /// for a thread started by a later Initialize.
        /// </summary>
        private void WorkingThread() {
            Log.Debug("Entering Controller.WorkingThread()");
            while (!_stopThreadEvt.WaitOne(0)) {
                TimerSingleCycle();
            }
            Log.Debug("Leaving Controller.WorkingThread()");
            _stopThreadEvt.Reset();
        }

        /// <summary>
        /// Runs queued actions in order until the queue is empty or stop is set; an action may
        /// append more, so a poll-triggered scan runs in the same cycle. When the queue is empty it
        /// sends a heartbeat and queues a two-hour wait. An exception is logged and the failed
        /// action, already removed, is not retried.
        /// </summary>
        private void TimerSingleCycle() {
            try
            {
                while (_actions.Count > 0 && !_stopThreadEvt.WaitOne(0))
                {
                    var action = _actions.First.Value;
                    _actions.RemoveFirst();
                    action();
                }

                if (!_stopThreadEvt.WaitOne(0))
                {
                    if (_actions.Count == 0)
                    {
                        UpdateService.Heartbeat();
                        Log.Debug("No queued actions.  Awaiting instructions.");
                        _actions.AddLast(CreateActionWait(7200));


                    }
                }
            }
            catch (Exception ex)
            {
                Log.FatalFormat("Exception in Controller.TimerSingleCycle(): {0} {1}", ex, ex.StackTrace);
            }
        }

        private void SetupDriverDownloads(PnpDeviceList driverUpdates) {

            // Only records results and marks them Pending; downloads start when the tray app calls
            // OnDownload.
            DriverUpdatesFoundState = driverUpdates;
            var updates = UpdatesFromPnPDevices(driverUpdates.PnPDeviceList, UpdateStatus.Pending);
            // Appends to AppStateData.Updates, which the scan action reset just before the scan.
            foreach(Update update in updates)
                AppStateData.Updates.Add(update);

            // IdleDriversFound is what the tray app sees after a scan that found updates.
            AppStateData.AppState = AppState.IdleDriversFound;
            State.Default.Save();
        }

        /// <summary>
        /// Keeps the input order, one Update per device, all with the same status.
        /// </summary>
        private static List<Update> UpdatesFromPnPDevices(List<SystemUpdateInfo.UpdateInfo> pnpDevices, UpdateStatus status) {
            var list = new List<Update>();
            foreach (var driver in pnpDevices)
                list.Add(UpdateFromPnpDevice(driver, status));

            return list;
        }

        private static Update UpdateFromPnpDevice(SystemUpdateInfo.UpdateInfo pnpDevice, UpdateStatus status) {
            var update = new Update();

            // Case-insensitive check: only "urgent" maps to Urgent, and any other text, including
            // empty, maps to Recommended; a null Criticality throws.
            if (pnpDevice.Criticality.ToLower() == "urgent")
                update.Criticality = Criticality.Urgent;
            else
                update.Criticality = Criticality.Recommended;

            update.Name = pnpDevice.display;
            update.Size = pnpDevice.size;
            update.Status = status;
            update.Type = pnpDevice.ComponentType;
            // UniqueID carries pnpIdString, which is the key that the download, install and
            // completion handlers match on.
            update.UniqueID = pnpDevice.pnpIdString;
            update.Version = pnpDevice.driverVersion;
            update.DownloadUrl = pnpDevice.DownloadUrl;
            update.LocalPath = pnpDevice.LocalDestinationFile;

            return update;
        }

        private void OnDownloadCompleted(object sender, OnDownloadCompletedEventArgs arg) {
            // Unwraps the event args and forwards to the public overload.
            OnDownloadCompleted(arg.DownloadObject);
        }
        /// <summary>
        /// Every state other than Error counts as completed and marks the device Downloaded. The
        /// first Update with a matching UniqueID takes the same status and, on success, the local
        /// path. An error stops there without the ready check. On success it logs a
        /// DownloadComplete event, where long.Parse(size) throws for a non-numeric size and skips
        /// the remaining steps, and then checks readiness.
        /// </summary>
        public void OnDownloadCompleted(IDownloadObject iDownload) {
            if (iDownload.State != GenericDownloadState.Error)
                AppStateData.DownloadsCompleted += 1;
            var pnpDevice = iDownload.LinkedPnpDevice;

            pnpDevice.status = iDownload.State == GenericDownloadState.Error ? UpdateStatus.Failed : UpdateStatus.Downloaded;

            var ads = AppStateData;
            foreach (var updateInList in AppStateData.Updates) {
                if (updateInList.UniqueID == pnpDevice.pnpIdString) {
                    if (iDownload.State == GenericDownloadState.Error)
                        updateInList.Status = UpdateStatus.Failed;
                    else {
                        updateInList.Status = UpdateStatus.Downloaded;
                        updateInList.LocalPath = pnpDevice.LocalDestinationFile;
                        Log.InfoFormat("\tOnDownloadCompleted upd.LocalPath is {0}", updateInList.LocalPath);
                    }

                    break;
                }
            }
            // Writes the same object back through the setter into State.Default.LastAppState.
            AppStateData = ads;
            if (iDownload.State == GenericDownloadState.Error)
                return;
            Log.InfoFormat("PID:{0} download complete.", pnpDevice.packageID);

            var e = new DawsClient.Event
            {
                EventType = DawsClient.EventType.DownloadComplete,
                Url = pnpDevice.DownloadUrl,
                Filename = pnpDevice.LocalDestinationFile,
                FileVersion = pnpDevice.driverVersion,
                FileSize = long.Parse(pnpDevice.size),
                ItemName = pnpDevice.display,
                AdditionalData1 = pnpDevice.packageID
            };
            MiscUtils.LogEventToDaws(e, true);

            Logging.WriteEventLogEntry(string.Format(Strings.EventLogEntryDownloadComplete, pnpDevice.display), System.Diagnostics.EventLogEntryType.Information);

            CheckIfReadyToInstall();

        }

        /// <summary>
        /// Ready only when every Update is Downloaded, so an empty list counts as ready. When
        /// ready, each entry becomes PendingInstallation and the state becomes
        /// DownloadTaskComplete. For example, Downloaded plus Pending is not ready; after the
        /// second download both become PendingInstallation, and later calls then find none
        /// Downloaded and only log.
        /// </summary>
        private void CheckIfReadyToInstall() {
            var rdyToInstall = true;

            Log.InfoFormat("{0} Updates:", AppStateData.Updates.Count);

            foreach (var update in AppStateData.Updates)
            {
                Log.InfoFormat("\tUpdate:{0} is in state '{1}'", update.Name, update.Status);
                if (update.Status != UpdateStatus.Downloaded)
                    rdyToInstall = false;
            }

            if (rdyToInstall) {
                Log.Info("All updates downloaded.  Allowing installation manager to install.");

                foreach (var update in AppStateData.Updates)
                    update.Status = UpdateStatus.PendingInstallation;

                AppStateData.AppState = AppState.DownloadTaskComplete;
            }
            else
                Log.Info("Some updates not downloaded.");
        }

        /// <summary>
        /// Logs InstallationStarted with the on-disk file size. A component type of "BIOS",
        /// compared case-insensitively, also gets a BiosInstallInitiated event. It uses no instance
        /// state and does not change AppState.
        /// </summary>
        private static void OnInstallStarted(object sender, OnInstallEventArgs arg) {
            SystemUpdateInfo.UpdateInfo pnpDevice = arg.PnpDevice;

            var e = new DawsClient.Event
            {
                EventType = DawsClient.EventType.InstallationStarted,
                Url = pnpDevice.DownloadUrl,
                Filename = pnpDevice.LocalDestinationFile,
                FileVersion = pnpDevice.driverVersion,
                FileSize = FileUtils.SafeNullableFileSize(pnpDevice.LocalDestinationFile),
                ItemName = pnpDevice.display,
                AdditionalData1 = pnpDevice.packageID
            };
            MiscUtils.LogEventToDaws(e, true);

            if(pnpDevice.ComponentType.ToUpper() == "BIOS")
            {
                var eBiosInstallStarted = new DawsClient.Event
                {
                    EventType = DawsClient.EventType.BiosInstallInitiated,
                    Url = pnpDevice.DownloadUrl,
                    Filename = pnpDevice.LocalDestinationFile,
                    FileVersion = pnpDevice.driverVersion,
                    FileSize = FileUtils.SafeNullableFileSize(pnpDevice.LocalDestinationFile),
                    ItemName = pnpDevice.display,
                    AdditionalData1 = pnpDevice.packageID
                };
                MiscUtils.LogEventToDaws(eBiosInstallStarted, true);
            }

            Logging.WriteEventLogEntry(string.Format(Strings.EventLogEntryInstalling, pnpDevice.display), System.Diagnostics.EventLogEntryType.Information);

            State.Default.Save();
        }

        /// <summary>
        /// Counts the install whether or not it succeeded, and logs a success or failure event with
        /// the exit code. The device's status is copied to the first matching Update before being
        /// overwritten with ReadyToView; the device is marked Installed either way. When the
        /// installation manager has no pending events, ResetController discards the download jobs
        /// and the state becomes InstallationTaskComplete.
        /// </summary>
        private void OnInstallCompleted(object sender, OnInstallEventArgs arg) {
            AppStateData.InstallationsCompleted += 1;
            State.Default.Save();
            SystemUpdateInfo.UpdateInfo pnpDevice = arg.PnpDevice;
            Log.InfoFormat("OnInstallCompleted: pnpDevice.status is {0}", pnpDevice.status);
            if (arg.Installed)
            {
                Logging.WriteEventLogEntry(string.Format(Strings.EventLogEntryInstallationSuccessful, pnpDevice.display), System.Diagnostics.EventLogEntryType.Information);
                var e = new DawsClient.Event
                {
                    EventType = DawsClient.EventType.InstallationSuccess,
                    Url = pnpDevice.DownloadUrl,
                    Filename = pnpDevice.LocalDestinationFile,
                    FileVersion = pnpDevice.driverVersion,
                    FileSize = FileUtils.SafeNullableFileSize(pnpDevice.LocalDestinationFile),
                    ItemName = pnpDevice.display,
                    ExitCode = arg.ExitCode,
                    AdditionalData1 = pnpDevice.packageID
                };
                MiscUtils.LogEventToDaws(e, true);
            }
            else
            {
                Logging.WriteEventLogEntry(string.Format(Strings.EventLogEntryInstallationFailed, pnpDevice.display), System.Diagnostics.EventLogEntryType.Error);
                Log.Error(string.Format("PID:{0} not installed!", pnpDevice.packageID));
                var e = new DawsClient.Event
                {
                    EventType = DawsClient.EventType.InstallationFailed,
                    Url = pnpDevice.DownloadUrl,
                    Filename = pnpDevice.LocalDestinationFile,
                    FileVersion = pnpDevice.driverVersion,
                    FileSize = FileUtils.SafeNullableFileSize(pnpDevice.LocalDestinationFile),
                    ItemName = pnpDevice.display,
                    ExitCode = arg.ExitCode,
                    AdditionalData1 = pnpDevice.packageID
                };

                MiscUtils.LogEventToDaws(e, true);
            }

            var ads = AppStateData;
            foreach (var updateInList in ads.Updates) {
                if (updateInList.UniqueID == pnpDevice.pnpIdString) {
                    updateInList.Status = pnpDevice.status;
                    updateInList.LocalPath = pnpDevice.LocalDestinationFile;
                    break;
                }
            }

            pnpDevice.Installed = true;
            pnpDevice.status = UpdateStatus.ReadyToView;
            AppStateData = ads;
            State.Default.Save();
            // Completion is judged from the installation manager's pending count, not from the
            // statuses in Updates.
            if (InstallationManager.Instance.PendingEventsCount == 0) {
                Log.InfoFormat("All downloads and installations seem to be complete.");
                ResetController();
                AppStateData.AppState = AppState.InstallationTaskComplete;
            }
        }

        private static void OnInstallInterrupted(object sender, OnInstallEventArgs arg) {
            // Only logs and saves; the counters, Update statuses and AppState are left as they
            // were.
            SystemUpdateInfo.UpdateInfo pnpDevice = arg.PnpDevice;
            Logging.WriteEventLogEntry(string.Format(Strings.EventLogEntryInstallationInterrupted, pnpDevice.display), System.Diagnostics.EventLogEntryType.Information);
            State.Default.Save();
        }

        private static readonly ILog Log = Logging.GetWinServiceLogger();

        /// <summary>
        ///     THREAD SAFE SINGLETON pattern.
        /// </summary>
        private class Inner {
            internal static readonly Controller Instance = new Controller();
            /// <summary>
            /// The explicit static constructor removes beforefieldinit, so the Controller is
            /// created when Controller.Instance is first read, and type initialization runs it only
            /// once.
            /// </summary>
            static Inner() {
            }
        }
        public static Controller Instance {
            get { return Inner.Instance; }
        }

        /// <summary>
        /// Sets the connected flag first, which releases the wait in Initialize even if a later
        /// step throws. It resolves the tray user's identity from the process id so that
        /// installations can start, then pings the installation manager. A key that does not match
        /// WcfAuthKey turns on UiSuppressed. Returns false on any exception.
        /// </summary>
        private bool ClientInitialize(int uiProcessId, string key) {
            bool success;
            try {
                Log.InfoFormat("\tUI app connected (Process ID: {0})", uiProcessId);
                _uiAppConnected = true;
                _installationManager.ClientIdentity = ImpersonationHelper.GetIdentityOfProcess(uiProcessId);
                _installationManager.PingWorkingThread();//This is here because we need to wait until the service knows what user is logged in before starting installations.
                if (key != Constants.WcfAuthKey){
                    UiSuppressed = true;
                }

                Core.Impersonator.ProcessId = (uint)uiProcessId;

                success = true;
            }
            catch (Exception e) {
                Log.Fatal("Exception in Client Initialize: ", e);
                success = false;
            }

            return success;
        }
        /// <summary>
        /// Both overloads write straight to the registry under the given name; the string and int
        /// WCF setting events map to them.
        /// </summary>
        public void SetAppSetting(string settingName, string settingValue) {
            RegistryHelper.SaveSetting(settingName, settingValue);
        }
        public void SetAppSetting(string settingName, int settingValue) {
            RegistryHelper.SaveSetting(settingName, settingValue);
        }
        public void ShutDownService() {
            Log.Info("Service shutting down.");
            // Runs the full Dispose sequence: stop the worker, close the host and dispose the
            // managers.
            Dispose();
        }

        /// <summary>
        /// Last AppState seen by UpdateDriverDownloadState, and the time of the last progress log
        /// line, which throttles progress logging.
        /// </summary>
        private AppState _lastDownloadState;
        private DateTime? _lastStatusUpdateTime;


        /// <summary>
        /// Connecting sets Initializing and returns. Otherwise, if AppState differs from the last
        /// value seen here, it is set to DownloadTaskInitializing, so a change made elsewhere
        /// between calls is replaced on the next one. Progress is logged at most every 30 seconds,
        /// starting after the first 30. For example, 25,000,000 of 100,000,000 bytes logs 25%; a
        /// bytesTotal of 0 throws inside the try and is logged as an error.
        /// </summary>
        public void UpdateDriverDownloadState(SystemUpdateInfo.UpdateInfo pnpDevice, GenericDownloadState state, ulong bytesDownloaded, ulong bytesTotal)
        {
            try
            {
                if (state == GenericDownloadState.Connecting) 
                {
                    AppStateData.AppState = AppState.Initializing;
                    return;
                }
                
                if (_lastDownloadState != AppStateData.AppState)
                {
                    AppStateData.AppState = AppState.DownloadTaskInitializing;
                }
                _lastDownloadState = AppStateData.AppState;
                
                if (!_lastStatusUpdateTime.HasValue)
                    _lastStatusUpdateTime = DateTime.Now;

                if (DateTime.Now.Subtract(_lastStatusUpdateTime.Value).TotalSeconds > 30)
                {
                    int downloadProgress = Convert.ToInt32(100 * Convert.ToDecimal(bytesDownloaded)/Convert.ToDecimal(bytesTotal));
                    Log.InfoFormat("PID:{0} is {1}% downloaded [{2}].", pnpDevice.packageID, downloadProgress, state);
                    _lastStatusUpdateTime = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error in UpdateDriverDownloadState", ex);
            }
        }
    }
}
