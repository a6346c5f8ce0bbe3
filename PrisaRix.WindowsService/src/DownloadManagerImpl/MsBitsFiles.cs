/*
 * Wraps a BITS file enumerator in MsBitsEnum by supplying reset, fetch-one-item and count
 * delegates, with the fetch returning null once Next yields nothing.
 */
using BackgroundCopyManager;

namespace PrisaRix.WindowsService.DownloadManagerImpl
{
	public class MsBitsFiles : MsBitsEnum<IBackgroundCopyFile>
	{
		public MsBitsFiles(IEnumBackgroundCopyFiles files)
			: base(() => files.Reset(), () =>
				{
					IBackgroundCopyFile current = null;

					uint fetched = 0;

					files.Next(1, ref current, ref fetched);

					// Next asks for one item; fetched below 1 means the enumerator is exhausted,
					// signalled to the base class as null.
					return fetched == 1 ? current : null;
				},
				() =>
				{
					uint ct;
					files.GetCount(out ct);
					return (int)ct;
				})
		{
		}
	}
}
