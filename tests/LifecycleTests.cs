/*
 * Exercises the update service's lifecycle in the shared service environment. Heartbeat pings are
 * checked by reading records that the DAWS log gains past an offset remembered before the action.
 * Power events go through a subclass that exposes OnPowerEvent, and self-upgrade is provoked by
 * polling with registry switches that make the server offer a newer client. Registry values under
 * Constants.RegistryKeyPath are snapshotted with Remember and written back with Restore in finally
 * blocks, where a remembered null deletes the value. State changes are made on State.Default and
 * read back through a fresh State to show that they were persisted.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using PrisaRix.Core;
using PrisaRix.Core.Drivers.Models;
using PrisaRix.Core.WCF;
using PrisaRix.WindowsService;
using Xunit;
using static PrisaRix.Tests.TestEnvironment;

namespace PrisaRix.Tests
{
    /// <summary>
    /// The service's lifecycle jobs: heartbeat telemetry (DAWS stand-in file), power events, self-upgrade at a poll
    /// (the stand-in server's test app config names client 1.0.1.0), State settings kept across starts, event log.
    /// </summary>
    [Collection("Service")]
    public class LifecycleTests
    {
        private static readonly string OneTimePing = Constants.ConfigKey.LoggedOneTimePing + "_" + typeof(UpdateService).Assembly.GetName().Version;

        #region Helpers

        /// <summary>Power events reach OnPowerEvent through this: Mono's service host delivers none.</summary>
        private sealed class PoweredService : UpdateService
        {
            /// <summary>
            /// Returns OnPowerEvent's result unchanged, so a test can assert that the service
            /// accepted the event.
            /// </summary>
            public bool Power(PowerBroadcastStatus status) { return OnPowerEvent(status); }
        }

        /// <summary>The registry values now (null: absent), to put back with Restore.</summary>
        private static Dictionary<string, object> Remember(params string[] names)
        {
            // CreateSubKey opens the key or creates it, so this works where no setting was ever
            // saved; GetValue gives null for an absent name, and ToDictionary throws if the same
            // name is passed twice.
            using (var key = Registry.LocalMachine.CreateSubKey(Constants.RegistryKeyPath))
                return names.ToDictionary(n => n, n => key.GetValue(n));
        }

        /// <summary>
        /// Writes each value back, or deletes the name when the value is null; tests also use it to
        /// set or clear several values in one call.
        /// </summary>
        private static void Restore(Dictionary<string, object> values)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(Constants.RegistryKeyPath))
                foreach (var value in values)
                {
                    // The false argument keeps DeleteValue from throwing when the name is already
                    // absent.
                    if (value.Value == null) key.DeleteValue(value.Key, false);
                    else key.SetValue(value.Key, value.Value);
                }
        }

        /// <summary>
        /// A missing file counts as length 0, so the whole log written afterwards is read as this
        /// test's records.
        /// </summary>
        private static long Length(string path) { return File.Exists(path) ? new FileInfo(path).Length : 0; }

        /// <summary>The events of this type the DAWS stand-in recorded after offset, each as its tab-separated fields.</summary>
        private static List<string[]> Sent(long offset, DawsClient.EventType type)
        {
            // FileShare.ReadWrite lets the log be read while the writer still holds it open, and
            // OpenOrCreate makes a missing log read as empty instead of throwing.
            using (var stream = new FileStream(TestEnvironment.DawsLog, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
            {
                // Skipping to the offset leaves out records written before the test began.
                stream.Seek(offset, SeekOrigin.Begin);
                // One record per line; TrimEnd drops a CR left by CRLF endings, and the first
                // field is compared with the enum name to pick the type, so a trailing empty line
                // never matches.
                return new StreamReader(stream).ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r').Split('\t'))
                    .Where(f => f[0] == type.ToString()).ToList();
            }
        }

        /// <summary>The tray asks for a poll; returns when the scan after it is over.</summary>
        private static void Poll()
        {
            // The polling time before the request is kept so that the scan this poll triggers can
            // be told from an earlier one.
            var before = Controller.Instance.AppStateData.LastPollingTime;
            PrisaRixWcfClient.PollForUpdates();
            // Done means a new polling time and an idle state, whether drivers were found or not.
            Assert.True(WaitFor(() => Controller.Instance.AppStateData.LastPollingTime != before &&
                                      (Controller.Instance.AppStateData.AppState == AppState.IdleDriversFound ||
                                       Controller.Instance.AppStateData.AppState == AppState.IdleNoPollResults), 120));
            Thread.Sleep(500); // the working thread's heartbeat after the scan
        }

        /// <summary>A poll with the server's test app config (a newer client) and the tray connected; the tray's calls.</summary>
        private static List<string> PollOfferingAnUpgrade(int forceInstallerFailure)
        {
            // The upgrade runs in the shared service instance, so it is started first.
            TestEnvironment.StartService();
            var calls = new List<string>();
            // Both handlers lock the list because the callbacks can arrive on another thread while
            // the test reads it.
            PrisaRixWcfClient.AboutToUpgradeDelegate aboutToUpgrade = () => { lock (calls) calls.Add("AboutToUpgrade"); };
            PrisaRixWcfClient.ServiceShuttingDownDelegate shuttingDown = () => { lock (calls) calls.Add("ServiceShuttingDown"); };
            // Both debug switches are remembered before they are set, so finally can restore them,
            // or delete them if they were absent.
            var saved = Remember(Constants.ConfigKey.Debug_UseTestServerAppConfig, Constants.ConfigKey.Debug_ForceSelfUpdateInstallerFailure);
            // Subscribing before Initialize and Poll means no callback raised during the poll is
            // missed.
            PrisaRixWcfClient.OnAboutToUpgrade += aboutToUpgrade;
            PrisaRixWcfClient.OnServiceShuttingDown += shuttingDown;
            try
            {
                // The test server's app config makes the poll offer the newer client; the
                // forced-failure switch takes the caller's value, 1 in the failing-upgrade test
                // and 0 otherwise.
                RegistryHelper.SaveSetting(Constants.ConfigKey.Debug_UseTestServerAppConfig, 1);
                RegistryHelper.SaveSetting(Constants.ConfigKey.Debug_ForceSelfUpdateInstallerFailure, forceInstallerFailure);
                // Connecting as the tray gives the service a client to notify before the upgrade.
                new PrisaRixWcfClient().Initialize();
                Poll();
                // A copy is returned under the lock, so later callbacks cannot change what the
                // test asserts.
                lock (calls) return calls.ToList();
            }
            finally
            {
                // The events are static, so the same delegate instances must be removed, or later
                // tests' callbacks would keep landing in this list.
                PrisaRixWcfClient.OnAboutToUpgrade -= aboutToUpgrade;
                PrisaRixWcfClient.OnServiceShuttingDown -= shuttingDown;
                PrisaRixWcfClient.CloseConnection();
                Restore(saved);
            }
        }

        #endregion

        [Fact]
        public void Heartbeat_SendsTheOneTimePingOncePerVersion_AndTheRollingPingAfter14Days()
        {
            TestEnvironment.Prepare();
            var saved = Remember(OneTimePing, Constants.ConfigKey.LastPingDate, Constants.ConfigKey.LogEventsToDaws, Constants.ConfigKey.Debug_EnableDebugLogging);
            try
            {
                // Starts from a first run: no one-time flag, no last ping date, DAWS logging on
                // and debug logging off.
                Restore(new Dictionary<string, object> { { OneTimePing, null }, { Constants.ConfigKey.LastPingDate, null }, { Constants.ConfigKey.LogEventsToDaws, 1 }, { Constants.ConfigKey.Debug_EnableDebugLogging, 0 } });
                var daws = Length(TestEnvironment.DawsLog);

                // Records from this point on belong to this test; the one-year-old seed is past
                // the 14-day interval, so this first heartbeat sends the rolling ping.
                UpdateService.Heartbeat(); // first start: LastPingDate is seeded a year back
                Assert.True(WaitFor(() => Sent(daws, DawsClient.EventType.RollingWeeklyPingWindowsService).Count == 1));
                // Field 8 carries the debug settings, and it is empty while debug logging is 0.
                Assert.Equal("", Sent(daws, DawsClient.EventType.RollingWeeklyPingWindowsService)[0][8]);
                Assert.Equal(1, RegistryHelper.GetSetting(OneTimePing, 0));
                // Sending the rolling ping moves LastPingDate to today, and the one-time flag for
                // this version is now 1.
                Assert.Equal(DateTime.Today, RegistryHelper.GetSetting(Constants.ConfigKey.LastPingDate, DateTime.MinValue));

                // 13 days back is one day short of the interval, so the heartbeat sends nothing
                // and leaves the date as it was.
                RegistryHelper.SaveSetting(Constants.ConfigKey.LastPingDate, DateTime.Today.AddDays(-13));
                UpdateService.Heartbeat();
                Assert.Equal(DateTime.Today.AddDays(-13), RegistryHelper.GetSetting(Constants.ConfigKey.LastPingDate, DateTime.MinValue));

                // At exactly 14 days the rolling ping is due again; debug logging is turned on so
                // that it appears in field 8 of the second record.
                RegistryHelper.SaveSetting(Constants.ConfigKey.LastPingDate, DateTime.Today.AddDays(-14));
                RegistryHelper.SaveSetting(Constants.ConfigKey.Debug_EnableDebugLogging, 1);
                UpdateService.Heartbeat();
                Assert.True(WaitFor(() => Sent(daws, DawsClient.EventType.RollingWeeklyPingWindowsService).Count == 2));
                Assert.Contains("Debug_EnableDebugLogging: 1;", Sent(daws, DawsClient.EventType.RollingWeeklyPingWindowsService)[1][8]);
                // Three heartbeats still produce a single one-time ping, because the flag for this
                // version is already set.
                Assert.Single(Sent(daws, DawsClient.EventType.OneTimePingCbt));
            }
            finally
            {
                Restore(saved);
            }
        }

        [Fact]
        public void Heartbeat_WhileLogEventsToDawsIs0_SendsNothingAndKeepsTheOneTimePingForLater()
        {
            TestEnvironment.Prepare();
            var saved = Remember(OneTimePing, Constants.ConfigKey.LastPingDate, Constants.ConfigKey.LogEventsToDaws);
            try
            {
                // The same first-run state as the previous test, but with LogEventsToDaws at 0.
                Restore(new Dictionary<string, object> { { OneTimePing, null }, { Constants.ConfigKey.LastPingDate, null }, { Constants.ConfigKey.LogEventsToDaws, 0 } });
                var daws = Length(TestEnvironment.DawsLog);
                // With nothing written to the DAWS log, the service's log message is the only sign
                // that the heartbeat has finished.
                using (var log = new LogRecorder())
                {
                    UpdateService.Heartbeat();
                    Assert.True(WaitFor(() => log.Text.Contains("not sending RollingWeeklyPingWindowsService")));
                }

                Assert.Empty(Sent(daws, DawsClient.EventType.OneTimePingCbt));
                Assert.Empty(Sent(daws, DawsClient.EventType.RollingWeeklyPingWindowsService));
                // The flag stays 0, so the one-time ping is still owed once logging is switched
                // on.
                Assert.Equal(0, RegistryHelper.GetSetting(OneTimePing, 0));
            }
            finally
            {
                Restore(saved);
            }
        }

        [Fact]
        public void Suspend_SavesTheState_AndResumeWithNoTrayResetsTheHostAndLaunchesTheTray()
        {
            TestEnvironment.StartService();
            // Dropping this test's own tray connection and waiting until ping fails puts resume on
            // its no-tray path.
            PrisaRixWcfClient.CloseConnection();
            Assert.True(WaitFor(() => !UiPrisaRixWcfSession.PingTrayApp())); // no tray app answers
            // A separate instance, not the running service, receives the power events.
            var service = new PoweredService();
            var interval = State.Default.PollingIntervalMin;
            try
            {
                // Changed only in memory; a fresh State can read interval + 1 only if the suspend
                // handler saved it.
                State.Default.PollingIntervalMin = interval + 1;
                Assert.True(service.Power(PowerBroadcastStatus.Suspend));
                Assert.Equal(interval + 1, new State().PollingIntervalMin);

                string logged;
                using (var log = new LogRecorder())
                {
                    Assert.True(service.Power(PowerBroadcastStatus.ResumeSuspend)); // OnPowerEvent waits a minute here
                    logged = log.Text;
                }
                // The reset must be logged, and both the reopening of WCF connections and the tray
                // launch must appear after it in the captured text.
                var reset = logged.IndexOf("Tray app not responding to ping - resetting WCF connections.", StringComparison.Ordinal);
                Assert.True(reset >= 0, logged);
                Assert.True(logged.IndexOf("Opening WCF connections", StringComparison.Ordinal) > reset);
                Assert.True(logged.IndexOf("Launch of tray app", StringComparison.Ordinal) > reset);
                // After the reset, the host accepts a new tray connection.
                new PrisaRixWcfClient().Initialize();
                Assert.Equal(CommunicationState.Opened, PrisaRixWcfClient.CommChannelState);
            }
            finally
            {
                PrisaRixWcfClient.CloseConnection();
                // The suspend already wrote interval + 1 to the settings file, so the original
                // value is set back and saved.
                State.Default.PollingIntervalMin = interval;
                State.Default.Save();
            }
        }

        [Fact]
        public void Poll_WithANewerClientOffered_StartsTheInstallerAndTriesToStopTheService()
        {
            // The DUP log variable names a file where installer runs are recorded; deleting the
            // file first means that any matching line comes from this test.
            var dups = Path.Combine(TestEnvironment.BinDirectory, "lifecycle-dups.log");
            var previous = Environment.GetEnvironmentVariable("PRISARIX_DUP_LOG");
            File.Delete(dups);
            Environment.SetEnvironmentVariable("PRISARIX_DUP_LOG", dups);
            // With no completed upgrades, the weekly limit cannot block this upgrade.
            State.Default.NumUpgradesCompleted = 0;
            try
            {
                List<string> calls;
                string logged;
                using (var log = new LogRecorder())
                {
                    calls = PollOfferingAnUpgrade(0);
                    logged = log.Text;
                }

                Assert.True(WaitFor(() => File.Exists(dups) && File.ReadAllText(dups).Contains("PrisaRixSetup [/s] -> 0")));
                // Distinct collapses repeated callbacks; the tray must hear AboutToUpgrade before
                // ServiceShuttingDown.
                Assert.Equal(new[] { "AboutToUpgrade", "ServiceShuttingDown" }, calls.Distinct());
                Assert.Equal(1, State.Default.NumUpgradesCompleted);
                Assert.Contains("Stopping windows service because upgrade is about to be installed.", logged);
            }
            finally
            {
                // Restoring a previous null removes the variable again.
                Environment.SetEnvironmentVariable("PRISARIX_DUP_LOG", previous);
            }
        }

        [Fact]
        public void Poll_WhenTheUpgradeFails_LaunchesTheTrayAgainAndScans()
        {
            State.Default.NumUpgradesCompleted = 0;
            string logged;
            using (var log = new LogRecorder())
            {
                // With the installer forced to fail, the tray hears only AboutToUpgrade and never
                // a shutdown.
                Assert.Equal(new[] { "AboutToUpgrade" }, PollOfferingAnUpgrade(1).Distinct());
                logged = log.Text;
            }

            // The order must be the client upgrade failure, then the message about continuing with
            // the scan, then a tray launch; IndexOf starting from failed searches only the later
            // text.
            var failed = logged.IndexOf("Upgrade failed.  Continuing with scan.", StringComparison.Ordinal);
            Assert.True(failed > logged.IndexOf("Client upgrade failed", StringComparison.Ordinal));
            Assert.True(logged.IndexOf("Launch of tray app", failed, StringComparison.Ordinal) > failed);
            // The scan after the failed upgrade still ends with drivers found.
            Assert.Equal(AppState.IdleDriversFound, Controller.Instance.AppStateData.AppState);
        }

        [Fact]
        public void Poll_AfterTenUpgradesWithinAWeek_SkipsTheUpgrade()
        {
            // Ten upgrades, the last one six days ago, reach the limit inside the 7-day window, so
            // the poll must skip the upgrade.
            State.Default.NumUpgradesCompleted = 10;
            State.Default.LastUpgradeTime = DateTime.Now.AddDays(-6);
            try
            {
                using (var log = new LogRecorder())
                {
                    // No tray callbacks at all when the upgrade is skipped.
                    Assert.Empty(PollOfferingAnUpgrade(0));
                    Assert.Contains("Skipping upgrade; will retry after 7 days have passed.", log.Text);
                }
                Assert.Equal(10, State.Default.NumUpgradesCompleted);
            }
            finally
            {
                // Reset to 0 and saved so that later polls are not blocked by the limit.
                State.Default.NumUpgradesCompleted = 0;
                State.Default.Save();
            }
        }

        /// <summary>One setting of each provider: UserlessSettingsProvider and UserlessSettingsProviderPersistent.</summary>
        [Fact]
        public void State_SavedIsReadBackByTheNextStart()
        {
            var state = State.Default;
            var bangs = state.YellowBangs;
            var found = state.DriverUpdatesFound;
            try
            {
                state.YellowBangs = new StringCollection { @"PCI\VEN_8086&DEV_LIFE" };
                state.DriverUpdatesFound = new PnpDeviceList { PnPDeviceList = { new SystemUpdateInfo.UpdateInfo { packageID = "R9999" } } };
                state.Save();

                // A new State built after Save reads from storage, not from the Default instance's
                // memory, so both values prove a round trip.
                var next = new State();
                Assert.Equal(new[] { @"PCI\VEN_8086&DEV_LIFE" }, next.YellowBangs.Cast<string>());
                Assert.Equal("R9999", next.DriverUpdatesFound.PnPDeviceList.Single().packageID);
            }
            finally
            {
                state.YellowBangs = bangs;
                state.DriverUpdatesFound = found;
                state.Save();
            }
        }

        [Fact]
        public void State_WithAnUnreadableSettingsFile_StartsEmptyAndLogsTheError()
        {
            // Saving first makes sure the settings file exists to be read and restored.
            State.Default.Save();
            var file = UserlessSettingsProviderPersistent.GetConfigFilePath("State");
            var kept = File.ReadAllBytes(file);
            try
            {
                // XML that is cut off cannot be parsed.
                File.WriteAllText(file, "<settings><PollingIntervalMin>4321");
                using (var log = new LogRecorder())
                {
                    var next = new State();
                    // A failed load falls back to defaults: 10080 rather than the 4321 in the
                    // broken file, and null for YellowBangs.
                    Assert.Equal(10080, next.PollingIntervalMin);
                    Assert.Null(next.YellowBangs);
                    Assert.Contains("Can't load settings file UpdateService.State.Persistent.settings", log.Text);
                }
            }
            finally
            {
                File.WriteAllBytes(file, kept);
            }
        }
    }
}
