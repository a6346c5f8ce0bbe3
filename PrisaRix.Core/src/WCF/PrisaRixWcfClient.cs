/*
 * Connects the tray app to the service over a reliable, ordered named-pipe duplex channel, and
 * implements the callback contract on the same object. The constructor must run first, because it
 * builds the one static channel that every sender uses; Initialize then introduces the process to
 * the service. Requests go through Send, which logs and swallows any exception, so a call on a
 * missing, faulted or closed channel leaves only a log line. Callbacks from the service replace
 * the cached state and forward to the static events, so subscribers hear of changes without
 * touching the channel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;
using log4net;

namespace PrisaRix.Core.WCF {
    /// <summary>
    /// The tray app's session with the service: one duplex channel per process (everything but the constructor and
    /// Initialize is static). The service's callbacks update AppStateData / PrevAppStateData and raise the On* events.
    /// </summary>
    public class PrisaRixWcfClient : IPrisaRixWcfSessionCallbacks {
        #region member-data

        private static readonly ILog Log = Logging.GetClientLogger();

        /// <summary>
        /// Shared by all instances and static methods; constructing a new instance closes the old
        /// channel and replaces it.
        /// </summary>
        private static IPrisaRixWcfSession _channel;
        private static AppStateData _appStateData = new AppStateData();
        /// <summary>
        /// Holds the state from before the latest SetAppStateData, so subscribers can compare old
        /// and new.
        /// </summary>
        private static AppStateData _prevAppStateData = new AppStateData();

        #endregion

        #region Delegates

        public delegate void ServiceShuttingDownDelegate();
        public delegate bool PingTrayAppDelegate(string pingStr);
        public delegate void SetAppStateDataDelegate(AppStateData stateData);
        public delegate void InitializeCompleteDelegate(string supported);
        public delegate void AboutToUpgradeDelegate();

        public static event ServiceShuttingDownDelegate OnServiceShuttingDown;
        public static event PingTrayAppDelegate OnPingTrayApp;
        public static event SetAppStateDataDelegate OnSetAppStateData;
        public static event InitializeCompleteDelegate OnInitializeComplete;
        public static event AboutToUpgradeDelegate OnAboutToUpgrade;

        #endregion

        #region Connection

        /// <summary>
        /// Opens the channel to the service's endpoint with the binding the service listens with; CommChannelState
        /// tells whether it worked.
        /// </summary>
        public PrisaRixWcfClient() {
            // Any channel from an earlier instance is closed before _channel is replaced.
            CloseConnection();
            // The infinite inactivity and receive timeouts keep an idle session open, so the tray
            // can wait indefinitely for callbacks; the binding has to match the service's or the
            // open fails.
            var binding = new CustomBinding(
                new ReliableSessionBindingElement {Ordered = true, InactivityTimeout = TimeSpan.MaxValue},
                new NamedPipeTransportBindingElement()
            ) {ReceiveTimeout = TimeSpan.MaxValue};
            var address = string.Format("{0}{1}/{2}", Constants.WinSvcPipeBaseUri, Constants.WinSvcPipeName, Constants.WinSvcEndpointName);
            // InstanceContext(this) makes this instance the receiver of the service's callbacks.
            var factory = new DuplexChannelFactory<IPrisaRixWcfSession>(new InstanceContext(this), binding, new EndpointAddress(address));
            _channel = factory.CreateChannel();
            // A failed open is only logged; CommChannelState then shows the channel's state, and
            // later Send calls fail and are logged.
            try {
                ((ICommunicationObject)_channel).Open();
                Log.InfoFormat("Connected to {0}.", address);
            }
            catch (Exception ex) {
                Log.ErrorFormat("Unable to connect to {0}: {1}", address, ex.Message);
            }
        }

        /// <summary>
        /// Reports Closed when no channel has been created yet.
        /// </summary>
        public static CommunicationState CommChannelState {
            get { return _channel == null ? CommunicationState.Closed : ((ICommunicationObject)_channel).State; }
        }

        public static bool ConnectionIsOpen() {
            return CommChannelState == CommunicationState.Opened;
        }

        /// <summary>
        /// Close leaves _channel set, so CommChannelState afterwards reports the closed channel's
        /// own state.
        /// </summary>
        public static void CloseConnection() {
            if (_channel == null)
                return;
            ((ICommunicationObject)_channel).Close();
        }

        #endregion

        #region State

        /// <summary>
        /// The reference is replaced on every SetAppStateData, so a caller holding an earlier
        /// reference keeps the old object.
        /// </summary>
        public static AppStateData AppStateData {
            get { return _appStateData; }
        }

        public static AppStateData PrevAppStateData {
            get { return _prevAppStateData; }
        }

        #endregion

        #region UI => Service

        /// <summary>
        /// Introduces this process to the service with the tray app's key; OnInitializeComplete gets whether the
        /// service accepted it ("True"/"False").
        /// </summary>
        public void Initialize() {
            // Stays false when the call throws, so OnInitializeComplete gets "False" both for a
            // refusal and for a failed call.
            var accepted = false;
            try {
                // Blocks until the service answers, sending this process's ID and the shared key.
                accepted = _channel.Initialize(Process.GetCurrentProcess().Id, Constants.WcfAuthKey);
                Log.InfoFormat("Service {0} the session.", accepted ? "accepted" : "refused");
            }
            catch (Exception ex) {
                Log.ErrorFormat("Initialize failed: {0}", ex.Message);
            }
            // Copied to a local so that a subscriber removed on another thread between the check
            // and the call cannot lead to a null call.
            var handler = OnInitializeComplete;
            if (handler != null)
                handler(accepted.ToString());
        }

        public static void RequestState() {
            Send("RequestState", s => s.RequestState());
        }

        public static void SetAppSetting(string settingName, int settingValue) {
            Send("SetAppSettingInt", s => s.SetAppSettingInt(settingName, settingValue));
        }

        public static void PollForUpdates() {
            Send("PollForUpdates", s => s.PollForUpdates());
        }

        public static void Download(List<Update> updates) {
            Send("Download", s => s.Download(updates));
        }

        public static void Install(List<Update> updates) {
            Send("Install", s => s.Install(updates));
        }

        public static void InstallBios(List<Update> updates) {
            Send("InstallBios", s => s.InstallBios(updates));
        }

        public static void CancelDownloads() {
            Send("CancelDownloads", s => s.CancelDownloads());
        }

        public static void RebootMachine() {
            Send("RebootMachine", s => s.RebootMachine());
        }

        /// <summary>
        /// Any exception, including the NullReferenceException thrown when the constructor has not
        /// yet run, is logged and not rethrown, so callers cannot tell success from failure.
        /// </summary>
        private static void Send(string operation, Action<IPrisaRixWcfSession> call) {
            try {
                Log.DebugFormat("Sending {0} to the service.", operation);
                call(_channel);
            }
            catch (Exception ex) {
                Log.ErrorFormat("Unable to send {0} to the service: {1}", operation, ex.Message);
            }
        }

        #endregion

        #region Service => UI

        void IPrisaRixWcfSessionCallbacks.ServiceShuttingDown() {
            Log.Info("Service is shutting down.");
            var handler = OnServiceShuttingDown;
            if (handler != null)
                handler();
        }

        void IPrisaRixWcfSessionCallbacks.AboutToUpgrade() {
            Log.Info("Service is about to upgrade.");
            var handler = OnAboutToUpgrade;
            if (handler != null)
                handler();
        }

        /// <summary>
        /// With no subscriber it answers true, so the service sees the tray as responding.
        /// </summary>
        bool IPrisaRixWcfSessionCallbacks.PingTrayApp(string pingStr) {
            var handler = OnPingTrayApp;
            return handler == null || handler(pingStr);
        }

        void IPrisaRixWcfSessionCallbacks.SetAppStateData(AppStateData stateData) {
            // The current state becomes the previous one before the swap; a null from the service
            // becomes an empty state, so AppStateData is never null.
            _prevAppStateData = _appStateData;
            _appStateData = stateData ?? new AppStateData();
            var handler = OnSetAppStateData;
            if (handler != null)
                handler(_appStateData);
        }

        #endregion
    }
}
