/*
 * Drives the service's download path end to end and checks what each step leaves behind. Each test
 * builds packages whose source is a file of random bytes in a temp folder, or a URL on a local TCP
 * listener that never answers. It seeds the Controller's found-updates list, then calls the
 * session's Download, Cancel, Pause or Resume handlers. It then checks the app state, the update
 * statuses, the saved working list, the destination files and any BITS jobs left over. The last
 * test skips the service and round-trips a download list through XML to check how recovered jobs
 * are matched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Xml.Serialization;
using BackgroundCopyManager;
using PrisaRix.Core;
using PrisaRix.Core.Drivers.Models;
using PrisaRix.Core.WCF;
using PrisaRix.WindowsService;
using PrisaRix.WindowsService.DownloadManagerImpl;
using Xunit;
using static PrisaRix.Tests.TestEnvironment;
using static PrisaRix.Core.Drivers.Models.SystemUpdateInfo;

namespace PrisaRix.Tests
{
    /// <summary>
    /// Downloads as the tray asks for them: the session's Download/CancelDownloads go to the Controller, which queues
    /// them on the DownloadManager, whose MsBitsWrapper jobs download file: and http: URIs.
    /// </summary>
    [Collection("Service")]
    public class DownloadTests
    {
        /// <summary>
        /// Shared by every test; source files are named after the package id, so each test uses its
        /// own ids (R91xx, R92xx and so on) to avoid overwriting another test's source.
        /// </summary>
        private static readonly string Dir = Path.Combine(Path.GetTempPath(), "prisarix-download-tests");
        /// <summary>
        /// A package served from a file with these bytes (or from url), and no earlier download of it.
        /// </summary>
        private static UpdateInfo Package(string packageId, int size, string url = null)
        {
            Directory.CreateDirectory(Dir);
            var bytes = new byte[size];
            // Seeding with the size makes the content repeatable, so two packages of equal size
            // get identical bytes.
            new Random(size).NextBytes(bytes);
            var source = Path.Combine(Dir, packageId + ".exe");
            File.WriteAllBytes(source, bytes);
            string hash;
            // BitConverter gives dash-separated hex pairs; removing the dashes yields the plain
            // hex MD5 that the package carries, together with the size, for these exact bytes.
            using (var md5 = MD5.Create()) hash = BitConverter.ToString(md5.ComputeHash(bytes)).Replace("-", "");
            // The pnpIdString built here becomes the UniqueID that Download sends. DownloadUrl
            // defaults to the source's file: URI, so the job copies from local disk.
            var pnp = new UpdateInfo
            {
                packageID = packageId, pnpIdString = "PCI\\VEN_" + packageId, display = "Package " + packageId, Criticality = "Recommended",
                ComponentType = "Driver", driverVersion = "1.0", size = size.ToString(), hash = hash, DownloadUrl = url ?? new Uri(source).AbsoluteUri
            };
            // Clearing the destination means no file from an earlier run makes the download look
            // already done; tests that want an existing file create it after calling Package.
            if (Directory.Exists(pnp.LocalDestinationDirectory)) Directory.Delete(pnp.LocalDestinationDirectory, true);
            return pnp;
        }

        private static void Download(Controller controller, params UpdateInfo[] packages)
        {
            // The Update objects sent below carry only a UniqueID equal to each pnpIdString, so
            // the full packages must be in the found list first.
            controller.DriverUpdatesFoundState = new PnpDeviceList { PnPDeviceList = packages.ToList() };
            UiPrisaRixWcfSession.OnDownload(packages.Select(p => new Update { UniqueID = p.pnpIdString }).ToList());
        }

        private static List<IBackgroundCopyJob> BitsJobs()
        {
            IEnumBackgroundCopyJobs jobs;
            // Lists the BITS jobs that currently exist; the tests expect this list to be empty
            // whenever a download finished, failed or was cancelled.
            new BackgroundCopyManagerClass().EnumJobs(0, out jobs);
            return new MsBitsJobs(jobs).ToList();
        }

        [Fact]
        public void Download_BringsEveryUpdateToPendingInstallation()
        {
            var controller = StartService();
            var big = Package("R9101", 300000);
            var stale = Package("R9102", 1000);
            // The stale package gets a destination file whose content differs from its source, so
            // the byte comparison below shows that the old file was replaced.
            Directory.CreateDirectory(stale.LocalDestinationDirectory);
            File.WriteAllText(stale.LocalDestinationFile, "an older download");

            Download(controller, big, stale);

            // WaitFor polls and returns false on timeout, so the Assert fails rather than hangs if
            // the downloads never complete.
            Assert.True(WaitFor(() => controller.AppStateData.AppState == AppState.DownloadTaskComplete));
            foreach (var pnp in new[] { big, stale })
                Assert.Equal(File.ReadAllBytes(new Uri(pnp.DownloadUrl).LocalPath), File.ReadAllBytes(pnp.LocalDestinationFile));
            // Both packages end PendingInstallation: the large download and the replaced stale
            // file alike.
            Assert.Equal(2, controller.AppStateData.Updates.Count);
            Assert.All(controller.AppStateData.Updates, u => Assert.Equal(UpdateStatus.PendingInstallation, u.Status));
            Assert.All(State.Default.Downloads.WorkingList, i => Assert.Equal(GenericDownloadState.Acknowledged, i.State));
            Assert.Empty(BitsJobs());
        }

        [Fact]
        public void Download_SkipsAFileAlreadyDownloaded()
        {
            var controller = StartService();
            var pnp = Package("R9301", 5000);
            Directory.CreateDirectory(pnp.LocalDestinationDirectory);
            // An exact copy of the source sits at the destination before the download is asked
            // for.
            File.Copy(new Uri(pnp.DownloadUrl).LocalPath, pnp.LocalDestinationFile);

            Download(controller, pnp);

            // These checks run without WaitFor, so they rely on the Controller reaching
            // DownloadTaskComplete before OnDownload returns when the file is already in place.
            Assert.Equal(AppState.DownloadTaskComplete, controller.AppStateData.AppState);
            Assert.Equal(UpdateStatus.PendingInstallation, controller.AppStateData.Updates.Single().Status);
            Assert.Empty(BitsJobs());
        }

        [Fact]
        public void CancelDownloads_DeletesTheJob()
        {
            var controller = StartService();
            // A server that accepts the connection and never answers keeps the job connecting.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            try
            {
                var pnp = Package("R9201", 1000, "http://localhost:" + ((IPEndPoint)server.LocalEndpoint).Port + "/R9201.exe");
                Download(controller, pnp);
                // Either state is accepted, because the job may show Connecting or TemporaryError
                // while the server stays silent.
                Assert.True(WaitFor(() => State.Default.Downloads.WorkingList.Any(i =>
                    i.State == GenericDownloadState.Connecting || i.State == GenericDownloadState.TemporaryError)));

                UiPrisaRixWcfSession.OnCancelDownloads();

                // These are checked at once after the cancel: the app state returns to
                // ScanCanceled, the working list and BITS jobs are gone, and no partial file is
                // left.
                Assert.Equal(AppState.ScanCanceled, controller.AppStateData.AppState);
                Assert.Empty(State.Default.Downloads.WorkingList);
                Assert.Empty(BitsJobs());
                Assert.Empty(Directory.GetFiles(pnp.LocalDestinationDirectory));
            }
            finally
            {
                // Stopping in finally releases the port even when an assert fails.
                server.Stop();
            }
        }

        [Fact]
        public void PauseAll_StopsTheJob_AndResumeAllRevivesIt()
        {
            var controller = StartService();
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            try
            {
                var pnp = Package("R9601", 1000, "http://localhost:" + ((IPEndPoint)server.LocalEndpoint).Port + "/R9601.exe");
                Download(controller, pnp);
                Func<bool> connecting = () => State.Default.Downloads.WorkingList.Any(i =>
                    i.State == GenericDownloadState.Connecting || i.State == GenericDownloadState.TemporaryError);
                Assert.True(WaitFor(connecting));

                UiPrisaRixWcfSession.OnPauseAllOperations();
                // Single also checks that pausing did not add or drop a working-list item.
                Assert.True(WaitFor(() => State.Default.Downloads.WorkingList.Single().State == GenericDownloadState.Stopped));

                UiPrisaRixWcfSession.OnResumeAllOperations();
                Assert.True(WaitFor(connecting));
                // Cancelling here keeps the revived job from lingering into later tests.
                UiPrisaRixWcfSession.OnCancelDownloads();
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void Download_OfAMissingFileDeletesTheJobAndLeavesTheUpdatePending()
        {
            var controller = StartService();
            var pnp = Package("R9401", 1000);
            // Deleting the source after Package leaves the file: URL pointing at nothing, so the
            // transfer must fail.
            File.Delete(new Uri(pnp.DownloadUrl).LocalPath);

            Download(controller, pnp);

            // The job reports connecting (the controller shows Initializing), then fails and is deleted.
            Assert.True(WaitFor(() => controller.AppStateData.AppState == AppState.Initializing
                                      && !State.Default.Downloads.WorkingList.Any() && !BitsJobs().Any()));
            Assert.Equal(UpdateStatus.Pending, controller.AppStateData.Updates.Single().Status);
            Assert.Empty(Directory.GetFiles(pnp.LocalDestinationDirectory));
            // The manager's transfer count must be back to zero once the failed job has been
            // deleted.
            Assert.Equal(0, DownloadManager.Instance.ActiveTransfers);
        }

        [Fact]
        public void DownloadList_SavedAndLoaded_LinksRecoveredJobsAndDeletesUnknownOnes()
        {
            // The manager serves only as the callback target; the service is not started for this
            // test.
            var manager = (IDownloadTransportCallbacks)DownloadManager.Instance;
            var known = Package("R9501", 100);
            var unknown = Package("R9502", 200);
            var wrapper = new MsBitsWrapper();
            wrapper.Initialize(manager);
            var saved = new DownloadListWrapper();
            // Both jobs are created in BITS, but only the known one is put in the saved list.
            saved.Add(wrapper.CreateJob(known, known.LocalDestinationFile));
            var unknownJob = wrapper.CreateJob(unknown, unknown.LocalDestinationFile);

            var serializer = new XmlSerializer(typeof(DownloadListWrapper));
            var text = new StringWriter();
            serializer.Serialize(text, saved);
            var loaded = (DownloadListWrapper)serializer.Deserialize(new StringReader(text.ToString()));
            // A fresh wrapper is initialized against the existing BITS jobs; AddRecoveredItems
            // links the job that matches a saved item and cancels the one that does not.
            var recovered = new MsBitsWrapper().Initialize(manager);
            loaded.AddRecoveredItems(recovered);

            var item = loaded.WorkingList.Single();
            Assert.Equal("R9501", item.LinkedPnpDevice.packageID);
            Assert.Equal(known.DownloadUrl, item.Url);
            Assert.Equal(known.LocalDestinationFile, item.DestinationPath);
            Assert.Equal(GenericDownloadState.Pending, item.State);
            Assert.Equal(GenericDownloadState.Cancelled, unknownJob.State);
            // Deleting the linked job here leaves no BITS job behind for later tests.
            item.Delete();
            Assert.Empty(BitsJobs());

            // A job's progress snapshot is read back as it was written.
            var stateSerializer = new XmlSerializer(typeof(DownloadState));
            text = new StringWriter();
            stateSerializer.Serialize(text, new DownloadState(GenericDownloadState.Transferring, 5, 10));
            var state = (DownloadState)stateSerializer.Deserialize(new StringReader(text.ToString()));
            // The ulong literals are needed because the arrays are compared as boxed objects, and
            // a boxed int 5 does not equal a boxed ulong 5.
            Assert.Equal(new object[] { GenericDownloadState.Transferring, 5UL, 10UL }, new object[] { state.State, state.BytesTransferred, state.BytesTotal });
        }
    }
}
