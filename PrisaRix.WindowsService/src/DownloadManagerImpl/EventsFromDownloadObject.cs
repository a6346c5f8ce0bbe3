/*
 * Events from the transport callbacks, each holding the IDownloadObject it concerns; the worker
 * thread dispatches them through Event.Accept to the HandleEvent overload for their exact runtime
 * type.
 */
namespace PrisaRix.WindowsService.DownloadManagerImpl
{
    /// <summary>
    ///     Base class for Events from the DownloadObject layer
    /// </summary>
    public abstract class EventFromNetworkTrasport : Event
    {
        #region Constructors and Destructors

        protected EventFromNetworkTrasport(IDownloadObject dob)
        {
            DownloadObject = dob;
        }

        #endregion

        #region Public Properties

        public IDownloadObject DownloadObject { get; private set; }

        #endregion
    }

    /// <summary>
    /// Once one of these is handled for an Acknowledged item, others still queued for the same
    /// object are marked Ignored, so a duplicate in the queue is skipped.
    /// </summary>
    public class EventCompleted : EventFromNetworkTrasport
    {
        #region Constructors and Destructors

        public EventCompleted(IDownloadObject dob) : base(dob)
        {
        }

        #endregion
    }

    public class EventUpdated : EventFromNetworkTrasport
    {
        #region Constructors and Destructors

        public EventUpdated(IDownloadObject dob) : base(dob)
        {
            // The state is read when the event is built, so the controller gets the progress as of
            // the callback, not as of processing.
            State = dob.GetFullState();
        }

        #endregion

        #region Public Properties

        public DownloadState State { get; private set; }

        #endregion
    }

    public class EventTemporaryError : EventFromNetworkTrasport
    {
        #region Constructors and Destructors

        public EventTemporaryError(IDownloadObject dob) : base(dob)
        {
        }

        #endregion
    }

    public class EventError : EventFromNetworkTrasport
    {
        #region Constructors and Destructors

        public EventError(IDownloadObject item, string errorMessage) : base(item)
        {
            Reason = errorMessage;
        }

        #endregion

        #region Public Properties

        public string Reason { get; private set; }

        #endregion
    }
}
