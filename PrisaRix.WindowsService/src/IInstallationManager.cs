/*
 * Declares the installation manager's contract: a settable client identity, lifecycle calls, BIOS
 * and queued installs, install start/completion/interruption events, and queue diagnostics.
 */
using System;
using System.Security.Principal;
using static PrisaRix.Core.Drivers.Models.SystemUpdateInfo;

namespace PrisaRix.WindowsService
{
	public interface IInstallationManager
	{
		WindowsIdentity ClientIdentity { set; }

		void Initialize();
		void Dispose();

		bool InstallBIOS(UpdateInfo pnpDevice);
		void QueueForInstall(UpdateInfo pnpDevice);

		event EventHandler<OnInstallEventArgs> InstallStarted;
		event EventHandler<OnInstallEventArgs> InstallCompleted;
		event EventHandler<OnInstallEventArgs> InstallInterrupted;

		void PingWorkingThread();
		int PendingEventsCount { get; }
	}
}
