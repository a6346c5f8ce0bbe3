/*
 * Abstract base for a single download item. Subclasses supply the state, the network provider and
 * the resume, pause, stop, delete and full-state operations. The base keeps the identifiers, the
 * URL and the linked UpdateInfo, all filled in by SetLinkedPnpDevice. Both constructors start with
 * ErrorType set to None.
 */
using PrisaRix.Core;
using PrisaRix.Core.Drivers.Models;
using static PrisaRix.Core.Drivers.Models.SystemUpdateInfo;
using System;

namespace PrisaRix.WindowsService.DownloadManagerImpl
{
    public abstract class DownloadObjectBase : IDownloadObject
    {
        public abstract GenericDownloadState State { get; }
        public abstract NetworkProvider NetworkProvider { get; }
        public abstract void Resume();
        public abstract void Pause();
        public abstract void Stop();
        public abstract void Delete();
        public abstract DownloadState GetFullState();

        protected long _downloadId;
        protected long _packageId;
        protected string _url;
        protected UpdateInfo _digitalDownload;
        /// <summary>
        /// Both state fields start as Unknown. They and _stateLock are protected and are read and
        /// written only by subclasses.
        /// </summary>
        protected GenericDownloadState _prevState = GenericDownloadState.Unknown;
        protected GenericDownloadState _lastState = GenericDownloadState.Unknown;
        protected object _stateLock = new object();
        private DownloadErrorType _errorType;
        private string _destinationPath;

        protected DownloadObjectBase()
        {
            ErrorType = DownloadErrorType.None;
        }

        protected DownloadObjectBase(UpdateInfo pnpDevice)
        {
            ErrorType = DownloadErrorType.None;
            SetLinkedPnpDevice(pnpDevice);
        }

        /// <summary>
        /// Package id comes from PackageIdNumeric and download id from size converted to a long.
        /// The URL is set only while _url is null or empty, so a later call with a different
        /// DownloadUrl keeps the first URL. A null DownloadUrl leaves the URL unchanged.
        /// </summary>
        public void SetLinkedPnpDevice(UpdateInfo pnpDevice)
        {
            _packageId = pnpDevice.PackageIdNumeric;
            _downloadId = Convert.ToInt64(pnpDevice.size);
            if (string.IsNullOrEmpty(_url) && pnpDevice.DownloadUrl != null)
                _url = pnpDevice.DownloadUrl;
            _digitalDownload = pnpDevice;
        }

        public DownloadErrorType ErrorType
        {
            get { return _errorType; }
            set { _errorType = value; }
        }

        /// <summary>
        /// Recomputed on every read from the current package and download ids, so it changes after
        /// SetLinkedPnpDevice links another UpdateInfo.
        /// </summary>
        public Guid BigId
        {
            get { return MiscUtils.MakeGuid(_packageId, _downloadId); }
        }

        #region IDownloadObject members

        public long DId
        {
            get { return _downloadId; }
        }

        /// <summary>
        /// Numeric package ID of a given remote file.
        /// </summary>
        public long PId
        {
            get { return _packageId; }
        }

        /// <summary>
        /// Url of a given remote file.
        /// </summary>
        public string Url
        {
            get { return _url; }
        }

        public string DestinationPath
        {
            get
            {
                return _destinationPath;
            }

            set
            {
                _destinationPath = value;
            }
        }

        public UpdateInfo LinkedPnpDevice
        {
            get
            {
                return _digitalDownload;
            }
        }
        #endregion
    }
}
