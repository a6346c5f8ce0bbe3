using System;
using BackgroundCopyManager;
using static PrisaRix.Core.Drivers.Models.SystemUpdateInfo;

namespace PrisaRix.WindowsService.DownloadManagerImpl
{
	public enum NetworkProvider
	{
		MsBits,
	}

	public enum GenericDownloadState
	{
		Unknown = 0, // Not yet mapping to supported Provider states
		Queued = 1, // A Transfer is preparing to start
		Connecting = 2, // connecting to or authenticating with remote endpoint
		Transferring = 3, // actively transfering
		Stopped = 4, // transfer is neither queued nor actively transfering
		Pending = 5,
		Error = 6, // permanent error
		TemporaryError = 7, // some services will automatically resume temporary errors; others will not.
		Transferred = 8,
		Acknowledged = 9, // Download Client has 'acknowledged' receipt of transfer.
		Cancelled = 10
	}

	public interface IDownloadObject
	{
		Guid BigId { get; } // globally unique
		long DId { get; } // individual Transfer within NetworkProvider
		long PId { get; } // Provider-level internal Id assigned post-insert
		string Url { get; } // Url of remote resource to download
		string DestinationPath { get; set; } // local path where remote resource should be downloaded.

		GenericDownloadState State { get; } // abstracts-away provider-specific state information.
		NetworkProvider NetworkProvider { get; }
		DownloadErrorType ErrorType { get; }

		void Resume();
		void Pause();
		void Stop();
		void Delete();
		UpdateInfo LinkedPnpDevice { get; }
		DownloadState GetFullState();
		void SetLinkedPnpDevice(UpdateInfo pnpDevice);
	}

	[Flags]
	public enum MsBitsNotifyFlags
	{
		BgNotifyJobTransferred = 0x01,
		BgNotifyJobError = 0x02,
		BgNotifyDisable = 0x04,
		BgNotifyJobModification = 0x08,
		BgNotifyFileTransferred = 0x10,
		BgNotifyAll = 0x1b,
	}
}
