/*
 * Declares the download layer's contracts. These are a classification of download errors,
 * callbacks that report on an IDownloadObject, and a handler with one overload per download event
 * type. The last is the command interface through which downloads are queued, paused, resumed and
 * observed.
 */
using System;
using System.Security.Principal;
using BackgroundCopyManager;
using static PrisaRix.Core.Drivers.Models.SystemUpdateInfo;
using log4net;

namespace PrisaRix.WindowsService.DownloadManagerImpl
{
	#region Download Configuration

	public enum DownloadErrorType
	{
		/// <summary>
		/// Zero means no error, so a default-initialized DownloadErrorType reads as None.
		/// </summary>
		None = 0,
		Http403 = 1, // Http 403: Access Denied
		RetryTimeout = 2, // Exhausted Retry attemps
		Unknown = 3,
	}

	/// <summary>
	/// Each callback receives the affected download object; only the failure callback also carries
	/// a message.
	/// </summary>
	public interface IDownloadTransportCallbacks
	{
		void OnDownloadTemporaryError(IDownloadObject item);
		void OnDownloadAcknowledged(IDownloadObject item);
		void OnDownloadFailed(IDownloadObject item, string message);
		void OnDownloadUpdated(IDownloadObject item);
	}

	#endregion

	#region Architecture

	/// <summary>
	/// Overload resolution picks the handler method from the static type of the event object passed
	/// in.
	/// </summary>
	public interface IDownloadEventHandler
	{
		void HandleEvent(EventAddDigitalDownload evt);
		void HandleEvent(EventCompleted evt);
		void HandleEvent(EventUpdated evt);
		void HandleEvent(EventTemporaryError evt);
		void HandleEvent(EventError evt);
		void HandleEvent(EventPauseAll evt);
		void HandleEvent(EventResumeAll evt);
	}

	// A 'command-interface' for managing downloads
	public interface IDownloadManager
	{
		/// <summary>
		/// Initialize and Dispose are plain interface members here, not IDisposable, so holders of
		/// the interface call Dispose explicitly.
		/// </summary>
		void Initialize();
		void Dispose();
		void QueueForDownload(UpdateInfo pnpDevice);
		void PauseAll();
		void ResumeAll(bool forceStopped);

		int PendingEventsCount { get; }
		int ActiveTransfers { get; }
		bool Initialized { get; }
		void PingWorkingThread();

		/// <summary>
		/// Raised with OnDownloadCompletedEventArgs; subscribers attach through the interface
		/// without seeing the implementing class.
		/// </summary>
		event EventHandler<OnDownloadCompletedEventArgs> DownloadCompleted;
	}

#endregion
}
