// Stand-in for the DAWS telemetry client (the vendor's telemetry service cannot be reached from here).
// DawsRecorder plays the server: each event sent is appended as one tab-separated line to a local file
// (env var PRISARIX_DAWS_LOG, default <CommonApplicationData>/PrisaRix/daws-events.log), so a run or a test can read what was sent.
using System;
using System.IO;

namespace DawsClient {
    public enum EventType {
        OneTimePingCbt,
        RollingWeeklyPingWindowsService,
        BiosInstallComplete,
        BiosInstallFailed,
        BiosInstallInitiated,
        DownloadStarted,
        DownloadComplete,
        InstallationStarted,
        InstallationSuccess,
        InstallationFailed,
        ScanAddedYellowBang,
        ScanRemovedYellowBang,
        PrisaRixPerformAction,
        ToasterAction,
        DisplayTrayAppMenu
    }

    public class Event {
        public EventType EventType { get; set; }
        public string ItemName { get; set; }
        public string Filename { get; set; }
        public string FileVersion { get; set; }
        public long? FileSize { get; set; }
        public int ExitCode { get; set; }
        public string Url { get; set; }
        public string AdditionalData1 { get; set; }
        public string AdditionalData2 { get; set; }
    }

}

namespace DawsClient.WCF {
    public static class DawsRecorder {
        private static readonly object Sync = new object();

        public static string LogPath {
            get {
                return Environment.GetEnvironmentVariable("PRISARIX_DAWS_LOG")
                       ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrisaRix", "daws-events.log");
            }
        }

        public static void Record(Event evt) {
            string line = string.Join("\t", evt.EventType, evt.ItemName, evt.Filename, evt.FileVersion, evt.FileSize,
                evt.ExitCode, evt.Url, evt.AdditionalData1, evt.AdditionalData2);
            lock (Sync) {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                File.AppendAllText(LogPath, line.Replace("\r", " ").Replace("\n", " ") + Environment.NewLine);
            }
        }
    }
}
