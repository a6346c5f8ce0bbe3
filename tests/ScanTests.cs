/*
 * Checks how the service scans a described machine and matches it against the update catalog. The
 * machine environment variable points the scanner at a description file, which tests replace with
 * a modified copy of sample.machine written to a temp file. xUnit builds a new instance per test,
 * so the constructor resets the registry settings, the installed app's version and the
 * successful-install list before each test; Dispose restores the variable and the registry values
 * and deletes the temp file. The Drivers subclass exposes ProductDrivers' protected mapping
 * methods so that they can be fed hand-built scanned devices and catalog entries.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using PrisaRix.Core;
using PrisaRix.Core.Drivers.Models;
using PrisaRix.Core.WCF;
using PrisaRix.WindowsService;
using PrisaRix.WindowsService.Scanning;
using Xunit;
using static PrisaRix.Tests.TestEnvironment;
using static PrisaRix.Core.Drivers.Models.SystemUpdateInfo;

namespace PrisaRix.Tests
{
    /// <summary>
    /// Check for updates: the stand-in machine (stubs/machine/sample.machine, or a variant named by PRISARIX_MACHINE)
    /// scanned by the service and matched against the prepared stand-in update server (stubs/server).
    /// </summary>
    [Collection("Service")]
    public class ScanTests : IDisposable
    {
        /// <summary>
        /// The uninstall entry that the app check reads; tests write its display name and version
        /// here.
        /// </summary>
        private const string PowerManagerKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{6F1B3C2A-7E4D-4B7A-9C11-2D5E8F0A4B31}";
        /// <summary>
        /// Every hand-built catalog entry uses this package path.
        /// </summary>
        private const string NetworkDup = "drivers/network/Network_Driver_R301544.exe";
        private static readonly string SampleMachine = Path.Combine(TestEnvironment.RepositoryRoot, "stubs", "machine", "sample.machine");
        /// <summary>
        /// Temp file that tests may write a machine description to; Dispose deletes it.
        /// </summary>
        private readonly string _machineFile = Path.GetTempFileName();
        /// <summary>
        /// The variable's value before this test, put back in Dispose.
        /// </summary>
        private readonly string _machine = Environment.GetEnvironmentVariable("PRISARIX_MACHINE");

        public ScanTests()
        {
            TestEnvironment.Prepare();
            Environment.SetEnvironmentVariable("PRISARIX_MACHINE", SampleMachine);
            // Each test starts from criticality 2, test-server catalogs off, no BIOS attempts
            // since A00, and app version 2.0.3 installed.
            RegistryHelper.SaveSetting(Constants.ConfigKey.Criticality, 2);
            RegistryHelper.SaveSetting(Constants.ConfigKey.Debug_UseTestServerCatalogs, 0);
            SetBiosAttempts("A00", 0);
            SetInstalledPowerManager("2.0.3");
            State.Default.SuccessfulDUPInstalls = new StringCollection();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PRISARIX_MACHINE", _machine);
            SetInstalledPowerManager("2.0.3");
            SetBiosAttempts("A00", 0);
            File.Delete(_machineFile);
        }

        #region Helpers

        private sealed class Drivers : ProductDrivers
        {
            /// <summary>
            /// Each method forwards to a protected ProductDrivers method without changing anything.
            /// </summary>
            public List<UpdateInfo> Map(SystemUpdateInfo scanned, List<UpdateInfo> catalog) { return MapScannedDrivers(scanned, catalog); }
            public UpdateInfo Bios(SystemUpdateInfo scanned, List<UpdateInfo> catalog) { return MapScannedBIOS(scanned, catalog); }
            public List<UpdateInfo> Apps(List<UpdateInfo> catalog) { return MapScannedApps(catalog); }
        }

        private static void SetInstalledPowerManager(string version)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(PowerManagerKey))
            {
                key.SetValue("DisplayName", "Torritix Power Manager");
                key.SetValue("DisplayVersion", version);
            }
        }

        private static void SetBiosAttempts(string lastRev, int attempts)
        {
            RegistryHelper.SaveSetting(Constants.ConfigKey.LastBiosRevInstalled, lastRev);
            RegistryHelper.SaveSetting(Constants.ConfigKey.BiosInstallAttempts, attempts);
        }

        /// <summary>Scans a variant of the sample machine with one line of its description replaced.</summary>
        private void UseSampleWith(string line, string replacement)
        {
            string text = File.ReadAllText(SampleMachine);
            // Asserting that the line is present makes a changed sample fail here, instead of
            // Replace silently leaving the machine unmodified.
            Assert.Contains(line, text);
            UseMachine(text.Replace(line, replacement));
        }

        private void UseMachine(string description)
        {
            File.WriteAllText(_machineFile, description);
            // Every scan after this, within the test, reads the new file instead of the sample.
            Environment.SetEnvironmentVariable("PRISARIX_MACHINE", _machineFile);
        }

        private static string Machine(string systemId, string model)
        {
            // A minimal machine: the system SKU and model used for product matching, x64, and OS
            // version 6.3.9600.
            return "[Win32_ComputerSystem]\nSystemSKUNumber=" + systemId + "\nModel=" + model + "\nSystemType=x64-based PC\n" +
                   "[Win32_OperatingSystem]\nVersion=6.3.9600\n";
        }

        private static string Ids(IEnumerable<UpdateInfo> updates)
        {
            // Package IDs joined by commas in list order; null gives the same empty string as an
            // empty list.
            return updates == null ? "" : string.Join(",", updates.Select(u => u.packageID));
        }

        private static List<UpdateInfo> CatalogDrivers()
        {
            var adapter = new ProductDevicesDataAdapter();
            // The catalog entries for product VEX7440 as the data adapter returns them; the BIOS
            // tests map against these.
            return adapter.GetDevicesFromCatalog("VEX7440", adapter.GetDevicesForProduct("VEX7440"));
        }

        private static SystemUpdateInfo Scanned(string biosVersion, params UpdateInfo[] devices)
        {
            return new SystemUpdateInfo
            {
                systemInformation = new SystemInformation
                {
                    osIdentification = new SystemInformation.OSIdentification { architecture = "x64", majorVersion = "6", minorVersion = "3" }
                },
                biosInformation = new BiosInformation { version = biosVersion },
                pnpDevices = devices.ToList()
            };
        }

        /// <summary>A device ID "VEN.DEV[.SUBDEV[.SUBVEN]]" with the driver version a catalog entry gives it.</summary>
        private static UpdateInfo.PciInfo Pci(string id, string version = null)
        {
            // "168C.0034.0207.1028" gives vendor 168C, device 0034, subdevice 0207 and subvendor
            // 1028; "168C.0034" leaves the last two null.
            string[] parts = id.Split('.');
            return new UpdateInfo.PciInfo
            {
                vendorId = parts[0],
                deviceId = parts[1],
                subDeviceId = parts.Length > 2 ? parts[2] : null,
                subVendorId = parts.Length > 3 ? parts[3] : null,
                driverVersion = version
            };
        }

        private static UpdateInfo Device(string version, string dmtfDate, params string[] ids)
        {
            // On a scanned device the version and the DMTF date belong to the device itself, and
            // its PCI IDs carry no version.
            return new UpdateInfo { display = "device", driverVersion = version, releaseDate = dmtfDate, pciInfo = ids.Select(i => Pci(i)).ToList() };
        }

        private static UpdateInfo CatalogDriver(string packageId, string released, params UpdateInfo.PciInfo[] ids)
        {
            // An urgent network entry for OS code WB64 with empty LOBInfo and SystemIDInfo lists;
            // the caller supplies the release date and the PCI IDs with their versions.
            return new UpdateInfo
            {
                packageID = packageId, display = packageId, ComponentType = "Network", Criticality = "Urgent", releaseDate = released,
                RemoteFilePath = NetworkDup, pciInfo = ids.ToList(), LOBInfo = new List<string>(), SystemIDInfo = new List<string>(),
                OSInfo = new List<SystemInformation.OSIdentification> { new SystemInformation.OSIdentification { OSCode = "WB64" } }
            };
        }

        #endregion

        /// <summary>
        /// The tray asks for a poll; the Controller scans the sample machine and offers the wireless, graphics and
        /// Bluetooth drivers, the touch controller's firmware, the Power Manager app and BIOS A05, but not the current touchpad driver, the chipset driver
        /// whose package is missing or the optional audio driver; the graphics device's failed install is reported.
        /// </summary>
        [Fact]
        public void PollForUpdates_OffersTheSampleMachinesUpdates()
        {
            var controller = TestEnvironment.StartService();
            // Any download or install task left over from startup has to finish before the poll.
            Assert.True(WaitFor(() => controller.AppStateData.AppState != AppState.DownloadTaskInitializing &&
                                      controller.AppStateData.AppState != AppState.InstallationTaskInitializing, 60));
            // Clearing YellowBangs makes the graphics device's problem count as newly added, so
            // the scan writes a ScanAddedYellowBang record for it.
            State.Default.YellowBangs = null;
            DateTime before = controller.AppStateData.LastPollingTime;
            try
            {
                new PrisaRixWcfClient().Initialize();
                PrisaRixWcfClient.PollForUpdates();

                Assert.True(WaitFor(() => controller.AppStateData.LastPollingTime != before &&
                                          controller.AppStateData.AppState == AppState.IdleDriversFound, 60));
                // The IDs come in the order the controller stores them, with the BIOS package
                // R303000 last.
                Assert.Equal("R301544,R302117,R301902,R304210,A100234,R303000", Ids(controller.DriverUpdatesFoundState.PnPDeviceList));
                // The tray then asks for state; all six updates must arrive, with the state moved
                // to ReadyToDownload.
                PrisaRixWcfClient.RequestState();
                Assert.True(WaitFor(() => PrisaRixWcfClient.AppStateData != null && PrisaRixWcfClient.AppStateData.Updates.Count == 6 &&
                                          PrisaRixWcfClient.AppStateData.AppState == AppState.ReadyToDownload, 10));
                Assert.Contains(File.ReadAllLines(TestEnvironment.DawsLog),
                    l => l.StartsWith("ScanAddedYellowBang\tTorritix HD Graphics 4400\t") && l.Contains(@"PCI\VEN_8086&DEV_0A16&SUBSYS_05FE1028&REV_09"));
            }
            finally
            {
                PrisaRixWcfClient.CloseConnection();
            }
        }

        #region Drivers

        /// <summary>Only the best tier of ID matches is judged (4 parts, then 3, then vendor+device).</summary>
        [Fact]
        public void MapScannedDrivers_JudgesOnlyTheBestMatchTier()
        {
            var drivers = new Drivers();
            // A scanned device with all four ID parts, at version 10.0.0.300.
            var device = Device("10.0.0.300", null, "168C.0034.0207.1028");
            var exact = CatalogDriver("R1", "6/1/2014", Pci("168C.0034.0207.1028", "10.0.0.300"));
            var threeParts = CatalogDriver("R2", "6/1/2014", Pci("168C.0034.0207.FFFF", "10.0.0.310"));
            var vendorDevice = CatalogDriver("R3", "6/1/2014", Pci("168C.0034", "10.0.0.999"));

            // With the exact entry present only that tier is judged, and its version equals the
            // scanned one, so nothing is offered even though the other entries are newer.
            Assert.Equal("", Ids(drivers.Map(Scanned("A03", device), new List<UpdateInfo> { exact, threeParts, vendorDevice })));
            Assert.Equal("R2", Ids(drivers.Map(Scanned("A03", device), new List<UpdateInfo> { threeParts, vendorDevice })));
            Assert.Equal("R3", Ids(drivers.Map(Scanned("A03", device), new List<UpdateInfo> { vendorDevice })));
            // Giving that entry another OS code drops it, so the vendor+device entry is judged
            // instead.
            threeParts.OSInfo[0].OSCode = "W764";
            Assert.Equal("R3", Ids(drivers.Map(Scanned("A03", device), new List<UpdateInfo> { threeParts, vendorDevice })));
        }

        /// <summary>Versions decide; an in-box Windows driver is always replaced; without a valid catalog version the
        /// release dates decide (later than the scanned one, and after 6/21/2010).</summary>
        [Theory]
        [InlineData("10.0.0.300", "10.0.0.310", "6/1/2014", true)]
        [InlineData("10.0.0.300", "10.0.0.300", "6/1/2014", false)]
        [InlineData("10.0.0", "10.0.0.310", "6/1/2014", true)]
        [InlineData("6.3.9600.16384", "1.0.0.0", "6/1/2014", true)]
        [InlineData("10.0.0.300", "A01", "6/1/2014", true)]
        [InlineData("10.0.0.300", "A01", "1/2/2013", false)]
        [InlineData("10.0.0.300", "A01", "5/1/2010", false)]
        public void MapScannedDrivers_DecidesByVersionThenReleaseDate(string scanned, string catalog, string released, bool offered)
        {
            var device = Device(scanned, "20131022000000.******+000", "168C.0034.0207.1028");
            var driver = CatalogDriver("R1", released, Pci("168C.0034.0207.1028", catalog));

            Assert.Equal(offered ? "R1" : "", Ids(new Drivers().Map(Scanned("A03", device), new List<UpdateInfo> { driver })));
        }

        #endregion

        #region BIOS

        /// <summary>The newest catalog BIOS above the machine's is offered, unless that revision has already been tried
        /// more than twice.</summary>
        [Theory]
        [InlineData("A05", "A00", 0, "")]
        [InlineData("A03", "A05", 2, "R303000")]
        [InlineData("A03", "A05", 3, "")]
        [InlineData("A03", "A04", 3, "R303000")]
        public void MapScannedBIOS_OffersTheNewestUntriedRevision(string scanned, string lastRev, int attempts, string offered)
        {
            // Rows: a machine already at A05 gets nothing; at A03, an A05 tried twice is still
            // offered as R303000 and one tried three times is not; three attempts recorded against
            // A04 do not block A05.
            SetBiosAttempts(lastRev, attempts);

            var bios = new Drivers().Bios(Scanned(scanned), CatalogDrivers());

            Assert.Equal(offered, bios == null ? "" : bios.packageID);
        }

        [Fact]
        public void MapScannedBIOS_SkipsARevisionWhosePackageIsMissing()
        {
            var catalog = CatalogDrivers();
            // Once the newest revision's package path is changed, mapping falls back to the next
            // revision, R301100.
            catalog.Single(d => d.packageID == "R303000").RemoteFilePath = "bios/Vexor7440_A99.exe";

            Assert.Equal("R301100", new Drivers().Bios(Scanned("A03"), catalog).packageID);
        }

        /// <summary>No BIOS update is looked for on battery, below 20% charge, with a BIOS password or without a display.</summary>
        [Theory]
        [InlineData("ACLineStatus=1", "ACLineStatus=0")]
        [InlineData("BatteryLifePercent=85", "BatteryLifePercent=15")]
        [InlineData("IsPasswordSet:boolean=false", "IsPasswordSet:boolean=true")]
        [InlineData("Availability:uint16=3", "Availability:uint16=8")]
        public void GetDriversByScan_LooksForBiosOnlyWhenSafe(string line, string replacement)
        {
            // Each row flips one condition in the sample machine, and the expected list is the
            // full offer without the BIOS package R303000.
            UseSampleWith(line, replacement);

            Assert.Equal("R301544,R302117,R301902,R304210,A100234", Ids(new ProductDrivers().GetDriversByScan()));
        }

        #endregion

        #region Firmware

        /// <summary>The touch controller's firmware version is the pack-rat ID in its EEPROM's service section, and the
        /// catalog's firmware is offered only when its ID is higher; without a controller there is no firmware entry.</summary>
        [Theory]
        [InlineData("EEPROM=72: D2 04 00", "EEPROM=72: D2 04 00", "1234.0", "R304210")]
        [InlineData("EEPROM=72: D2 04 00", "EEPROM=72: 14 05 00", "1300.0", "")]
        [InlineData("[TouchController]", "[NoTouchController]", null, "")]
        public void GetDriversByScan_OffersNewerTouchFirmware(string line, string replacement, string scanned, string offered)
        {
            // Each row swaps one line of the sample; the scanned firmware version must equal the
            // row's value, and only the first row offers R304210.
            UseSampleWith(line, replacement);

            // SingleOrDefault gives null when the replaced section leaves no touch device to scan.
            var firmware = DeviceDriversScanner.GetDeviceDrivers().pnpDevices.SingleOrDefault(d => d.display == "Vexor 7440 Touch");

            Assert.Equal(scanned, firmware == null ? null : firmware.driverVersion);
            Assert.Equal(offered, Ids(new ProductDrivers().GetDriversByScan().Where(d => d.ComponentType == "FRMW")));
        }

        #endregion

        #region Apps and products

        /// <summary>An app is offered when the entry for this platform and product line is newer than the installed one.</summary>
        [Theory]
        [InlineData("06A3", "Vexor 7440", "2.0.3", "A100234")]
        [InlineData("06A3", "Vexor 7440", "2.1.0", "")]
        [InlineData("0712", "Kestrel 3251", "2.0.3", "")]
        public void MapScannedApps_OffersTheMachinesNewerApps(string systemId, string model, string installed, string offered)
        {
            // Rows: the sample's product with 2.0.3 installed gets A100234, 2.1.0 installed is not
            // older so nothing is offered, and another product line gets nothing.
            UseMachine(Machine(systemId, model));
            SetInstalledPowerManager(installed);

            Assert.Equal(offered, Ids(new Drivers().Apps(new ProductDevicesDataAdapter().GetAppsFromCatalog())));
        }

        /// <summary>The product whose platform IDs hold the machine's; when none or several do, the best name match.</summary>
        [Theory]
        [InlineData("006A4", "Other Name", "VEX7440")]
        [InlineData("0712", "Kestrel 3250", "KES3250")]
        [InlineData("0999", "Aurora R4", "AURR4")]
        [InlineData("0712", "Model 3250", "KES3250")]
        [InlineData("0999", "Zephyr 100", "")]
        public void GetProductCandidate_MatchesPlatformThenName(string systemId, string productName, string product)
        {
            UseMachine(Machine(systemId, productName));

            // In these rows a platform ID that matches wins over an unrelated name; 0712 with two
            // different names gives KES3250 both times, so the name decides among candidates, and
            // 0999 relies on the name alone, giving an empty string when nothing matches.
            Assert.Equal(product, new ProductDevicesDataAdapter().GetProductCandidate(productName));
        }

        #endregion

        #region System snapshot

        /// <summary>Each physical disk is paired with the logical disk on its partitions; a signed driver without a
        /// date is still listed.</summary>
        [Fact]
        public void GetSystemSnapShot_PairsDisksWithTheirDrivesAndListsDrivers()
        {
            // CreateEventSource also creates a log that does not exist yet, so the snapshot finds
            // both System and Security.
            foreach (string log in new[] { "System", "Security" })
                if (!EventLog.Exists(log))
                    EventLog.CreateEventSource("PrisaRix.Tests." + log, log);
            Directory.CreateDirectory("C:"); // the snapshot writes C:\snapshot.txt: under Mono, C:/snapshot.txt in the working folder
            // Removes a driver date from the sample and adds two disks, with a partition-to-drive
            // mapping only for disk index 1 to drive "/".
            UseMachine(File.ReadAllText(SampleMachine).Replace("DriverDate:datetime=20060621000000.******+000", "") +
                "\n[Win32_DiskDrive]\nCaption=Disk A\nIndex:uint32=0\n[Win32_DiskDrive]\nCaption=Disk B\nIndex:uint32=1\n[Win32_LogicalDiskToPartition]\n" +
                @"Antecedent=\\VEXOR-7XK2Q42\root\cimv2:Win32_DiskPartition.DeviceID=""Disk #1, Partition #0""" + "\n" +
                @"Dependent=\\VEXOR-7XK2Q42\root\cimv2:Win32_LogicalDisk.DeviceID=""/""" + "\n");

            var snapshot = XDocument.Parse(SystemSnapShot.GetSystemSnapShot());

            // Only Disk B, index 1, appears, paired with "/"; Disk A has no mapping and is left
            // out.
            Assert.Equal("Disk B /", string.Join(",", snapshot.Descendants("Drive").Select(d => d.Attribute("Name").Value + " " + d.Attribute("MappedDrive").Value)));
            Assert.Contains(snapshot.Descendants("Driver"), d => d.Attribute("Name").Value == "High Definition Audio Device");
        }

        #endregion
    }
}
