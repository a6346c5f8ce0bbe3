using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using PrisaRix.Core;
using PrisaRix.Core.WCF;
using PrisaRix.WindowsService;
using PrisaRix.WindowsService.DownloadManagerImpl;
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
        private static Controller StartedController()
        {
            TestEnvironment.StartService();
            return Controller.Instance;
        }

        /// <summary>A tray app that connected and introduced itself with the tray's key.</summary>
        private static void ConnectTray()
        {
            StartedController();
            new PrisaRixWcfClient().Initialize();
            Assert.Equal(CommunicationState.Opened, PrisaRixWcfClient.CommChannelState);
        }

        private sealed class CallbackRecorder : IPrisaRixWcfSessionCallbacks
        {
            public readonly List<string> Calls = new List<string>();
            public void ServiceShuttingDown() { lock (Calls) Calls.Add("ServiceShuttingDown"); }
            public void AboutToUpgrade() { lock (Calls) Calls.Add("AboutToUpgrade"); }
            public bool PingTrayApp(string pingStr) { lock (Calls) Calls.Add("PingTrayApp"); return true; }
            public void SetAppStateData(AppStateData stateData) { lock (Calls) Calls.Add("SetAppStateData"); }
        }

        [Fact]
        public void Initialize_WithTheTrayKey_IsAccepted()
        {
            string supported = null;
            PrisaRixWcfClient.InitializeCompleteDelegate done = s => supported = s;
            PrisaRixWcfClient.OnInitializeComplete += done;
            try
            {
                ConnectTray();
                Assert.Equal("True", supported);
            }
            finally
            {
                PrisaRixWcfClient.OnInitializeComplete -= done;
                PrisaRixWcfClient.CloseConnection();
            }
        }

        [Fact]
        public void Initialize_WithAWrongKey_GetsServiceShuttingDownAndNoMoreState()
        {
            StartedController();
            var binding = new CustomBinding(new ReliableSessionBindingElement { Ordered = true }, new NamedPipeTransportBindingElement());
            var address = new EndpointAddress(k.WinSvcPipeBaseUri + k.WinSvcPipeName + "/" + k.WinSvcEndpointName);
            var recorder = new CallbackRecorder();
            var intruder = new DuplexChannelFactory<IPrisaRixWcfSession>(new InstanceContext(recorder), binding, address).CreateChannel();
            var pushes = 0;
            PrisaRixWcfClient.SetAppStateDataDelegate count = s => Interlocked.Increment(ref pushes);
            PrisaRixWcfClient.OnSetAppStateData += count;
            try
            {
                ((ICommunicationObject)intruder).Open();
                Assert.False(intruder.Initialize(Process.GetCurrentProcess().Id, "not the key"));
                Assert.True(WaitFor(() => recorder.Calls.Contains("ServiceShuttingDown")));

                ConnectTray();
                PrisaRixWcfClient.RequestState();
                Assert.True(WaitFor(() => pushes > 0));
                Thread.Sleep(200);
                Assert.DoesNotContain("SetAppStateData", recorder.Calls);
            }
            finally
            {
                PrisaRixWcfClient.OnSetAppStateData -= count;
                PrisaRixWcfClient.CloseConnection();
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
                PrisaRixWcfClient.RequestState();

                Assert.True(WaitFor(() => received != null));
                var state = Controller.Instance.AppStateData;
                Assert.Equal(state.AppState, received.AppState);
                Assert.Equal(state.LastPollingTime, received.LastPollingTime);
                Assert.Equal(state.Updates.Count, received.Updates.Count);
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
                var value = RegistryHelper.GetSetting(k.ConfigKey.IntroBalloonShown, 0) == 1 ? 0 : 1;

                PrisaRixWcfClient.SetAppSetting(k.ConfigKey.IntroBalloonShown, value);

                Assert.True(WaitFor(() => RegistryHelper.GetSetting(k.ConfigKey.IntroBalloonShown, -1) == value));
            }
            finally
            {
                PrisaRixWcfClient.CloseConnection();
            }
        }

        [Fact]
        public void ServiceShuttingDown_ReachesTheTray()
        {
            var told = false;
            PrisaRixWcfClient.ServiceShuttingDownDelegate closeWindow = () => told = true;
            PrisaRixWcfClient.OnServiceShuttingDown += closeWindow;
            try
            {
                ConnectTray();

                UiPrisaRixWcfSession.ServiceShuttingDown();

                Assert.True(WaitFor(() => told));
            }
            finally
            {
                PrisaRixWcfClient.OnServiceShuttingDown -= closeWindow;
                PrisaRixWcfClient.CloseConnection();
            }
        }

        [Fact]
        public void PingTrayApp_IsAnsweredUntilTheTrayDisconnects()
        {
            ConnectTray();
            Assert.True(UiPrisaRixWcfSession.PingTrayApp());

            PrisaRixWcfClient.CloseConnection();

            Assert.True(WaitFor(() => !UiPrisaRixWcfSession.PingTrayApp()));
        }
    }
}
