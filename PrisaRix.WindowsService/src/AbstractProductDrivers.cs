/*
 * Decides which BIOS, device driver and application packages a scanned machine needs by matching
 * its inventory against catalog entries. Each protected Map method filters catalog entries by
 * component type, OS code, system ID or LOB. It then compares catalog versions with the installed
 * ones from the scan or the uninstall registry, resolves a download URL by probing two base URIs,
 * and drops packages already recorded as successfully installed. Driver matching scores PnP ID
 * matches from 2 to 4, lets the highest non-empty score tier decide by revision or release date,
 * removes repeated packages and returns the list ordered by catalog position. The class has no
 * instance fields; shared state is the static logger, registry settings, the persisted list of
 * successful installs and the remote server.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using PrisaRix.Core;
using PrisaRix.Core.Drivers;
using PrisaRix.Core.Drivers.Models;
using PrisaRix.Core.Utilities;
using Microsoft.Win32;
using System.Management;
using static PrisaRix.Core.Constants;
using Version = PrisaRix.WindowsService.Scanning.Version;

namespace PrisaRix.WindowsService
{
    /// <summary>
    /// Derived classes call the three protected Map methods, and each of them reaches the network
    /// through GetAbsoluteDupFileLocation and reads persisted install state through
    /// DUPAlreadyInstalled.
    /// </summary>
    public abstract class AbstractProductDrivers
    {
        /// <summary>
        /// Static logger shared by every instance and by the static checkAppNeedsUpdate.
        /// </summary>
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        /// <summary>
        /// Returns at most one BIOS package, or null when none qualifies. That package is the first
        /// kept catalog BIOS entry that has a reachable download URL and is not in the
        /// successful-install list. Non-BIOS entries are ignored, and
        /// scannedDrivers.biosInformation must be set because its version is read for every BIOS
        /// entry.
        /// </summary>
        protected SystemUpdateInfo.UpdateInfo MapScannedBIOS(SystemUpdateInfo scannedDrivers, List<SystemUpdateInfo.UpdateInfo> catalogDrivers)
        {
            // set starting version to A99 so we know the true rev from scan (might be same as A00)
            BiosVersion greatestVersionAvailable = new BiosVersion("A99");
            // Candidates are kept in catalog order, so the loop below tries them in that order.
            List<SystemUpdateInfo.UpdateInfo> updatesAvailable = new List<SystemUpdateInfo.UpdateInfo>();

            foreach (SystemUpdateInfo.UpdateInfo catalogBiosDevice in catalogDrivers)
            {
                // ComponentType is upper-cased before comparing, so "bios" and "Bios" also count;
                // a null ComponentType would throw.
                if (catalogBiosDevice.ComponentType.ToUpper() == "BIOS")
                {
                    BiosVersion catalog = new BiosVersion(catalogBiosDevice.driverVersion);
                    // An entry is kept only if it compares less than or equal to the last kept
                    // revision (A99 before any is kept) and greater than the scanned one; each
                    // kept entry then becomes the new bound. Example, if BiosVersion orders these
                    // by their numbers: with scanned A05 and catalog A10, A08, A12 in that order,
                    // A10 and A08 are kept and A12 is dropped because it compares above A08.
                    if (catalog.CompareTo(greatestVersionAvailable) == Comp.L_THAN || catalog.CompareTo(greatestVersionAvailable) == Comp.E_TO)
                    {
                        // make sure not a useless update - no version update
                        BiosVersion scanned = new BiosVersion(scannedDrivers.biosInformation.version);
                        // The scanned revision is parsed again for each entry; a catalog entry
                        // equal to the installed revision is never kept.
                        if (catalog.CompareTo(scanned) == Comp.G_THAN)
                        {
                            updatesAvailable.Add(catalogBiosDevice);
                            greatestVersionAvailable = catalog;
                        }
                    }
                }
            }
            if (updatesAvailable.Count > 0)
            {
                foreach (SystemUpdateInfo.UpdateInfo upd in updatesAvailable)
                {
                    // Both registry settings are read again for each candidate; when absent they
                    // default to zero attempts and A00.
                    int install_attempts = RegistryHelper.GetSetting(ConfigKey.BiosInstallAttempts, 0);
                    string lastBIOSRevInstalled = RegistryHelper.GetSetting(ConfigKey.LastBiosRevInstalled, "A00");
                    // When a candidate equals the last recorded BIOS revision and more than two
                    // attempts are recorded, the whole method returns null at once, so later
                    // candidates are not tried either.
                    if (upd.driverVersion == lastBIOSRevInstalled && install_attempts > 2)
                    {
                        Log.InfoFormat("Skipping BIOS install for rev {0} because already attempted to install twice.", upd.driverVersion);
                        return null;
                    }

                    // Probes the remote server; an empty string means neither base URI served the
                    // file and the candidate is passed over.
                    upd.DownloadUrl = GetAbsoluteDupFileLocation(upd.RemoteFilePath);
                    if (upd.DownloadUrl != "")
                    {
                        // Checked against the full DownloadUrl just resolved, so it only matches
                        // if the successful-install list holds that same absolute string.
                        if (!DUPAlreadyInstalled(upd.DownloadUrl))
                            return upd;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns catalog apps whose installed registry version is older than the catalog version,
        /// after filtering by OS code, then system ID, then LOB. An empty catalogApps returns null.
        /// Entries that exist but need no update return an empty list, so callers must handle both.
        /// </summary>
        protected List<SystemUpdateInfo.UpdateInfo> MapScannedApps(List<SystemUpdateInfo.UpdateInfo> catalogApps)
        {
            if (catalogApps.Count == 0)
                return null;

            List<SystemUpdateInfo.UpdateInfo> update = new List<SystemUpdateInfo.UpdateInfo>();
            List<SystemUpdateInfo.UpdateInfo> osFilteredAppList = new List<SystemUpdateInfo.UpdateInfo>();


            // Each entry is kept when any of its OSInfo codes contains this string as a substring;
            // entries with no OSInfo are dropped and logged.
            string myOS = MiscUtils.GetTorritixOsVersion();
            bool foundOS = false;

            foreach (SystemUpdateInfo.UpdateInfo catApp in catalogApps)
            {
                foundOS = false;
                foreach (var os in catApp.OSInfo)
                {
                    if (os.OSCode.Contains(myOS))
                    {
                        osFilteredAppList.Add(catApp);
                        foundOS = true;
                        break;
                    }
                }

                // Logged once per rejected entry, after all its OSInfo codes were tried.
                if (!foundOS)
                    Log.InfoFormat("App: {0} not valid for this OS Version: {1}", catApp.display, myOS);
            }



            // Both filter methods empty the list they are given. FilterAppListForSystemID drains
            // osFilteredAppList, and its result is copied before FilterAppListForLOB drains that
            // copy.
            List<SystemUpdateInfo.UpdateInfo> filteredSystemIDAppList = new List<SystemUpdateInfo.UpdateInfo>(this.FilterAppListForSystemID(osFilteredAppList));
            List<SystemUpdateInfo.UpdateInfo> filteredAppList = new List<SystemUpdateInfo.UpdateInfo>(this.FilterAppListForLOB(filteredSystemIDAppList));

            foreach (SystemUpdateInfo.UpdateInfo catApp in filteredAppList)
            {
                // Apps with no matching uninstall registry entry return false here, so only apps
                // already installed are offered for update.
                if (checkAppNeedsUpdate(catApp.display, catApp.driverVersion))  // catalog entry
                {
                    //Get the download url
                    catApp.DownloadUrl = GetAbsoluteDupFileLocation(catApp.RemoteFilePath);
                    if (catApp.DownloadUrl != "")
                    {
                        // Here the relative RemoteFilePath, not the resolved URL, is looked up in
                        // the successful-install list.
                        if (!DUPAlreadyInstalled(catApp.RemoteFilePath))
                        {
                            Log.InfoFormat("Found update needed for app: {0}", catApp.display);
                            update.Add(catApp);

                            Log.InfoFormat("{0} app needs to be updated.", catApp.display);
                            Log.InfoFormat("   Catalog driver version: {0}", catApp.driverVersion);
                            Log.InfoFormat("   PackageID: {0}", catApp.packageID);
                            Log.InfoFormat("   Remote Path (relative): {0}", catApp.RemoteFilePath);
                            Log.InfoFormat("   PnpDevice size: {0}", catApp.size);
                            Log.InfoFormat("   Hash: {0}", catApp.hash);
                            Log.InfoFormat("   Criticality: {0}", catApp.Criticality);
                            Log.InfoFormat("   DateTime: {0}", catApp.dateTime);
                            Log.InfoFormat("   Catalog ReleaseDate: {0}", catApp.releaseDate);
                            Log.InfoFormat("   TorritixVersion: {0}", catApp.torritixVersion);
                            Log.InfoFormat("   SilentInstall: {0}", catApp.SilentInstall);
                            Log.InfoFormat("   Reboot: {0}", catApp.reboot);

                        }
                        else
                            Log.InfoFormat("Already attempted to install app: {0}  from file: {1}", catApp.display, catApp.RemoteFilePath);
                    }
                }
            }

            return update;
        }

        /// <summary>
        /// Reduces each group of entries sharing a display name to one entry, preferring members
        /// whose SystemIDInfo contains this machine's platform ID. A final pass drops any survivor
        /// whose SystemIDInfo has neither that ID nor "ALL". The caller's appList is emptied, and
        /// the result keeps the order in which each group's first entry appeared.
        /// </summary>
        private List<SystemUpdateInfo.UpdateInfo> FilterAppListForSystemID(List<SystemUpdateInfo.UpdateInfo> appList)
        {
            List<SystemUpdateInfo.UpdateInfo> filteredAppList = new List<SystemUpdateInfo.UpdateInfo>();
            string sysID;

            // Leading zeros are stripped once here; the result is then compared case-insensitively
            // as a substring of each catalog ID string.
            sysID = MiscUtils.stripLeadingZeros(WMIUtils.GetPlatformId());

            // Each pass takes the first remaining entry plus every later entry with an identical
            // display (ordinal, case-sensitive), removing all of them from appList, so every entry
            // lands in exactly one group. Example: [A1, B1, A2] gives groups {A1, A2} then {B1}.
            while (appList.Count > 0)
            {
                List<SystemUpdateInfo.UpdateInfo> appGroup = new List<SystemUpdateInfo.UpdateInfo>();
                // The snapshot gives the inner loop a stable list to index while entries are
                // removed from appList.
                List<SystemUpdateInfo.UpdateInfo> appListCopy = new List<SystemUpdateInfo.UpdateInfo>(appList);

                appGroup.Add(appList[0]);
                appList.Remove(appList[0]);

                // pick the latest in the list when we finish
                for (int i = 1; i < appListCopy.Count; i++)
                {
                    if (appListCopy[0].display == appListCopy[i].display)
                    {
                        appGroup.Add(appListCopy[i]);
                        appList.Remove(appListCopy[i]);
                    }
                }

                // Single-entry groups skip the ID test here; the final pass below still applies
                // it.
                if (appGroup.Count > 1)
                {
                    List<SystemUpdateInfo.UpdateInfo> SystemIDApps = new List<SystemUpdateInfo.UpdateInfo>();

                    foreach (SystemUpdateInfo.UpdateInfo app in appGroup)
                    {
                        foreach (var sysCatID in app.SystemIDInfo)
                        {
                            if (sysCatID.ToUpper().Contains(sysID.ToUpper()))
                            {
                                SystemIDApps.Add(app);
                                break;
                            }
                        }
                    }

                    // Fallback when no member names this system: the first member whose first
                    // LOBInfo value contains "ALL" is taken, which assumes LOBInfo has at least
                    // one element.
                    if (SystemIDApps.Count == 0)
                    {
                        foreach (SystemUpdateInfo.UpdateInfo app in appGroup)
                        {
                            if (app.LOBInfo[0].ToUpper().Contains("ALL"))
                            {
                                SystemIDApps.Add(app);
                                break;
                            }
                        }
                    }

                    // One match is used directly and several are narrowed by getLatestRev; with
                    // none, the newest of the whole group is taken regardless of system ID.
                    if (SystemIDApps.Count == 1)
                        filteredAppList.Add(SystemIDApps[0]);
                    else if (SystemIDApps.Count > 1)
                        filteredAppList.Add(this.getLatestRev(SystemIDApps));
                    else
                        filteredAppList.Add(this.getLatestRev(appGroup));
                }
                else
                    filteredAppList.Add(appGroup[0]);
            }

            // Removal happens on a copy so the foreach over filteredAppList is not changed while
            // enumerating. Example: with a stripped platform ID of 7F3, an entry listing
            // "07F3,0812" survives by substring, while one listing only "0812" is removed unless
            // it contains "ALL".
            List<SystemUpdateInfo.UpdateInfo> finalFilteredAppList = new List<SystemUpdateInfo.UpdateInfo>(filteredAppList);
            foreach (SystemUpdateInfo.UpdateInfo app in filteredAppList)
            {
                bool foundMatchAll = false;
                foreach (var sysCatID in app.SystemIDInfo)
                {
                    if (sysCatID.ToUpper().Contains("ALL") || sysCatID.ToUpper().Contains(sysID.ToUpper()))
                    {
                        foundMatchAll = true;
                        break;
                    }
                }

                if (!foundMatchAll)
                {
                    finalFilteredAppList.Remove(app);
                    continue;
                }
            }



            return finalFilteredAppList;
        }

        /// <summary>
        /// Same grouping and pruning as FilterAppListForSystemID, but keyed on LOBInfo against this
        /// machine's LOB string; it likewise empties the caller's appList.
        /// </summary>
        private List<SystemUpdateInfo.UpdateInfo> FilterAppListForLOB(List<SystemUpdateInfo.UpdateInfo> appList)
        {
            List<SystemUpdateInfo.UpdateInfo> filteredAppList = new List<SystemUpdateInfo.UpdateInfo>();
            string LOB = MiscUtils.GetTorritixLob();


            while (appList.Count > 0)
            {
                List<SystemUpdateInfo.UpdateInfo> appGroup = new List<SystemUpdateInfo.UpdateInfo>();
                List<SystemUpdateInfo.UpdateInfo> appListCopy = new List<SystemUpdateInfo.UpdateInfo>(appList);

                appGroup.Add(appList[0]);
                appList.Remove(appList[0]);

                // pick the latest in the list when we finish
                for (int i = 1; i < appListCopy.Count; i++)
                {
                    if (appListCopy[0].display == appListCopy[i].display)
                    {
                        appGroup.Add(appListCopy[i]);
                        appList.Remove(appListCopy[i]);
                    }
                }

                if (appGroup.Count > 1)
                {
                    List<SystemUpdateInfo.UpdateInfo> LOBApps = new List<SystemUpdateInfo.UpdateInfo>();

                    foreach (SystemUpdateInfo.UpdateInfo app in appGroup)
                    {
                        foreach (var catLOB in app.LOBInfo)
                        {
                            // The test runs the other way from the system ID filter: the machine's
                            // LOB string must contain the catalog value. So machine LOB "ABCD"
                            // matches catalog value "BC", and an empty catalog value matches any
                            // LOB.
                            if (LOB.ToUpper().Contains(catLOB.ToUpper()))
                            {
                                LOBApps.Add(app);
                                break;
                            }
                        }
                    }

                    if (LOBApps.Count == 0)
                    {
                        foreach (SystemUpdateInfo.UpdateInfo app in appGroup)
                        {
                            // Same fallback as the system ID filter: the first member whose first
                            // LOBInfo value contains "ALL".
                            if (app.LOBInfo[0].ToUpper().Contains("ALL"))
                            {
                                LOBApps.Add(app);
                                break;
                            }
                        }
                    }

                    if (LOBApps.Count == 1)
                        filteredAppList.Add(LOBApps[0]);
                    else if (LOBApps.Count > 1)
                        filteredAppList.Add(this.getLatestRev(LOBApps));
                    else
                        filteredAppList.Add(this.getLatestRev(appGroup));
                }
                else
                    filteredAppList.Add(appGroup[0]);
            }

            // The final pass keeps an entry if any LOBInfo value contains "ALL" or is contained in
            // the machine LOB; otherwise the entry is removed from the copy.
            List<SystemUpdateInfo.UpdateInfo> finalFilteredAppList = new List<SystemUpdateInfo.UpdateInfo>(filteredAppList);
            foreach (SystemUpdateInfo.UpdateInfo app in filteredAppList)
            {
                bool foundMatchAll = false;
                foreach (var catLOB in app.LOBInfo)
                {
                    if (catLOB.ToUpper().Contains("ALL") || LOB.ToUpper().Contains(catLOB.ToUpper()))
                    {
                        foundMatchAll = true;
                        break;
                    }
                }

                if (!foundMatchAll)
                {
                    finalFilteredAppList.Remove(app);
                    continue;
                }
            }

            return finalFilteredAppList;
        }

        /// <summary>
        /// Linear scan returning the entry whose driverVersion AppVersionInfo ranks highest; ties
        /// keep the earlier entry. appList must not be empty because index 0 is read first.
        /// Example: versions 1.2, 1.10, 1.9 return the 1.10 entry if AppVersionInfo compares part
        /// by part numerically.
        /// </summary>
        private SystemUpdateInfo.UpdateInfo getLatestRev(List<SystemUpdateInfo.UpdateInfo> appList)
        {
            // Starts from a new UpdateInfo built from the first entry; any later winner is the
            // list's own element.
            SystemUpdateInfo.UpdateInfo biggestVersion = new SystemUpdateInfo.UpdateInfo(appList[0]);
            for (int i = 1; i < appList.Count; i++)
            {
                // Convert Latest Scanned Driver Version to AppVersionInfo
                var version = new AppVersionInfo(biggestVersion.driverVersion);
                if (version.IsLessThan(appList[i].driverVersion))
                {
                    biggestVersion = appList[i];
                }
            }

            return biggestVersion;
        }

        /// <summary>
        /// For each scanned PnP device, gathers scored matches against OS-compatible catalog
        /// drivers and lets GetUpdate pick one newer than the installed driver. That match is added
        /// unless its package is already listed, lacks a download URL or is in the
        /// successful-install list. The result is reordered by catalogPosition; an unknown OS, or
        /// no OS-matching drivers, yields an empty list.
        /// </summary>
        protected List<SystemUpdateInfo.UpdateInfo> MapScannedDrivers(SystemUpdateInfo scannedDrivers, List<SystemUpdateInfo.UpdateInfo> allCatalogDrivers)
        {
            // pnpDevices, systemInformation.osIdentification and allCatalogDrivers must be
            // non-null, since they are dereferenced before any check.
            Log.InfoFormat("Matching {0} drivers in catalog to {1} drivers on system.", allCatalogDrivers.Count, scannedDrivers.pnpDevices.Count);

            List<SystemUpdateInfo.UpdateInfo> osMatchingCatalogDevices = new List<SystemUpdateInfo.UpdateInfo>();
            List<SystemUpdateInfo.UpdateInfo> update = new List<SystemUpdateInfo.UpdateInfo>();
            // Reused for every scanned device: it gathers one device's matches from all catalog
            // drivers and is cleared before the next device.
            List<ProductDevice> pnpMatchesForPnpDevice = new List<ProductDevice>();


            //First find matching OS (Win OS and arch)
            OperatingSystem os = OperatingSystemsMap.OperatingSystems.FirstOrDefault(os1 => os1.Architecture.ToLower() ==
                    scannedDrivers.systemInformation.osIdentification.architecture.ToLower() &&
                    os1.MajorVersion == scannedDrivers.systemInformation.osIdentification.majorVersion &&
                    os1.MinorVersion == scannedDrivers.systemInformation.osIdentification.minorVersion);

            // If no known OS has this architecture (case-insensitive) with the same major and
            // minor version, or its OSCode is empty, nothing is matched and the empty list is
            // returned.
            if (os != null)
            {
                if (!String.IsNullOrEmpty(os.OSCode))
                {
                    Log.InfoFormat("Searching for drivers matching OS version: {0}", os.OSCode);
                    // APP and BIOS component types are skipped; every other type is kept if any of
                    // its OSInfo codes contains the OS code as a substring.
                    foreach (SystemUpdateInfo.UpdateInfo catalogDevice in allCatalogDrivers)
                    {
                        //Filter out apps and bios
                        if (catalogDevice.ComponentType.ToUpper() == "APP")
                            continue;

                        if (catalogDevice.ComponentType.ToUpper() == "BIOS")
                            continue;
                        
                        //check OS 
                        bool foundOS = false;
                        foreach (var catOS in catalogDevice.OSInfo)
                        {
                            if (catOS.OSCode.Contains(os.OSCode))
                            {
                                osMatchingCatalogDevices.Add(catalogDevice);
                                foundOS = true;
                                break;
                            }
                        }

                        if (!foundOS)
                            Log.InfoFormat("Unable to find correct OS version for driver {0}", catalogDevice.display);
                    }

                    // Returning here skips arrangeDriversInCatalogPosition, which is harmless
                    // because the list is empty.
                    if (osMatchingCatalogDevices.Count == 0)
                        return update;

                    foreach (SystemUpdateInfo.UpdateInfo scannedDevice in scannedDrivers.pnpDevices)
                    {
                        // pciInfo[0] is read outside any try, so every scanned device needs at
                        // least one PCI ID entry.
                        Log.DebugFormat("Scanned PnPID: {0} {1} {2} {3} {4}", scannedDevice.pciInfo[0].vendorId,
                            scannedDevice.pciInfo[0].deviceId, scannedDevice.pciInfo[0].subDeviceId,
                            scannedDevice.pciInfo[0].subVendorId, scannedDevice.driverVersion);
                        // Every ID of every OS-matching driver is compared with every ID of this
                        // device, so one device can collect several matches, even several from the
                        // same catalog driver.
                        foreach (SystemUpdateInfo.UpdateInfo catalogDevice in osMatchingCatalogDevices) // catalog entry)
                        {
                            // App type components have preset PNPIDs so we can match them separately         
                            foreach (var catID in catalogDevice.pciInfo) // catalog entry)
                            {
                                // An exception while comparing one catalog ID is logged and skips
                                // only that ID's remaining scanned IDs.
                                try
                                {
                                    foreach (var id in scannedDevice.pciInfo)
                                    {
                                        // old design had * listed in the system file if it was an ACPI based device,
                                        // don't have * listed means different processing of matches

                                        if (!string.IsNullOrEmpty(id.vendorId) && !string.IsNullOrEmpty(catID.vendorId) && (id.vendorId[0] == '*' || id.vendorId.ToUpper().StartsWith("ACPI")) && (catID.vendorId[0] == '*' || catID.vendorId.ToUpper().StartsWith("ACPI")))
                                        {
                                            //Both catalog vendorID and scanned vendorID start with '*' or ACPI; do they match?
                                            if (catID.vendorId.ToUpper() == id.vendorId.ToUpper())
                                            {
                                                //ACPI vendor matches do not compare subdeviceid or subvendor id; not sure how this earns a high rank but will leave for now as it seems to work.
                                                ProductDevice pd = new ProductDevice
                                                {
                                                    numPnpIdPartMatches = 4, //Yes this gets a high pnpIdMatch
                                                    PnpDevice = new SystemUpdateInfo.UpdateInfo(catalogDevice)
                                                    {
                                                        driverVersion = catID.driverVersion
                                                    },
                                                    scannedVersion = scannedDevice.driverVersion,
                                                    ScannedPnpDevice = scannedDevice
                                                };

                                                // This branch is reached when both vendor IDs start
                                                // with '*' or ACPI. Only a whole-string
                                                // case-insensitive match is added, and it lands in
                                                // GetUpdate's top tier. When both are ACPI-style but
                                                // differ, nothing is added and the device ID path is
                                                // not tried.
                                                pd.PnpDevice.driverVersion = catID.driverVersion;

                                                Log.InfoFormat("Found matching PnPIDs: {0}  for driver: {1}",
                                                    id.vendorId, scannedDevice.display);
                                                pnpMatchesForPnpDevice.Add(pd);
                                            }

                                        }
                                        else if (id.deviceId != null && id.vendorId != null)
                                        {
                                            // The device ID path needs device and vendor IDs on
                                            // both sides. The catalog strings must contain the
                                            // scanned ones as substrings, so one catalog value can
                                            // list several IDs.
                                            if (catID.deviceId != null && catID.vendorId != null) // catalog entry))
                                            {
                                                // Example: catalog deviceId "1234,5678" with
                                                // vendorId "10AB" matches scanned 5678 and 10AB for
                                                // a base score of 2. Sub IDs matching by the same
                                                // substring rule raise it to 3 or 4.
                                                if (catID.deviceId.Contains(id.deviceId) && catID.vendorId.Contains(id.vendorId))
                                                {
                                                    ProductDevice pd = new ProductDevice
                                                    {
                                                        numPnpIdPartMatches = 2,
                                                        PnpDevice = new SystemUpdateInfo.UpdateInfo(catalogDevice),
                                                        scannedVersion = scannedDevice.driverVersion,
                                                        ScannedPnpDevice = scannedDevice
                                                    };
                                                    // Score 2 is the floor here; each sub ID test below
                                                    // can add one, so this path also tops out at 4.
                                                    pd.PnpDevice.driverVersion = catID.driverVersion;

                                                    try
                                                    {
                                                        // this used to !.Contains, but this might be more accurate
                                                        if (catID.subDeviceId != null && id.subDeviceId != null)
                                                        {
                                                            if (catID.subDeviceId.Contains(id.subDeviceId))
                                                                pd.numPnpIdPartMatches += 1;
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        Log.DebugFormat("Exception matching device to driver (1): {0}", ex.Message);
                                                    }
                                                    try
                                                    {
                                                        // this used to !.Contains, but this might be more accurate
                                                        if (catID.subVendorId != null && id.subVendorId != null)
                                                        {
                                                            if (catID.subVendorId.Contains(id.subVendorId))
                                                                pd.numPnpIdPartMatches += 1;
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        Log.DebugFormat("Exception matching device to driver (2): {0}", ex.Message);
                                                    }

                                                    // Added even with only the base score, so weaker
                                                    // matches reach GetUpdate's lower tiers.
                                                    pnpMatchesForPnpDevice.Add(pd);
                                                    Log.DebugFormat("Matched PnPIds for {0}", pd.PnpDevice.display);

                                                    Log.DebugFormat("   Catalog PnPID: {0} {1} {2} {3}", catID.vendorId, catID.deviceId,
                                                                catID.subDeviceId, catID.subVendorId);
                                                    Log.DebugFormat("   Scanned PnPID: {0} {1} {2} {3}", id.vendorId, id.deviceId,
                                                    id.subDeviceId, id.subVendorId);
                                                }
                                            }
                                            else
                                            {
                                                // String.Contains does not accept a null argument so we have to continue
                                                continue;
                                            }
                                        }
                                        else
                                        {
                                            // String.Contains does not accept a null argument so we have to continue
                                            continue;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.DebugFormat("Exception matching device to driver (3): {0}", ex.Message);
                                }
                            }
                        }
                        // The matches gathered for this device from all catalog drivers are
                        // settled together here.
                        if (pnpMatchesForPnpDevice.Count != 0)
                        {
                            // Get the newest match
                            SystemUpdateInfo.UpdateInfo da = GetUpdate(pnpMatchesForPnpDevice);
                            if (da != null)
                            {
                                bool driverAlreadyAdded = false;
                                foreach (SystemUpdateInfo.UpdateInfo existingDriver in update)
                                {
                                    // Dedup by packageID: a package already chosen for an earlier
                                    // device is not added again, and the later device's
                                    // pnpIdString is not recorded.
                                    if (existingDriver.packageID == da.packageID)
                                        driverAlreadyAdded = true;
                                }

                                if (!driverAlreadyAdded)
                                {
                                    da.DownloadUrl = GetAbsoluteDupFileLocation(da.RemoteFilePath);
                                    // With no reachable file the match is dropped and the device's
                                    // list is cleared before moving on; the log line prints the
                                    // empty URL.
                                    if (da.DownloadUrl == string.Empty)
                                    {
                                        Log.InfoFormat("Using DUP: {0}", da.DownloadUrl);
                                        pnpMatchesForPnpDevice.Clear();
                                        continue;
                                    }

                                    // The relative path, not the resolved URL, is looked up in the
                                    // successful-install list.
                                    if (DUPAlreadyInstalled(da.RemoteFilePath))
                                    {
                                        //don't install successful dups even if reported as not installed
                                        Log.Info("DUP already installed - skipping.");
                                        pnpMatchesForPnpDevice.Clear();
                                        continue;
                                    }

                                    // Records the device's first ID as vendor, device, subDevice
                                    // and subVendor joined by dots, e.g. "A.B.C.D"; null parts
                                    // become empty text between the dots.
                                    da.pnpIdString = scannedDevice.pciInfo[0].vendorId + "." + scannedDevice.pciInfo[0].deviceId + "." + scannedDevice.pciInfo[0].subDeviceId + "." + scannedDevice.pciInfo[0].subVendorId;
                                    update.Add(da);
                                    Log.InfoFormat("{0} driver needs to be updated.", da.display);
                                    Log.InfoFormat("   Scanned driver version: {0}", scannedDevice.driverVersion);
                                    Log.InfoFormat("   Catalog driver version: {0}", da.driverVersion);
                                    Log.InfoFormat("   PackageID: {0}", da.packageID);
                                    Log.InfoFormat("   Remote Path (relative): {0}", da.RemoteFilePath);

                                    Log.InfoFormat("   Scanned PnPID: {0} {1} {2} {3}", scannedDevice.pciInfo[0].vendorId,
                                        scannedDevice.pciInfo[0].deviceId, scannedDevice.pciInfo[0].subDeviceId,
                                        scannedDevice.pciInfo[0].subVendorId);

                                    Log.InfoFormat("   PnpDevice size: {0}", da.size);
                                    Log.InfoFormat("   Hash: {0}", da.hash);
                                    Log.InfoFormat("   ComponentType: {0}", da.ComponentType);
                                    Log.InfoFormat("   Criticality: {0}", da.Criticality);
                                    Log.InfoFormat("   DateTime: {0}", da.dateTime);
                                    Log.InfoFormat("   Scanned ReleaseDate: {0}", scannedDevice.releaseDate);
                                    Log.InfoFormat("   Catalog ReleaseDate: {0}", da.releaseDate);
                                    Log.InfoFormat("   TorritixVersion: {0}", da.torritixVersion);
                                    Log.InfoFormat("   PackageType: {0}", da.packageType);
                                    Log.InfoFormat("   SilentInstall: {0}", da.SilentInstall);

                                }
                            }
                            // Also cleared when GetUpdate returns null or the package is a
                            // duplicate, so the next device starts with no matches.
                            pnpMatchesForPnpDevice.Clear();
                        }
                    }
                }
            }
            // Output order follows catalogPosition ascending, not scan order.
            update = arrangeDriversInCatalogPosition(update);
            return update;
        }


        /// <summary>
        /// Picks the best-scoring tier of matches and asks CheckIfUpdateNeeded about that tier
        /// only: score 4 first, then 3, then 2. Once a tier is non-empty its answer is final. If no
        /// score-4 match is newer than the installed driver, null is returned even when a score-3
        /// match would be. Example: scores {2, 3, 3} send just the two 3s.
        /// </summary>
        private SystemUpdateInfo.UpdateInfo GetUpdate(List<ProductDevice> matches)
        {
            // This initial instance is never returned, since each tier assigns dup before reading
            // it.
            ProductDevice dup = new ProductDevice();
            List<ProductDevice> topMatches = new List<ProductDevice>();


            // get the matches on all four PnP ID parts
            foreach (ProductDevice pd in matches)
            {
                if (pd.numPnpIdPartMatches == 4)
                {
                    topMatches.Add(pd);
                }
            }

            if (topMatches.Count > 0)
            {
                dup = CheckIfUpdateNeeded(topMatches);
                if (dup != null)
                    return dup.PnpDevice;
                return null;
            }

            // none, now get the matches on three PnP ID parts
            foreach (ProductDevice pd in matches)
            {
                if (pd.numPnpIdPartMatches == 3)
                {
                    topMatches.Add(pd);
                }
            }

            // topMatches is still empty on reaching here, so this tier holds only score-3 matches.
            if (topMatches.Count > 0)
            {
                dup = CheckIfUpdateNeeded(topMatches);
                if (dup != null)
                    return dup.PnpDevice;

                return null;
            }

            // none, now get the vendor ID and device ID matches
            foreach (ProductDevice pd in matches)
            {
                if (pd.numPnpIdPartMatches == 2)
                {
                    topMatches.Add(pd);
                }
            }

            // Likewise this tier holds only score-2 matches, the lowest score the driver mapping
            // produces.
            if (topMatches.Count > 0)
            {
                dup = CheckIfUpdateNeeded(topMatches);
                if (dup != null)
                    return dup.PnpDevice;

                return null;
            }

            // Reached only when no match scored 2, 3 or 4.
            return null;


        }

        /// <summary>
        /// Resolves a relative package path to an absolute URL by opening it under the primary base
        /// URI and then, on any failure, under the fallback base. It returns the first URL that
        /// opens, or an empty string when both fail. Every call makes one or two network requests,
        /// and any exception, not only a missing file, triggers the fallback.
        /// </summary>
        private string GetAbsoluteDupFileLocation(string remoteUrlRelative)
        {
            Log.InfoFormat("Relative Remote Path: {0}", remoteUrlRelative);
            // One client serves both attempts and is disposed when the method returns.
            using (PrisaRixWebClient client = new PrisaRixWebClient())
            {
                try
                {
                    // Plain string concatenation, so remoteUrlRelative must already carry any
                    // separator the base URI lacks.
                    string url = File.DUPsUri + remoteUrlRelative;

                    Log.InfoFormat("Attempting to verify existence of remote file: {0}", url);

                    // open and close the URL to verify that it actually exists.
                    using (var stream = client.OpenRead(url))
                    {
                        stream.Close();
                    }
                    Log.InfoFormat("Full Remote URL: {0}", url);
                    return url;
                }
                catch
                {
                    // Any exception from the first attempt, including network errors, leads here.
                    try
                    {
                        Log.Info("\tfile NOT found; defaulting to downloads.vendor.example");
                        string url = File.DUPsDlUri + remoteUrlRelative;
                        using (var stream = client.OpenRead(url))
                        {
                            stream.Close();
                        }
                        Log.InfoFormat("Full Remote URL: {0}", url);
                        return url;
                    }
                    catch
                    {
                        // An empty string is the failure signal that the Map methods test for.
                        Log.ErrorFormat("Unable to find file: {0}", File.DUPsDlUri + remoteUrlRelative);
                        return string.Empty;
                    }
                }
            }

        }

        /// <summary>
        /// Exact, case-sensitive comparison against the persisted list of successful installs; a
        /// null list, or no equal entry, returns false.
        /// </summary>
        private bool DUPAlreadyInstalled(string remoteUrlRelative)
        {
            if (State.Default.SuccessfulDUPInstalls != null)
            {
                foreach (string installedDUP in State.Default.SuccessfulDUPInstalls)
                {
                    // Logged once per stored entry, not once per call.
                    Log.InfoFormat("Checking if successfully installed DUP: {0}", remoteUrlRelative);
                    if (installedDUP == remoteUrlRelative)
                    {
                        Log.InfoFormat("Already successfully installed DUP: {0}", remoteUrlRelative);
                        return true;
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// Using Rev and releaseDate, check list of pnpIDMatches to see if one is
        /// a better match than the scanned device (indicating an update is needed).
        /// </summary>
        /// <param name="devices"></param>
        /// <returns>The matching device if an update is required, otherwise null.</returns>
        private ProductDevice CheckIfUpdateNeeded(List<ProductDevice> devices)
        {
            // The device with the highest valid catalog revision is compared with its installed
            // revision. When no catalog revision is valid, or the installed one is invalid,
            // release dates decide instead.
            bool usingReleaseDatesDueToBadRevNumbers = false;

            // get biggest match of the select "type"
            ProductDevice biggest = null;
            Version greaterRev = new Version("0.0.0.0");


            foreach (ProductDevice device in devices)
            {
                // Characters are stripped before validation; entries still invalid are skipped and
                // cannot be chosen by revision.
                string catRev = MiscUtils.removeCharactersInRev(device.PnpDevice.driverVersion);
                if (!MiscUtils.ValidateDriverVersion(catRev))
                {
                    Log.InfoFormat("Found bad catalog rev number: {0}", catRev);
                    continue;
                }

                Version catalogRev = new Version(catRev);
                if (greaterRev.CompareTo(catalogRev) < 0)
                {
                    greaterRev = catalogRev;
                    biggest = device;
                }
            }

            //for whatever reason the greaterRev has not changed
            if (biggest == null)
                biggest = devices[0];

            // Zero here means no catalog revision was valid and biggest fell back to devices[0],
            // which the date path then uses only in the catch's log line.
            if (greaterRev.CompareTo(new Version("0.0.0.0")) == 0)
            {
                Log.Info("no valid rev number - try to use version dates");
                usingReleaseDatesDueToBadRevNumbers = true;
            }
            else
            {
                // The cleaned scanned revision is only validated; the comparison below parses the
                // raw scannedVersion.
                var badScannedRevNumber = MiscUtils.removeCharactersInRev(biggest.scannedVersion);
                if (!MiscUtils.ValidateDriverVersion(badScannedRevNumber))
                {
                    Log.InfoFormat("Found bad scanned rev number: {0}", badScannedRevNumber);
                    usingReleaseDatesDueToBadRevNumbers = true;
                }
            }

            // The revision path runs only when a valid catalog revision exists and the scanned
            // revision validates after cleaning.
            if (!usingReleaseDatesDueToBadRevNumbers)
            {
                // now check if the greater rev is newer than the scanned rev
                Version scRev = new Version(biggest.scannedVersion);

                // A scanned version containing any of IsMSDefaultDriver's fixed strings returns
                // the catalog match without comparing revisions.
                if (IsMSDefaultDriver(biggest.scannedVersion))
                {
                    Log.InfoFormat("Found system driver {0}, force install of driver", biggest.scannedVersion);
                    return biggest;
                }


                Log.InfoFormat("Checking scanned rev number: {0} against catalog rev number: {1} for driver: {2}", biggest.scannedVersion, greaterRev.ToString(), biggest.PnpDevice.display);
                // A negative result means the installed revision is older, so the match is
                // returned; equal or newer falls through to null.
                int eval = scRev.CompareTo(greaterRev);
                if (eval < 0)
                    return biggest;
            }
            else
            {
                try
                {
                    // A fixed cutoff: only catalog release dates after it can select a device, and
                    // both dates must exceed it for the final comparison.
                    DateTime greaterRelDate = Convert.ToDateTime("6/21/2010 12:00:00 AM", System.Globalization.CultureInfo.InvariantCulture);
                    ProductDevice release = null;

                    // Find the device with the latest release date
                    foreach (ProductDevice device in devices)
                    {
                        // Catalog dates are parsed with the invariant culture; a value that fails
                        // to parse throws into the catch below, ending the date path with null.
                        DateTime rel = Convert.ToDateTime(device.PnpDevice.releaseDate, System.Globalization.CultureInfo.InvariantCulture);
                        if (rel > greaterRelDate)
                        {
                            // Release found
                            greaterRelDate = rel;
                            release = device;
                        }
                    }

                    // Make sure that a release was found and is not the default
                    if (release != null)
                    {
                        // The scanned date is parsed as a WMI DMTF datetime string, unlike the
                        // catalog date.
                        DateTime scannedRelDate = ManagementDateTimeConverter.ToDateTime(release.ScannedPnpDevice.releaseDate);
                        DateTime catalogRelDate = Convert.ToDateTime(release.PnpDevice.releaseDate, System.Globalization.CultureInfo.InvariantCulture);
                        Log.InfoFormat("Possible problem with rev numbers - scanned rev: {0}, catalog rev: {1}", release.scannedVersion, release.PnpDevice.driverVersion);
                        Log.InfoFormat("   Checking release dates - scanned rel date: {0}, catalog rel date: {1}", scannedRelDate.ToLongDateString(), catalogRelDate.ToLongDateString());
                        DateTime badRelDate = Convert.ToDateTime("6/21/2010 12:00:00 AM", System.Globalization.CultureInfo.InvariantCulture);
                        // Compare release dates
                        // Check to make sure both are not the default
                        if (scannedRelDate > badRelDate && catalogRelDate > badRelDate)
                        {
                            // The device with the latest catalog date is returned only if that
                            // date is later than its own installed driver's date.
                            if (catalogRelDate > scannedRelDate)
                                return release;
                        }
                    }
                }
                catch
                {
                    // The logged dates come from biggest, not from the device picked in the date
                    // scan.
                    Log.InfoFormat("Failure checking release dates - scanned rel date: {0}, catalog rel date: {1}", biggest.ScannedPnpDevice.releaseDate, biggest.PnpDevice.releaseDate);
                }
            }

            return null;
        }

        /// <summary>
        /// Substring test against four fixed version strings; a null scannedVersion would throw.
        /// </summary>
        private bool IsMSDefaultDriver(string scannedVersion)
        {
            string[] msd = { "6.3.9600", "6.2.9200", "6.1.7600", "6.1.7601" };


            foreach (string s in msd)
            {
                if (scannedVersion.Contains(s))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// It is important to remember to keep the 'catalog' order of drivers since some order is often important (BIOS last)
        /// </summary>
        /// <param name="driverList"></param>
        /// <returns></returns>
        private List<SystemUpdateInfo.UpdateInfo> arrangeDriversInCatalogPosition(List<SystemUpdateInfo.UpdateInfo> driverList)
        {
            // Repeatedly selects the highest catalogPosition and inserts it at the front, giving
            // ascending order. Example: positions 5, 2, 9 give [9], then [5, 9], then [2, 5, 9].
            // Equal positions end up reversed from their input order, since the first of a tie is
            // picked first and later ones go in front of it.
            List<SystemUpdateInfo.UpdateInfo> arrangedDriverList = new List<SystemUpdateInfo.UpdateInfo>();
            try
            {
                // Runs until the input is empty; an empty input returns that same empty list.
                while (driverList.Count > 0)
                {
                    var driverWithHighestOrder = driverList[0];
                    // First find the driver with the highest order
                    foreach (SystemUpdateInfo.UpdateInfo driver in driverList)
                    {
                        if (driver.catalogPosition > driverWithHighestOrder.catalogPosition)
                            driverWithHighestOrder = driver;
                    }

                    //Insert the driver with the highest ID at the FRONT of the list
                    //The bios sits at the end of the scanned list from the cab file and needs to be installed last.
                    arrangedDriverList.Insert(0, driverWithHighestOrder);
                    // The input list is drained, so the caller's list is empty afterwards and only
                    // the returned list holds the drivers.
                    driverList.Remove(driverWithHighestOrder);
                }

                // Update the list of drivers only if the list was sorted
                if (arrangedDriverList.Count > 0)
                    driverList = arrangedDriverList;
            }
            catch
            {

            }


            return driverList;
        }

        /// <summary>
        /// Returns true only when an uninstall registry entry reports a version that AppVersionInfo
        /// ranks below ApplicationVersion. The entry's display name must contain DisplayName,
        /// ignoring case. An app with no matching entry, or only entries at or above that version,
        /// gives false; both registry views are searched, 64-bit first.
        /// </summary>
        private static bool checkAppNeedsUpdate(string DisplayName, string ApplicationVersion)
        {
            // Check the software inventory on the local machine for the application in question
            RegistryKey localKeyX64 = null;
            RegistryKey localKeyX86 = null;

            // Each view is opened separately and a failure leaves that key null, so the loop below
            // skips it rather than failing the check.
            try
            {
                // open the softwareInventory folder (base)
                localKeyX64 = RegistryFake4.GetKeyFromKeyName(
                    @"HKEY_LOCAL_MACHINE\" + ConfigKey.uninstall32RegKey, RegistryView.Registry64, false);
            }
            catch { }

            try
            {
                // open the softwareInventory folder (base)
                localKeyX86 = RegistryFake4.GetKeyFromKeyName(
                    @"HKEY_LOCAL_MACHINE\" + ConfigKey.uninstall32RegKey, RegistryView.Registry32, false);
            }
            catch { }

            // Pass 0 uses the 64-bit view and pass 1 the 32-bit view; a match in either returns
            // true at once.
            for (int i = 0; i < 2; i++)
            {
                RegistryKey localKey = null;

                if (i == 0)
                {
                    if (localKeyX64 != null)
                        localKey = localKeyX64;
                }
                else
                {
                    if (localKeyX86 != null)
                        localKey = localKeyX86;
                }

                if (localKey == null)
                    continue;

                Log.DebugFormat("Checking app: {0} ", DisplayName);

                // get all subkeys for that key (should be all the apps)
                foreach (string productKeyName in localKey.GetSubKeyNames())
                {
                    string regDisplayName = null;
                    string regDisplayVersion = null;

                    RegistryKey productKey = localKey.OpenSubKey(productKeyName);

                    try
                    {
                        // DisplayName falls back to _DisplayName; a value that is not a string
                        // fails the cast, and that subkey is skipped after logging.
                        regDisplayName = (string)productKey.GetValue("DisplayName");
                        if (regDisplayName == null)
                            regDisplayName = (string)productKey.GetValue("_DisplayName");
                    }
                    catch (Exception ex)
                    {
                        Log.ErrorFormat("Unable to get display name from uninstall registry.{0}", ex.Message);
                        // productKey can be null here if OpenSubKey returned null, hence the
                        // null-conditional close.
                        productKey?.Close();
                        continue;
                    }

                    try
                    {
                        regDisplayVersion = (string)productKey.GetValue("DisplayVersion");
                    }
                    catch (Exception ex)
                    {
                        Log.ErrorFormat("Unable to get version from uninstall registry.{0}", ex.Message);
                        productKey.Close();
                        continue;
                    }


                    // Entries lacking either a name or a version are ignored.
                    if (regDisplayName != null && regDisplayVersion != null)
                    {
                        // Substring match, so one catalog name can match several installed
                        // products; the first older one found gives true.
                        if (regDisplayName.ToUpper().Contains(DisplayName.ToUpper()))
                        {
                            if (new AppVersionInfo(regDisplayVersion).IsLessThan(ApplicationVersion))
                            {
                                Log.InfoFormat("Found update needed for app: {0} from version {1} to version {2} ", DisplayName, regDisplayVersion, ApplicationVersion);
                                // Both base keys are closed before returning early; on the normal
                                // path each view's key is closed at the end of its pass.
                                productKey.Close();
                                localKeyX64?.Close();
                                localKeyX86?.Close();
                                return true;
                            }
                        }

                    }

                    productKey.Close();
                }

                localKey.Close();
            }

            // Also reached when neither registry view could be opened.
            return false;
        }

    }
}
