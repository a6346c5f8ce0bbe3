using System.Reflection;

namespace PrisaRix.WindowsService.DownloadManagerImpl
{
    /// <summary>
    ///     Base class for events
    /// </summary>
    public class Event
    {
        #region Constructors and Destructors

        /// <summary>
        ///     protected constructor
        /// </summary>
        protected Event()
        {
            Ignored = false;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Set by EventCompleted handling to suppress duplicate completions that are already
        /// queued.
        /// </summary>
        public bool Ignored { private get; set; }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        ///     A method to visit, or route an Event to its implemented handler. This allows us to route, so that we do not have to
        ///     implement switching logic in every Event handler.
        /// </summary>
        /// <param name="visitor">The Event visitor/handler to execute</param>
        public void Accept(IDownloadEventHandler visitor)
        {
            if (!Ignored)
            {
                // Dispatches by the runtime type through reflection. Every concrete event type
                // needs a matching HandleEvent overload, or info is null and Invoke throws.
                MethodInfo info = typeof (IDownloadEventHandler).GetMethod("HandleEvent", new[]
                {
                    GetType()
                });
                // Exceptions from the handler arrive wrapped in TargetInvocationException.
                info.Invoke(visitor, new object[]
                {
                    this
                });
            }
        }

        #endregion
    }
}
