/*
 * Checks that the service starts and stops. One test starts it inside this process and checks that
 * the controller has left Initializing and that a client connection is open. The other runs the
 * service executable under mono-service in a new run directory, sends SIGTERM to the pid in its
 * lock file, and then checks the stop lines in the log and the event log entry. Both waits read
 * the log only from the length it had before the launch, so text from earlier runs never satisfies
 * them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using PrisaRix.Core;
using PrisaRix.Core.Localization;
using PrisaRix.Core.WCF;
using PrisaRix.WindowsService;
using Xunit;

namespace PrisaRix.Tests
{
    /// <summary>
    /// The service starts (OnStart → Controller.Initialize: session host, app config, working thread) and stops.
    /// </summary>
    [Collection("Service")]
    public class ServiceTests
    {
        [Fact]
        public void StartInitializesTheController()
        {
            // StartService starts the service once per process and returns Controller.Instance, so
            // this test passes whichever test in the collection ran first.
            Assert.NotEqual(AppState.Initializing, TestEnvironment.StartService().AppStateData.AppState);
            // Only the constructor runs here, not Initialize; the next line reads the client's
            // static connection state.
            new PrisaRixWcfClient();
            Assert.True(PrisaRixWcfClient.ConnectionIsOpen());
        }

        [Fact]
        public void SigtermToTheServiceHostRunsOnStop()
        {
            var run = Path.Combine(TestEnvironment.BinDirectory, "service-run");
            // A stale service.lock from an earlier run would hand the kill below an old pid, so
            // the run directory starts empty.
            if (Directory.Exists(run))
                Directory.Delete(run, true);
            Directory.CreateDirectory(run);
            var logFile = Path.Combine(Constants.File.LogPath, "PrisaRixService.log");
            // If the log already holds 4096 bytes, logStart is 4096 and ReadFrom returns only what
            // this run appends; a missing log gives 0.
            var logStart = File.Exists(logFile) ? new FileInfo(logFile).Length : 0;
            var eventLogType = "local:" + Path.Combine(run, "eventlog");
            var exe = Path.Combine(TestEnvironment.BinDirectory, "PrisaRixWindowsService.exe");
            var start = new ProcessStartInfo("mono-service", string.Format("-l:{0}/service.lock -n:PrisaRix -d:{1} {2}", run, TestEnvironment.BinDirectory, exe))
            {
                UseShellExecute = false
            };
            start.EnvironmentVariables["TMPDIR"] = run; // its own session endpoint
            // A local: event log type keeps this service's entries in files under the run
            // directory.
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = eventLogType;
            // WaitForExit waits only for the launcher, not the service, so the service's readiness
            // is polled in the log below.
            Process.Start(start).WaitForExit();

            Func<string> newLog = () => ReadFrom(logFile, logStart);
            // Polls up to 300 times at 100 ms, about 30 s; a timeout is not an error here, and the
            // asserts below catch it.
            for (var i = 0; i < 300 && !newLog().Contains("Initializing Service."); i++)
                Thread.Sleep(100);
            // The lock file is read only after the service logged that it is initializing, so the
            // pid is already written.
            var pid = int.Parse(File.ReadAllText(Path.Combine(run, "service.lock")).Trim());
            Process.Start("kill", "-TERM " + pid).WaitForExit();
            for (var i = 0; i < 300 && newLog().IndexOf("Service Stopped", StringComparison.Ordinal) < 0; i++)
                Thread.Sleep(100);

            Assert.Contains("UpdateService: Stop event received", newLog());
            Assert.Contains("Service Stopped", newLog());
            // This process's EventLog reads the same files only while MONO_EVENTLOG_TYPE points at
            // them; the finally block restores the old value for later tests.
            var previous = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", eventLogType);
            try
            {
                using (var eventLog = new EventLog("Application"))
                    Assert.Contains(eventLog.Entries.Cast<EventLogEntry>(), e => e.Message == Strings.EventLogEntryWindowsServiceStopped);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", previous);
            }
        }

        private static string ReadFrom(string path, long offset)
        {
            // Sharing ReadWrite and Delete lets the file be read while the service still holds it
            // open for writing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                stream.Seek(offset, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }
    }
}
