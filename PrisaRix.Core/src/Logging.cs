/*
 * Configures log4net once per process with a rolling file appender and hands out the service's or
 * the tray app's named logger. It also writes Windows event log entries under a fixed source.
 */
using System;
using System.Diagnostics;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace PrisaRix.Core {
    /// <summary>
    /// The loggers of the service and of the tray app (log4net, one file each under <see cref="Constants.File.LogPath"/>),
    /// and the Windows event log entries.
    /// </summary>
    public static class Logging {
        private const string EventSource = "PrisaRix";
        private const string EventLogName = "Application";
        private static readonly object Sync = new object();

        public static ILog GetWinServiceLogger() {
            // If the client getter ran first in this process, this logger also writes to the
            // tray's file, since configuration happens only once.
            Configure("PrisaRixService.log");
            return LogManager.GetLogger("PrisaRix.WindowsService");
        }

        public static ILog GetClientLogger() {
            Configure("PrisaRixTray.log");
            return LogManager.GetLogger("PrisaRix.TrayApp");
        }

        public static void WriteEventLogEntry(string message, EventLogEntryType entryType) {
            try {
                // Registering a source needs administrator rights; any failure lands in the catch.
                if (!EventLog.SourceExists(EventSource))
                    EventLog.CreateEventSource(EventSource, EventLogName);
                EventLog.WriteEntry(EventSource, message, entryType);
            }
            catch (Exception ex) {
                // Failures are only logged, never thrown.
                GetWinServiceLogger().WarnFormat("Unable to write event log entry \"{0}\": {1}", message, ex.Message);
            }
        }

        private static void Configure(string fileName) {
            lock (Sync) {
                // The lock makes the check and the configuration one step, so two first calls
                // cannot both add an appender.
                if (LogManager.GetRepository().Configured)
                    return;

                var layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
                layout.ActivateOptions();
                var appender = new RollingFileAppender {
                    File = Path.Combine(Constants.File.LogPath, fileName),
                    AppendToFile = true,
                    MaxSizeRollBackups = 5,
                    MaximumFileSize = "10MB",
                    LockingModel = new FileAppender.MinimalLock(),
                    Layout = layout
                };
                appender.ActivateOptions();
                BasicConfigurator.Configure(appender);
            }
        }
    }
}
