using System;
using BackgroundCopyManager;
using PrisaRix.Core;
using log4net;
using static PrisaRix.Core.Drivers.Models.SystemUpdateInfo;

namespace PrisaRix.WindowsService.DownloadManagerImpl
{
    /// <summary>
    /// One BITS job as a download object. It is the job's notify interface and passes the notifications on to the
    /// download manager: transferred (after Complete) as acknowledged, error as failed, and modifications as
    /// temporary error or progress.
    /// </summary>
    public class MsBitsDownloadObject : DownloadObjectBase, IBackgroundCopyCallback
    {
        #region Static Fields

        private static readonly ILog Log = Logging.GetWinServiceLogger();

        /// <summary>
        /// BG_E_HTTP_ERROR_403
        /// </summary>
        private const int HttpError403 = unchecked((int)0x80190193);

        #endregion

        #region Fields

        private readonly IDownloadTransportCallbacks _callbacks;

        private IBackgroundCopyJob _job;

        /// <summary>
        /// Tells a job suspended by Stop (Stopped) from one that is suspended and waiting to start (Pending).
        /// </summary>
        private bool _stopped;

        #endregion

        #region Constructors and Destructors

        public MsBitsDownloadObject(UpdateInfo pnpDevice, IDownloadTransportCallbacks callbacks) : base(pnpDevice)
        {
            _callbacks = callbacks;
        }

        /// <summary>
        /// A recovered job: its UpdateInfo is linked later, by BigId.
        /// </summary>
        public MsBitsDownloadObject(IBackgroundCopyJob job, long packageId, long downloadId, IDownloadTransportCallbacks callbacks)
        {
            _callbacks = callbacks;
            _packageId = packageId;
            _downloadId = downloadId;
            Attach(job);
        }

        #endregion

        #region Public Properties

        public override GenericDownloadState State
        {
            get
            {
                BG_JOB_STATE state;
                _job.GetState(out state);
                switch (state)
                {
                    case BG_JOB_STATE.BG_JOB_STATE_QUEUED:
                        return GenericDownloadState.Queued;
                    case BG_JOB_STATE.BG_JOB_STATE_CONNECTING:
                        return GenericDownloadState.Connecting;
                    case BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING:
                        return GenericDownloadState.Transferring;
                    case BG_JOB_STATE.BG_JOB_STATE_SUSPENDED:
                        lock (_stateLock) return _stopped ? GenericDownloadState.Stopped : GenericDownloadState.Pending;
                    case BG_JOB_STATE.BG_JOB_STATE_ERROR:
                        return GenericDownloadState.Error;
                    case BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR:
                        return GenericDownloadState.TemporaryError;
                    case BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED:
                        return GenericDownloadState.Transferred;
                    case BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED:
                        return GenericDownloadState.Acknowledged;
                    case BG_JOB_STATE.BG_JOB_STATE_CANCELLED:
                        return GenericDownloadState.Cancelled;
                    default:
                        return GenericDownloadState.Unknown;
                }
            }
        }

        public override NetworkProvider NetworkProvider
        {
            get { return NetworkProvider.MsBits; }
        }

        #endregion

        #region Public Methods and Operators

        public override void Resume()
        {
            lock (_stateLock) _stopped = false;
            _job.Resume();
        }

        /// <summary>
        /// Suspends the job as Pending, so that the download manager may start it again.
        /// </summary>
        public override void Pause()
        {
            lock (_stateLock) _stopped = false;
            _job.Suspend();
        }

        public override void Stop()
        {
            lock (_stateLock) _stopped = true;
            _job.Suspend();
        }

        /// <summary>
        /// Cancels the job, unless it is already acknowledged or cancelled, and removes it from the download list.
        /// </summary>
        public override void Delete()
        {
            var state = State;
            if (state != GenericDownloadState.Acknowledged && state != GenericDownloadState.Cancelled)
                _job.Cancel();
            var downloads = global::PrisaRix.WindowsService.State.Default.Downloads;
            if (downloads != null) downloads.Remove(this);
        }

        public override DownloadState GetFullState()
        {
            _BG_JOB_PROGRESS progress;
            _job.GetProgress(out progress);
            // BITS reports an unknown size as ulong.MaxValue (BG_SIZE_UNKNOWN).
            var total = progress.BytesTotal == ulong.MaxValue ? 0 : progress.BytesTotal;
            return new DownloadState(State, progress.BytesTransferred, total);
        }

        #endregion

        #region IBackgroundCopyCallback

        public void JobTransferred(IBackgroundCopyJob pJob)
        {
            try
            {
                pJob.Complete();
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("Can't complete the BITS job of PID:{0}", PId), ex);
                ErrorType = DownloadErrorType.Unknown;
                _callbacks.OnDownloadFailed(this, ex.Message);
                return;
            }
            Log.InfoFormat("BITS job of PID:{0} is complete: {1}", PId, DestinationPath);
            _callbacks.OnDownloadAcknowledged(this);
        }

        public void JobError(IBackgroundCopyJob pJob, IBackgroundCopyError pError)
        {
            BG_ERROR_CONTEXT context;
            int code;
            string description;
            pError.GetError(out context, out code);
            // LANG_NEUTRAL: the description in the user's default language.
            pError.GetErrorDescription(0, out description);
            ErrorType = code == HttpError403 ? DownloadErrorType.Http403 : DownloadErrorType.Unknown;
            _callbacks.OnDownloadFailed(this, string.Format("{0} (0x{1:X8}, {2})", description, code, context));
        }

        public void JobModification(IBackgroundCopyJob pJob, uint dwReserved)
        {
            switch (State)
            {
                case GenericDownloadState.TemporaryError:
                    _callbacks.OnDownloadTemporaryError(this);
                    break;
                case GenericDownloadState.Queued:
                case GenericDownloadState.Connecting:
                case GenericDownloadState.Transferring:
                    _callbacks.OnDownloadUpdated(this);
                    break;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Takes the URL (unless already set) and destination from the job's file and registers for its notifications.
        /// </summary>
        internal void Attach(IBackgroundCopyJob job)
        {
            _job = job;
            IEnumBackgroundCopyFiles files;
            job.EnumFiles(out files);
            foreach (var file in new MsBitsFiles(files))
            {
                if (file == null) continue;
                string remoteName, localName;
                file.GetRemoteName(out remoteName);
                file.GetLocalName(out localName);
                if (string.IsNullOrEmpty(_url)) _url = remoteName;
                DestinationPath = localName;
            }
            job.SetNotifyFlags((uint)(MsBitsNotifyFlags.BgNotifyJobTransferred | MsBitsNotifyFlags.BgNotifyJobError | MsBitsNotifyFlags.BgNotifyJobModification));
            job.SetNotifyInterface(this);
        }

        #endregion
    }
}
