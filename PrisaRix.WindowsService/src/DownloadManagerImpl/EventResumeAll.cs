/*
 * Queued by ResumeAll to start pending downloads up to the transfer limit.
 */
namespace PrisaRix.WindowsService.DownloadManagerImpl
{
    public class EventResumeAll : Event
    {
        #region Constructors and Destructors

        public EventResumeAll(bool forceStopped)
        {
            ForceStopped = forceStopped;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// When true, Stopped items get Pause before the resume attempt.
        /// </summary>
        public bool ForceStopped { get; private set; }

        #endregion
    }
}
