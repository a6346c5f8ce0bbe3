/*
 * Carries one UpdateInfo from QueueForDownload to the worker thread, whose handler creates a BITS
 * job for it unless CanAdd refuses.
 */
using static PrisaRix.Core.Drivers.Models.SystemUpdateInfo;

namespace PrisaRix.WindowsService.DownloadManagerImpl
{
    public class EventAddDigitalDownload : Event
    {
        #region Constructors and Destructors

        public EventAddDigitalDownload(UpdateInfo pnpDevice)
        {
            PnpDevice = pnpDevice;
        }

        #endregion

        #region Public Properties

        public UpdateInfo PnpDevice { get; private set; }

        #endregion
    }
}
