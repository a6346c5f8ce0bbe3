using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DawsClient;
using PrisaRix.Core;
using PrisaRix.Core.Drivers.Models;
using static PrisaRix.Core.Drivers.Models.SystemUpdateInfo;
using log4net;

namespace PrisaRix.WindowsService.DownloadManagerImpl
{
    /// <summary>
    /// Serializes all download work onto one worker thread. Callers only enqueue events and ping
    /// it.
    /// </summary>
    public class DownloadManager : IDisposable, IDownloadEventHandler, IDownloadManager, IDownloadTransportCallbacks
    {
        #region Static Fields

        private static readonly ILog Log = Logging.GetWinServiceLogger();

        #endregion

        #region Fields

        /// <summary>
        /// Counts downloads started through ResumeDownload. It is changed only on the worker thread
        /// and is compared against _maxSimultaneousDownloads.
        /// </summary>
        private int _activeTransfers;

        private int _maxSimultaneousDownloads;

        private MsBitsWrapper _msBitsManager;

        private readonly Queue<Event> _pendingEvents = new Queue<Event>();

        /// <summary>
        ///     Used to store events that happen in the MicrosoftBitsTransport_completeTransferJob event handler.
        /// </summary>
        private readonly Queue<Event> _requeueEvents = new Queue<Event>();

        private Thread _thread;

        private bool _threadIsRunning;

        private readonly AutoResetEvent _threadPing = new AutoResetEvent(false);

        #endregion

        #region Methods

        /// <summary>
        /// Respects the concurrency limit, unlike ResumeDownload(item, false).
        /// </summary>
        private void ResumeIfPossible(IDownloadObject item)
        {
            // only resume if we're not over the limit
            ResumeDownload(item, true);
        }

        private void ResumeDownload(IDownloadObject item, bool checkLimit)
        {
            // only resume pending transfers
            if (item.State == GenericDownloadState.Pending)
                if (!checkLimit || _activeTransfers < _maxSimultaneousDownloads)
                {
                    // The counter is incremented after Resume, so a throwing Resume leaves it as
                    // it was.
                    item.Resume();
                    _activeTransfers++;
                    Log.InfoFormat("Starting download of PID:{0} from {1}", item.LinkedPnpDevice.packageID, item.Url);
                    // Log this event to DAWS
                    MiscUtils.LogEventToDaws(new DawsClient.Event
                    {
                        EventType = DawsClient.EventType.DownloadStarted, Url = item.LinkedPnpDevice.DownloadUrl, Filename = item.LinkedPnpDevice.LocalDestinationFile,
                        FileVersion = item.LinkedPnpDevice.driverVersion, ItemName = item.LinkedPnpDevice.display, AdditionalData1 = item.LinkedPnpDevice.packageID
                    }, true);
                }
        }

        private void InvokeOnDownloadCompleted(IDownloadObject obj)
        {
            var handler = DownloadCompleted;
            if (handler != null) handler(this, new OnDownloadCompletedEventArgs(obj));
        }

        public int PendingEventsCount
        {
            get
            {
                // Grab a lock while we get the count
                lock (_pendingEvents)
                {
                    return _pendingEvents.Count;
                }
            }
        }

        public int ActiveTransfers
        {
            get { return _activeTransfers; }
        }

        #endregion

        #region Public Methods and Operators

        public event EventHandler<OnDownloadCompletedEventArgs> DownloadCompleted;

        public void Initialize()
        {
            Log.Info("Initializing Download Manager");
            // Stops any earlier worker thread first, so calling Initialize twice does not run two
            // threads.
            Dispose();
            // Set our local fields
            _activeTransfers = 0;
            // With a limit of 1, downloads run strictly one at a time.
            _maxSimultaneousDownloads = 1;
            // Default to an empty serialization map
            if (MasterDownloadList == null)
                MasterDownloadList = new DownloadListWrapper();
            // Create our MS Bits Manager object
            if (_msBitsManager == null)
            {
                _msBitsManager = new MsBitsWrapper();
                var recovered = _msBitsManager.Initialize(this);
                MasterDownloadList.AddRecoveredItems(recovered);
            }
            // Resume all jobs from MS Bits
            if (MasterDownloadList.WorkingList.Count > 0) ResumeAll(false);
            _thread = new Thread(WorkingThread);
            _thread.Start();
        }

        public bool Initialized
        {
            get { return !ReferenceEquals(null, _thread); }
        }

        public void Dispose()
        {
            Log.Debug("DownloadManager.Dispose()");
            if (!ReferenceEquals(null, _thread))
            {
                _threadIsRunning = false;
                PingWorkingThread();
                // Waits 10 seconds for the loop to exit, then aborts the thread, which can
                // interrupt an in-progress save.
                if (!_thread.Join(TimeSpan.FromSeconds(10))) _thread.Abort();
                _thread = null;
            }
        }

        /// <summary>
        ///     This method will queue a download for the specified driver or bios download.
        /// </summary>
        /// <param name="pnpDevice"></param>
        public void QueueForDownload(UpdateInfo pnpDevice)
        {
            // Grab a lock to the object
            lock (_pendingEvents)
            {
                // Unlike the other public entry points, this one does not ping the worker. The
                // event waits until the next wake-up.
                _pendingEvents.Enqueue(new EventAddDigitalDownload(pnpDevice));
            }
        }

        /// <summary>
        ///     Pauses all downloads
        /// </summary>
        public void PauseAll()
        {
            // Grab a lock to the object
            lock (_pendingEvents)
            {
                _pendingEvents.Enqueue(new EventPauseAll());
            }
            // Wake up our DM
            PingWorkingThread();
        }

        /// <summary>
        ///     Start the download manager.  If specified, force stopped downloads will be included in the resume operation.
        /// </summary>
        /// <param name="forceStopped"></param>
        public void ResumeAll(bool forceStopped)
        {
            // Grab a lock to the object            
            lock (_pendingEvents)
            {
                _pendingEvents.Enqueue(new EventResumeAll(forceStopped));
            }
            // Wake up our DM
            PingWorkingThread();
        }

        #endregion

        #region DownloadObjectEventHandler Methods

        public void OnDownloadTemporaryError(IDownloadObject item)
        {
            lock (_pendingEvents)
            {
                _pendingEvents.Enqueue(new EventTemporaryError(item));
            }
            PingWorkingThread();
        }

        public void OnDownloadAcknowledged(IDownloadObject item)
        {
            lock (_pendingEvents)
            {
                _pendingEvents.Enqueue(new EventCompleted(item));
            }
            PingWorkingThread();
        }

        public void OnDownloadFailed(IDownloadObject item, string message)
        {
            lock (_pendingEvents)
            {
                _pendingEvents.Enqueue(new EventError(item, message));
            }
            PingWorkingThread();
        }

        public void OnDownloadUpdated(IDownloadObject item)
        {
            lock (_pendingEvents)
            {
                _pendingEvents.Enqueue(new EventUpdated(item));
            }
            PingWorkingThread();
        }

        #endregion

        #region IDownloadEventHandler Methods

        /// <summary>
        /// Creates the BITS job, records it in the master list, then starts it if the limit allows.
        /// Any failure is logged and dropped.
        /// </summary>
        void IDownloadEventHandler.HandleEvent(EventAddDigitalDownload evt)
        {
            var pnp = evt.PnpDevice;
            Log.InfoFormat("Adding PID:{0} to Download Manager.", pnp.packageID);

            // If this driver is already queued for download then don't add it again. 
            // Log it, something may be going wrong
            if (!MasterDownloadList.CanAdd(pnp))
            {
                Log.WarnFormat("Not adding PID:{0} because it already exists in the download map.", pnp.packageID);
                return;
            }

            Log.InfoFormat("Creating new download job for PID:{0}", pnp.packageID);
            try
            {
                Log.DebugFormat("Full path to destination file '{0}'", pnp.LocalDestinationFile);
                if (File.Exists(pnp.LocalDestinationFile))
                    Log.Info("File has already been downloaded.  This is unusual.");
                // BITS needs the destination folder to exist before the job is created.
                if (!Directory.Exists(pnp.LocalDestinationDirectory))
                {
                    Log.Debug("Creating download folder...");
                    Directory.CreateDirectory(pnp.LocalDestinationDirectory);
                }
                var downloadObject = _msBitsManager.CreateJob(pnp, pnp.LocalDestinationFile);
                Log.InfoFormat("New MS BITS job created for PID:{0}, {1} ({2})", pnp.packageID, pnp.display, pnp.LocalDestinationFile);
                // Add this item to our master list of downloads, so we don't lose it if we have to shut down
                MasterDownloadList.Add(downloadObject);
                ResumeIfPossible(downloadObject);
            }
            catch (Exception e)
            {
                Log.Error("Error handling add event: ", e);
            }
        }

        void IDownloadEventHandler.HandleEvent(EventCompleted evt)
        {
            var item = evt.DownloadObject;
            if (item == null || ReferenceEquals(null, item.LinkedPnpDevice)) return;

            Log.DebugFormat("   IDownloadEventHandler->EventCompleted(DID:{0}-PID:{1})", item.DId, item.PId);
            // If we are in the Acknowledged state, then this is a successful download
            if (GenericDownloadState.Acknowledged == item.State)
            {
                // Only decrement _activeTransfers if we were able to start our download (We must be able or we wouldn't be in this state)
                if (_activeTransfers > 0) _activeTransfers--;
                else Log.Fatal("Can't decrement _activeTransfers because it is 0 !!!");
                // Start any pending transfers
                ResumeAll(false);
                // Report download completed event.
                InvokeOnDownloadCompleted(item);
                // prevent the drivermanager from completing job twice when:
                // completed acknowlegement is received but reported procotol error later
                lock (_pendingEvents)
                {
                    foreach (var tmp in _pendingEvents.OfType<EventCompleted>().Where(tmp => tmp.DownloadObject == item))
                    {
                        tmp.Ignored = true;
                    }
                }
            }
            else
            {
                // Something really bad has happened, if this fails
                string msg = string.Format("Job (DID {0}) is not in Acknowledged state!", item.DId);
                Log.Fatal(msg);
                // This enqueues an EventError, which deletes the job and frees a slot on a later
                // pass.
                OnDownloadFailed(item, msg);
            }
        }

        /// <summary>
        ///     Reports the current download progress to the controller.
        /// </summary>
        /// <param name="evt"></param>
        void IDownloadEventHandler.HandleEvent(EventUpdated evt)
        {
            var item = evt.DownloadObject;
            var state = evt.State;
            // Reports the state captured when the event was created, not the job's current state.
            Controller.Instance.UpdateDriverDownloadState(item.LinkedPnpDevice, state.State, state.BytesTransferred, state.BytesTotal);
        }

        void IDownloadEventHandler.HandleEvent(EventTemporaryError evt)
        {
            var item = evt.DownloadObject;
            // A temporary error is reported to the controller as Connecting with 0 of 0 bytes.
            Controller.Instance.UpdateDriverDownloadState(item.LinkedPnpDevice, GenericDownloadState.Connecting, 0, 0);
            Log.DebugFormat("Temporary download error for PID:{0}", item.PId);
        }

        void IDownloadEventHandler.HandleEvent(EventError evt)
        {
            var item = evt.DownloadObject;
            if (item != null && !ReferenceEquals(null, item.LinkedPnpDevice))
            {
                Log.Error(string.Format("Can't download: '{0}'. Reason: {1}", item.Url, evt.Reason));
                Log.DebugFormat("   IDownloadEventHandler->EventError(DID:{0}-PID:{1})", item.DId, item.PId);

                Log.DebugFormat("   Deleting download object..");
                // Remove this job from our DO lists
                item.Delete();
                // Decrement our count of in process downloads
                if (_activeTransfers > 0)
                    _activeTransfers--;
                else
                    Log.Fatal("   Can't decrement _activeTransfers because it is 0 !!!");
                // Start any pending transfers
                ResumeAll(false);
            }
        }

        void IDownloadEventHandler.HandleEvent(EventPauseAll evt)
        {
            Log.Debug("   IDownloadEventHandler->EventPauseAll()");
            foreach (var item in MasterDownloadList.WorkingList)
                switch (item.State)
                {
                    case GenericDownloadState.Queued:
                    case GenericDownloadState.Connecting:
                    case GenericDownloadState.Transferring:
                    case GenericDownloadState.TemporaryError:
                        // Pending items are stopped without decrementing, because they never held
                        // a slot.
                        if (_activeTransfers > 0)
                            _activeTransfers--;
                        item.Stop();
                        break;
                    case GenericDownloadState.Pending:
                        item.Stop();
                        break;
                }
        }

        void IDownloadEventHandler.HandleEvent(EventResumeAll evt)
        {
            // Get all pending downloads and resume them until we've met our maximum queue size
            Log.DebugFormat("   IDownloadEventHandler->EventResumeAll(force:{0})", evt.ForceStopped);
            // Only when a slot is free, so a resume while at the limit does nothing, including for
            // forced stopped items.
            if (_activeTransfers < _maxSimultaneousDownloads)
            {
                foreach (var item in MasterDownloadList.WorkingList)
                {
                    // Stopped items are first moved to Paused when forced. ResumeIfPossible still
                    // starts only Pending items.
                    if (evt.ForceStopped && item.State == GenericDownloadState.Stopped) item.Pause();
                    ResumeIfPossible(item);
                }
            }
        }

        #endregion

        #region Properties

        /// <summary>
        ///     Singleton serialization map object.
        /// </summary>
        private static DownloadListWrapper MasterDownloadList
        {
            // Backed by State.Default, so the list is persisted by State.Default.Save.
            get { return State.Default.Downloads; }
            // Set the singleton map
            set { State.Default.Downloads = value; }
        }

        #endregion

        #region Other Methods

        /// <summary>
        ///     Worker thread for managing the queue of pending events
        /// </summary>
        private void WorkingThread()
        {
            // Acknowledged jobs recovered at startup get completion events, so their completion is
            // reported again after an unclean shutdown.
            _threadIsRunning = true;
            // Resync on startup any download we had in the acknowledged state, in case
            // we didn't close cleanly. some day, we could not do this on crash recovery
            foreach (var item in MasterDownloadList.WorkingList)
            {
                if (GenericDownloadState.Acknowledged == item.State)
                    OnDownloadAcknowledged(item);
            }
            while (_threadIsRunning)
            {
                // AutoResetEvent merges several pings into one wake-up. The inner loop therefore
                // drains the whole queue each time.
                _threadPing.WaitOne(); // this will allow a context switch and save cpu cycles
                Event evt;
                // Get a list of unprocessed events to work with, so we let other have a chance to lock our object.
                while (true)
                {
                    // Grab our class's lock
                    lock (_pendingEvents)
                    {
                        if (_pendingEvents.Count > 0)
                        {
                            evt = _pendingEvents.Dequeue();
                            if (null == evt)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                    try
                    {
                        // Handler exceptions are logged so one bad event cannot stop the loop.
                        evt.Accept(this);
                    }
                    catch (Exception ex)
                    {
                        Log.Fatal("Exception in WorkingThread", ex);
                    }
                }
                // Move any requeued events
                while (_requeueEvents.Count > 0)
                {
                    lock (_pendingEvents)
                        _pendingEvents.Enqueue(_requeueEvents.Dequeue());
                }
                // Save the download list after we've processed all the events in the queue
                State.Default.Save();
            }
        }

        public void PingWorkingThread()
        {
            _threadPing.Set();
        }

        #endregion

        #region Singleton

        private DownloadManager()
        {
        }

        // Singleton object
        public static IDownloadManager Instance
        {
            get { return Inner.Instance; }
        }

        /// <summary>
        ///     Nested class to initialize the singleton instance
        /// </summary>
        private class Inner
        {
            #region Static Fields

            internal static readonly DownloadManager Instance;

            #endregion

            #region Constructors and Destructors

            /// <summary>
            /// The static constructor gives lazy, thread-safe creation of the single instance.
            /// </summary>
            static Inner()
            {
                Instance = new DownloadManager();
            }

            #endregion
        }

        #endregion
    }

    public class OnDownloadCompletedEventArgs : EventArgs
    {
        #region Fields

        private readonly IDownloadObject _obj;

        #endregion

        #region Constructors and Destructors

        public OnDownloadCompletedEventArgs(IDownloadObject obj)
        {
            _obj = obj;
        }

        #endregion

        #region Public Properties

        public IDownloadObject DownloadObject
        {
            get { return _obj; }
        }

        #endregion
    }
}
