/*
 * Builds the list of updates for this machine by scanning installed drivers, matching them against
 * the product's driver catalog, adding application updates from the apps catalog and finally
 * considering a BIOS update. DeviceDriversScanner supplies the system snapshot, and
 * ProductDevicesDataAdapter supplies the catalog data. The MapScanned methods of the base class
 * pick the entries that need updating. The catalogList filled by the driver step is reused by the
 * BIOS step, so the driver step has to run first. The result stays null when no step finds
 * anything.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Microsoft.Win32;
using System.Management;
using System.Resources;
using PrisaRix.Core;
using PrisaRix.WindowsService.Drivers.RemoteServices;
using PrisaRix.Core.Drivers.Models;
using DawsClient;
using log4net;
using PrisaRix.WindowsService.Scanning;

namespace PrisaRix.WindowsService
{
    public class ProductDrivers : AbstractProductDrivers
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        /// <summary>
        /// Returns null, not an empty list, when no catalog was found for the product, no app
        /// update applies and the BIOS step adds nothing, so callers must check for null before
        /// using the list.
        /// </summary>
        public List<SystemUpdateInfo.UpdateInfo> GetDriversByScan()
        {
            Log.Info("Scanning system for drivers.");
            SystemUpdateInfo systemInfo = DeviceDriversScanner.GetDeviceDrivers();
            Log.InfoFormat("Found {0} drivers on the system.", systemInfo.pnpDevices.Count);
            Log.InfoFormat("Product Name: {0}", systemInfo.systemInformation.productName);
            List<SystemUpdateInfo.UpdateInfo> updateList = null;
            List<SystemUpdateInfo.UpdateInfo> catalogList = null;

            ProductDevicesDataAdapter adapter = new ProductDevicesDataAdapter();
            // Maps the product name reported by WMI to a catalog product. An empty candidate means
            // there is no catalog for this platform, so driver matching is skipped and catalogList
            // stays null.
            string prodCandidate = adapter.GetProductCandidate(systemInfo.systemInformation.productName);
            Log.InfoFormat("Product Name: {0}", systemInfo.systemInformation.productName);

            List<Device> devices;
            if (prodCandidate != "")
            {
                devices = adapter.GetDevicesForProduct(prodCandidate);
                if (devices != null)
                {
                    Log.InfoFormat("Found {0} devices in the catalog.", devices.Count);
                    Log.Info("Parsing catalog xml file for drivers.");
                    catalogList = adapter.GetDevicesFromCatalog(prodCandidate, devices);
                    Log.InfoFormat("Found {0} drivers in the catalog.", catalogList.Count);
                    Log.Info("Searching for drivers to be updated.");
                    // The scanned devices are compared with the catalog entries here, and
                    // catalogList is kept for the BIOS step further down.
                    updateList = MapScannedDrivers(systemInfo, catalogList);
                    Log.InfoFormat("Found {0} drivers that need to be updated.", updateList.Count);
                }
                else
                    Log.Info("Unable to get devices from catalog.");
            }
            else
            {
                Log.ErrorFormat("No catalog found for this platform: {0}", systemInfo.systemInformation.productName);
            }
            //Process the App catalog
            List<SystemUpdateInfo.UpdateInfo> appsCatalogList = adapter.GetAppsFromCatalog();

            // The apps catalog does not depend on the product candidate, so app updates are looked
            // up even when no driver catalog was found.
            Log.Info("Searching for apps to be updated.");
            List<SystemUpdateInfo.UpdateInfo> appsUpdateList = null;
            if (appsCatalogList != null)
                appsUpdateList = MapScannedApps(appsCatalogList);

            //Insert the updates into the update list
            if (appsUpdateList != null && appsUpdateList.Count > 0)
            {
                // The list is created here because it is still null when the driver step was
                // skipped.
                if (updateList == null)
                    updateList = new List<SystemUpdateInfo.UpdateInfo>();

                foreach (SystemUpdateInfo.UpdateInfo appUpdate in appsUpdateList)
                {
                    Log.InfoFormat("Found App {0} needs to be updated to version: {1}", appUpdate.display, appUpdate.driverVersion);
                    updateList.Add(appUpdate);
                }
            }

            //Process firmware updates: BIOS, thunderbolt, etc
            //Bios update
            SystemUpdateInfo.UpdateInfo biosUpdateInfo;

            // Each branch can veto the BIOS search: battery under 20 percent or no AC power, a
            // BIOS password, or no attached display. For example, 55 percent on AC passes this
            // first test, while 90 percent on battery fails it.
            if (Win32Helper.BatteryLifePercent() < 20 || !Win32Helper.AcPowerStatusOn())
            {
                Log.WarnFormat("Not checking for BIOS Updates because battery charge is {0}.", Win32Helper.BatteryLifePercent());
            }
            else if (WMIUtils.IsBiosPasswordSet())
            {
                Log.Warn("Not checking for BIOS Updates because BIOS password is set.");
            }
            else if (!WMIUtils.IsDisplayAttached())
            {
                Log.Warn("Not checking for BIOS Updates because no display attached.");
            }
            else
            {
                // BIOS matching uses the product driver catalog, so it runs only when a catalog
                // was loaded above.
                if (catalogList != null)
                {
                    Log.Info("Searching for BIOS to be updated.");
                    biosUpdateInfo = MapScannedBIOS(systemInfo, catalogList);
                    if (biosUpdateInfo != null)
                    {
                        Log.InfoFormat("Found BIOS needs to be updated to version: {0}", biosUpdateInfo.driverVersion);
                        if (updateList == null)
                            updateList = new List<SystemUpdateInfo.UpdateInfo>();

                        updateList.Add(biosUpdateInfo);
                    }
                }
            }
            return updateList;
        }

    }
}
