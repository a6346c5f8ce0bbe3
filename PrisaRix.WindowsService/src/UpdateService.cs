/*
 * Windows service host for the update client. OnStart logs diagnostics, then starts a one-shot
 * timer, so InitializeService runs on a thread-pool thread while OnStart returns at once.
 * InitializeService calls PreInitCheck, which waits out audit mode and OOBE. It then calls
 * Heartbeat and initializes the Controller singleton. OnStop sets _stopEventReceived, which
 * PreInitCheck's wait loops poll. OnStop and OnShutdown both end in PreStopOperations. Power
 * events either save the State settings or rerun Heartbeat and restart the tray app.
 */
using PrisaRix.Core;
using PrisaRix.Core.Localization;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Threading;
using log4net;
using System.Reflection;

namespace PrisaRix.WindowsService
{
    public class UpdateService : ServiceBase
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        /// <summary>
        /// Holds the one-shot timer so the object stays referenced until its callback finishes;
        /// InitializeService disposes it and sets it to null on both of its paths.
        /// </summary>
        private Timer _initializeTimer;

        /// <summary>
        /// Set on the service-control thread by OnStop and read on the timer thread by PreInitCheck
        /// after each 10-second sleep.
        /// </summary>
        private bool _stopEventReceived;
        private IContainer components = null;

        /// <summary>
        /// Constructor
        /// </summary>
        public UpdateService()
        {
            // The service controller only delivers power and shutdown notifications to
            // OnPowerEvent and OnShutdown when these flags are set before the service runs.
            this.CanHandlePowerEvent = true;
            this.CanPauseAndContinue = false;
            this.CanHandleSessionChangeEvent = false;
            this.CanShutdown = true;
            this.CanStop = true;

            // Formats to "Torritix Update Windows Service".
            this.ServiceName = string.Format("Torritix {0} Windows Service", "Update");

            // InitializeComponent sets ServiceName again, so "PrisaRix" is the value left after
            // construction.
            this.InitializeComponent();
        }


        /// <summary>
        /// For running as console application, to aid debugging
        /// </summary>
        public void FakeBlockingRun()
        {
            // OnStart ignores args, so null is acceptable here.
            OnStart(null);
            Thread.CurrentThread.Join(); // block the current thread
            OnStop();
        }


        /// <summary>
        /// OnStart, this is where we need to spin up a new thread, return quickly and let the new thread proceed after reporting the service as running.  The Windows service controller can wait the default 30 seconds.
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            try
            {
                // The catch-all exists so that a failing lookup (registry, WMI, service tag or
                // network state) cannot stop the timer below from being created.
                Log.InfoFormat("Service Started; Client Version: {0}; OS: {1}; Service Tag: {2}; BIOS SystemId: {3}; Thread UI: {4}; Installed UI: {5}", Assembly.GetExecutingAssembly().GetName().Version, Win32Helper.OS, ServiceTagWrapper.GetServiceTag(), WMIUtils.GetPlatformId(), Thread.CurrentThread.CurrentUICulture, CultureInfo.InstalledUICulture);
                Log.InfoFormat("Network status: {0}", NetworkUtils.GetInternetStateDescription());
                Log.InfoFormat("Debug Logging: {0} / Test Server Catalogs: {1} / Test Server App Config: {2} / Test Server DAWS: {3} / FSUIF: {4}", RegistryHelper.GetSetting(Constants.ConfigKey.Debug_EnableDebugLogging, 0), RegistryHelper.GetSetting(Constants.ConfigKey.Debug_UseTestServerCatalogs, 0), RegistryHelper.GetSetting(Constants.ConfigKey.Debug_UseTestServerAppConfig, 0), RegistryHelper.GetSetting(Constants.ConfigKey.Debug_UseTestServerDaws, 0), RegistryHelper.GetSetting(Constants.ConfigKey.Debug_ForceSelfUpdateInstallerFailure, 0));
            }
            catch { }

            // A due time of 0 and a period of Infinite fire InitializeService exactly once,
            // immediately, on a thread-pool thread, which lets OnStart return to the service
            // controller without waiting for startup to finish.
            _initializeTimer = new Timer(InitializeService, null, 0, Timeout.Infinite);
        }

        /// <summary>
        /// This is the entry point to anything that needs to finish startup. 
        /// </summary>
        /// <param name="stateInfo"></param>
        private void InitializeService(object stateInfo)
        {
            // Log to event log that service started
            Logging.WriteEventLogEntry(Strings.EventLogEntryWindowsServiceStarted, EventLogEntryType.Information);

            // Only logs; initialization continues on any manufacturer.
            if (!MiscUtils.SystemIsTorritix)
            {
                Log.Info("System is not manufactured by Torritix.");
            }

            try
            {
                // Grants Everyone read and execute on the app data folder; any failure is ignored
                // so startup goes on.
                FileUtils.SetNtfsPermissionsForEveryone(Core.Constants.File.AppDataPath, FileSystemRights.ReadAndExecute, AccessControlType.Allow);
            }
            catch { }

            // False only when a stop arrived during one of PreInitCheck's wait loops; in that case
            // neither Heartbeat nor the Controller runs.
            if (!PreInitCheck())
            {
                Log.Debug("Disposing initialization timer because PreInitCheck is stopping the service.");
                _initializeTimer.Dispose();
                _initializeTimer = null;
            }
            else
            {
                // Heartbeat catches its own exceptions, so a failed ping cannot keep the
                // Controller from initializing.
                Heartbeat();

                Log.Info("Initializing Service.");
                try
                {
                    // A false result is logged but not retried; the timer is disposed below either
                    // way.
                    if (Controller.Instance.Initialize()) Log.Info("Receiver Started");
                    else Log.Error("Receiver Failed to Start.");
                }
                catch (Exception ex)
                {
                    Log.Fatal("InitializeService", ex);
                }

                Log.Debug("Disposing of initialization timer.");
                _initializeTimer.Dispose();
                _initializeTimer = null;
            }
        }

        private static void LogOneTimePing()
        {
            string CheckDate = string.Empty;
            string AppConfigRetrievalDate = string.Empty;
            try
            {
                // If either lookup throws, the string not yet assigned stays empty and the ping is
                // still attempted with it. A missing retrieval date falls back to today.
                AppConfigRetrievalDate = RegistryHelper.GetSetting(Constants.ConfigKey.LastAppConfigRetrievalDate, DateTime.Now).ToString("yyyy-MM-dd");
                CheckDate = Controller.Instance.AppStateData.LastPollingTime.ToString("yyyy-MM-dd");
            }
            catch (Exception) { }

            string Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string OTP = Constants.ConfigKey.LoggedOneTimePing + "_" + Version;

            bool Success;

            try
            {
                if (RegistryHelper.GetSetting(OTP, 0) == 0)
                {
                    Log.Info("Executing OTP.");

                    // Uses the waiting variant so the result is known, and the marker is written
                    // only on success; a failed ping is therefore retried on the next Heartbeat.
                    Success = MiscUtils.LogEventToDawsAndWait(new DawsClient.Event
                    { EventType = DawsClient.EventType.OneTimePingCbt, AdditionalData1 = CheckDate, AdditionalData2 = AppConfigRetrievalDate }, true);

                    if (Success) RegistryHelper.SaveSetting(OTP, 1);
                }
            }
            catch (Exception Ex)
            {
                Log.Warn("Error logging one time ping.", Ex);
            }
        }

        /// <summary>
        /// Runs on the timer thread and may block for minutes. It returns false only when OnStop
        /// was observed inside a wait loop. The run counters are updated only on the true path.
        /// </summary>
        private bool PreInitCheck()
        {
            //DON'T check for network availability here, self update may need to fix it.

            int i;
            if (RegistryHelper.SystemIsInAuditMode())
            {
                Log.Info("System is in audit mode; Waiting until system is out of audit mode before initializing service.");
                i = 0;
                // Polls every 10 seconds; i % 6 logs a reminder about once a minute (6 × 10 s).
                while (RegistryHelper.SystemIsInAuditMode())
                {
                    i++;
                    Thread.Sleep(10000);
                    if ((i % 6) == 0) Log.Info("System still in audit mode...");

                    if (_stopEventReceived)
                    {
                        Log.Info("Stop event received while waiting for system to exit audit mode.");
                        // OnStop has already run the controller shutdown callback.
                        return false;
                    }
                }

                // Wait for system to exit audit mode and settle
                Log.Info("System is no longer in audit mode.  Waiting 60 seconds...");
                // A fixed settle delay; _stopEventReceived is not checked during it.
                Thread.Sleep(60000);
                Log.Info("Continuing with service startup.");
            }

            // This runs after the audit-mode wait, so a system in both states waits for each in
            // turn, including both 60-second delays.
            if (RegistryHelper.SystemOobeIsInProgress())
            {
                Log.Info("System OOBE is in progress; Waiting until OOBE has completed before initializing service.");
                i = 0;
                while (RegistryHelper.SystemOobeIsInProgress())
                {
                    i++;
                    Thread.Sleep(10000);
                    if ((i % 6) == 0) Log.Info("System OOBE still in progress...");

                    if (_stopEventReceived)
                    {
                        Log.Info("Stop event received while waiting for system to complete OOBE.");
                        return false;
                    }
                }

                // Wait for system to exit OOBE and settle
                Log.Info("System OOBE is no longer in progress.  Waiting 60 seconds...");
                Thread.Sleep(60000);
                Log.Info("Continuing with service startup.");
            }

            // Written only the first time startup gets this far, in UTC, so later runs keep the
            // original date.
            if (!RegistryHelper.SettingExists(Constants.ConfigKey.OobeDate))
            {
                Log.InfoFormat("Setting OOBE Date at {0}", DateTime.UtcNow);
                RegistryHelper.SaveSetting(Constants.ConfigKey.OobeDate, DateTime.UtcNow);
            }

            // Adds one per completed pre-init, for example a stored 4 becomes 5; a missing value
            // starts from ConfigDefault.RunCount.
            int RunCount = RegistryHelper.GetSetting(Constants.ConfigKey.RunCount, Constants.ConfigDefault.RunCount);
            RegistryHelper.SaveSetting(Constants.ConfigKey.RunCount, ++RunCount);

            return true;
        }

        protected override void OnStop()
        {
            // Set before shutdown work so that a PreInitCheck loop still waiting returns false at
            // its next check instead of going on to initialize.
            _stopEventReceived = true;
            Log.Info("UpdateService: Stop event received");

            PreStopOperations();
        }

        /// <summary>
        /// Shared by stop and system shutdown. The controller call is wrapped so that an exception
        /// from it is logged and the stopped event log entry is still written.
        /// </summary>
        private static void PreStopOperations()
        {
            // callback to ShutDownService handles shutting down the receiver and saving state
            try { Controller.Instance.ShutDownService(); }
            catch (Exception Ex) { Log.Error("   Error invoking callback to shut down controller.", Ex); }

            Log.Debug("   Service Stopped");

            Logging.WriteEventLogEntry(Strings.EventLogEntryWindowsServiceStopped, EventLogEntryType.Information);
        }


        /// <summary>
        /// Unlike OnStop, this does not set _stopEventReceived.
        /// </summary>
        protected override void OnShutdown()
        {
            Log.Info("UpdateService: Shutdown event received");

            PreStopOperations();
        }


        /// <summary>
        /// OnPowerEvent, saves state before suspend and checks the tray app after resume.
        /// </summary>
        /// <param name="powerStatus"></param>
        /// <returns></returns>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            Log.InfoFormat("UpdateService: Power event '{0}' received", powerStatus);

            // Suspend, BatteryLow and QuerySuspend persist State.Default; ResumeAutomatic does
            // nothing. ResumeCritical and ResumeSuspend rerun Heartbeat and check that the tray
            // app answers.
            switch (powerStatus)
            {
                case PowerBroadcastStatus.Suspend:
                    State.Default.Save();
                    break;

                case PowerBroadcastStatus.BatteryLow:
                    State.Default.Save();
                    break;

                case PowerBroadcastStatus.ResumeAutomatic:
                    break;

                case PowerBroadcastStatus.ResumeCritical:
                    UpdateService.Heartbeat();

                    // When the ping fails, WCF connections are reset, the handler sleeps one
                    // minute on the power-event thread, and then a tray app is launched.
                    if (!UiPrisaRixWcfSession.PingTrayApp())
                    {
                        Log.Debug("Tray app not responding to ping - resetting WCF connections.");
                        Controller.Instance.ResetWcfConnections();
                        Thread.Sleep(60000); // one minute
                        Log.Debug("Launching tray app.");
                        ImpersonationHelper.LaunchDefaultTrayApp(); // spawn a tray app instance
                    }
                    break;

                case PowerBroadcastStatus.ResumeSuspend:
                    UpdateService.Heartbeat();

                    if (!UiPrisaRixWcfSession.PingTrayApp())
                    {
                        Log.Debug("Tray app not responding to ping - resetting WCF connections.");
                        Controller.Instance.ResetWcfConnections();
                        Thread.Sleep(60000); // one minute
                        Log.Debug("Launching tray app.");
                        ImpersonationHelper.LaunchDefaultTrayApp(); // spawn a tray app instance
                    }
                    break;

                case PowerBroadcastStatus.QuerySuspend:
                    State.Default.Save();
                    break;
            }

            // Whatever the case, the base implementation supplies the return value.
            return base.OnPowerEvent(powerStatus);
        }



        /// <summary>
        /// Called from InitializeService and from resume events. Each call first tries the one-time
        /// ping (a no-op once its marker exists), then sends the rolling ping only when at least 14
        /// whole days have passed since LastPingDate.
        /// </summary>
        public static void Heartbeat()
        {
            try
            {
                Log.Debug("UpdateService.Heartbeat()");

                LogOneTimePing();

                // Seeds a date 365 days back when none exists, so the first heartbeat finds 365 ≥
                // 14 and sends the rolling ping at once.
                if (!RegistryHelper.SettingExists(Constants.ConfigKey.LastPingDate))
                    RegistryHelper.SaveSetting(Constants.ConfigKey.LastPingDate, DateTime.Now.Subtract(TimeSpan.FromDays(365)));

                DateTime LastPing = RegistryHelper.GetSetting(Constants.ConfigKey.LastPingDate, DateTime.Now.Subtract(TimeSpan.FromDays(365)));

                // TimeSpan.Days counts whole days only, for example 13 days 23 hours gives 13,
                // which is still skipped.
                int DaysSinceLastPing = DateTime.Now.Subtract(LastPing).Days;
                Log.DebugFormat("Last ping was {0}, {1} days ago.", LastPing, DaysSinceLastPing);

                if (DaysSinceLastPing < 14)
                {
                    Log.Debug("Not logging heartbeat now.");
                }
                else
                {
                    int EnableDebugLogging = RegistryHelper.GetSetting(Constants.ConfigKey.Debug_EnableDebugLogging, 0);
                    int UseTestServerCatalogs = RegistryHelper.GetSetting(Constants.ConfigKey.Debug_UseTestServerCatalogs, 0);
                    int UseTestServerAppConfig = RegistryHelper.GetSetting(Constants.ConfigKey.Debug_UseTestServerAppConfig, 0);
                    int UseTestServerDaws = RegistryHelper.GetSetting(Constants.ConfigKey.Debug_UseTestServerDaws, 0);
                    int ForceSelfUpdateInstallerFailure = RegistryHelper.GetSetting(Constants.ConfigKey.Debug_ForceSelfUpdateInstallerFailure, 0);

                    DawsClient.Event Ev = new DawsClient.Event
                    {
                        EventType = DawsClient.EventType.RollingWeeklyPingWindowsService,
                        AdditionalData1 = string.Format("AutoCheckEnabled: {0}; InstallType: {1}; LastPingDate: {2}; OobeDate: {3}", RegistryHelper.GetSetting(Constants.ConfigKey.AutoCheckEnabled, 0), RegistryHelper.GetSetting(Constants.ConfigKey.AppInstallType, 0), RegistryHelper.GetSetting(Constants.ConfigKey.LastPingDate, DateTime.MinValue.ToString("yyyyMMdd")), RegistryHelper.GetSetting(Constants.ConfigKey.OobeDate, DateTime.MinValue.ToString("yyyyMMdd")))
                    };

                    // AdditionalData2 is filled only when at least one debug setting equals 1;
                    // otherwise it is left unset.
                    if (EnableDebugLogging == 1 || UseTestServerCatalogs == 1 || UseTestServerAppConfig == 1 || UseTestServerDaws == 1 || ForceSelfUpdateInstallerFailure == 1)
                    {
                        Ev.AdditionalData2 = string.Format("Debug_EnableDebugLogging: {0}; Debug_UseTestServerCatalogs: {1}; Debug_UseTestServerAppConfig: {2}; Debug_UseTestServerDaws: {3}; Debug_ForceSelfUpdateInstallerFailure: {4}", EnableDebugLogging, UseTestServerCatalogs, UseTestServerAppConfig, UseTestServerDaws, ForceSelfUpdateInstallerFailure);
                    }

                    MiscUtils.LogEventToDaws(Ev, true);

                    // Saved without checking any result from the send, so the next rolling ping
                    // waits another 14 days even if this one failed.
                    RegistryHelper.SaveSetting(Constants.ConfigKey.LastPingDate, DateTime.Now);
                }
            }
            catch (Exception ex)
            {
                // Swallows every exception so callers (the timer thread and the power handler)
                // never see one; only the message is logged.
                Log.ErrorFormat("Error in Heartbeat: {0}", ex.Message);
            }
        }




        #region Windows Service Required Member Methods
        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Only managed disposal releases the component container; the base call always runs.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// Called last in the constructor; the name set here is the one left after construction.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "PrisaRix";
        }
        #endregion
    }
}
