/*
 * Adapts a BITS job enumerator to MsBitsEnum the same way, with reset, one-at-a-time fetch
 * returning null at the end, and count.
 */
using BackgroundCopyManager;

namespace PrisaRix.WindowsService.DownloadManagerImpl
{
	public class MsBitsJobs : MsBitsEnum<IBackgroundCopyJob>
	{
		public MsBitsJobs(IEnumBackgroundCopyJobs jobs)
			: base(() => jobs.Reset(), () =>
				{
					IBackgroundCopyJob current = null;

					uint fetched = 0;

					jobs.Next(1, ref current, ref fetched);

					return fetched == 1 ? current : null;
				},
				() =>
				{
					uint ct;
					jobs.GetCount(out ct);
					return (int)ct;
				})
		{
		}
	}
}
