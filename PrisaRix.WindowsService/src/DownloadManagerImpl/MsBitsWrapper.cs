using System;
using System.Collections.Generic;
using System.Globalization;
using BackgroundCopyManager;
using PrisaRix.Core;
using log4net;
using static PrisaRix.Core.Drivers.Models.SystemUpdateInfo;

namespace PrisaRix.WindowsService.DownloadManagerImpl
{
    /// <summary>
    /// Creates the BITS jobs of the download manager and recovers the jobs it created before. A job is
    /// recognised by its display name, which carries the package ID and download ID that make its BigId.
    /// </summary>
    public class MsBitsWrapper
    {
        #region Static Fields

        private static readonly ILog Log = Logging.GetWinServiceLogger();

        private const string JobNamePrefix = "PrisaRix PID:";

        #endregion

        #region Fields

        private IBackgroundCopyManager _manager;

        private IDownloadTransportCallbacks _callbacks;

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Returns the jobs found in BITS, not yet linked to their UpdateInfo; the caller links them by BigId.
        /// </summary>
        public IList<IDownloadObject> Initialize(IDownloadTransportCallbacks callbacks)
        {
            _callbacks = callbacks;
            _manager = new BackgroundCopyManagerClass();
            var recovered = new List<IDownloadObject>();
            IEnumBackgroundCopyJobs jobs;
            _manager.EnumJobs(0, out jobs);
            foreach (var job in new MsBitsJobs(jobs))
            {
                if (job == null) continue;
                string name;
                long packageId, downloadId;
                job.GetDisplayName(out name);
                if (!TryParseJobName(name, out packageId, out downloadId))
                {
                    Log.DebugFormat("Ignoring BITS job '{0}'.", name);
                    continue;
                }
                recovered.Add(new MsBitsDownloadObject(job, packageId, downloadId, callbacks));
            }
            Log.InfoFormat("Recovered {0} BITS job(s).", recovered.Count);
            return recovered;
        }

        /// <summary>
        /// Creates a suspended job that downloads the device's DownloadUrl to destinationPath.
        /// </summary>
        public IDownloadObject CreateJob(UpdateInfo pnpDevice, string destinationPath)
        {
            var item = new MsBitsDownloadObject(pnpDevice, _callbacks);
            Guid jobId;
            IBackgroundCopyJob job;
            _manager.CreateJob(JobName(item.PId, item.DId), BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD, out jobId, out job);
            try
            {
                job.AddFile(item.Url, destinationPath);
            }
            catch (Exception)
            {
                job.Cancel();
                throw;
            }
            item.Attach(job);
            Log.InfoFormat("BITS job {0} downloads {1} to {2}", jobId, item.Url, destinationPath);
            return item;
        }

        #endregion

        #region Methods

        private static string JobName(long packageId, long downloadId)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}{1} DID:{2}", JobNamePrefix, packageId, downloadId);
        }

        private static bool TryParseJobName(string name, out long packageId, out long downloadId)
        {
            packageId = downloadId = 0;
            if (name == null || !name.StartsWith(JobNamePrefix, StringComparison.Ordinal)) return false;
            var parts = name.Substring(JobNamePrefix.Length).Split(new[] {" DID:"}, StringSplitOptions.None);
            return parts.Length == 2 &&
                   long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out packageId) &&
                   long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out downloadId);
        }

        #endregion
    }
}
