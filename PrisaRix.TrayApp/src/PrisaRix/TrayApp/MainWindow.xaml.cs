/*
 * Runs the hidden main window of a system-tray client that mirrors an update service's state
 * through the static PrisaRixWcfClient. The constructor subscribes to the client's events,
 * connects and requests state. Each state push lands in AppStateDataChanged, which refreshes the
 * tray icon, tooltip and context menu. On entry into ReadyToInstall, ReadyToDownload or
 * UpdatesComplete it opens toaster balloons or sends download and install requests back to the
 * service. One-shot System.Threading timers drive polling and the hourly or daily reminders; their
 * callbacks run on thread-pool threads, while toasters are built through the dispatcher. The
 * shared ToasterIsShowing flag keeps toasters from overlapping and locks menu items, and closing
 * the window arms a five-second timer that forces the process to exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Resources;
using System.Windows.Threading;
using PrisaRix.Core;
using static PrisaRix.Core.Constants;
using PrisaRix.Core.Localization;
using PrisaRix.Core.WCF;
using PrisaRix.ExtApi;
using DawsClient;
using log4net;
using System.Windows.Automation.Peers;
using Timer = System.Threading.Timer;

namespace PrisaRix.TrayApp
{
    public partial class MainWindow
    {
        /// <summary>
        /// Declared before the icon fields so it is already set when their initializers call
        /// GetIcon, which logs; static field initializers run in textual order.
        /// </summary>
        private static readonly ILog Log = Logging.GetClientLogger();

        #region Icons
        /// <summary>
        /// Loaded once per process from the application's resources at a DPI-scaled size. GetIcon
        /// returns null for a missing resource, so any of these can be null. _iconDefault is the
        /// idle icon, _iconActive the busy one, and GetIconForNumber picks from the numbered set.
        /// </summary>
        private static readonly Icon _iconDefault = GetIcon(new Uri("Resources/dnd.ico", UriKind.Relative));
        private static readonly Icon _iconActive = GetIcon(new Uri("Resources/dnd_active.ico", UriKind.Relative));
        private static readonly Icon _iconRedDot1 = GetIcon(new Uri("Resources/dnd_r1.ico", UriKind.Relative));
        private static readonly Icon _iconRedDot2 = GetIcon(new Uri("Resources/dnd_r2.ico", UriKind.Relative));
        private static readonly Icon _iconRedDot3 = GetIcon(new Uri("Resources/dnd_r3.ico", UriKind.Relative));
        private static readonly Icon _iconRedDot4 = GetIcon(new Uri("Resources/dnd_r4.ico", UriKind.Relative));
        private static readonly Icon _iconRedDot5 = GetIcon(new Uri("Resources/dnd_r5.ico", UriKind.Relative));
        private static readonly Icon _iconRedDot6 = GetIcon(new Uri("Resources/dnd_r6.ico", UriKind.Relative));
        private static readonly Icon _iconRedDot7 = GetIcon(new Uri("Resources/dnd_r7.ico", UriKind.Relative));
        private static readonly Icon _iconRedDot8 = GetIcon(new Uri("Resources/dnd_r8.ico", UriKind.Relative));
        private static readonly Icon _iconRedDot9 = GetIcon(new Uri("Resources/dnd_r9.ico", UriKind.Relative));
        private static readonly Icon _iconRedDot9Plus = GetIcon(new Uri("Resources/dnd_r9p.ico", UriKind.Relative));

        #endregion

        #region Private Timers, Counters
        /// <summary>
        /// Delays in milliseconds for the long overload of Timer. The install and download
        /// reminders use their interval only for the first reminder after a recent poll; later ones
        /// wait 24 hours.
        /// </summary>
        private readonly long _rebootRequestInterval = Convert.ToInt64(TimeSpan.FromHours(1).TotalMilliseconds);
        private readonly long _biosReminderInterval = Convert.ToInt64(TimeSpan.FromHours(1).TotalMilliseconds);
        private readonly long _installUpdatesReminderInterval = Convert.ToInt64(TimeSpan.FromHours(1).TotalMilliseconds);
        private readonly long _downloadUpdatesReminderInterval = Convert.ToInt64(TimeSpan.FromHours(1).TotalMilliseconds);


        /// <summary>
        /// Minutes between automatic polls, read from the registry with a configured default;
        /// SetPollingTimer compares the time elapsed since the last poll against it.
        /// </summary>
        private int _pollingIntervalMinutes = RegistryHelper.GetSetting(ConfigKey.PollingIntervalMinutes,ConfigDefault.PollingIntervalMinutes);
        /// <summary>
        /// Stays false until the first state other than Initializing arrives, so
        /// AppStateDataChanged arms the polling timer only for that first state.
        /// </summary>
        private bool _gotFirstUpdateFromService = false;
        /// <summary>
        /// Local mirror of the registry auto-check setting. It gates timer-driven polls in
        /// PollingTimerExpired and the next-scan line in the tooltip, and the menu toggle flips it.
        /// </summary>
        private bool _autoCheckEnabled;
        /// <summary>
        /// The single pending poll. SetPollingTimer replaces it each time, and the auto-check
        /// toggle pauses or re-arms it.
        /// </summary>
        private Timer _pollingTimer;
        /// <summary>
        /// Time this process last ran PollingTimerExpired. DateTime.MinValue means not yet;
        /// SetPollingTimer then falls back to the service's LastPollingTime, and the reminder
        /// setters treat the last poll as more than a day old.
        /// </summary>
        private DateTime _lastPollingTime = DateTime.MinValue;


        #endregion

        /// <summary>
        /// Frames cycled by ChangeIconForAnimation, indexed by the animation counter modulo 2.
        /// </summary>
        private readonly Icon[] _iconsForAnimation = new[] { _iconActive, _iconActive };

        /// <summary>
        /// Assigned only by the connecting constructor. When true, the intro balloon appears only
        /// on the first run of a primary install.
        /// </summary>
        private readonly bool _hideIntroBalloon;
        /// <summary>
        /// True while the BIOS-installing balloon is up, so UpdatesComplete knows to close it and
        /// clear ToasterIsShowing.
        /// </summary>
        private bool _showingBiosInstalling = false;
        /// <summary>
        /// One-shot timer that closes the BIOS-installing balloon after three minutes.
        /// </summary>
        private Timer biosInstallingToasterTimer;

        /// <summary>
        /// Built by UpdateTrayIconAndContextMenu from the app state and copied onto the tray icon
        /// just before its tooltip opens.
        /// </summary>
        private string _toolTipText = "PrisaRix"; //e.g. used in custom-showed balloons to show tooltip

        //try to avoid showing multiple "tasks" at the same time
        public bool ToasterIsShowing = false;
        /// <summary>
        /// Set only when the user picks Exit. Window_Closed then also closes the WCF connection,
        /// which it skips when the service asked the app to close.
        /// </summary>
        public bool UserShutdown;

        /// <summary>
        /// One-shot reminder timers. Each is disposed when its toaster opens and re-created by the
        /// matching later button, or for downloads also by the no-network path.
        /// CheckEulaAndPollForUpdates disposes all four before a new poll.
        /// </summary>
        private Timer _rebootReminderTimer;
        private Timer _biosReminderTimer;
        private Timer _installUpdatesReminderTimer;
        private Timer _downloadUpdatesReminderTimer;
        /// <summary>
        /// Static, so it stays referenced after the window is closed until it fires and ends the
        /// process.
        /// </summary>
        private static Timer _selfDestructTimer;

        /// <summary>
        /// Once a reminder of a kind has been set, every later one of that kind waits 24 hours
        /// instead of one; nothing in this class resets these flags.
        /// </summary>
        private bool _installReminderTimerIsSet = false;
        private bool _downloadReminderTimerIsSet = false;

        /// <summary>
        /// When the pending poll is due, shown as the next-scan date in the tooltip;
        /// DateTime.MinValue until SetPollingTimer first runs.
        /// </summary>
        private DateTime _nextPollTime = DateTime.MinValue;

        /// <summary>
        /// Kept so the About menu item brings an open About window forward instead of opening
        /// another copy.
        /// </summary>
        private AboutWindow _aboutWindow;

        #region ctor

        /// <summary>
        /// Does no wiring: no WCF events, no InitializeComponent call and no tray icon.
        /// </summary>
        public MainWindow()
        {
        }

        /// <summary>
        /// hideIntroBalloon feeds ShowIntroBalloon. launchedByWindowsService only suppresses the
        /// no-connection message box, so a service-started instance that cannot connect leaves only
        /// a log entry.
        /// </summary>
        public MainWindow(bool hideIntroBalloon, bool launchedByWindowsService)
        {
            // Handlers go onto the client's static events before the client is created, so they
            // are in place for anything it raises once connected. Toast activation reopens the
            // install toaster.
            PrisaRixWcfClient.OnServiceShuttingDown += InvokeCloseWindow;
            PrisaRixWcfClient.OnPingTrayApp += Ping;
            PrisaRixWcfClient.OnSetAppStateData += AppStateDataChanged;
            PrisaRixWcfClient.OnInitializeComplete += SetInitializeComplete;
            PrisaRixWcfClient.OnAboutToUpgrade += OnAboutToUpgrade;
            ToastNotificationClass.OnToastActivated += toastActivated;

            //Create WCF client & init connection
            Log.Info("Creating WCF Client.");
            // Constructing the client attempts the connection; the outcome is read back from the
            // static CommChannelState rather than from this instance.
            var client = new PrisaRixWcfClient();

            //If connection open...
            if (PrisaRixWcfClient.CommChannelState != CommunicationState.Opened)
            {
                // On failure the window is never initialized: there are no components, no tray
                // icon and no state request, so the caller gets an inert window.
                Log.Error("The wcf client could not make a connection; closing application.");
                if (!launchedByWindowsService)
                {
                    System.Windows.Forms.MessageBox.Show(
                        Strings.MessageNoConnection,
                        "PrisaRix",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information);
                }
            }
            else
            {
                // The service handshake through Initialize runs before InitializeComponent, so it
                // happens before any UI exists.
                Log.Info("WCF Connection Opened.");
                //Start service comm
                client.Initialize();
                Log.Info("WCF Connection Initialized.");

                try
                {
                    // XAML loading failures are logged and rethrown, so construction fails instead
                    // of leaving a half-built window.
                    InitializeComponent();
                }
                catch (Exception ex)
                {
                    Log.ErrorFormat("Error in MainWindow.InitializeComponent (will rethrow): {0}",ex.Message);
                    throw;
                }
                Log.Info("Components Initialized.");
                // Must follow InitializeComponent because it sets the check mark on the auto-check
                // menu item.
                CheckAutoCheckEnabled();
                trayIcon.Visibility = Visibility.Visible;
                // The tooltip text and the menu are both recomputed just before they open, so they
                // reflect the latest state.
                trayIcon.PreviewTrayToolTipOpen += TrayToolTipOpenPreview;
                trayIcon.PreviewTrayContextMenuOpen += trayIcon_PreviewTrayContextMenuOpen;

                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                SysTrayMenuAbout.Header = String.Format(Strings.SysTrayMenuAbout, version.Major + "." + version.Minor);

                // Stored before ShowIntroBalloon runs, because that method reads it.
                _hideIntroBalloon = hideIntroBalloon;
                // Paints the icon and menu from the client's current AppStateData before the
                // requested state arrives.
                UpdateTrayIconAndContextMenu();                

                // Called on the UI thread, so Dispatcher.Invoke runs the balloon synchronously.
                Dispatcher.Invoke(DispatcherPriority.Send, new Action(ShowIntroBalloon));

                Log.Info("Requesting state from service.");
                // The reply comes back through OnSetAppStateData into AppStateDataChanged, which
                // is where the polling timer is first armed.
                PrisaRixWcfClient.RequestState();
            }
        }

        #endregion

        #region Callbacks from toaster

        /// <summary>
        /// Fired when the user activates the notification toast sent from
        /// ShowUpdatesReadyToInstallToaster. The argument string is ignored, and the in-tray
        /// install toaster opens with the service's current updates.
        /// </summary>
        private void toastActivated(string args)
        {
            ShowUpdatesReadyToInstallToaster(PrisaRixWcfClient.AppStateData.Updates);
        }

        #endregion

        #region Reminder stuff

        /// <summary>
        /// Arms the next one-shot poll from the time elapsed since the last one. With a 60-minute
        /// interval, a poll 45 minutes ago schedules the next in 15 minutes. A poll 90 minutes ago
        /// schedules one immediately, except on the OOBE day of a factory install, which waits 60
        /// minutes.
        /// </summary>
        private void SetPollingTimer()
        {
            Log.Info("Setting polling timer");

            // This process's own last poll takes precedence; before the first local poll the
            // service's LastPollingTime is used. If that is also MinValue, the elapsed minutes are
            // huge and the poll is due at once.
            DateTime dt = (_lastPollingTime == DateTime.MinValue) ? PrisaRixWcfClient.AppStateData.LastPollingTime : _lastPollingTime;
            double totalMinutes = DateTime.Now.Subtract(dt).TotalMinutes;

            if (_lastPollingTime == DateTime.MinValue)
                Log.InfoFormat("Last poll was never.");
            else
                Log.InfoFormat("Last poll was {0}, {1:0.#} minutes ago.", dt, totalMinutes);

            // The pending timer is disposed first, so a manual check does not leave it to fire and
            // start a second chain.
            if (_pollingTimer != null)
                _pollingTimer.Dispose();

            if (totalMinutes < _pollingIntervalMinutes)
            {
                double minutes = _pollingIntervalMinutes - totalMinutes;
                Log.InfoFormat("Scheduling next poll for {0:0.#} minutes from now.", minutes); 
                // An infinite period makes every polling timer one-shot; repetition only comes from
                // PollingTimerExpired calling SetPollingTimer.
                _pollingTimer = new Timer(
                    PollingTimerExpired,
                    String.Format("Scheduled for {0} minutes by SetPollingTimer", minutes),
                    TimeSpan.FromMinutes(minutes),
                    Timeout.InfiniteTimeSpan);
                // Recorded for the tooltip's next-scan date.
                _nextPollTime = DateTime.Now.AddMinutes(minutes);
            }
            else
            {
                // These settings only select the OOBE branch; the install type is read for the log
                // line alone.
                bool originallyFactoryInstalled = RegistryHelper.GetSetting(ConfigKey.OriginallyFactoryInstalled, 0) == 1;
                int appInstallType = RegistryHelper.GetSetting(ConfigKey.AppInstallType, 0);
                // The default formats DateTime.MinValue as 00010101, which never matches today's
                // date, so an absent setting falls through to an immediate poll.
                string OobeDate = RegistryHelper.GetSetting(ConfigKey.OobeDate, DateTime.MinValue.ToString("yyyyMMdd"));
                string utcDateTime = DateTime.UtcNow.ToString("yyyyMMdd");
                
                Log.InfoFormat("Originally Factory Installed: {0} / Current Install Type: {1} / DU OobeDate {2} / UtcNow: {3}", originallyFactoryInstalled,appInstallType,OobeDate,utcDateTime);
                
                // Both dates are compared as yyyyMMdd strings in UTC, so the 60-minute delay
                // applies for the whole UTC day recorded as the OOBE date.
                if (originallyFactoryInstalled && OobeDate == utcDateTime)
                {
                    Log.InfoFormat("OOBE Case: Scheduling next poll for 60 minutes from now.");
                    _pollingTimer = new Timer(PollingTimerExpired, "Scheduled for 60 minutes by SetPollingTimer (OOBE Case)", TimeSpan.FromMinutes(60), Timeout.InfiniteTimeSpan); //Hardcode a 60 minute polling if OOBE
                    _nextPollTime = DateTime.Now.AddMinutes(60);
                }
                else
                {
                    Log.InfoFormat("Scheduling next poll for right now.");
                    // A zero due time fires PollingTimerExpired on a thread-pool thread right
                    // away, and that method calls back into SetPollingTimer.
                    _pollingTimer = new Timer(PollingTimerExpired, "Scheduled for immediate expiration by SetPollingTimer", TimeSpan.Zero, Timeout.InfiniteTimeSpan);
                    _nextPollTime = DateTime.Now;
                }
            }
        }

        #region SetTimers

        /// <summary>
        /// Replaces the field with a new one-hour timer. When it fires, RebootRequestTimerExpired
        /// shows the reboot toaster only if no other toaster is up.
        /// </summary>
        private void SetRebootReminderTimer()
        {
            Log.Info("Setting reboot reminder timer");
            // All reminder intervals are one hour expressed in milliseconds (3,600,000); an infinite
            // period makes the reminder fire only once.
            _rebootReminderTimer = new Timer(RebootRequestTimerExpired, null, _rebootRequestInterval, Timeout.Infinite); //Just show once
        }

        /// <summary>
        /// One hour after "later" on the BIOS toaster, BiosRequestTimerExpired offers the BIOS
        /// install again unless another toaster is showing.
        /// </summary>
        private void SetBiosReminderTimer()
        {
            Log.Info("Setting BIOS installation reminder timer");
            _biosReminderTimer = new Timer(BiosRequestTimerExpired, null, _biosReminderInterval, Timeout.Infinite); //Just show once
        }


        /// <summary>
        /// The first reminder after a poll within the last 24 hours waits one hour. Any later
        /// reminder, or any reminder when the last local poll is older than a day or never
        /// happened, waits 24 hours. For example, "later" clicked two hours after a poll gives one
        /// hour; clicking it again gives 24.
        /// </summary>
        private void SetInstallUpdatesReminderTimer()
        {
            Log.Info("Setting update installation reminder timer...");
            if (_installReminderTimerIsSet || (DateTime.Now - _lastPollingTime).TotalHours > 24)
            {
                Log.InfoFormat("...for 24 hours from now (last poll was {0} hours ago).", (DateTime.Now-_lastPollingTime).TotalHours); 
                _installUpdatesReminderTimer = new Timer(InstallUpdatesReminderTimerExpired, null, (long)(TimeSpan.FromHours(24).TotalMilliseconds), Timeout.Infinite); //Just show once
            }
            else
            {
                Log.Info("...for 1 hour from now."); 
                _installUpdatesReminderTimer = new Timer(InstallUpdatesReminderTimerExpired, null, _installUpdatesReminderInterval, Timeout.Infinite); //Just show once
            }

            _installReminderTimerIsSet = true;
        }

        /// <summary>
        /// Same one-hour-then-daily rule as the install reminder, with its own flag;
        /// ReadyToDownload also uses it when there is no network.
        /// </summary>
        private void SetDownloadUpdatesReminderTimer()
        {
            Log.Info("Setting update download reminder timer...");
            if (_downloadReminderTimerIsSet || (DateTime.Now - _lastPollingTime).TotalHours > 24)
            {
                Log.InfoFormat("...for 24 hours from now (last poll was {0} hours ago).", (DateTime.Now - _lastPollingTime).TotalHours); 
                _downloadUpdatesReminderTimer = new Timer(DownloadUpdatesReminderTimerExpired, null, (long)(TimeSpan.FromHours(24).TotalMilliseconds), Timeout.Infinite); //Just show once
            }
            else
            {
                Log.Info("...for 1 hour from now."); 
                _downloadUpdatesReminderTimer = new Timer(DownloadUpdatesReminderTimerExpired, null, _downloadUpdatesReminderInterval, Timeout.Infinite); //Just show once
            }

            _downloadReminderTimerIsSet = true; 
        }

        #endregion

        #region Handling user interaction with toasters

        /// <summary>
        /// Clears the toaster flag before re-arming, so the reminder can show its toaster when it
        /// fires.
        /// </summary>
        private void UserClickedUpdateBiosLater()
        {
            Log.Info("User clicked update BIOS later.");
            ToasterIsShowing = false;
            SetBiosReminderTimer();
        }

        /// <summary>
        /// Clears the toaster flag, re-arms the install reminder and records the choice through
        /// MiscUtils.LogEventToDaws.
        /// </summary>
        private void UserClickedInstallLaterButton()
        {
            Log.Info("User clicked install later button.");
            ToasterIsShowing = false;
            SetInstallUpdatesReminderTimer();

            var daws_e = new Event { EventType = EventType.ToasterAction, ItemName = "Install Later" };
            MiscUtils.LogEventToDaws(daws_e);
        }

        /// <summary>
        /// Download counterpart of the install-later handler: clears the flag, re-arms the download
        /// reminder and records the choice.
        /// </summary>
        private void UserClickedDownloadLaterButton()
        {
            Log.Info("User clicked download later button.");
            ToasterIsShowing = false;
            SetDownloadUpdatesReminderTimer();

            var daws_e = new Event { EventType = EventType.ToasterAction, ItemName = "Download Later" };
            MiscUtils.LogEventToDaws(daws_e);
        }

        /// <summary>
        /// Clears the flag, arms the one-hour reboot reminder and records the choice.
        /// </summary>
        private void UserClickedRebootLaterButton()
        {
            Log.Info("User clicked reboot later button.");
            ToasterIsShowing = false;
            SetRebootReminderTimer();

            var daws_e = new Event { EventType = EventType.ToasterAction, ItemName = "Reboot Later" };
            MiscUtils.LogEventToDaws(daws_e);
        }

        #region Reminder timers expired

        /// <summary>
        /// Called by the polling timer on a thread-pool thread, or directly on the UI thread by
        /// Check for Updates with the string "User Clicked Menu Item". _lastPollingTime is stamped
        /// before SetPollingTimer, so elapsed time is near zero and the next poll is a full
        /// interval away. The chain therefore continues even when this poll is skipped.
        /// </summary>
        private void PollingTimerExpired(Object obj)
        {
            if (obj != null)
                Log.InfoFormat("Polling timer has expired; reason is '{0}'",obj);
            else
                Log.Info("Polling timer has expired.");

            _lastPollingTime = DateTime.Now;
            SetPollingTimer();

            // Only the manual menu string bypasses the auto-check and battery gates. Every timer
            // passes a descriptive non-null string, so timer-driven polls are always gated, and so
            // is a null state.
            if (obj == null || (String)obj != "User Clicked Menu Item")
            {

                if(!_autoCheckEnabled)
                {
                    Log.Info("AutoCheck is not enabled; not polling.");
                    return;
                }

                // Below 20 percent battery this poll is skipped; the timer already re-armed above
                // tries again one interval later.
                if (Win32Helper.BatteryLifePercent() < 20)
                {
                    Log.WarnFormat("Not polling for updates because battery charge is {0}.", Win32Helper.BatteryLifePercent());
                    return;
                }
            }

            CheckEulaAndPollForUpdates();
        }

        /// <summary>
        /// A reminder that fires while another toaster is up is dropped, because the timer is
        /// one-shot and nothing re-arms it here.
        /// </summary>
        private void RebootRequestTimerExpired(Object obj)
        {
            Log.Info("Reboot request timer has expired.");
            if(!ToasterIsShowing)
                Dispatcher.Invoke(DispatcherPriority.Send, new Action(ShowRebootToaster));
        }

        private void BiosRequestTimerExpired(Object obj)
        {
            Log.Info("BIOS installation request timer has expired.");
            if(!ToasterIsShowing)
                Dispatcher.Invoke(DispatcherPriority.Send, new Action(ShowBiosReadyToInstallToaster));
        }

        /// <summary>
        /// Unlike the reboot and BIOS reminders, this does not check ToasterIsShowing;
        /// ReadyToInstall always opens the install toaster with the service's current update list.
        /// </summary>
        private void InstallUpdatesReminderTimerExpired(Object obj)
        {
            Log.Info("Updates installation request timer has expired.");
            ReadyToInstall(PrisaRixWcfClient.AppStateData.Updates);
        }

        /// <summary>
        /// ReadyToDownload re-checks the network, so this reminder may download without asking,
        /// prompt the user, or set yet another reminder.
        /// </summary>
        private void DownloadUpdatesReminderTimerExpired(Object obj)
        {
            Log.Info("Updates download request timer has expired.");
            ReadyToDownload(PrisaRixWcfClient.AppStateData.Updates);
        }

        #endregion

        #endregion

        #endregion

        #region Context menu and tooltip utilities

        private void trayIcon_PreviewTrayContextMenuOpen(object sender, RoutedEventArgs e)
        {
            UpdateContextMenu();
        }

        /// <summary>
        /// Each call first resets every item to a baseline: Check for Updates disabled, the other
        /// actions enabled, and only Check for Updates visible. It then applies the current state.
        /// Exceptions are logged, not thrown, because this runs on menu opening and on every state
        /// push.
        /// </summary>
        private void UpdateContextMenu()
        {
            try
            {
                AppState appState = PrisaRixWcfClient.AppStateData.AppState;

                SysTrayMenuCheckForUpdates.IsEnabled = false;
                SysTrayMenuAutoCheck.IsEnabled = true;
                SysTrayMenuLaunchSupportUrl.IsEnabled = true;
                SysTrayMenuAbout.IsEnabled = true;
                SysTrayMenuCheckForUpdates.Visibility = Visibility.Visible;
                SysTrayMenuStop.Visibility = Visibility.Collapsed;
                SysTrayMenuInstallUpdates.Visibility = Visibility.Collapsed;
                SysTrayMenuDownloadUpdates.Visibility = Visibility.Collapsed;

                // While the BIOS is installing, About is disabled too; the reset above re-enables it
                // once the state changes.
                if (appState == AppState.InstallingBios)
                {
                    SysTrayMenuCheckForUpdates.IsEnabled = false;
                    SysTrayMenuAutoCheck.IsEnabled = false;
                    SysTrayMenuLaunchSupportUrl.IsEnabled = false;
                    SysTrayMenuAbout.IsEnabled = false;
                    return;
                }

                // With a toaster up, manual checks and the auto-check toggle are locked, but the
                // support link stays usable; no state-specific item is revealed.
                if (ToasterIsShowing)
                {
                    SysTrayMenuCheckForUpdates.IsEnabled = false;
                    SysTrayMenuAutoCheck.IsEnabled = false;
                    SysTrayMenuLaunchSupportUrl.IsEnabled = true;
                    return;
                }

                // Manual checks are offered only in the same idle states in which
                // CheckEulaAndPollForUpdates is willing to poll.
                if (appState == AppState.UpdateCheckCancelling ||
                    appState == AppState.UpdateCheckCancelled || appState == AppState.UpdatesComplete)
                    SysTrayMenuCheckForUpdates.IsEnabled = true;

                Log.DebugFormat("AppState is {0}", appState);

                // At most one extra item is revealed per state: Stop while downloading, Install or
                // Download when ready. Initializing instead locks the auto-check toggle.
                switch (appState)
                {
                    case AppState.Initializing:
                        SysTrayMenuAutoCheck.IsEnabled = false;
                        break;
                    case AppState.Downloading:
                        SysTrayMenuStop.Visibility = Visibility.Visible;
                        break;
                    case AppState.ReadyToInstall:
                        SysTrayMenuInstallUpdates.Visibility = Visibility.Visible;
                        break;
                    case AppState.ReadyToDownload:
                        SysTrayMenuDownloadUpdates.Visibility = Visibility.Visible;
                        break;
                }
            }
            catch (Exception e)
            {
                Log.Error("Some error in UpdateContextMenu().", e);
            }
        }

        #endregion

        #region Icon Utilities

        /// <summary>
        /// Scales the 16-pixel tray icon by screen DPI over 96, reading DPI through reflection from
        /// a non-public SystemParameters property. At 144 DPI the factor is 1.5 and the icon is
        /// 24x24. A missing resource returns null; if the DPI read fails, a warning is logged and
        /// the icon is built at the file's default size.
        /// </summary>
        private static Icon GetIcon(System.Uri uri)
        {
            StreamResourceInfo sri = Application.GetResourceStream(uri);
            if (sri == null)
                return null;

            try
            {
                PropertyInfo dpiProperty =
                    typeof(SystemParameters).GetProperty("Dpi",BindingFlags.NonPublic | BindingFlags.Static);
                int dpi = (int)dpiProperty.GetValue(null, null);
                Log.DebugFormat("dpi is {0}", dpi);

                double factor = dpi/96.0;

                using (Stream stream = sri.Stream)
                    return new Icon(stream, (int)(16 * factor), (int)(16 * factor));
            }
            catch (Exception)
            {
                Log.Warn("Error calculating DPI to scale icon.");
            }
            using (Stream stream = sri.Stream)
                return new Icon(stream);
        }

        #endregion

        #region callbacks from SysTrayIcon

        /// <summary>
        /// Copies the latest state text onto the icon only when the tooltip is about to open.
        /// </summary>
        private void TrayToolTipOpenPreview(object sender, RoutedEventArgs e)
        {
            trayIcon.ToolTipText = _toolTipText;
        }

        #endregion

        #region Misc utilities

        #region First-time AutoCheck / intro balloon

        /// <summary>
        /// Reads auto-check from the registry, where 1 means on and any other value off, and
        /// mirrors it onto the menu check mark; the constructor calls it once.
        /// </summary>
        private void CheckAutoCheckEnabled()
        {
            _autoCheckEnabled = RegistryHelper.GetSetting(ConfigKey.AutoCheckEnabled, 0) == 1;
            SysTrayMenuAutoCheck.IsChecked = _autoCheckEnabled;
        }

        #endregion Auto Start

        #region Showing top-of-tray balloon

        /// <summary>
        /// Shows the balloon when the caller did not ask to hide it, or regardless of that on the
        /// first run of a primary install. For example, hideIntroBalloon true with
        /// IntroBalloonShown 0 and install type Primary still shows it. IntroBalloonShown is then
        /// set to 1 through the service, so the first-run branch is taken only once.
        /// </summary>
        private void ShowIntroBalloon()
        {
            try
            {
                bool showBalloon = false;
                if (!_hideIntroBalloon)
                    showBalloon = true;

                if (RegistryHelper.GetSetting(ConfigKey.IntroBalloonShown, 0) == 0 &&
                    (AppInstallTypes)RegistryHelper.GetSetting(ConfigKey.AppInstallType, 0) == AppInstallTypes.Primary)
                {
                    showBalloon = true;
                    PrisaRixWcfClient.SetAppSetting(ConfigKey.IntroBalloonShown, 1);
                }
                if (showBalloon)
                    trayIcon.ShowBalloonTip("PrisaRix", Strings.MessageIntro, BalloonIcon.Info);
            }
            catch (Exception e)
            {
                Log.Error("Error in ShowIntroBalloon:", e);
            }
        }

        #endregion

        #region Ping

        /// <summary>
        /// Answers the service's ping with true whenever this handler runs; the string is ignored.
        /// </summary>
        private static bool Ping(string pingStr)
        {
            return true;
        }

        #endregion

        #endregion

        #region WCF Event Handlers

        /// <summary>
        /// Closes the window on the UI thread when the service announces shutdown. UserShutdown
        /// stays false, so Window_Closed leaves the WCF connection alone.
        /// </summary>
        private void InvokeCloseWindow()
        {
            Log.Info("Closing tray app (Windows Service is stopping).");
            Dispatcher.Invoke(DispatcherPriority.Send, new Action(Close));
        }
        #endregion

        #region Showing toaster balloons

        /// <summary>
        /// Marshals onto the UI thread itself, so timer callbacks can call it directly. The pending
        /// reboot reminder is disposed first so it cannot fire while this toaster is open; "later"
        /// arms a fresh one-hour reminder.
        /// </summary>
        public void ShowRebootToaster()
        {
            Dispatcher.Invoke(DispatcherPriority.Send, new Action(
              () =>
                  {
                      try
                      {
                          //Set the tool tip
                          trayIcon.ToolTipText = "PrisaRix" + Environment.NewLine + String.Format(Strings.ToolTipAppStatusUpToDate, PrisaRixWcfClient.AppStateData.LastPollingTime.ToShortDateString() + Environment.NewLine + Strings.ToasterMessageRebootRequired);

                          var toaster = new ToasterAllDone();

                          if (_rebootReminderTimer != null)
                              _rebootReminderTimer.Dispose();

                          toaster.OnRebootLaterClicked += UserClickedRebootLaterButton;

                          toaster.Message = Strings.ToasterMessageRebootRequired;
                          toaster.BalloonIcon = "/ElveTra;component/Resources/drivers_and_downloads_32.png";
                          // Set before the balloon is shown, so reminder callbacks and the context
                          // menu see it immediately.
                          ToasterIsShowing = true;
                          trayIcon.ShowCustomBalloon(toaster, System.Windows.Controls.Primitives.PopupAnimation.Slide, null);
                      }
                      catch (Exception e)
                      {
                          Log.Error("Error in ShowRebootToaster", e);
                      }
                  }));
        }

        /// <summary>
        /// Offers the BIOS install now or later: "now" goes to UserClickedInstallBios and "later"
        /// arms a one-hour reminder. Any pending BIOS reminder is disposed first so it cannot fire
        /// over this toaster.
        /// </summary>
        public void ShowBiosReadyToInstallToaster()
        {
            Dispatcher.Invoke(DispatcherPriority.Send, new Action(
              () =>
              {
                  try
                  {
                      //Set the tool tip
                      trayIcon.ToolTipText = "PrisaRix" + Environment.NewLine + String.Format(Strings.ToolTipAppStatusUpToDate, PrisaRixWcfClient.AppStateData.LastPollingTime.ToShortDateString() + Environment.NewLine + Strings.ToasterMessageRebootRequired); 

                      var toaster = new ToasterBios();

                      if (_biosReminderTimer != null)
                          _biosReminderTimer.Dispose();

                      toaster.OnUpdateBiosLaterClicked += UserClickedUpdateBiosLater;
                      toaster.OnUpdateBiosNowClicked += UserClickedInstallBios;

                      toaster.BalloonTitle = AppDisplayName;
                      toaster.Message = Strings.ToasterMessageUpdateBios;
                      toaster.BalloonIcon = "/ElveTra;component/Resources/drivers_and_downloads_32.png";
                      ToasterIsShowing = true;
                      trayIcon.ShowCustomBalloon(toaster, System.Windows.Controls.Primitives.PopupAnimation.Slide, null);
                  }
                  catch (Exception e)
                  {
                      Log.Error("Error in ShowBiosReadyToInstallToaster", e);
                  }
              }));
        }

        /// <summary>
        /// Refuses when the battery is under 20 percent or AC power is off, showing a stop message
        /// box on the default desktop. On that path the toaster flag is already cleared and no BIOS
        /// reminder is re-armed.
        /// </summary>
        private void UserClickedInstallBios()
        {
            ToasterIsShowing = false;
            if (Win32Helper.BatteryLifePercent() < 20 || !Win32Helper.AcPowerStatusOn())
            {
                System.Windows.Forms.MessageBox.Show("Cannot complete BIOS upgrade.  Please plug in your system and try again.","PrisaRix",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Stop,System.Windows.Forms.MessageBoxDefaultButton.Button1,System.Windows.Forms.MessageBoxOptions.DefaultDesktopOnly);
                Log.WarnFormat("Not instaling BIOS Update.  Battery charge is {0}; AC power is {1}.", Win32Helper.BatteryLifePercent(), Win32Helper.AcPowerStatusOn() ? "plugged in" : "NOT plugged in");
                return;
            }

            // Sends at most the first update whose type is BIOS, compared case-insensitively
            // through ToUpper. If none matches, an empty list is still passed to InstallBios.
            var updates = new List<Update>();
            foreach (Update update in PrisaRixWcfClient.AppStateData.Updates)
            {
                if (update.Type.ToUpper() == "BIOS")
                {
                    Log.InfoFormat("Found BIOS to install.  I should be installing BIOS {0} {1} at: \n\t{2}", update.Name, update.Version, update.LocalPath);
                    try
                    {
                        updates.Add(update);
                    }
                    catch (Exception e)
                    {
                        Log.Error("Error Launching BIOS Update", e);
                    }
                    break;
                }
            }
            Log.Info("Asking Update Service to install BIOS:");
            PrisaRixWcfClient.InstallBios(updates);
        }

        /// <summary>
        /// Used for WWAN connections and from the menu: Download sends the chosen updates and
        /// Cancel arms the download reminder. The message counts the service's current list, not
        /// the parameter, and keeps the toaster's default when that list is null. Three updates
        /// give the multiple-updates message formatted with 3.
        /// </summary>
        private void ShowUpdatesReadyToDownloadToaster(List<Update> updates)
        {
            Dispatcher.Invoke(DispatcherPriority.Send, new Action(
              () =>
              {
                  try
                  {
                      if (_downloadUpdatesReminderTimer != null)
                          _downloadUpdatesReminderTimer.Dispose();

                      var toaster = new ToasterUpdatesReady();
                      toaster.Updates = updates;
                      toaster.OnUpdateClicked += UserClickedDownloadButton;
                      toaster.OnCancelClicked += UserClickedDownloadLaterButton;

                      //Message body
                      AppStateData asd = PrisaRixWcfClient.AppStateData;
                      if (asd.Updates != null)
                      {
                          int count = asd.Updates.Count;
                          if (count == 1)
                              toaster.Message = Strings.MessageReadyToDownloadSingle;
                          else
                              toaster.Message = String.Format(Strings.MessageReadyToDownloadMultiple, count);
                      }

                      //Buttons
                      toaster.UpdateButtonText.Text = Strings.ButtonTextDownloadNow;

                      //Show balloon
                      toaster.BalloonIcon = "/ElveTra;component/Resources/drivers_and_downloads_32.png";
                      ToasterIsShowing = true;
                      trayIcon.ShowCustomBalloon(toaster, System.Windows.Controls.Primitives.PopupAnimation.Slide, null);
                  }
                  catch (Exception e)
                  {
                      Log.Error("Error in ShowUpdatesReadyToDownloadToaster", e);
                  }
              }));
        }

        /// <summary>
        /// The toaster has no buttons. It closes either when UpdatesComplete sees
        /// _showingBiosInstalling or after three minutes through BiosInstallingTimerExpired.
        /// </summary>
        private void ShowBiosInstallingToaster()
        {
            Dispatcher.Invoke(DispatcherPriority.Send, new Action(
              () =>
              {
                  try
                  {
                      Log.Info("Showing BIOS Installing Toaster.");

                      var toaster = new ToasterBiosInstalling();

                      toaster.BalloonIcon = "/ElveTra;component/Resources/drivers_and_downloads_32.png";
                      ToasterIsShowing = true;
                      trayIcon.ShowCustomBalloon(toaster, System.Windows.Controls.Primitives.PopupAnimation.Slide, null);

                      Log.Info("BIOS Installing Toaster will disappear in 3 minutes.");
                      // Replaces the field on each call; the three-minute countdown starts when
                      // the toaster is shown.
                      biosInstallingToasterTimer = new Timer(BiosInstallingTimerExpired, null, TimeSpan.FromMinutes(3), Timeout.InfiniteTimeSpan);
                      _showingBiosInstalling = true;
                  }
                  catch (Exception e)
                  {
                      Log.Error("Error in ShowBiosInstallingToaster", e);
                  }
              }));

        }

        /// <summary>
        /// Runs on a thread-pool thread three minutes after the installing toaster was shown.
        /// </summary>
        private void BiosInstallingTimerExpired(Object obj)
        {
            Log.InfoFormat("Closing BIOS installing baloon after extended inactivity.");
            trayIcon.CloseBalloon();
        }

        /// <summary>
        /// Shown on entry into ReadyToInstall, from the install reminder, from the menu item and on
        /// toast activation. Alongside the tray balloon it sends a system notification toast with
        /// the same message; activating that toast calls toastActivated, which opens this toaster
        /// again.
        /// </summary>
        private void ShowUpdatesReadyToInstallToaster(List<Update> updates)
        {
            Dispatcher.Invoke(DispatcherPriority.Send, new Action(
              () =>
              {
                  try
                  {
                      if (_installUpdatesReminderTimer != null)
                          _installUpdatesReminderTimer.Dispose();

                      var toaster = new ToasterUpdatesReady();

                      toaster.Updates = updates;
                      toaster.OnUpdateClicked += UserClickedInstallButton;
                      toaster.OnCancelClicked += UserClickedInstallLaterButton;

                      //Message body
                      AppStateData asd = PrisaRixWcfClient.AppStateData;
                      if (asd.Updates != null)
                      {
                          int count = asd.Updates.Count;
                          if (count == 1)
                              toaster.Message = Strings.MessageReadyToInstallSingle;
                          else
                              toaster.Message = String.Format(Strings.MessageReadyToInstallMultiple, count);
                      }

                      //Show balloon
                      toaster.BalloonIcon = "/ElveTra;component/Resources/drivers_and_downloads_32.png";
                      ToasterIsShowing = true;
                      trayIcon.ShowCustomBalloon(toaster, System.Windows.Controls.Primitives.PopupAnimation.Slide, null);

                      string[] args = {"PrisaRix","", toaster.Message};
                      // The message array holds the title, an empty second entry and the toaster
                      // text. A false result only logs a warning, and the tray balloon stays up.
                      if (!ToastNotificationClass.sendToast(args)) {
                          Log.Warn("Unable to show the Win8 notification toast.");
                      }
                  }
                  catch (Exception e)
                  {
                      Log.Error("Error in ShowUpdatesReadyToDownloadToaster", e);
                  }
              }));
        }						
        #endregion

        #region Task-oriented methods (checking for eula, polling for updates...)



        private void CheckEulaAndPollForUpdates()
        {
            if (!UserHasAgreedToEula())
            {
                Log.Info("Time to poll, but user has not agreed to EULA.; Showing EULA toaster.");
                return;
            }

            //Only poll again when the last check has completed or was cancelled
            AppState appState = PrisaRixWcfClient.AppStateData.AppState;
            // Before asking the service for a new poll in an idle state, all four reminder timers
            // are disposed so reminders from the previous round cannot fire over the new check's
            // results. In busy states the poll is skipped until the next timer.
            if (appState == AppState.UpdateCheckCancelling || appState == AppState.UpdateCheckCancelled || appState == AppState.UpdatesComplete)
            {
                if (_rebootReminderTimer != null)
                    _rebootReminderTimer.Dispose();
                if (_biosReminderTimer != null)
                    _biosReminderTimer.Dispose();
                if (_installUpdatesReminderTimer != null)
                    _installUpdatesReminderTimer.Dispose();
                if (_downloadUpdatesReminderTimer != null)
                    _downloadUpdatesReminderTimer.Dispose();

                PrisaRixWcfClient.PollForUpdates();
                return;
            }

            Log.InfoFormat("Time to poll, app state is {0}, so not polling.", appState);
        }

        /// <summary>
        /// Sends exactly the updates the toaster hands back, logging each one, then records the
        /// choice.
        /// </summary>
        private void UserClickedInstallButton(List<Update> updates)
        {
            ToasterIsShowing = false;
            Log.Info("Asking Update Service to install updates:");

            foreach (Update u in updates)
                Log.InfoFormat("\t{0}\t{1}\t{2}\t{3}\t{4}",u.Type,u.Name,u.Version,u.Status,u.LocalPath);

            PrisaRixWcfClient.Install(updates);

            var daws_e = new Event { EventType = EventType.ToasterAction, ItemName = "Install" };
            MiscUtils.LogEventToDaws(daws_e);
        }

        /// <summary>
        /// Download counterpart of the install handler: logs each update, asks the service to
        /// download them and records the choice.
        /// </summary>
        private void UserClickedDownloadButton(List<Update> updates)
        {
            ToasterIsShowing = false;
            Log.Info("Asking Update Service to download updates:");

            foreach (Update u in updates)
                Log.InfoFormat("\t{0}\t{1}\t{2}\t{3}\t{4}", u.Type, u.Name, u.Version, u.Status, u.LocalPath);

            PrisaRixWcfClient.Download(updates);

            var daws_e = new Event { EventType = EventType.ToasterAction, ItemName = "Download" };
            MiscUtils.LogEventToDaws(daws_e);
        }

        /// <summary>
        /// Handles every state push from the service. The asd argument is only logged; transitions
        /// are judged from the client's PrevAppStateData and AppStateData, so each readiness action
        /// fires once per entry into its state. For example, Checking followed by ReadyToInstall
        /// opens the install toaster, and a second ReadyToInstall push does not.
        /// </summary>
        private void AppStateDataChanged(AppStateData asd)
        {
            //**Update State
            Log.InfoFormat("Got state of '{0}'", asd);

            if (!_gotFirstUpdateFromService && asd.AppState != AppState.Initializing)
            {
                Log.InfoFormat("Got first non-initializing state update from service.  Setting polling timer now.");
                _gotFirstUpdateFromService = true;
                SetPollingTimer();
            }

            UpdateTrayIconAndContextMenu();

            AppState previous = PrisaRixWcfClient.PrevAppStateData.AppState;
            AppState current = PrisaRixWcfClient.AppStateData.AppState;

            //**Detect Readiness
            if (previous != AppState.ReadyToInstall && current == AppState.ReadyToInstall)
            {
                Log.InfoFormat("AppState changed from {0} to 'ReadyToInstall'; Executing ReadyToInstall functions.",previous);
                ReadyToInstall(PrisaRixWcfClient.AppStateData.Updates);
            }

            if (previous != AppState.ReadyToDownload && current == AppState.ReadyToDownload)
            {
                Log.InfoFormat("AppState changed from {0} to 'ReadyToDownload'; Executing ReadyToDownload functions.", previous);
                ReadyToDownload(PrisaRixWcfClient.AppStateData.Updates);
            }

            if (previous != AppState.UpdatesComplete && current == AppState.UpdatesComplete)
            {
                Log.InfoFormat("AppState changed from {0} to 'UpdatesComplete'; Executing UpdatesComplete functions.", previous);
                UpdatesComplete(PrisaRixWcfClient.AppStateData.Updates);
            }

            // This check has no previous-state test, so the installing toaster is requested on
            // every push while the state is InstallingBios.
            if (current == AppState.InstallingBios)
            {
                Log.InfoFormat("AppState changed from {0} to 'InstallingBios'; Executing InstallingBios functions.", previous);
                ShowBiosInstallingToaster();
            }

            return;
        }

        /// <summary>
        /// Subscribed to OnInitializeComplete; the argument is not used.
        /// </summary>
        private void SetInitializeComplete(string Supported)
        {
        }

        /// <summary>
        /// Same close path as a service shutdown. UserShutdown stays false, so the WCF connection
        /// is not closed from here.
        /// </summary>
        private void OnAboutToUpgrade()
        {
            Log.Info("Closing tray app (Windows Service is about to upgrade itself).");
            Dispatcher.Invoke(DispatcherPriority.Send, new Action(Close));
        }

        /// <summary>
        /// Takes one of three paths. On a WWAN connection the user is asked first; on any other
        /// connected network all updates are downloaded without a prompt; with no network the
        /// download reminder is armed.
        /// </summary>
        private void ReadyToDownload(List<Update> updates)
        {
            Log.InfoFormat("Update Service is ready to download {0} updates:",updates.Count);
            foreach (Update u in updates)
                Log.InfoFormat("\t{0}\t{1}\t{2}\t{3}\t{4}", u.Type, u.Name, u.Version, u.Status, u.LocalPath);

            //Download or prompt to download unless we don't have a network connection, in which case set a reminder
            if (NetworkUtilsApi.IsNetworkConnected())
            {
                //If Network is WWAN, prompt user for confirmation
                if (NetworkUtilsApi.NetworkConnectionIsWwan())
                {
                    Log.InfoFormat("Network connection is WWAN - prompt user to download.");
                    ShowUpdatesReadyToDownloadToaster(updates);
                }
                else
                {
                    Log.InfoFormat("Asking Update service to download all updates.");
                    PrisaRixWcfClient.Download(updates);
                }
            }
            else
            {
                Log.InfoFormat("Network not connected - calling SetDownloadUpdatesReminderTimer");
                SetDownloadUpdatesReminderTimer();
            }
        }

        /// <summary>
        /// Logs the update list and then always opens the install toaster.
        /// </summary>
        private void ReadyToInstall(List<Update> updates)
        {
            Log.InfoFormat("Update Service is ready to install {0} updates:", updates.Count);
            foreach (Update u in updates)
                Log.InfoFormat("\t{0}\t{1}\t{2}\t{3}\t{4}", u.Type, u.Name, u.Version, u.Status, u.LocalPath);

            ShowUpdatesReadyToInstallToaster(updates);
        }

        /// <summary>
        /// Checks every update: any PendingReboot status sets the reboot flag and any BIOS type
        /// sets the BIOS flag. A BIOS update takes precedence, so the BIOS toaster is offered
        /// instead of the reboot toaster. A BIOS-installing balloon that is still up is closed at
        /// the end.
        /// </summary>
        private void UpdatesComplete(List<Update> updates)
        {
            Log.InfoFormat("Update Service has installed {0} updates:", updates.Count);
            bool rebootRequired = false;
            bool biosInstalled = false;

            foreach (Update u in updates)
            {
                Log.InfoFormat("\t{0}\t{1}\t{2}\t{3}\t{4}", u.Type, u.Name, u.Version, u.Status, u.LocalPath);
                if (u.Status == UpdateStatus.PendingReboot)
                    rebootRequired = true;
                if (u.Type.ToUpper() == "BIOS")
                   biosInstalled = true;
            }
            
            if (biosInstalled)
            {
                Log.Info("One of the updates is a BIOS update.  Asking for user permission.");
                ShowBiosReadyToInstallToaster();
            }
            else if (rebootRequired)
            {
                Log.Info("One of the updates requires a reboot; asking user to reboot.");
                ShowRebootToaster();
            }
            if (_showingBiosInstalling)
            {
                _showingBiosInstalling = false;
                trayIcon.CloseBalloon();
                ToasterIsShowing = false;
            }
        }

        #endregion

        #region Icon utilities

        /// <summary>
        /// Maps an update count onto the badge icons: 0 gives the plain icon, 1 to 9 the numbered
        /// ones, and anything else the nine-plus icon; 12 gives the nine-plus badge.
        /// </summary>
        private Icon GetIconForNumber(int number)
        {
            switch (number)
            {
                case 0:
                    return _iconDefault;

                case 1:
                    return _iconRedDot1;

                case 2:
                    return _iconRedDot2;

                case 3:
                    return _iconRedDot3;

                case 4:
                    return _iconRedDot4;

                case 5:
                    return _iconRedDot5;

                case 6:
                    return _iconRedDot6;

                case 7:
                    return _iconRedDot7;

                case 8:
                    return _iconRedDot8;

                case 9:
                    return _iconRedDot9;

                default:
                    return _iconRedDot9Plus;
            }
        }

        #endregion

        #region TrayIcon

        /// <summary>
        /// Refreshes the context menu on the UI thread, then sets the animation, icon and tooltip
        /// text for the current state. Busy states keep the animation running and leave the icon to
        /// the animation timer; idle and ready states stop it and set a fixed icon.
        /// </summary>
        private void UpdateTrayIconAndContextMenu()
        {
            Dispatcher.Invoke(DispatcherPriority.Send, new Action(UpdateContextMenu));

            switch (PrisaRixWcfClient.AppStateData.AppState)
            {
                case AppState.Initializing:
                    StopIconAnimation();
                    _toolTipText = "PrisaRix" + Environment.NewLine + Strings.ToolTipAppStatusInitializing;
                    trayIcon.Icon = _iconDefault;
                    break;
                case AppState.Checking:
                    _toolTipText = "PrisaRix" + Environment.NewLine + Strings.ToolTipAppStatusChecking;
                    if (!TrayIconAnimationIsActive)
                        StartIconAnimation();
                    trayIcon.Icon = _iconActive;
                    break;
                case AppState.Downloading:
                    if (!TrayIconAnimationIsActive)
                        StartIconAnimation();

                    // Shows the update in progress as the completed count plus one against the
                    // total: with 2 of 5 done, the string is formatted with 3 and 5.
                    _toolTipText = "PrisaRix" + Environment.NewLine + String.Format(Strings.ToolTipAppStatusDownloading, PrisaRixWcfClient.AppStateData.DownloadsCompleted + 1, PrisaRixWcfClient.AppStateData.Updates.Count);
                    break;
                case AppState.ReadyToDownload:
                    //Show the number of updates if we're on a WWAN link - else keep animating
                    if (NetworkUtilsApi.IsNetworkConnected() && NetworkUtilsApi.NetworkConnectionIsWwan())
                    {
                        StopIconAnimation();
                        trayIcon.Icon = GetIconForNumber(PrisaRixWcfClient.AppStateData.Updates.Count);
                    }
                    else
                    {
                        if (!TrayIconAnimationIsActive)
                            StartIconAnimation();
                    }

                    _toolTipText = "PrisaRix";
                    
                    break;
                case AppState.Installing:
                    if (!TrayIconAnimationIsActive)
                        StartIconAnimation();

                    _toolTipText = "PrisaRix" + Environment.NewLine + String.Format(Strings.ToolTipAppStatusInstalling, PrisaRixWcfClient.AppStateData.InstallationsCompleted + 1, PrisaRixWcfClient.AppStateData.Updates.Count);
                    break;
                case AppState.UpdatesComplete:
                case AppState.UpdateCheckCancelled:
                    StopIconAnimation();
                    trayIcon.Icon = _iconDefault;

                    if (PrisaRixWcfClient.AppStateData.LastPollingTime == DateTime.MinValue)
                    {
                        //This should not happen (??)
                        Log.Debug("Got DateTime.MinValue for LastPollingTime; This should be fixed.");
                        _toolTipText = "PrisaRix";
                    }
                    else
                    {
                        _toolTipText = "PrisaRix" + Environment.NewLine + String.Format(Strings.ToolTipAppStatusUpToDate, PrisaRixWcfClient.AppStateData.LastPollingTime.ToShortDateString());

                        // The next-scan date is added only when auto-check is on, because turning
                        // it off pauses the polling timer.
                        if (_autoCheckEnabled)
                            _toolTipText += "\n" + String.Format(Strings.StringNextScan,_nextPollTime.ToShortDateString());
                    }
                    break;
                case AppState.ReadyToInstall:
                    StopIconAnimation();
                    // The badge number is the count of updates ready to install; four updates
                    // select the icon for 4.
                    trayIcon.Icon = GetIconForNumber(PrisaRixWcfClient.AppStateData.Updates.Count);

                    AppStateData asd = PrisaRixWcfClient.AppStateData;
                    if (asd.Updates != null)
                    {
                        int count = asd.Updates.Count;
                        if (count == 1)
                            _toolTipText = "PrisaRix" + Environment.NewLine + Strings.MessageReadyToInstallSingle;
                        else
                            _toolTipText = "PrisaRix" + Environment.NewLine + String.Format(Strings.MessageReadyToInstallMultiple, count);
                    }
                    break;
                case AppState.UpdateCheckCancelling:
                    StopIconAnimation();
                    trayIcon.Icon = _iconDefault;

                    // Uses the cancelled-status string with the service's last poll date, plus the
                    // next-scan date when auto-check is on.
                    _toolTipText = "PrisaRix" + Environment.NewLine + String.Format(Strings.ToolTipAppStatusCanceled, PrisaRixWcfClient.AppStateData.LastPollingTime.ToShortDateString());
                    if (_autoCheckEnabled)
                        _toolTipText += "\n" + String.Format(Strings.StringNextScan, _nextPollTime.ToShortDateString());
                    break;
                case AppState.InstallingBios:
                    if (!TrayIconAnimationIsActive)
                        StartIconAnimation();

                    _toolTipText = "PrisaRix" + Environment.NewLine + Strings.ToolTipInstallingBios;
                    break;
                default:
                    StopIconAnimation();
                    trayIcon.Icon = _iconDefault;
                    _toolTipText = "PrisaRix";
                    break;
            }
        }

        #endregion

        #region Context Menu Events
        /// <summary>
        /// Marks the shutdown as user-initiated so Window_Closed also closes the WCF connection.
        /// </summary>
        private void MenuExit_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("User clicked 'Exit'.");
            UserShutdown = true;
            Close();
        }

        /// <summary>
        /// Toggles auto-check based on the menu item's check state before this click applies. The
        /// logged event records that prior state. The setting is persisted through the service
        /// rather than written here, and _autoCheckEnabled is updated locally so
        /// PollingTimerExpired sees it at once.
        /// </summary>
        private void SysTrayMenuEnabled_OnClick(object sender, RoutedEventArgs e)
        {
            var daws_e = new Event { EventType = EventType.DisplayTrayAppMenu, ItemName = "Enable Auto-check", AdditionalData1 = SysTrayMenuAutoCheck.IsChecked ? "On" : "Off" };
            MiscUtils.LogEventToDaws(daws_e);
            bool autoCheckWasOn = SysTrayMenuAutoCheck.IsChecked;
            if (!autoCheckWasOn)
            {
                PrisaRixWcfClient.SetAppSetting(ConfigKey.AutoCheckEnabled, 1);
                SysTrayMenuAutoCheck.IsChecked = true;
                _autoCheckEnabled = true;
                // Re-arms the poll paused when auto-check was turned off; before the first state
                // from the service, AppStateDataChanged sets it instead.
                if (_pollingTimer != null)
                    SetPollingTimer();
            }
            else if(autoCheckWasOn == true)
            {
                PrisaRixWcfClient.SetAppSetting(ConfigKey.AutoCheckEnabled, 0);
                SysTrayMenuAutoCheck.IsChecked = false;
                _autoCheckEnabled = false;
                Log.Info("Resetting polling timer to never expire.");
                // Pauses the pending poll without disposing the timer; turning auto-check back on
                // re-arms it. Skipped if no polling timer has been created yet.
                if (_pollingTimer != null)
                    _pollingTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        private void SysTrayMenuInstallUpdates_Click(object sender, RoutedEventArgs e)
        {
            var daws_e = new Event { EventType = EventType.DisplayTrayAppMenu, ItemName = "Install Updates..." };
            MiscUtils.LogEventToDaws(daws_e);
            Log.Info("User clicked 'Install Updates' from the menu.");
            // Opens the install toaster on demand with the service's current update list.
            ShowUpdatesReadyToInstallToaster(PrisaRixWcfClient.AppStateData.Updates);
        }

        private void SysTrayMenuDownloadUpdates_Click(object sender, RoutedEventArgs e)
        {
            var daws_e = new Event { EventType = EventType.DisplayTrayAppMenu, ItemName = "Download Updates..." };
            MiscUtils.LogEventToDaws(daws_e);
            Log.Info("User clicked 'Download Updates' from the menu.");
            // Opens the download prompt on demand, even when the connection is not WWAN.
            ShowUpdatesReadyToDownloadToaster(PrisaRixWcfClient.AppStateData.Updates);
        }

        private void TrayIcon_TrayBalloonTipClicked(object sender, RoutedEventArgs e)
        {
        }

        private void TrayIcon_TrayLeftMouseDown(object sender, RoutedEventArgs e)
        {
        }

        #endregion

        #region Tray Icon Events
        private void TrayIcon_OnTrayMouseDoubleClick(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Takes the same path as a timer poll but with the manual marker string, which skips the
        /// auto-check and battery gates and restarts the polling interval from now.
        /// </summary>
        private void SysTrayMenuCheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            var daws_e = new Event { EventType = EventType.DisplayTrayAppMenu, ItemName = "Check for Updates" };
            MiscUtils.LogEventToDaws(daws_e);
            PollingTimerExpired("User Clicked Menu Item");
        }

        private void SysTrayMenuLaunchSupportUrl_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The service tag is percent-escaped before it is appended; a null tag leaves the
                // address ending at its last slash.
                string serviceTag = ServiceTagWrapper.GetServiceTag();
                string url = "http://support.example/home/product-support/servicetag/" + (serviceTag == null ? "" : Uri.EscapeDataString(serviceTag));
                var daws_e = new Event {EventType = EventType.DisplayTrayAppMenu, ItemName = "Torritix Online Support...", Url = url};
                MiscUtils.LogEventToDaws(daws_e);
                // The address is passed as the argument to explorer.exe rather than started
                // directly; any launch error is logged as a warning.
                var processStartInfo = new ProcessStartInfo("explorer.exe", url);
                Process.Start(processStartInfo);
            }
            catch (Exception ex)
            {
                Log.Warn("Error launching support URL.",ex);
            }
        }

        private void SysTrayMenuStopDownloads_Click(object sender, RoutedEventArgs e)
        {
            var daws_e = new Event { EventType = EventType.DisplayTrayAppMenu, ItemName = "Stop Downloads" };
            MiscUtils.LogEventToDaws(daws_e);
            // Asks the service to cancel downloads and records the menu action.
            PrisaRixWcfClient.CancelDownloads();
        }
        #endregion

        #region Animating the tray icon when DU is doing work

        private Timer _animationTimer;
        private int _iconAnimationCounter;

        /// <summary>
        /// Does not touch the icon itself; each caller sets the fixed icon it wants right after.
        /// </summary>
        private void StopIconAnimation()
        {
            TrayIconAnimationIsActive = false;
        }

        private void StartIconAnimation()
        {
            // The counter resets so the first tick shows frame 1.
            _iconAnimationCounter = 0;
            TrayIconAnimationIsActive = true;
            // Ticks every second on a thread-pool thread. Stopping only clears the flag, and the
            // timer disposes itself on its next tick; starting again before that disposes the old
            // timer here.
            if (_animationTimer != null)
                _animationTimer.Dispose();
            // A due time of 0 with a 1000 ms period makes the first frame change happen
            // immediately.
            _animationTimer = new Timer(ChangeIconForAnimation, null, 0, 1000);
        }

        /// <summary>
        /// Runs on a thread-pool thread once a second. Counter values 1, 2, 3 select frames 1, 0, 1
        /// of _iconsForAnimation.
        /// </summary>
        private void ChangeIconForAnimation(Object obj)
        {
            if (!TrayIconAnimationIsActive)
            {
                if (_animationTimer != null)
                {
                    _animationTimer.Dispose();
                    _animationTimer = null;
                }
                return;
            }
            _iconAnimationCounter++;
            trayIcon.Icon = _iconsForAnimation[_iconAnimationCounter % 2];
        }

        /// <summary>
        /// Written by StartIconAnimation and StopIconAnimation, and read by the animation timer and
        /// by UpdateTrayIconAndContextMenu to avoid restarting an animation that is already
        /// running.
        /// </summary>
        private bool TrayIconAnimationIsActive = false;

        #region for testing animation
        /// <summary>
        /// These menu handlers trigger the animation and the BIOS toasters directly, without going
        /// through the app state.
        /// </summary>
        private void ChangeIcon_OnClick(object sender, RoutedEventArgs e)
        {
            StartIconAnimation();
        }

        private void ShowBiosToaster_OnClick_OnClick(object sender, RoutedEventArgs e)
        {
            ShowBiosInstallingToaster();
        }
        private void SysTrayMenuShowBiosToaster_OnClick(object sender, RoutedEventArgs e)
        {
            ShowBiosReadyToInstallToaster();
        }
        #endregion

        #endregion

        #region Misc.
        /// <summary>
        /// Only logs; closing is never cancelled here.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Log.Info("MainWindow closing event");
        }

        /// <summary>
        /// A closed WPF window cannot be shown again and reports IsLoaded false, so a new one is
        /// created in that case; an open one is shown and focused.
        /// </summary>
        private void SysTrayMenuAbout_Click(object sender, RoutedEventArgs e)
        {
            if (_aboutWindow == null || !_aboutWindow.IsLoaded)
            {
                _aboutWindow = new AboutWindow();
                _aboutWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                _aboutWindow.Show();
            }
            else
            {
                _aboutWindow.Show();
                _aboutWindow.Focus();
            }
        }

        /// <summary>
        /// Returns a peer that reports no children, so UI Automation clients do not walk into this
        /// hidden window's content.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new _FakeWindowsPeer(this);
        }

        private class _FakeWindowsPeer : WindowAutomationPeer
        {
            public _FakeWindowsPeer(Window window) : base(window)
            {
            }

            /// <summary>
            /// Returning null means the peer exposes no child elements.
            /// </summary>
            protected override List<AutomationPeer> GetChildrenCore()
            {
                return null;
            }
        }

        /// <summary>
        /// Closes the tray icon and any About window, and closes the WCF connection only on a user
        /// Exit. It then arms a five-second timer that calls Environment.Exit(0) if the process is
        /// still alive.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            Log.Info("MainWindow closed event");
            Log.Info("Closing TrayIcon");

            trayIcon.Close();

            if (_aboutWindow != null)
                _aboutWindow.Close();

            if (UserShutdown)
            {
                CloseWcfConnection();
            }
            // The timer is stored in a static field so it stays referenced and is not collected
            // before it fires.
            Log.Info("Setting app killer timer...");
            //If app doesn't kill itself off within 5 sec, kill it off anyway
            _selfDestructTimer = new Timer(SelfDestruct, null, TimeSpan.FromSeconds(5), Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Closes only when the client reports the connection open. Any exception is logged as a
        /// warning and swallowed so shutdown continues.
        /// </summary>
        private static void CloseWcfConnection()
        {
            try
            {
                //Close the channel
                Log.Info("Attempting to close WCF connection from main window.");
                if (PrisaRixWcfClient.ConnectionIsOpen())
                    PrisaRixWcfClient.CloseConnection();
                Log.Info("WCF Connection Closed.");
            }
            catch (Exception e)
            {
                Log.WarnFormat("Error closing wcf connection (this is not a big deal): {0}", e.Message); 
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread and ends the process with exit code 0, whatever is still
        /// running.
        /// </summary>
        private static void SelfDestruct(Object obj)
        {
            Log.Warn("App has not exited within allotted time; Calling Environment.Exit(0)");
            Environment.Exit(0);
        }

        #endregion

        #region Hide/Unhide trayapp

        private IntPtr hwnd = IntPtr.Zero;
        private IntPtr oldParent = IntPtr.Zero;
        /// <summary>
        /// Once the HWND exists, it is reparented under HWND_MESSAGE, making it a message-only
        /// window that is never displayed but still receives posted messages. The old parent is
        /// kept for ShowHidden, the WPF window is hidden and WndProc is hooked.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            if (source != null)
            {
                hwnd = source.Handle;
                oldParent = Win32Helper.SetParent(hwnd, (IntPtr)HWND_MESSAGE);
                Visibility = Visibility.Hidden;

                source.AddHook(WndProc);
            }
        }

        /// <summary>
        /// Win32 pseudo-handle used as the parent of message-only windows.
        /// </summary>
        private const int HWND_MESSAGE = -3;
        /// <summary>
        /// Start of the application-defined message range; WndProc listens only for this exact
        /// value.
        /// </summary>
        private const int WM_USER = 0x0400;

        /// <summary>
        /// Undoes the message-only reparenting, then shows and activates the window. It relies on
        /// OnSourceInitialized having stored hwnd and oldParent.
        /// </summary>
        public void ShowHidden()
        {
            Win32Helper.SetParent(hwnd, oldParent);
            Show();
            Activate();
        }

        /// <summary>
        /// Only WM_USER with this exact wParam and lParam pair shows the intro balloon again,
        /// skipping the first-run and hide checks in ShowIntroBalloon. Every message is left
        /// unhandled because handled is never set.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case WM_USER:
                    Log.InfoFormat("Got message '{0} {1}'", wParam, lParam);
                    if ((int)wParam == 867 && (int)lParam == 5309)
                        trayIcon.ShowBalloonTip("PrisaRix", Strings.MessageIntro, BalloonIcon.Info);
                    break;
            }
            return IntPtr.Zero;
        }

        #endregion

        #region Misc. stubs

        /// <summary>
        /// Returns true unconditionally, so CheckEulaAndPollForUpdates always continues to its
        /// state check.
        /// </summary>
        private static bool UserHasAgreedToEula()
        {
            return true;
        }

        #endregion

    }
}
