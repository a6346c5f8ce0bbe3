/*
 * Runs driver installers on a single background worker thread and exposes the manager as a lazily
 * created singleton. Callers add jobs with QueueForInstall and wake the worker with
 * PingWorkingThread. On each wake-up the worker checks that the app state is INSTALLING, then
 * drains the queue and installs each driver through InstallDriver. It raises started and completed
 * events around each install and puts failed jobs back at the end of the queue for the next
 * wake-up. InstallBIOS is a separate path: it checks and runs a BIOS package, records the attempt,
 * and then reboots the machine. Dispose stops the worker and reports an interrupted install.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using log4net;
using System.Diagnostics.CodeAnalysis;
using PrisaRix.Core;
using PrisaRix.Core.Drivers.Models;
using static PrisaRix.Core.Drivers.Models.SystemUpdateInfo;
using WCF = PrisaRix.Core.WCF;

namespace PrisaRix.WindowsService
{
    /// <summary>
    /// The two-argument constructor is used for the started and interrupted events and leaves
    /// ExitCode at 0.
    /// </summary>
    public class OnInstallEventArgs : EventArgs
    {
        public OnInstallEventArgs(UpdateInfo pnpDevice, bool isInstalled, int exitCode)
        {
            PnpDevice = pnpDevice;
            Installed = isInstalled;
            ExitCode = exitCode;
        }

        public OnInstallEventArgs(UpdateInfo pnpDevice, bool isInstalled)
        {
            PnpDevice = pnpDevice;
            Installed = isInstalled;
        }

        public UpdateInfo PnpDevice { get; set; }
        public bool Installed { get; set; }
        public int ExitCode { get; set; }
    }

    /// <summary>
    /// The only instance is the one held by Inner, because the constructor is private.
    /// </summary>
    internal class InstallationManager : IDisposable, IInstallationManager
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();
        /// <summary>
        /// Shared between callers and the worker thread, and every access locks on the queue object
        /// itself.
        /// </summary>
        private readonly Queue<InstallJob> _pendingInstallations = new Queue<InstallJob>();

        /// <summary>
        /// Each Set releases a single WaitOne. Several pings sent while the worker is busy collapse
        /// into one wake-up.
        /// </summary>
        private readonly AutoResetEvent _threadPing = new AutoResetEvent(false);
        private Thread _thread;
        private bool _threadIsRunning;
        private WindowsIdentity _clientIdentity;
        /// <summary>
        /// The job the worker is handling. It is cleared after a successful install and left set on
        /// failure or exception, so that the worker's finally block requeues it and Dispose can
        /// still report it.
        /// </summary>
        private InstallJob _packageInstalling;
        /// <summary>
        /// Set by InvokeInstallStarted and cleared by the completed and interrupted raisers.
        /// </summary>
        private bool _installationInProgress;

        #region Public events

        public event EventHandler<OnInstallEventArgs> InstallStarted;
        public event EventHandler<OnInstallEventArgs> InstallCompleted;
        public event EventHandler<OnInstallEventArgs> InstallInterrupted;

        #endregion Public events

        #region Public properties

        public bool InstallationInProgress
        {
            get { return _installationInProgress; }
        }

        public int PendingEventsCount
        {
            get
            {
                lock (_pendingInstallations)
                {
                    return _pendingInstallations.Count;
                }
            }
        }

        #endregion Public properties

        #region Public methods

        /// <summary>
        /// Calls Dispose first, so calling Initialize again stops any earlier worker before a new
        /// one starts.
        /// </summary>
        public void Initialize()
        {
            Log.Info("Initializing Installation Manager");
            this.Dispose();
            _thread = new Thread(WorkingThread);
            _thread.Start();
        }

        [ExcludeFromCodeCoverage]
        public class InstallJob
        {
            public InstallJob(UpdateInfo pnpDevice)
            {
                PnpDevice = pnpDevice;
            }

            public UpdateInfo PnpDevice { get; private set; }
        }

        /// <summary>
        /// Does not wake the worker: jobs wait until PingWorkingThread is called.
        /// State.Default.Save runs outside the lock and also runs when the job was rejected as a
        /// duplicate.
        /// </summary>
        public void QueueForInstall(UpdateInfo pnpDevice)
        {
            lock (_pendingInstallations)
            {
                // A queued job for the same update (same pnpIdString) counts as a duplicate.
                if (_pendingInstallations.Any(job => job.PnpDevice.pnpIdString == pnpDevice.pnpIdString))
                    Log.WarnFormat("{0} already queued for installation!", pnpDevice.packageID);
                else
                    _pendingInstallations.Enqueue(new InstallJob(pnpDevice));
            }
            State.Default.Save();
        }

        /// <summary>
        /// If the app state is not INSTALLING when the worker wakes, the ping is used up and the
        /// worker goes back to waiting.
        /// </summary>
        public void PingWorkingThread()
        {
            _threadPing.Set();
        }

        /// <summary>
        /// Each precheck failure (missing file, hash mismatch, failed signature check, invalid
        /// file) records DownloadUrl in SuccessfulDUPInstalls and returns false without a reboot.
        /// Once the prechecks pass, the URL is recorded and the machine is rebooted whether the
        /// installer succeeded, failed or threw.
        /// </summary>
        public bool InstallBIOS(UpdateInfo pnpDevice)
        {
            bool result = true;
            var exitCode = -1;
            try
            {
                string localDestinationFile = pnpDevice.LocalDestinationFile;
                Log.InfoFormat("Attempting to install '{0}'", pnpDevice.display);
                // The settings collection can be null, so it is created before the first Add.
                if (State.Default.SuccessfulDUPInstalls == null)
                    State.Default.SuccessfulDUPInstalls = new StringCollection();
                if (!File.Exists(localDestinationFile))
                {
                    Log.ErrorFormat("File is missing: {0}", localDestinationFile);
                    Log.InfoFormat("Saving failed BIOS upgrade destination file to settings: {0}", pnpDevice.DownloadUrl);
                    State.Default.SuccessfulDUPInstalls.Add(pnpDevice.DownloadUrl);
                    State.Default.Save();
                    return false;
                }

                if (!pnpDevice.MatchesExpectedHash())
                {
                    Log.ErrorFormat("Hash of {0} doesn't match the one given by the server", pnpDevice.display);
                    Log.InfoFormat("Saving failed BIOS upgrade file hash to settings: {0}", pnpDevice.DownloadUrl);
                    State.Default.SuccessfulDUPInstalls.Add(pnpDevice.DownloadUrl);
                    State.Default.Save();
                    return false;
                }

                if (!pnpDevice.IsSignedByTorritix())
                {
                    Log.ErrorFormat("{0} is not a Torritix-signed executable.", pnpDevice.display);
                    Log.InfoFormat("Saving failed BIOS upgrade file signing to settings: {0}", pnpDevice.DownloadUrl);
                    State.Default.SuccessfulDUPInstalls.Add(pnpDevice.DownloadUrl);
                    State.Default.Save();
                    return false;
                }

                string localDestinationDirectory = pnpDevice.LocalDestinationDirectory;
                // Grants the client user read and execute rights on the package folder before
                // running, but only when a client identity has been set.
                if (_clientIdentity != null)
                    FileUtils.SetNtfsPermissions(
                        _clientIdentity.Name,
                        localDestinationDirectory,
                        FileSystemRights.ReadAndExecute,
                        AccessControlType.Allow);

                // A file that fails this check is deleted so it is not used again; a failed delete
                // is only logged.
                if (!FileUtils.FileExistsAndIsValid(pnpDevice))
                {
                    try
                    {
                        Log.DebugFormat("Deleting {0}", pnpDevice.LocalDestinationFile);
                        File.Delete(pnpDevice.LocalDestinationFile);
                    }
                    catch (Exception ex)
                    {
                        Log.InfoFormat("Error deleting {0}: {1}", pnpDevice.LocalDestinationFile, ex.Message);
                    }
                    Log.InfoFormat("Saving failed BIOS upgrade file to settings: {0}", pnpDevice.DownloadUrl);
                    State.Default.SuccessfulDUPInstalls.Add(pnpDevice.DownloadUrl);
                    State.Default.Save();
                    return false;
                }

                // No completed event is raised on this path. The reboot follows the install
                // instead.
                InvokeInstallStarted(pnpDevice);
                // Counts attempts per revision. If LastBiosRevInstalled is A05 with 2 attempts and
                // A05 is being installed again, the count becomes 3. Installing A06 instead resets
                // the count to 1 and stores A06. The defaults are 0 attempts and revision A00.
                var installAttempts = RegistryHelper.GetSetting<int>(Constants.ConfigKey.BiosInstallAttempts, 0);
                var lastInstalledRev = RegistryHelper.GetSetting<string>(Constants.ConfigKey.LastBiosRevInstalled, "A00");
                if (lastInstalledRev == pnpDevice.driverVersion)
                {
                    installAttempts++;
                    RegistryHelper.SaveSetting(Constants.ConfigKey.BiosInstallAttempts, installAttempts);
                }
                else
                {
                    RegistryHelper.SaveSetting(Constants.ConfigKey.BiosInstallAttempts, 1);
                    RegistryHelper.SaveSetting(Constants.ConfigKey.LastBiosRevInstalled, pnpDevice.driverVersion);
                }

                // Set to 1 before the installer runs. It is cleared back to 0 only on an
                // unaccepted exit code or an exception.
                RegistryHelper.SaveSetting(Constants.ConfigKey.BiosInstallAttempted, 1);

                string exe = pnpDevice.LocalDestinationFile;
                // One log file per revision: driverVersion A07 writes BIOSInstall(A07).log under
                // Constants.File.LogPath.
                string installLogPath = Path.Combine(Constants.File.LogPath, string.Format("BIOSInstall({0}).log", pnpDevice.driverVersion));

                string arg = "/s /r /l=\"" + installLogPath + "\"";

                var startInfo = new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = arg,
                    WorkingDirectory = localDestinationDirectory
                };

                Log.InfoFormat("Executing '{0} {1}' in working folder '{2}'", startInfo.FileName, startInfo.Arguments, startInfo.WorkingDirectory);

                // The boolean result is ignored. Success is judged below, where exit codes 0 and 6
                // are both accepted.
                RunAppFromService(startInfo, true, out exitCode);
                Log.InfoFormat("BIOS Installer returned exit code: {0}", exitCode);
                if (exitCode != 6 && exitCode != 0)
                {
                    Log.InfoFormat("Installation failed for BIOS: {0} with exit code: {1}", localDestinationFile, exitCode);
                    result = false;
                    RegistryHelper.SaveSetting(Constants.ConfigKey.BiosInstallAttempted, 0);
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("BIOS Installation failed {0} {1}", ex.Message, ex.StackTrace);
                result = false;
                RegistryHelper.SaveSetting(Constants.ConfigKey.BiosInstallAttempted, 0);
            }
            // Reached after success, after installer failure and after a caught exception, but not
            // after the early precheck returns.
            Log.InfoFormat("Saving installed BIOS upgrade to settings: {0}", pnpDevice.DownloadUrl);
            State.Default.SuccessfulDUPInstalls.Add(pnpDevice.DownloadUrl);
            State.Default.Save();
            // Waits 10 seconds and then requests a reboot. The return value is only seen if
            // RebootMachine returns.
            Thread.Sleep(10000);
            Win32Helper.RebootMachine();
            return result;
        }

        #endregion Public methods

        #region IDisposable Members

        /// <summary>
        /// Clears the running flag and pings so that the worker leaves WaitOne. It then waits up to
        /// 10 seconds before calling Abort. The worker checks the flag only between jobs, so an
        /// installer still running keeps the join waiting until it ends or the timeout passes.
        /// </summary>
        public void Dispose()
        {
            Log.Debug("InstallationManager.Dispose()");
            if (null != _thread)
            {
                _threadIsRunning = false;
                _threadPing.Set();
                if (!_thread.Join(TimeSpan.FromSeconds(10)))
                    _thread.Abort();
                _thread = null;

                // _packageInstalling is still set while a worker install is in progress, so
                // listeners are told that the install was cut short. InstallBIOS raises the
                // started event without a worker job.
                if (_installationInProgress && _packageInstalling != null)
                {
                    InvokeInstallInterrupted(_packageInstalling.PnpDevice);
                    Log.InfoFormat("Installation Interrupted by service shutdown for '{0}'",
                        _packageInstalling.PnpDevice.display);
                }
            }
        }

        #endregion IDisposable Members

        /// <summary>
        /// Write-only. While it is null, both install paths skip granting folder permissions.
        /// </summary>
        public WindowsIdentity ClientIdentity
        {
            set { _clientIdentity = value; }
        }

        #region Public Static Function
        /// <summary>
        /// Output is redirected and read in the background, so an installer that writes a lot of
        /// output cannot block. Exit codes 0 and 3010 count as success, and a run without waiting
        /// always reports 0.
        /// </summary>
        public bool RunAppFromService(ProcessStartInfo startInfo, bool waitForExit, out int exitCode)
        {
            // UseShellExecute must be false for standard output and error to be redirected.
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            using (var process = Process.Start(startInfo))
            {
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                if (waitForExit)
                {
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
                else
                {
                    exitCode = 0;
                }

                // The out value keeps the real code. For example, 3010 makes this method return
                // true, yet InstallDriver's switch has no case for 3010, so that install is
                // reported as failed.
                return exitCode == 0 || exitCode == 3010;
            }
        }

        #endregion Public Static Function

        #region Event Raising Functions

        /// <summary>
        /// The handler is copied to a local before the null check, so an unsubscribe in between
        /// cannot make the call fail. Handlers run synchronously on the calling thread before the
        /// flag is set.
        /// </summary>
        private void InvokeInstallStarted(UpdateInfo pnpDevice)
        {
            var handler = InstallStarted;
            if (null != handler)
                handler(this, new OnInstallEventArgs(pnpDevice, false));
            _installationInProgress = true;
        }

        private void InvokeInstallCompleted(UpdateInfo pnpDevice, bool isInstalled, int exitCode)
        {
            var handler = InstallCompleted;
            if (null != handler)
                handler(this, new OnInstallEventArgs(pnpDevice, isInstalled, exitCode));
            _installationInProgress = false;
        }

        private void InvokeInstallInterrupted(UpdateInfo pnpDevice)
        {
            var handler = InstallInterrupted;
            if (null != handler)
                handler(this, new OnInstallEventArgs(pnpDevice, false));
            _installationInProgress = false;
        }

        #endregion Event Raising Functions

        #region Private Methods

        /// <summary>
        /// Refuses to run when battery charge is below 10 percent, then checks the file and opens a
        /// restore point. It runs the installer silently or interactively and maps the exit code to
        /// success. The finally block keeps the restore point on success and cancels it otherwise.
        /// Returns true only for exit codes 0 and 2.
        /// </summary>
        private bool InstallDriver(UpdateInfo pnpDevice, out int exitCode)
        {
            long restorePointSequenceNumber = 0;
            bool startSuccess = false;
            string restorePointDescription = string.Format("PrisaRix: {0}", pnpDevice.display);
            exitCode = -1;
            try
            {
                // This check comes before the restore point is opened, so refusing on low battery
                // leaves nothing to end or cancel.
                if (Win32Helper.BatteryLifePercent() < 10)
                {
                    Log.WarnFormat("Not installing update {0} because battery charge is {1}.", pnpDevice.display, Win32Helper.BatteryLifePercent());
                    return false;
                }
                string localDestinationFile = pnpDevice.LocalDestinationFile;
                Log.InfoFormat("Attempting to install '{0}'", pnpDevice.display);
                if (!File.Exists(localDestinationFile))
                {
                    Log.ErrorFormat("File is missing: {0}", localDestinationFile);
                    return false;
                }

                if (!FileUtils.FileExistsAndIsValid(pnpDevice))
                {
                    try
                    {
                        Log.DebugFormat("Deleting {0}", pnpDevice.LocalDestinationFile);
                        File.Delete(pnpDevice.LocalDestinationFile);
                    }
                    catch (Exception ex)
                    {
                        Log.InfoFormat("Error deleting {0}: {1}", pnpDevice.LocalDestinationFile, ex.Message);
                    }
                    return false;
                }

                // A failure to create a restore point is only logged. The sequence number stays 0,
                // so the finally block skips ending or cancelling it.
                try
                {
                    Log.InfoFormat("Starting restore point '{0}'", restorePointDescription);
                    restorePointSequenceNumber = SystemRestore.StartRestorePoint(restorePointDescription);
                    Log.InfoFormat("Restore Point Sequence Number: '{0}'", restorePointSequenceNumber);
                }
                catch (Exception ex)
                {
                    Log.ErrorFormat("Failed to create restore point '{0}': {1}", restorePointDescription, ex);
                }

                string localDestinationDirectory = pnpDevice.LocalDestinationDirectory;
                if (_clientIdentity != null)
                    FileUtils.SetNtfsPermissions(
                        _clientIdentity.Name,
                        localDestinationDirectory,
                        FileSystemRights.ReadAndExecute,
                        AccessControlType.Allow);

                string exe = pnpDevice.LocalDestinationFile;
                ProcessStartInfo startInfo;

                // When SilentInstall is N, a batch file holding the executable path is written to
                // the package folder, with the path quoted if it contains a space. The executable
                // is then run interactively through ImpersonationHelper, and a false return from
                // it is turned into exit code 1.
                if (pnpDevice.SilentInstall == "N")
                {
                    var batchParams = string.Empty;
                    var batchFile = (localDestinationDirectory + "\\" + Constants.File.ManualInstallBatchFileName);
                    using (StreamWriter sw = new StreamWriter(batchFile, false, Encoding.ASCII))
                    {
                        batchParams = exe.Contains(" ") ? "\"" + exe + "\"" : exe;
                        sw.WriteLine(batchParams);
                        sw.Close();
                    }

                    startInfo = new ProcessStartInfo
                    {
                        FileName = exe,
                        Arguments = "",
                        WorkingDirectory = localDestinationDirectory
                    };

                    Log.InfoFormat("Interactively executing '{0} {1}' in working folder '{2}'", startInfo.FileName, startInfo.Arguments, startInfo.WorkingDirectory);

                    if (!ImpersonationHelper.InstallInteractively(startInfo, out exitCode))
                        exitCode = 1;
                }
                else
                {
                    // Every other SilentInstall value, including null, runs the package with /s
                    // through RunAppFromService and waits for it to exit.
                    startInfo = new ProcessStartInfo
                                {
                                    FileName = exe,
                                    Arguments = "/s",
                                    WorkingDirectory = localDestinationDirectory
                                };

                    Log.InfoFormat("Executing '{0} {1}' in working folder '{2}'", startInfo.FileName, startInfo.Arguments, startInfo.WorkingDirectory);

                    RunAppFromService(startInfo, true, out exitCode);
                }


                Log.InfoFormat("{0} installer returned exit code {1}.", pnpDevice.packageID, exitCode);
                // Codes 0 and 2 count as success. Code 2 always sets PENDING_REBOOT, while code 0
                // sets it only when reboot is true. Codes 3, 4 and 5 still record RemoteFilePath
                // in SuccessfulDUPInstalls but return false. Codes 1 and 6 are only logged, and
                // any other code, such as -1 from an exception, returns false.
                switch (exitCode)
                {
                    case 0:
                        if (State.Default.SuccessfulDUPInstalls == null) { State.Default.SuccessfulDUPInstalls = new StringCollection(); }
                        Log.InfoFormat("Saving successfully installed driver to settings: {0}", pnpDevice.RemoteFilePath);
                        State.Default.SuccessfulDUPInstalls.Add(pnpDevice.RemoteFilePath);
                        State.Default.Save();
                        if (pnpDevice.reboot) { pnpDevice.status = WCF.UpdateStatus.PENDING_REBOOT; }
                        startSuccess = true;
                        break;
                    case 1:
                        Log.InfoFormat("{0} installation failed.", pnpDevice.packageID);
                        break;
                    case 2:
                        pnpDevice.status = WCF.UpdateStatus.PENDING_REBOOT;
                        if (State.Default.SuccessfulDUPInstalls == null) { State.Default.SuccessfulDUPInstalls = new StringCollection(); }
                        Log.InfoFormat("Saving successfully installed driver (with reboot) to settings: {0}", pnpDevice.RemoteFilePath);
                        State.Default.SuccessfulDUPInstalls.Add(pnpDevice.RemoteFilePath);
                        State.Default.Save();
                        startSuccess = true;
                        Log.InfoFormat("{0} Requires Reboot.", pnpDevice.packageID);
                        break;
                    case 3:
                        if (State.Default.SuccessfulDUPInstalls == null) { State.Default.SuccessfulDUPInstalls = new StringCollection(); }
                        Log.InfoFormat("Saving successfully installed driver to settings: {0}", pnpDevice.RemoteFilePath);
                        State.Default.SuccessfulDUPInstalls.Add(pnpDevice.RemoteFilePath);
                        State.Default.Save();
                        Log.InfoFormat("{0} installation failed due to a Soft Dependency Error.", pnpDevice.packageID);
                        break;
                    case 4:
                        if (State.Default.SuccessfulDUPInstalls == null) { State.Default.SuccessfulDUPInstalls = new StringCollection(); }
                        Log.InfoFormat("Saving successfully installed driver to settings: {0}", pnpDevice.RemoteFilePath);
                        State.Default.SuccessfulDUPInstalls.Add(pnpDevice.RemoteFilePath);
                        State.Default.Save();
                        Log.InfoFormat("{0} installation failed due to a Hard Dependency Error.", pnpDevice.packageID);
                        break;
                    case 5:
                        if (State.Default.SuccessfulDUPInstalls == null) { State.Default.SuccessfulDUPInstalls = new StringCollection(); }
                        Log.InfoFormat("Saving successfully installed driver to settings: {0}", pnpDevice.RemoteFilePath);
                        State.Default.SuccessfulDUPInstalls.Add(pnpDevice.RemoteFilePath);
                        State.Default.Save();
                        Log.InfoFormat("{0} installation failed due to a Hard Qualification Error.", pnpDevice.packageID);
                        break;
                    case 6:
                        Log.InfoFormat("{0} installation failed because the system is being rebooted.", pnpDevice.packageID);
                        break;
                }
                Log.Info("Installation completed.");
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Installation failed {0} {1}", ex.Message, ex.StackTrace);
            }
            finally
            {
                // Zero means no restore point was opened, either because creation failed or
                // because the method returned before reaching that step.
                if (restorePointSequenceNumber > 0)
                {
                    bool success;
                    if (startSuccess)
                    {
                        //only keep (end) the restore point if the package install succeeded
                        Log.InfoFormat("Ending restore point '{0}'", restorePointDescription);
                        success = SystemRestore.EndRestorePoint(restorePointSequenceNumber);
                        if (!success)
                            Log.ErrorFormat("Failed to end restore point '{0}'", restorePointDescription);
                    }
                    else
                    {
                        Log.InfoFormat("Canceling restore point '{0}'", restorePointDescription);
                        success = SystemRestore.CancelRestorePoint(restorePointSequenceNumber);
                        if (!success)
                            Log.ErrorFormat("Failed to cancel restore point '{0}'", restorePointDescription);
                    }
                }
            }

            return startSuccess;
        }

        /// <summary>
        /// Loops until Dispose clears _threadIsRunning. It blocks on the ping, then drains the
        /// queue only while the app state is INSTALLING.
        /// </summary>
        private void WorkingThread()
        {
            _threadIsRunning = true;
            // Failed jobs are held here until the pass ends. Putting them straight back into the
            // queue would make the inner loop dequeue them again in the same pass without end.
            Queue<InstallJob> failedInstallations = new Queue<InstallJob>();
            int exitCode;
            while (_threadIsRunning)
            {
                _threadPing.WaitOne();
                if (!Controller.Instance.AppStateData.AppState.Equals(WCF.AppState.INSTALLING))
                    continue;

                failedInstallations.Clear();
                while (_threadIsRunning)
                {
                    lock (_pendingInstallations)
                    {
                        if (_pendingInstallations.Count > 0)
                        {
                            Log.DebugFormat("{0} downloaded drivers are pending for installation",
                                _pendingInstallations.Count);
                            // The job is taken under the lock, but the install runs outside it so
                            // QueueForInstall is not blocked during a long install.
                            _packageInstalling = _pendingInstallations.Dequeue();
                        }
                        else
                        {
                            break;
                        }
                    }

                    if (null != _packageInstalling)
                    {
                        try
                        {
                            exitCode = -1;
                            InvokeInstallStarted(_packageInstalling.PnpDevice);
                            bool isInstalled;
                            // BIOS components are not installed here. They are reported as
                            // installed with exit code -1, so they are never requeued.
                            if (_packageInstalling.PnpDevice.ComponentType.ToUpper() == "BIOS")
                            {
                                Log.Info("Skipping BIOS installation.  Tray app may install BIOS after receiving 'updatescomplete' state");
                                isInstalled = true;
                            }
                            else
                            {
                                isInstalled = InstallDriver(_packageInstalling.PnpDevice, out exitCode);
                            }

                            InvokeInstallCompleted(_packageInstalling.PnpDevice, isInstalled, exitCode);
                            // Left set on failure or exception, so the finally block below moves
                            // the job into failedInstallations.
                            if (isInstalled)
                                _packageInstalling = null;
                        }
                        catch (Exception e)
                        {
                            Log.Fatal(@"Exception", e);
                        }
                        finally
                        {
                            if (null != _packageInstalling)
                            {
                                Log.DebugFormat("Couldn't install '{0}'. We will retry to install it later.",
                                    _packageInstalling.PnpDevice.LocalDestinationFile);
                                failedInstallations.Enqueue(_packageInstalling);
                            }
                        }
                    }
                }

                // Failed jobs go to the back of the queue and are retried only after the next ping
                // that finds the state INSTALLING.
                if (failedInstallations.Count > 0)
                {
                    lock (_pendingInstallations)
                    {
                        foreach (InstallJob installJob in failedInstallations)
                            _pendingInstallations.Enqueue(installJob);
                    }
                }
            }
        }
        #region Singleton implementation
        /// <summary>
        /// Inner's static readonly field builds the single instance the first time Instance is
        /// read.
        /// </summary>
        InstallationManager() { }

        public static IInstallationManager Instance
        {
            get { return Inner.Instance; }
        }

        class Inner
        {
            internal static readonly InstallationManager Instance = new InstallationManager();
        }
        #endregion
        #endregion Private Members
    }
}
