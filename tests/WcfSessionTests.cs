/*
 * Tests the duplex session between the tray client and the service. Each test first makes sure the
 * service is running. It then connects either through the static PrisaRixWcfClient API
 * (ConnectTray) or through a bare DuplexChannelFactory channel whose callbacks land in a
 * CallbackRecorder. The client's connection and events are static, so tests remove their handlers
 * and close the connection in finally, and the next test starts with no open connection. Results
 * that arrive later, such as callbacks, pushed state and registry writes, are polled with WaitFor,
 * which gives up after 30 s by default.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using PrisaRix.Core;
using PrisaRix.Core.WCF;
using PrisaRix.WindowsService;
using Xunit;
using static PrisaRix.Tests.TestEnvironment;

namespace PrisaRix.Tests
{
    /// <summary>
    /// The tray's session with the service: the Controller hosts UiPrisaRixWcfSession on its net.pipe endpoint and a
    /// real PrisaRixWcfClient (or a bare channel of the contract) connects to it through the stand-in transport.
    /// </summary>
    [Collection("Service")]
    public class WcfSessionTests
    {
        /// <summary>A tray app that connected and introduced itself with the tray's key.</summary>
        private static void ConnectTray()
        {
            StartService();
            new PrisaRixWcfClient().Initialize();
            // Initialize sends the tray's key; a channel that is not Opened after it fails the
            // calling test at once.
            Assert.Equal(CommunicationState.Opened, PrisaRixWcfClient.CommChannelState);
        }

        /// <summary>
        /// Callbacks arrive on WCF threads while the test reads the list, so each append locks it;
        /// PingTrayApp always answers true.
        /// </summary>
        private sealed class CallbackRecorder : IPrisaRixWcfSessionCallbacks
        {
            public readonly List<string> Calls = new List<string>();
            public void ServiceShuttingDown() { lock (Calls) Calls.Add("ServiceShuttingDown"); }
            public void AboutToUpgrade() { lock (Calls) Calls.Add("AboutToUpgrade"); }
            public bool PingTrayApp(string pingStr) { lock (Calls) Calls.Add("PingTrayApp"); return true; }
            public void SetAppStateData(AppStateData stateData) { lock (Calls) Calls.Add("SetAppStateData"); }
        }

        /// <summary>A bare channel of the contract, opened; the recorder takes its callbacks.</summary>
        private static IPrisaRixWcfSession OpenChannel(CallbackRecorder recorder = null)
        {
            StartService();
            // An ordered reliable session over named pipes; the channel only opens if this binding
            // and address match the service's endpoint.
            var binding = new CustomBinding(new ReliableSessionBindingElement { Ordered = true }, new NamedPipeTransportBindingElement());
            var address = new EndpointAddress(Constants.WinSvcPipeBaseUri + Constants.WinSvcPipeName + "/" + Constants.WinSvcEndpointName);
            // The InstanceContext routes the service's callbacks into the recorder; a fresh
            // recorder is used when none is passed.
            var channel = new DuplexChannelFactory<IPrisaRixWcfSession>(new InstanceContext(recorder ?? new CallbackRecorder()), binding, address).CreateChannel();
            ((ICommunicationObject)channel).Open();
            return channel;
        }

        [Fact]
        public void Initialize_WithTheTrayKey_IsAccepted()
        {
            string supported = null;
            // The client reports the service's answer as a string, so an accepted key shows up as
            // "True".
            PrisaRixWcfClient.InitializeCompleteDelegate done = s => supported = s;
            PrisaRixWcfClient.OnInitializeComplete += done;
            try
            {
                ConnectTray();
                Assert.Equal("True", supported);
            }
            finally
            {
                // The event is static; without removing the handler it would keep running in later
                // tests.
                PrisaRixWcfClient.OnInitializeComplete -= done;
                PrisaRixWcfClient.CloseConnection();
            }
        }

        /// <summary>A wrong key is told the service is shutting down and dropped: it gets no more state.</summary>
        [Fact]
        public void Initialize_WithAWrongKey_GetsServiceShuttingDownAndNoMoreState()
        {
            var recorder = new CallbackRecorder();
            var intruder = OpenChannel(recorder);
            try
            {
                // The service refuses the key with false and then calls back ServiceShuttingDown
                // on the same channel.
                Assert.False(intruder.Initialize(Process.GetCurrentProcess().Id, "not the key"));
                Assert.True(WaitFor(() => recorder.Calls.Contains("ServiceShuttingDown")));

                // Pushes state to every session; the dropped channel must not receive it.
                UiPrisaRixWcfSession.SetAppStateData(Controller.Instance.AppStateData);

                // Nothing signals that a callback did not arrive, so the test waits a fixed 200 ms
                // and then expects exactly one recorded call.
                Thread.Sleep(200);
                Assert.Equal(new[] { "ServiceShuttingDown" }, recorder.Calls);
            }
            finally
            {
                ((ICommunicationObject)intruder).Close();
            }
        }

        [Fact]
        public void RequestState_PushesTheServiceState()
        {
            AppStateData received = null;
            PrisaRixWcfClient.SetAppStateDataDelegate got = s => received = s;
            PrisaRixWcfClient.OnSetAppStateData += got;
            try
            {
                ConnectTray();
                // The answer comes back later as a SetAppStateData callback, which raises
                // OnSetAppStateData.
                PrisaRixWcfClient.RequestState();

                Assert.True(WaitFor(() => received != null));
                var state = Controller.Instance.AppStateData;
                Assert.Equal(state.AppState, received.AppState);
                Assert.Equal(state.LastPollingTime, received.LastPollingTime);
                Assert.Equal(state.Updates.Count, received.Updates.Count);
                // The client keeps the very object it passed to the handlers, not a copy.
                Assert.Same(received, PrisaRixWcfClient.AppStateData);
            }
            finally
            {
                PrisaRixWcfClient.OnSetAppStateData -= got;
                PrisaRixWcfClient.CloseConnection();
            }
        }

        [Fact]
        public void SetAppSetting_WritesTheRegistryValue()
        {
            try
            {
                ConnectTray();
                // Writes the opposite of the current value, with a missing value read as 0, so the
                // change can be seen: a current 1 means 0 is written.
                var value = RegistryHelper.GetSetting(Constants.ConfigKey.IntroBalloonShown, 0) == 1 ? 0 : 1;

                PrisaRixWcfClient.SetAppSetting(Constants.ConfigKey.IntroBalloonShown, value);

                // The default of -1 keeps a missing value from ever matching.
                Assert.True(WaitFor(() => RegistryHelper.GetSetting(Constants.ConfigKey.IntroBalloonShown, -1) == value));
            }
            finally
            {
                PrisaRixWcfClient.CloseConnection();
            }
        }

        [Fact]
        public void PingTrayApp_IsAnsweredUntilTheTrayDisconnects()
        {
            ConnectTray();
            Assert.True(UiPrisaRixWcfSession.PingTrayApp());

            PrisaRixWcfClient.CloseConnection();

            // After the tray disconnects, the service's ping fails; it is polled because the
            // service may notice the disconnect only later.
            Assert.True(WaitFor(() => !UiPrisaRixWcfSession.PingTrayApp()));
        }

        [Fact]
        public void PingService_ReturnsTheServiceVersion()
        {
            var channel = OpenChannel();
            try
            {
                // PingService answers with the version of the assembly that holds Controller.
                Assert.Equal(typeof(Controller).Assembly.GetName().Version.ToString(), channel.PingService("PING"));
            }
            finally
            {
                ((ICommunicationObject)channel).Close();
            }
        }

        /// <summary>The filter is saved as ConfigKey.Criticality; the next scan offers only urgent updates.</summary>
        [Fact]
        public void SetCriticalityFilter_IsStoredAndTheNextScanOffersOnlyUrgentUpdates()
        {
            var channel = OpenChannel();
            // The original filter, with 2 when unset, is restored in finally so later scans are
            // not limited to urgent updates.
            var saved = RegistryHelper.GetSetting(Constants.ConfigKey.Criticality, 2);
            State.Default.SuccessfulDUPInstalls = new StringCollection(); // so the sample machine has recommended updates too
            try
            {
                channel.SetCriticalityFilter(CriticalityFilter.UrgentOnly);

                // UrgentOnly is stored as 1.
                Assert.True(WaitFor(() => RegistryHelper.GetSetting(Constants.ConfigKey.Criticality, 2) == 1));
                // A new scan must yield only the criticality "Urgent", with no duplicates counted.
                Assert.Equal(new[] { "Urgent" }, new ProductDrivers().GetDriversByScan().Select(d => d.Criticality).Distinct());
            }
            finally
            {
                ((ICommunicationObject)channel).Close();
                RegistryHelper.SaveSetting(Constants.ConfigKey.Criticality, saved);
            }
        }
    }
}
