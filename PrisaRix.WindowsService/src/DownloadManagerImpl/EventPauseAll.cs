/*
 * Carries no data; its handler stops active and pending downloads.
 */
namespace PrisaRix.WindowsService.DownloadManagerImpl
{
    public class EventPauseAll : Event
    {
    }
}
