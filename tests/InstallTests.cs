/*
 * Tests the install path from the Controller through the InstallationManager's thread. DUP
 * executables are built by compiling Dup.cs with a small generated part that fixes each one's name
 * and exit code. They are then copied into place as the packages' downloaded files, with a
 * matching MD5 and size. Each test offers packages, triggers Install or BiosInstall through the
 * session handlers, and reads the evidence from three files. The DUP log gets one line per run,
 * the machine state file holds tab-separated restore-point and reboot lines, and the DAWS log is
 * read from its length at test start. Failed packages are retried with a DUP that exits 0, so the
 * queue ends empty for the next test.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using PrisaRix.Core;
using PrisaRix.Core.Drivers.Models;
using PrisaRix.Core.WCF;
using PrisaRix.WindowsService;
using PrisaRix.WindowsService.DownloadManagerImpl;
using Xunit;
using static PrisaRix.Tests.TestEnvironment;
using static PrisaRix.Core.Drivers.Models.SystemUpdateInfo;

namespace PrisaRix.Tests
{
    /// <summary>
    /// Installing updates and the BIOS: the Controller queues the packages to the InstallationManager, whose thread runs
    /// the DUPs (stubs/server/tools/Dup.cs: each logs its arguments to PRISARIX_DUP_LOG and exits with its code); the
    /// native stand-in records restore points and reboot requests in the machine state file (PRISARIX_MACHINE_STATE).
    /// </summary>
    [Collection("Service")]
    public class InstallTests : IDisposable
    {
        /// <summary>
        /// Built records which exit codes this process has already compiled, so each
        /// Exit&lt;code&gt;.exe is compiled at most once.
        /// </summary>
        private static readonly string Dups = Path.Combine(TestEnvironment.BinDirectory, "install-dups");
        private static readonly HashSet<int> Built = new HashSet<int>();
        private static readonly string SampleMachine = Path.Combine(TestEnvironment.RepositoryRoot, "stubs", "machine", "sample.machine");
        /// <summary>
        /// Kept so Dispose can restore the machine-state variable as it was before the test.
        /// </summary>
        private readonly string _previousState = Environment.GetEnvironmentVariable("PRISARIX_MACHINE_STATE");
        /// <summary>
        /// GetTempFileName creates empty files, so Lines returns nothing for them until a DUP or
        /// the service writes to them.
        /// </summary>
        private readonly string _state = Path.GetTempFileName();
        private readonly string _dupLog = Path.GetTempFileName();
        private readonly string _machine = Path.GetTempFileName();
        /// <summary>
        /// The DAWS log's byte length when the test starts; Sent reads from this offset, so only
        /// this test's events count.
        /// </summary>
        private readonly long _dawsStart;

        public InstallTests()
        {
            // xUnit creates a new instance for each test, so every test gets fresh temp files and
            // reset settings.
            TestEnvironment.Prepare();
            Environment.SetEnvironmentVariable("PRISARIX_MACHINE_STATE", _state);
            Environment.SetEnvironmentVariable("PRISARIX_DUP_LOG", _dupLog);
            RegistryHelper.SaveSetting(Constants.ConfigKey.Criticality, 2);
            // These values are the baseline for the BIOS revision and attempt counting checked in
            // InstallBios_RunsTheSignedBiosAndReboots.
            RegistryHelper.SaveSetting(Constants.ConfigKey.LastBiosRevInstalled, "A00");
            RegistryHelper.SaveSetting(Constants.ConfigKey.BiosInstallAttempts, 0);
            // Starting from an empty collection lets tests compare SuccessfulDUPInstalls exactly.
            State.Default.SuccessfulDUPInstalls = new StringCollection();
            _dawsStart = File.Exists(TestEnvironment.DawsLog) ? new FileInfo(TestEnvironment.DawsLog).Length : 0;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PRISARIX_MACHINE_STATE", _previousState);
            Environment.SetEnvironmentVariable("PRISARIX_DUP_LOG", null);
            // PRISARIX_MACHINE is only set by UseSampleMachineWith; clearing it returns later
            // tests to the default machine.
            Environment.SetEnvironmentVariable("PRISARIX_MACHINE", null);
            // A BIOS install sets this to 1, so it is reset for the next test.
            RegistryHelper.SaveSetting(Constants.ConfigKey.BiosInstallAttempted, 0);
            RegistryHelper.SaveSetting(Constants.ConfigKey.LastBiosRevInstalled, "A00");
            RegistryHelper.SaveSetting(Constants.ConfigKey.BiosInstallAttempts, 0);
            foreach (var file in new[] { _state, _dupLog, _machine })
                File.Delete(file);
        }

        #region Helpers

        private static string Md5(string file)
        {
            // The same dash-free hex form that Package in DownloadTests stores, so a hash computed
            // here matches what the service computes from the file.
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(file))).Replace("-", "");
        }

        /// <summary>A sample DUP built as prepare.sh builds them, named Exit&lt;code&gt; and exiting with code.</summary>
        private static string Dup(int code)
        {
            string exe = Path.Combine(Dups, "Exit" + code + ".exe");
            // The lock keeps two concurrent callers from compiling the same code at once.
            // Built.Add returns false when the code is already present, and the path is returned
            // without compiling.
            lock (Built)
            {
                if (!Built.Add(code))
                    return exe;
                Directory.CreateDirectory(Dups);
                string part = Path.Combine(Dups, "Exit" + code + ".cs");
                // The generated part supplies the Package and ExitCode constants. For example,
                // code 3 gives Package "Exit3" and ExitCode 3, so a run with /s logs "Exit3 [/s]
                // -> 3".
                File.WriteAllText(part, "static partial class Dup { private const string Package = \"Exit" + code + "\"; private const int ExitCode = " + code + "; }");
                // UseShellExecute false starts mcs directly; the build must finish with exit code
                // 0 before the path is used.
                var mcs = Process.Start(new ProcessStartInfo("mcs", string.Format("-nologo -out:\"{0}\" \"{1}\" \"{2}\"", exe,
                    Path.Combine(TestEnvironment.RepositoryRoot, "stubs", "server", "tools", "Dup.cs"), part)) { UseShellExecute = false });
                mcs.WaitForExit();
                Assert.Equal(0, mcs.ExitCode);
            }
            return exe;
        }

        /// <summary>A downloaded package whose installer is file, with the catalog's checksum and size of it.</summary>
        private static UpdateInfo Package(string packageId, string file, string type = "Network", bool reboot = false)
        {
            // The status starts at Downloaded, because the installer file is put in place below as
            // if the download had finished.
            var pnp = new UpdateInfo
            {
                packageID = packageId, display = "Package " + packageId, ComponentType = type, Criticality = "Recommended", driverVersion = "A05",
                RemoteFilePath = "test/" + packageId + ".exe", reboot = reboot, status = UpdateStatus.Downloaded
            };
            pnp.DownloadUrl = new Uri(file).AbsoluteUri;
            Directory.CreateDirectory(pnp.LocalDestinationDirectory);
            // The file is overwritten, because tests reuse package ids across runs.
            File.Copy(file, pnp.LocalDestinationFile, true);
            // Hash and size come from the real file, so the install checks pass unless a test
            // changes them afterwards.
            pnp.hash = Md5(file);
            pnp.size = new FileInfo(file).Length.ToString();
            return pnp;
        }

        private static List<Update> Offer(params UpdateInfo[] packages)
        {
            // Seeds the found list and returns the Update objects the tray would send, all marked
            // PendingInstallation.
            StartService().DriverUpdatesFoundState = new PnpDeviceList { PnPDeviceList = packages.ToList() };
            return packages.Select(p => new Update { UniqueID = p.pnpIdString, Name = p.display, Type = p.ComponentType, Status = UpdateStatus.PendingInstallation }).ToList();
        }

        /// <summary>Waits for the end of the installer thread's run: UpdatesComplete, and the failed packages queued again.</summary>
        private static void WaitForTheRun(int stillPending)
        {
            var manager = (InstallationManager)InstallationManager.Instance;
            // All three conditions must hold together: the run has reached
            // InstallationTaskComplete, the failed packages are back in the queue, and no install
            // is still in progress.
            Assert.True(WaitFor(() => Controller.Instance.AppStateData.AppState == AppState.InstallationTaskComplete &&
                                      manager.PendingEventsCount == stillPending && !manager.InstallationInProgress));
        }

        /// <summary>The tray's Install(updates), handled by the Controller.</summary>
        private static void Install(List<Update> updates, int stillPending = 0)
        {
            UiPrisaRixWcfSession.OnInstall(updates);
            WaitForTheRun(stillPending);
        }

        /// <summary>The next run retries the failed packages: once their installer succeeds they leave the queue.</summary>
        private static void RetryWithWorkingInstallers(params UpdateInfo[] failed)
        {
            foreach (var pnp in failed)
            {
                // Replacing the file with Exit0 requires refreshing hash and size too, or the
                // retried install would fail its checks.
                File.Copy(Dup(0), pnp.LocalDestinationFile, true);
                pnp.hash = Md5(pnp.LocalDestinationFile);
                pnp.size = new FileInfo(pnp.LocalDestinationFile).Length.ToString();
            }
            // Setting this state and pinging the thread starts a new run over the queued packages.
            // Called with no packages, it just reruns whatever is still queued.
            Controller.Instance.AppStateData.AppState = AppState.InstallationTaskInitializing;
            InstallationManager.Instance.PingWorkingThread();
            WaitForTheRun(0);
        }

        private static string[] Lines(string file, long offset = 0)
        {
            // FileShare.ReadWrite lets this read files that others may hold open for writing, and
            // OpenOrCreate makes a missing file read as empty.
            using (var stream = new FileStream(file, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(offset, SeekOrigin.Begin);
                // Removing empty entries stops the trailing newline from adding a blank line, so
                // an unwritten file gives an empty array.
                return new StreamReader(stream).ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        /// <summary>How the restore point of a package ended: RESTORE-END, RESTORE-CANCEL, or null when none began.</summary>
        private string RestorePoint(UpdateInfo pnp)
        {
            var lines = Lines(_state).Select(l => l.Split('\t')).ToList();
            // In a RESTORE-BEGIN line, field 4 names the package by display name and field 2 links
            // it to the line that ends it. The last begin is used. For example, a begin with field
            // 2 equal to 7 plus a RESTORE-CANCEL line with field 2 equal to 7 gives
            // "RESTORE-CANCEL". SingleOrDefault throws if two ending lines share that field.
            var begun = lines.LastOrDefault(f => f[0] == "RESTORE-BEGIN" && f[4] == "PrisaRix: " + pnp.display);
            return begun == null ? null : lines.Where(f => f[0] != "RESTORE-BEGIN" && f[2] == begun[2]).Select(f => f[0]).SingleOrDefault();
        }

        /// <summary>The exit codes of the DAWS events of this type sent for the package since the test began.</summary>
        private string[] Sent(string eventType, UpdateInfo pnp)
        {
            // In the DAWS log, field 0 is the event type, field 7 the package id and field 5 the
            // exit code; the length check skips shorter lines.
            Func<string[]> sent = () => Lines(TestEnvironment.DawsLog, _dawsStart).Select(l => l.Split('\t'))
                .Where(f => f[0] == eventType && f.Length > 7 && f[7] == pnp.packageID).Select(f => f[5]).ToArray();
            // The wait's result is ignored: if no event appears within the limit, an empty array
            // is returned and the caller's Single fails.
            WaitFor(() => sent().Length > 0, 5);
            return sent();
        }

        private void UseSampleMachineWith(string line, string replacement)
        {
            string text = File.ReadAllText(SampleMachine);
            // This guard makes sure the replacement really changes the sample machine, instead of
            // silently writing an unchanged copy.
            Assert.Contains(line, text);
            File.WriteAllText(_machine, text.Replace(line, replacement));
            Environment.SetEnvironmentVariable("PRISARIX_MACHINE", _machine);
        }

        #endregion

        #region Install

        /// <summary>
        /// The tray polls, downloads and installs the sample machine's updates: the graphics driver needs a reboot, the
        /// Bluetooth driver fails and is retried on the next run; the BIOS is left for InstallBios; the next poll offers
        /// only what was not installed.
        /// </summary>
        [Fact]
        public void Install_RunsEachSampleDupToUpdatesComplete()
        {
            var controller = StartService();
            UpdateInfo bluetooth = null;
            try
            {
                new PrisaRixWcfClient().Initialize();
                // The lambda records the polling time before polling and waits until it changes
                // and the state is IdleDriversFound. It then compares the found package ids,
                // joined with commas, against the expected list in order.
                Func<string, bool> poll = found =>
                {
                    DateTime before = controller.AppStateData.LastPollingTime;
                    PrisaRixWcfClient.PollForUpdates();
                    return WaitFor(() => controller.AppStateData.LastPollingTime != before && controller.AppStateData.AppState == AppState.IdleDriversFound, 60) &&
                           found == string.Join(",", controller.DriverUpdatesFoundState.PnPDeviceList.Select(p => p.packageID));
                };
                Assert.True(poll("R301544,R302117,R301902,R304210,A100234,R303000"));
                var packages = controller.DriverUpdatesFoundState.PnPDeviceList;
                // The third package found, R301902, is the one whose installer fails in this run.
                bluetooth = packages[2];
                PrisaRixWcfClient.RequestState();
                Assert.True(WaitFor(() => PrisaRixWcfClient.AppStateData.AppState == AppState.ReadyToDownload));
                PrisaRixWcfClient.Download(PrisaRixWcfClient.AppStateData.Updates);
                Assert.True(WaitFor(() => PrisaRixWcfClient.AppStateData.AppState == AppState.ReadyToInstall, 60));

                PrisaRixWcfClient.Install(PrisaRixWcfClient.AppStateData.Updates);

                // One pending event means only the failed package was queued again.
                Assert.True(WaitFor(() => PrisaRixWcfClient.AppStateData.AppState == AppState.UpdatesComplete && InstallationManager.Instance.PendingEventsCount == 1, 60));
                Assert.Equal(new[] { packages[1].pnpIdString },
                    PrisaRixWcfClient.AppStateData.Updates.Where(u => u.Status == UpdateStatus.PendingReboot).Select(u => u.UniqueID));
                // For these packages, SuccessfulDUPInstalls holds the remote file paths of the
                // four that installed.
                Assert.Equal(new[] { "drivers/network/Network_Driver_R301544.exe", "drivers/video/Video_Driver_R302117.exe", "firmware/Touch_Firmware_R304210.exe",
                    "apps/PowerManager_A100234.exe" },
                    State.Default.SuccessfulDUPInstalls.Cast<string>());

                // The second poll offers only what was not installed: the failed package and the
                // BIOS.
                Assert.True(poll("R301902,R303000"));
            }
            finally
            {
                PrisaRixWcfClient.CloseConnection();
                // The failed package is retried with a working installer, so later tests start
                // with an empty queue.
                if (bluetooth != null && InstallationManager.Instance.PendingEventsCount > 0)
                    RetryWithWorkingInstallers(bluetooth);
            }
        }

        [Fact]
        public void Install_WithAnEmptyList_Cancels()
        {
            StartService();

            // An empty request cancels at once: the state is ScanCanceled and nothing is queued.
            UiPrisaRixWcfSession.OnInstall(new List<Update>());

            Assert.Equal(AppState.ScanCanceled, Controller.Instance.AppStateData.AppState);
            Assert.Equal(0, InstallationManager.Instance.PendingEventsCount);
        }

        /// <summary>Exit 0 and 2 are successes (2, or 0 of a package that says so, needs a reboot); 3, 4 and 5 fail but are
        /// not offered again; 1 and 6 fail. Only successes keep their restore point; every failure is retried.</summary>
        [Fact]
        public void Install_FollowsTheExitCodeRules()
        {
            // The ids are "R96" plus the index plus the exit code: R9600, R9610, R9621, R9632 and
            // so on up to R9676. Only the second package (index 1) sets reboot.
            var packages = new[] { 0, 0, 1, 2, 3, 4, 5, 6 }.Select((code, i) => Package("R96" + i + code, Dup(code), reboot: i == 1)).ToArray();
            // Skipping the first two drops the exit-0 packages, and excluding ids ending in 2
            // drops the exit-2 package. This leaves the 5 packages that exit 1, 3, 4, 5 and 6.
            var failed = packages.Skip(2).Where(p => !p.packageID.EndsWith("2")).ToArray();
            try
            {
                Install(Offer(packages), failed.Length);

                const UpdateStatus d = UpdateStatus.Downloaded, r = UpdateStatus.PendingReboot;
                // Only the reboot-flagged exit-0 package and the exit-2 package are PendingReboot;
                // everything else stays Downloaded, failures included.
                Assert.Equal(new[] { d, r, d, r, d, d, d, d }, Controller.Instance.AppStateData.Updates.Select(u => u.Status).ToArray());
                // Each entry is "test/<id>.exe", so Substring(5, 5) extracts the id. Exit codes 3,
                // 4 and 5 appear here although they failed, which is why they are not offered
                // again.
                Assert.Equal(new[] { "R9600", "R9610", "R9632", "R9643", "R9654", "R9665" },
                    State.Default.SuccessfulDUPInstalls.Cast<string>().Select(f => f.Substring(5, 5)));
                // Substring(8) removes the "RESTORE-" prefix.
                Assert.Equal(new[] { "END", "END", "CANCEL", "END", "CANCEL", "CANCEL", "CANCEL", "CANCEL" },
                    packages.Select(p => RestorePoint(p).Substring(8)));
                // The fifth character of the id is the exit code, for example "R9643" gives "3",
                // which must equal the code in the DAWS event.
                Assert.All(packages.Except(failed), p => Assert.Equal(p.packageID.Substring(4), Sent("InstallationSuccess", p).Single()));
                Assert.All(failed, p => Assert.Equal(p.packageID.Substring(4), Sent("InstallationFailed", p).Single()));
            }
            finally
            {
                RetryWithWorkingInstallers(failed);
            }
            // After the 8 first runs, each retried package adds one silent Exit0 run.
            Assert.Equal(failed.Select(p => "Exit0 [/s] -> 0"), Lines(_dupLog).Skip(packages.Length));
        }

        /// <summary>A package that is not silent ("N") runs without /s in the user's console session: not at all without one.</summary>
        [Theory]
        [InlineData(true, "Exit0 [] -> 0", "RESTORE-END")]
        [InlineData(false, null, "RESTORE-CANCEL")]
        public void Install_OfANonSilentPackage_RunsInTheUsersSession(bool session, string run, string restorePoint)
        {
            if (session)
                UseSampleMachineWith("ActiveConsoleSession=none", "ActiveConsoleSession=1\nUser=" + Environment.UserName);
            var pnp = Package("R9701", Dup(0));
            pnp.SilentInstall = "N";
            try
            {
                Install(Offer(pnp), session ? 0 : 1);

                Assert.Equal(run == null ? new string[0] : new[] { run }, Lines(_dupLog));
                // Either way, the manual-install batch file holds the path of the downloaded
                // installer.
                Assert.Equal(pnp.LocalDestinationFile, File.ReadAllText(Path.Combine(pnp.LocalDestinationDirectory, Constants.File.ManualInstallBatchFileName)).Trim());
                Assert.Equal(restorePoint, RestorePoint(pnp));
            }
            finally
            {
                // Resetting SilentInstall to "Y" makes the retry run silently and finish.
                pnp.SilentInstall = "Y";
                if (!session)
                    RetryWithWorkingInstallers(pnp);
            }
        }

        /// <summary>Below 10% battery nothing is installed, not even a restore point begun; the next run on a charged
        /// battery installs the package.</summary>
        [Fact]
        public void Install_BelowTenPercentBattery_WaitsForTheNextRun()
        {
            UseSampleMachineWith("BatteryLifePercent=85", "BatteryLifePercent=9");
            var pnp = Package("R9801", Dup(0));

            Install(Offer(pnp), 1);

            // Below the limit no DUP runs and the state file stays empty, so not even a restore
            // point was begun.
            Assert.Empty(Lines(_dupLog));
            Assert.Empty(Lines(_state));
            // The failure is reported with exit code -1.
            Assert.Equal("-1", Sent("InstallationFailed", pnp).Single());
            Assert.Empty(State.Default.SuccessfulDUPInstalls);
            // Asked again while it waits, the package is still queued once.
            Install(Offer(pnp), 1);

            // Clearing the override returns to the sample machine, whose battery is at 85%, so the
            // retry can install.
            Environment.SetEnvironmentVariable("PRISARIX_MACHINE", null);
            RetryWithWorkingInstallers(pnp);
            // One line in the log shows that the earlier refusals never ran the installer.
            Assert.Equal(new[] { "Exit0 [/s] -> 0" }, Lines(_dupLog));
            Assert.Equal("RESTORE-END", RestorePoint(pnp));
        }

        /// <summary>A stop during a run ends it after the package in hand; the rest stay queued for the next start.</summary>
        [Fact]
        public void Install_StoppedDuringARun_LeavesTheRestQueued()
        {
            var packages = new[] { 1, 2, 3 }.Select(i => Package("R990" + i, Dup(0))).ToArray();
            var manager = InstallationManager.Instance;
            var first = new ManualResetEventSlim();
            // The handler signals after the first package completes, then sleeps 1000 ms on the
            // installer thread, so Dispose arrives while that run is still in hand.
            EventHandler<OnInstallEventArgs> completed = (sender, e) => { first.Set(); Thread.Sleep(1000); };
            manager.InstallCompleted += completed;
            try
            {
                UiPrisaRixWcfSession.OnInstall(Offer(packages));
                Assert.True(first.Wait(30000));
                manager.Dispose();
            }
            finally
            {
                manager.InstallCompleted -= completed;
                // Initialize restarts the manager, so later tests have a working thread; the two
                // packages not yet run stay queued.
                manager.Initialize();
            }
            Assert.Equal(2, manager.PendingEventsCount);

            // Nothing needs replacing, since every installer already exits 0; this only runs the
            // rest of the queue.
            RetryWithWorkingInstallers();
            // Three log lines: the package run before the stop plus the two run on retry.
            Assert.Equal(3, Lines(_dupLog).Length);
        }

        /// <summary>An installer's output is read while it runs, so a long output cannot block it.</summary>
        [Fact]
        public void RunAppFromService_ReadsALongOutput()
        {
            int exitCode = -1;
            // seq 200000 prints far more output than a pipe buffer holds, so this finishes within
            // 30 s only if the output is read while the process runs.
            var run = Task.Run(() => ((InstallationManager)InstallationManager.Instance).RunAppFromService(new ProcessStartInfo("seq", "200000"), true, out exitCode));

            Assert.True(run.Wait(30000));
            Assert.True(run.Result);
        }

        #endregion

        #region BIOS and reboot

        private static UpdateInfo SampleBios(string folder = "bios")
        {
            // The "bios/unsigned" folder supplies an unsigned copy of the same file name, so only
            // the signature differs.
            return Package("R303000", Path.Combine(TestEnvironment.ServerDirectory, "dups", folder, "Vexor7440_A05.exe"), "BIOS");
        }

        private static void InstallBios(UpdateInfo bios)
        {
            UiPrisaRixWcfSession.OnBiosInstall(Offer(bios));
            // The state is checked right after the call, so the BIOS install is expected to finish
            // before OnBiosInstall returns.
            Assert.Equal(AppState.InstallationTaskComplete, Controller.Instance.AppStateData.AppState);
        }

        /// <summary>The signed sample BIOS runs with /s /r /l=…; its attempt is counted (again at the same revision, from
        /// 1 at a new one), it is recorded as installed and the machine is asked to reboot.</summary>
        [Theory]
        [InlineData("A04", 2, 1)]
        [InlineData("A05", 1, 2)]
        public void InstallBios_RunsTheSignedBiosAndReboots(string lastRev, int attempts, int counted)
        {
            // For A04 with 2 attempts, the new revision restarts the count at 1. For A05 with 1
            // attempt, the same revision adds one, giving 2.
            RegistryHelper.SaveSetting(Constants.ConfigKey.LastBiosRevInstalled, lastRev);
            RegistryHelper.SaveSetting(Constants.ConfigKey.BiosInstallAttempts, attempts);
            var bios = SampleBios();
            string biosLog = Path.Combine(Constants.File.LogPath, "BIOSInstall(A05).log");
            // Deleting the BIOS log first makes it hold only this run's line.
            File.Delete(biosLog);

            InstallBios(bios);

            Assert.Equal(new[] { "R303000 [/s /r /l=" + biosLog + "] -> 0" }, Lines(_dupLog));
            // The DUP appends its line to the file named by /l= as well, so both logs must match.
            Assert.Equal(Lines(_dupLog), Lines(biosLog));
            Assert.Equal(counted, RegistryHelper.GetSetting(Constants.ConfigKey.BiosInstallAttempts, 0));
            Assert.Equal("A05", RegistryHelper.GetSetting(Constants.ConfigKey.LastBiosRevInstalled, ""));
            Assert.Equal(1, RegistryHelper.GetSetting(Constants.ConfigKey.BiosInstallAttempted, 0));
            Assert.Equal(new[] { bios.DownloadUrl }, State.Default.SuccessfulDUPInstalls.Cast<string>());
            // Exactly one state line, a REBOOT, and no restore-point lines.
            Assert.Equal("REBOOT", Lines(_state).Single().Split('\t')[0]);
            Assert.Single(Sent("BiosInstallInitiated", bios));
            // The service may stop (and start again) before the reboot.
            InstallationManager.Instance.Initialize();
        }

        /// <summary>A missing, altered, wrongly sized or unsigned BIOS is refused: recorded (so not offered again), not run,
        /// not counted, no reboot.</summary>
        [Theory]
        [InlineData("missing")]
        [InlineData("hash")]
        [InlineData("size")]
        [InlineData("unsigned")]
        public void InstallBios_RefusesABadPackage(string fault)
        {
            var bios = SampleBios(fault == "unsigned" ? "bios/unsigned" : "bios");
            if (fault == "missing")
                File.Delete(bios.LocalDestinationFile);
            if (fault == "hash")
                bios.hash = Md5(Dup(0));
            if (fault == "size")
                bios.size = "1";

            InstallBios(bios);

            Assert.Empty(Lines(_dupLog));
            Assert.Empty(Lines(_state));
            // The default of -1 means a 0 here shows the counter was reset to 0 and not
            // incremented.
            Assert.Equal(0, RegistryHelper.GetSetting(Constants.ConfigKey.BiosInstallAttempts, -1));
            // Refused packages are still recorded, which keeps them from being offered again.
            Assert.Equal(new[] { bios.DownloadUrl }, State.Default.SuccessfulDUPInstalls.Cast<string>());
            // A bad hash or a missing signature leaves the file in place, a wrong size removes it,
            // and a missing file stays missing.
            Assert.Equal(fault != "size" && fault != "missing", File.Exists(bios.LocalDestinationFile));
        }

        [Fact]
        public void RebootMachine_FromTheTray_IsRequested()
        {
            StartService();
            try
            {
                new PrisaRixWcfClient().Initialize();

                PrisaRixWcfClient.RebootMachine();

                // The request is written to the state file asynchronously, so the test waits up to
                // 10 for the line.
                Assert.True(WaitFor(() => Lines(_state).Length > 0, 10));
                // Field 1 is excluded from the comparison, while the other fields must match
                // exactly.
                Assert.Equal(new[] { "REBOOT", "0x12", "0x80030002" }, Lines(_state).Single().Split('\t').Where((f, i) => i != 1));
            }
            finally
            {
                PrisaRixWcfClient.CloseConnection();
            }
        }

        #endregion
    }
}
