using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using PrisaRix.Core;
using PrisaRix.Core.WCF;
using PrisaRix.WindowsService;
using Xunit;

namespace PrisaRix.Tests
{
    /// <summary>
    /// Prepares the tests' update server (a copy of stubs/server beside the test binaries, read through file:
    /// URIs) and the DAWS stand-in's file, and starts the service in this process, once per test process.
    /// </summary>
    public static class TestEnvironment
    {
        private static readonly object Sync = new object();
        private static bool _prepared;
        private static bool _serviceStarted;

        private class StartableUpdateService : UpdateService
        {
            public void Start()
            {
                OnStart(null);
            }
        }

        public static string BinDirectory
        {
            get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'); }
        }

        public static string ServerDirectory
        {
            get { return Path.Combine(BinDirectory, "server"); }
        }

        public static string DawsLog
        {
            get { return Path.Combine(BinDirectory, "daws-events.log"); }
        }

        public static string RepositoryRoot
        {
            get
            {
                var dir = new DirectoryInfo(BinDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "PrisaRix.sln")))
                    dir = dir.Parent;
                return dir.FullName;
            }
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            for (var i = 0; i < seconds * 20 && !condition(); i++)
                Thread.Sleep(50);
            return condition();
        }

        public static void Prepare()
        {
            lock (Sync)
            {
                if (_prepared)
                    return;
                Environment.SetEnvironmentVariable("PRISARIX_DAWS_LOG", DawsLog);
                Environment.SetEnvironmentVariable("PRISARIX_MACHINE_STATE", Path.Combine(BinDirectory, "machine.state"));
                var prepare = Process.Start(new ProcessStartInfo("bash",
                    string.Format("\"{0}\" \"{1}\"", Path.Combine(RepositoryRoot, "stubs", "server", "prepare.sh"), ServerDirectory))
                {
                    UseShellExecute = false
                });
                prepare.WaitForExit();
                if (prepare.ExitCode != 0)
                    throw new InvalidOperationException("stubs/server/prepare.sh failed with exit code " + prepare.ExitCode);
                _prepared = true;
            }
        }

        /// <summary>
        /// Starts UpdateService as the service host does (OnStart), once per test process: Controller.Initialize
        /// subscribes the session's handlers, so it must run only once in a process, as in the service.
        /// </summary>
        public static Controller StartService()
        {
            lock (Sync)
            {
                if (!_serviceStarted)
                {
                    Prepare();
                    using (var log = new LogRecorder())
                    {
                        new StartableUpdateService().Start();
                        WaitFor(() => log.Text.Contains("Receiver Started") || log.Text.Contains("Receiver Failed to Start."), 90);
                        if (!log.Text.Contains("Receiver Started"))
                            throw new InvalidOperationException("The service did not start its receiver.");
                    }
                    _serviceStarted = true;
                }
                return Controller.Instance;
            }
        }
    }

    /// <summary>Records what this process logs while it lives.</summary>
    public sealed class LogRecorder : IDisposable
    {
        private readonly MemoryAppender _log = new MemoryAppender();
        public LogRecorder() { Logging.GetWinServiceLogger(); Root.AddAppender(_log); }
        public string Text { get { return string.Join("\n", _log.GetEvents().Select(e => e.RenderedMessage + " " + e.ExceptionObject)); } }
        public void Dispose() { Root.RemoveAppender(_log); }
        private static Logger Root { get { return ((Hierarchy)LogManager.GetRepository()).Root; } }
    }

    /// <summary>
    /// The tests that use the service run in one collection; at its end the service is shut down as on a stop, so
    /// no working thread is left when the test domain unloads.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceCollection.Shutdown>
    {
        public class Shutdown : IDisposable
        {
            public void Dispose()
            {
                PrisaRixWcfClient.CloseConnection();
                try
                {
                    Controller.Instance.ShutDownService();
                }
                catch (NullReferenceException)
                {
                    // After a BIOS install InstallationManager.Dispose finds its install flag set with no package
                    // (InstallBIOS raises InstallStarted only; the machine reboots); its thread is stopped by then.
                }
            }
        }
    }
}
