/*
 * Finds the catalog product entry for this machine and turns the catalogs for that product into
 * update records. GetProductCandidate matches the machine's platform id, then the BIOS name,
 * against a product catalog and returns a product ID. GetDevicesForProduct and
 * GetDevicesFromCatalog then take that ID: the first builds the list of device ids the product
 * supports, and the second filters the product's driver catalog against that list.
 * GetAppsFromCatalog reads a separate application catalog that is not tied to a product. Each
 * reader picks its source from registry settings, parses XML, and on an overall failure logs and
 * returns an empty string or null rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PrisaRix.Core;
using PrisaRix.Core.WCF;
using PrisaRix.WindowsService.Drivers.RemoteServices;
using log4net;
using SystemUpdateInfo = PrisaRix.Core.Drivers.Models.SystemUpdateInfo;

namespace PrisaRix.WindowsService
{
    /// <summary>
    /// Holds no instance state, so each method downloads and parses its own catalog on every call;
    /// the only shared thing is the static logger.
    /// </summary>
    public class ProductDevicesDataAdapter
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        /// <summary>
        /// Returns the catalog product ID for this machine, or an empty string if nothing matched
        /// or anything threw. It first looks for exact platform-id matches among Catalog/Product
        /// nodes. If exactly one node matches, that node's ID is used. Otherwise it scores product
        /// names against the words and numbers in biosName.
        /// </summary>
        public string GetProductCandidate(string biosName)
        {
            try
            {
                Stream stream;
                var candidate = string.Empty;
                var catalogXmlDoc = new System.Xml.XmlDocument();
                using (var torritixClient = new PrisaRixWebClient())
                {
                    // A registry value of 1 selects the test server. If downloading or opening the
                    // test catalog throws, the catch falls back to the live catalog, so a debug
                    // setting never leaves the method without a source.
                    if (RegistryHelper.GetSetting(Constants.ConfigKey.Debug_UseTestServerCatalogs, 0) == 1)
                    {
                        // Test server
                        try
                        {
                            Log.InfoFormat("Attempting to read TEST SERVER product catalog: {0}", Constants.File.CatalogTestUri);
                            // The catalog is first saved to a temporary file, and the web client
                            // then opens that local path for reading.
                            var downloadPath = FileUtils.DownloadToTempFile(Constants.File.CatalogTestUri);
                            stream = torritixClient.OpenRead(downloadPath);
                        }
                        catch
                        {
                            // read from live server
                            Log.InfoFormat("Attempting to read product catalog: {0}", Constants.File.CatalogUri);
                            var downloadPath = FileUtils.DownloadToTempFile(Constants.File.CatalogUri);
                            stream = torritixClient.OpenRead(downloadPath);
                        }
                    }
                    else
                    {
                        // read from live server
                        Log.InfoFormat("Attempting to read product catalog: {0}", Constants.File.CatalogUri);
                        var downloadPath = FileUtils.DownloadToTempFile(Constants.File.CatalogUri);
                        stream = torritixClient.OpenRead(downloadPath);
                    }

                    // The catalog is stored gzip-compressed, so the XML is read through a
                    // decompressing stream rather than straight from the file.
                    using (var unzip = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress))
                    {
                        catalogXmlDoc.Load(unzip);
                    }
                }
                try
                {
                    stream.Close();
                }
                catch (Exception)
                {
                }

                var validCatalogs = new List<System.Xml.XmlNode>();
                var allCatalogs = new List<System.Xml.XmlNode>();

                // Each Product child of the Catalog root is one candidate. Nodes are gathered into
                // allCatalogs here so the name-scoring pass can reuse them without querying the
                // document again.
                var nodeList = catalogXmlDoc.SelectNodes("Catalog/Product");
                string systemId = null;
                if (allCatalogs != null)
                {
                    // Leading zeros are stripped from both the machine id and the catalog ids, so
                    // values such as "0A1" and "A1" compare equal.
                    systemId = MiscUtils.stripLeadingZeros(WMIUtils.GetPlatformId());
                    Log.InfoFormat("Searching Products catalog for systemID: {0}", systemId);

                    foreach (System.Xml.XmlNode xmlNode in nodeList)
                    {
                        // A node without attributes has no IDs to compare and is left out of both
                        // lists.
                        if (xmlNode.Attributes == null)
                        {
                            continue;
                        }

                        allCatalogs.Add(xmlNode);
                        
                        // BiosSysID can list several platform ids joined by underscores. For
                        // example, "0A1_B2" is checked as "A1" and then as "B2". A node without
                        // this attribute throws here, which ends the whole method through the
                        // outer catch.
                        var biosSysId = xmlNode.Attributes["BiosSysID"].Value;
                        string[] sysIds = biosSysId.Split('_');
                        foreach (string checkId in sysIds)
                        {
                            var xmlSysId = MiscUtils.stripLeadingZeros(checkId);
                            // The comparison ignores case. When several nodes match, candidate is
                            // overwritten each time, so it holds the ID of the last matching node.
                            if (xmlSysId.ToUpper() == systemId.ToUpper())
                            {
                                candidate = xmlNode.Attributes["ID"].Value;
                                validCatalogs.Add(xmlNode);
                                Log.InfoFormat("Found match in Products catalog for systemID: {0} {1}", xmlSysId, candidate);
                                // The break leaves only the inner id loop, so a node is added to
                                // validCatalogs at most once even if several of its ids match.
                                break;
                            }
                        }
                    }
                }

                if (candidate == "")
                    Log.InfoFormat("Unable to find catalog for systemID: {0}", systemId);

                // Name scoring runs when no node matched or when several did. With one match, the
                // candidate set above is returned unchanged.
                if (validCatalogs.Count != 1)
                {
                    // None or more than one entry valid for this platform, get the best match based on BIOS Name
                    int longestMatch = 4;
                    var stringParts = new[] { "" };
                    string regexNumber = "";
                    // Names that start with M or contain AURORA, and that contain an R, are split
                    // at their first R instead of at spaces. For example, "M18XR2" becomes "M18X"
                    // and "R2", and "AURORA R7" splits after "AU". An empty biosName throws on the
                    // index and the method returns an empty string.
                    if ((biosName.ToUpper()[0]=='M' || biosName.ToUpper().Contains("AURORA")) && biosName.ToUpper().Contains("R"))
                    {
                        var pos = biosName.ToUpper().IndexOf('R');
                        stringParts = new[] { biosName.ToUpper().Substring(0, pos), biosName.ToUpper().Substring(pos) };
                    } else
                    { 
                        stringParts = biosName.ToUpper().Split(' ');
                    }

                    foreach (string mynumber in stringParts)
                    {
                        // The model number is the first whole part that contains a run of three or
                        // more digits. For example, "ALPHA 3100" gives "3100", while "M15" is
                        // skipped because "15" has only two digits. If no part qualifies,
                        // regexNumber stays empty, and string.Contains("") is true, so every name
                        // then gets the base 4.
                        var regex = new System.Text.RegularExpressions.Regex(@"\d+");
                        var match = regex.Match(mynumber);
                        if (match.Success && match.Length > 2)
                        {
                            regexNumber = mynumber;
                            break;
                        }
                    }

                    // When several nodes share the platform id, scoring is limited to those nodes.
                    // When none matched, every product in the catalog is scored.
                    var searchList = allCatalogs;
                    if (validCatalogs.Count > 1)
                        searchList = validCatalogs;

                    foreach (System.Xml.XmlNode xmlNode in searchList)
                    {
                        if (xmlNode.Attributes == null)
                        {
                            continue;
                        }

                        var catalogName = xmlNode.Attributes["Name"].Value.ToUpper();
                        var catalogId = xmlNode.Attributes["ID"].Value;

                        int matchQuality = 0;

                        // Scores are counted against the upper-cased Name attribute. Containing
                        // the model number sets the base score to 4.
                        if (catalogName.Contains(regexNumber))
                            matchQuality = 4;

                        // Each BIOS part found in the name adds one. For "ALPHA 3100" against the
                        // name "ALPHA 3100 SERIES", the score is 4 + 1 + 1 = 6.
                        foreach (string mywords in stringParts)
                        {
                            if (catalogName.Contains(mywords))
                                matchQuality++;
                        }
                        // The comparison is strictly greater, so on a tie the earlier node in the
                        // list keeps the candidate. If nothing beats 4, the candidate from the
                        // exact-match loop, or an empty string, is kept.
                        if (matchQuality > longestMatch)
                        {
                            longestMatch = matchQuality;
                            candidate = catalogId;
                        }

                    }

                }

                Log.InfoFormat("Using catalog file name: {0}", candidate);
                return candidate;
            }
            catch (Exception ex)
            {
                // Any failure is logged here, including download errors, missing attributes and an
                // empty or null biosName, and the method then returns an empty string.
                Log.ErrorFormat("Error with catalog of platform catalogs: {0}", ex.Message);
            }

            return "";
        }

        /// <summary>
        /// Reads the devices catalog for productCode and flattens four kinds of XML entries into
        /// Device objects, each with one identifier string in PnP. Entries missing a needed
        /// attribute are skipped one at a time. The whole list is replaced by null only when the
        /// download or parse fails.
        /// </summary>
        public List<Device> GetDevicesForProduct(string productCode)
        {
            // The product code is placed into the device catalog URI templates for both the test
            // and the live server.
            Uri uri = new Uri(string.Format(Constants.File.DevicesUri, productCode));
            Uri testUri = new Uri(string.Format(Constants.File.DevicesTestUri, productCode));
            try
            {
                Stream stream;
                var devices = new List<Device>();

                var downloadPath = string.Empty;

                // Read the driver list for this Product
                var xmlDoc = new System.Xml.XmlDocument();
                using (var torritixClient = new PrisaRixWebClient())
                {
                    if (RegistryHelper.GetSetting(Constants.ConfigKey.Debug_UseTestServerCatalogs, 0) == 1)
                    {
                        // Test server
                        try
                        {
                            Log.InfoFormat("Attempting to read TEST SERVER devices catalog: {0}", testUri);
                            downloadPath = FileUtils.DownloadToTempFile(testUri);
                            stream = torritixClient.OpenRead(downloadPath);
                        }
                        catch
                        {
                            // read from production
                            Log.InfoFormat("Attempting to read devices catalog: {0}", uri);
                            downloadPath = FileUtils.DownloadToTempFile(uri);
                            stream = torritixClient.OpenRead(downloadPath);
                        }
                    }
                    else if (RegistryHelper.SettingExists("UseLocalDrive"))
                    {
                        try
                        {
                            Log.InfoFormat("Attempting to read LOCAL DRIVE devices catalog: {0}", @"c:\catalog\devices\" + productCode + ".gz");
                            stream = torritixClient.OpenRead(@"c:\catalog\devices\" + productCode + ".gz");
                        } catch (Exception ex)
                        {
                            Log.Info("Error reading local device catalog: " + @"c:\catalog\devices\" + productCode + ".gz");
                            Log.Info(ex.Message);
                            stream = torritixClient.OpenRead(@"c:\catalog\devices\" + productCode + ".gz");
                        }
                    }
                    else
                    {
                        // Read from production host
                        Log.InfoFormat("Attempting to read devices catalog: {0}", uri);
                        downloadPath = FileUtils.DownloadToTempFile(uri);
                        stream = torritixClient.OpenRead(downloadPath);
                    }

                    using (var unzip = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress))
                    {
                        xmlDoc.Load(unzip);
                    }
                }

                try
                {
                    stream.Close();
                }
                catch
                {
                    // Ignored.
                }

                // The Product root's version and release attributes are only logged. Missing
                // attributes are ignored because they do not affect the result.
                var xnList = xmlDoc.SelectNodes("Product");
                if (xnList != null)
                {
                    foreach (System.Xml.XmlNode xn in xnList)
                    {
                        try
                        {
                            Log.InfoFormat("Device Catalog Info for {0}: Version: {1} Release Date: {2} {3}", 
                                productCode, 
                                xn.Attributes["CatalogVersion"].Value, 
                                xn.Attributes["CatalogReleaseDate"].Value, 
                                xn.Attributes["CatalogReleaseTime"].Value);
                        }
                        catch
                        {
                            // Ignored.
                        }
                    }
                }

                // Device entries map DriverID to ID, Version to VendorVersion and the PnP
                // attribute to the single PnP string. GetDevicesFromCatalog later parses that
                // string into vendor and device ids.
                xnList = xmlDoc.SelectNodes("Product/Devices/Device");
                if (xnList != null)
                {
                    foreach (System.Xml.XmlNode xn in xnList)
                    {
                        try
                        {
                            var tmpDevice = new Device();
                            tmpDevice.ID = xn.Attributes["DriverID"].Value;
                            tmpDevice.VendorVersion = xn.Attributes["Version"].Value;
                            tmpDevice.PnP = new List<string>();
                            tmpDevice.PnP.Add(xn.Attributes["PnP"].Value);
                            devices.Add(tmpDevice);
                        }
                        catch
                        {
                            // Ignored.
                        }
                    }
                }

                // Package PnP entries are handled the same way as Device entries, except that the
                // identifier comes from the Code attribute.
                xnList = xmlDoc.SelectNodes("Product/Packages/PnP");
                if (xnList != null)
                {
                    foreach (System.Xml.XmlNode xn in xnList)
                    {
                        try
                        {
                            var tmpDevice = new Device();
                            tmpDevice.ID = xn.Attributes["DriverID"].Value;
                            tmpDevice.VendorVersion = xn.Attributes["Version"].Value;
                            tmpDevice.PnP = new List<string>();
                            tmpDevice.PnP.Add(xn.Attributes["Code"].Value);
                            devices.Add(tmpDevice);
                        }
                        catch
                        {
                            // Ignored.
                        }
                    }
                }

                // Firmware entries have no Version. Their PnP string joins productID, vendorID and
                // PackratID with spaces, for example "1234 5678 42". The FRMW branch of
                // GetDevicesFromCatalog splits that string back into device id, vendor id and
                // version.
                xnList = xmlDoc.SelectNodes("Product/Packages/FMWR");
                if (xnList != null)
                {
                    foreach (System.Xml.XmlNode xn in xnList)
                    {
                        try
                        {
                            var tmpDevice = new Device();
                            tmpDevice.ID = xn.Attributes["DriverID"].Value;
                            tmpDevice.PnP = new List<string>();
                            tmpDevice.PnP.Add(xn.Attributes["productID"].Value + " " + 
                                              xn.Attributes["vendorID"].Value + " " + 
                                              xn.Attributes["PackratID"].Value);
                            devices.Add(tmpDevice);
                        }
                        catch
                        {
                            // Ignored.
                        }
                    }
                }

                // InstalledMsi entries follow the same shape as package PnP entries, with the
                // identifier taken from Code.
                xnList = xmlDoc.SelectNodes("Product/Packages/InstalledMsi");
                if (xnList != null)
                {
                    foreach (System.Xml.XmlNode xn in xnList)
                    {
                        try
                        {
                            var tmpDevice = new Device();
                            tmpDevice.ID = xn.Attributes["DriverID"].Value;
                            tmpDevice.VendorVersion = xn.Attributes["Version"].Value;
                            tmpDevice.PnP = new List<string>();
                            tmpDevice.PnP.Add(xn.Attributes["Code"].Value);
                            devices.Add(tmpDevice);
                        }
                        catch
                        {
                            // Ignored.
                        }
                    }
                }

                // Duplicate DriverIDs are kept as separate Device objects. GetDevicesFromCatalog
                // visits every device whose ID matches a driver, so it sees all of their PnP
                // strings.
                return devices;
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Error getting devices from product code: {0}", ex.Message);
            }

            // Reached only when an exception escaped the parsing above. Callers can tell a failed
            // read (null) from a product with no devices (an empty list).
            return null;
        }

        /// <summary>
        /// Builds update records from the product's drivers catalog and keeps only drivers this
        /// product's device list can use. catalogDevices should be the result of
        /// GetDevicesForProduct for the same product code. Each Driver node is filtered by
        /// importance and by its downloadable files, matched to devices by ID, and given
        /// deduplicated hardware ids. Added records are numbered in catalog order.
        /// </summary>
        public List<SystemUpdateInfo.UpdateInfo> GetDevicesFromCatalog(string productCode, List<Device> catalogDevices)
        {
            var updates = new List<SystemUpdateInfo.UpdateInfo>();
            var uri = new Uri(string.Format(Constants.File.DriversUri, productCode));
            var testUri = new Uri(string.Format(Constants.File.DriversTestUri, productCode));

            try
            {
                Stream stream;
                // Read the driver catalog.
                var xmlDoc = new System.Xml.XmlDocument();
                var downloadPath = string.Empty;

                using (var torritixClient = new PrisaRixWebClient())
                {
                    // Source selection mirrors the device catalog: a test server with live
                    // fallback, then the local folder when UseLocalDrive exists, and otherwise the
                    // live server.
                    if (RegistryHelper.GetSetting(Constants.ConfigKey.Debug_UseTestServerCatalogs, 0) == 1)
                    {
                        // Test server
                        try
                        {
                            Log.InfoFormat("Attempting to read TEST SERVER drivers catalog: {0}", testUri);
                            downloadPath = FileUtils.DownloadToTempFile(testUri);
                            stream = torritixClient.OpenRead(downloadPath);
                        }
                        catch
                        {
                            // read from production
                            Log.InfoFormat("Attempting to read drivers catalog: {0}", uri);
                            downloadPath = FileUtils.DownloadToTempFile(uri);
                            stream = torritixClient.OpenRead(downloadPath);
                        }
                    }
                    else if (RegistryHelper.SettingExists("UseLocalDrive"))
                    {
                        Log.InfoFormat("Attempting to read LOCAL DRIVE drivers catalog: {0}", @"c:\catalog\drivers\" + productCode + ".gz");
                        stream = torritixClient.OpenRead(@"c:\catalog\drivers\" + productCode + ".gz");
                    }
                    else
                    {
                        // Read from production host
                        Log.InfoFormat("Attempting to read drivers catalog: {0}", uri);
                    
                        downloadPath = FileUtils.DownloadToTempFile(uri);
                        stream = torritixClient.OpenRead(downloadPath);
                    }

                    // The drivers catalog is also gzip-compressed XML.
                    using (var ogStream = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress))
                    {
                        xmlDoc.Load(ogStream);
                    }
                }

                try
                {
                    stream.Close();
                }
                catch (Exception)
                {
                }

                // The Product header is read only to log the catalog version and release time.
                var nodeList = xmlDoc.SelectNodes("Product");
                if (nodeList != null)
                {
                    foreach (System.Xml.XmlNode xmlNod in nodeList)
                    {
                        try
                        {
                            Log.InfoFormat("Driver Catalog Info for {0}: Version: {1} Release Date: {2} {3}", productCode, xmlNod.Attributes["CatalogVersion"].Value, xmlNod.Attributes["CatalogReleaseDate"].Value, xmlNod.Attributes["CatalogReleaseTime"].Value);
                        }
                        catch
                        {
                        }
                    }
                }

                nodeList = xmlDoc.SelectNodes("Product/Drivers/Driver");
                // Positions start at 1 and advance only when a driver is actually added. This
                // keeps the numbers consecutive among returned records, whatever was skipped in
                // between.
                long catalogPosition = 1;
                if (nodeList != null)
                {
                    foreach (System.Xml.XmlNode xmlNode in nodeList)
                    {
                        try
                        {
                            var driver = new SystemUpdateInfo.UpdateInfo();
                            driver.pciInfo = new List<SystemUpdateInfo.UpdateInfo.PciInfo>();
                            driver.OSInfo = new List<SystemUpdateInfo.SystemInformation.OSIdentification>();
                            driver.SystemIDInfo = new List<string>();
                            // Lists are created before this check, but a node without attributes
                            // is skipped before any of them are used.
                            if (xmlNode.Attributes == null)
                            {
                                continue;
                            }

                            var rnd = new Random();
                            // Title, ID, Version, Type and Importance are required. If any is
                            // missing, an exception is thrown and the per-driver catch logs and
                            // drops this driver. Type fills both packageType and ComponentType,
                            // which the later BIOS and FRMW checks read.
                            driver.display = MiscUtils.ValidateXMLValue(xmlNode.Attributes["Title"].Value);
                            driver.packageID = xmlNode.Attributes["ID"].Value;
                            driver.driverVersion = xmlNode.Attributes["Version"].Value;
                            driver.hash = rnd.Next(10000000, 99999999).ToString();
                            driver.dateTime = DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString();
                            driver.torritixVersion = xmlNode.Attributes["Version"].Value;
                            driver.packageType = xmlNode.Attributes["Type"].Value;
                            driver.ComponentType = xmlNode.Attributes["Type"].Value;
                            driver.Criticality = xmlNode.Attributes["Importance"].Value;
                            try
                            {
                                // Only a Reboot value of "Y", in any case, means a reboot is
                                // needed. A missing attribute counts as no reboot.
                                driver.reboot = (xmlNode.Attributes["Reboot"].Value.ToUpper() == "Y") ? true : false;
                            }
                            catch
                            {
                                driver.reboot = false;
                            }
                            try
                            {
                                driver.releaseDate = xmlNode.Attributes["Released"].Value;
                            }
                            catch
                            {
                                driver.releaseDate = "5/19/2006";
                            }

                            // When the setting asks for urgent only, every non-urgent driver is
                            // dropped before its files are examined.
                            var criticality = RegistryHelper.GetSetting(Constants.ConfigKey.Criticality, (int)CriticalityFilter.All);
                            if ((criticality == (int)CriticalityFilter.UrgentOnly) && (driver.Criticality.ToLower() != "urgent"))
                            {
                                Log.InfoFormat("Skipping {0}", driver.packageID);
                                continue;
                            }

                            // Whatever the setting, only urgent and recommended drivers go
                            // further. Any other Importance value, such as optional, is always
                            // skipped.
                            if ((driver.Criticality.ToLower() != "urgent") && (driver.Criticality.ToLower() != "recommended"))
                            {
                                Log.InfoFormat("Skipping {0}", driver.packageID);
                                continue;
                            }

                            driver.LOBInfo = new List<string>();
                            try
                            {
                                // Each File child is a candidate download. The loop keeps the last
                                // usable file, so its path, checksum, size and SilentInstall
                                // values overwrite those of earlier files.
                                var lobNodes = xmlNode.SelectNodes("File");
                                foreach (System.Xml.XmlNode tmpNode in lobNodes)
                                {
                                    var path = "";
                                    try
                                    {
                                        // The path is built from Folder and File joined with a
                                        // backslash. If either is missing, the FileName attribute
                                        // is used instead. A File node with neither is ignored.
                                        path = tmpNode.Attributes["Folder"].Value + "\\" + tmpNode.Attributes["File"].Value;
                                    }
                                    catch
                                    {
                                        try
                                        {
                                            path = tmpNode.Attributes["FileName"].Value;
                                        }
                                        catch
                                        {
                                            continue;
                                        }
                                    }
                                    // A path ending in _zpe.exe falls through this empty branch.
                                    // It neither sets RemoteFilePath nor leaves the loop, so it
                                    // never becomes the download.
                                    if (path.ToLower().EndsWith("_zpe.exe"))
                                    {
                                        //skip bios udpate
                                    }
                                    else if (path.ToLower().EndsWith(".zip"))
                                    {
                                        //skip zip file - probably ZPE bios update
                                        continue;
                                    }
                                    else if (path.Length == 11 && path.ToLower().StartsWith("r"))
                                    {
                                        // skip 11 character file names starting with r
                                        continue;
                                    }
                                    else
                                    {
                                        // Backslashes become forward slashes so the path can be
                                        // used as a remote URL path. A missing Checksum leaves the
                                        // hash empty, and a missing SilentInstall defaults to "Y".
                                        driver.RemoteFilePath = path.Replace(@"\", "/");
                                        try
                                        {
                                            driver.hash = tmpNode.Attributes["Checksum"].Value;
                                        }
                                        catch
                                        {
                                            driver.hash = "";
                                        }
                                        try
                                        {
                                            driver.size = tmpNode.Attributes["Size"].Value;
                                        }
                                        catch
                                        {
                                            driver.size = rnd.Next(10000000, 99999999).ToString();
                                        }
                                        try
                                        {
                                            driver.SilentInstall = tmpNode.Attributes["SilentInstall"].Value;
                                        }
                                        catch
                                        {
                                            driver.SilentInstall = "Y";
                                        }
                                    }
                                }

                                // This continue belongs to the outer Driver loop, so a driver
                                // whose File nodes gave no usable path is dropped entirely.
                                if (string.IsNullOrEmpty(driver.RemoteFilePath))
                                {
                                    Log.InfoFormat("No valid DUP file found for {0}", driver.packageID);
                                    continue;
                                }
                            }
                            catch
                            {
                                // Ignored.
                            }

                            // Every device whose ID equals the driver's ID adds its hardware ids.
                            // A driver with no matching device is kept only if its type is BIOS.
                            var driverId = xmlNode.Attributes["ID"].Value;
                            var isFound = false;

                            foreach (var dev in catalogDevices)
                            {
                                if (dev.ID == driverId)
                                {
                                    isFound = true;
                                    foreach (var pciString in dev.PnP)
                                    {
                                        SystemUpdateInfo.UpdateInfo.PciInfo pci = null;
                                        // A hardware id starting with '*' or ACPI is kept whole in
                                        // vendorId, with no device fields. An empty hardware id
                                        // string throws here, and the driver is then dropped by
                                        // the per-driver catch.
                                        if (pciString[0] == '*' || pciString.ToUpper().StartsWith("ACPI"))
                                        {
                                            // This is a wildcard driver that works for any system so don't set any values.
                                            pci = new SystemUpdateInfo.UpdateInfo.PciInfo();
                                            pci.vendorId = pciString;
                                        }
                                        else if (driver.ComponentType.ToUpper() == "FRMW")
                                        {
                                            //FMWR format is different than PNP
                                            pci = new SystemUpdateInfo.UpdateInfo.PciInfo();
                                            // Firmware strings from the devices catalog have the
                                            // form "device vendor version". For example, "1234
                                            // 5678 42" gives deviceId 1234, vendorId 5678, and a
                                            // driver version of "42.0" on both the record and the
                                            // driver. With fewer than three parts, the index
                                            // throws and this one hardware id is skipped.
                                            string[] pnps = pciString.Split(' ');
                                           try
                                            {
                                                pci.deviceId = pnps[0];
                                                pci.vendorId = pnps[1];
                                                pci.driverVersion = pnps[2] + ".0";
                                                driver.driverVersion = pnps[2] + ".0";
                                            }
                                            catch { continue; }
                                        }
                                        else
                                        {
                                            // split apart the pnp string.
                                            var pnpString = pciString.Contains(@"\") ? pciString.Split('\\')[1] : pciString;

                                            var pnp = pnpString.Split('&');

                                            // A hardware id without at least a vendor and a device
                                            // part cannot be matched to hardware, so only this id
                                            // is skipped and the driver still continues.
                                            if (pnp.Length < 2)
                                            {
                                                // Something is corrupt with this driver, skip
                                                continue;
                                            }
                                            pci = new SystemUpdateInfo.UpdateInfo.PciInfo();
                                            // Text up to the first underscore is removed from each
                                            // part. For example, "VEN_AAAA" gives vendorId "AAAA"
                                            // and "DEV_BBBB" gives deviceId "BBBB", while a part
                                            // with no underscore is used as is.
                                            if (pnp.Length > 0)
                                                pci.vendorId = pnp[0].Contains("_") ? pnp[0].Split('_')[1] : pnp[0];
                                            if (pnp.Length > 1)
                                                pci.deviceId = pnp[1].Contains("_") ? pnp[1].Split('_')[1] : pnp[1];
                                            if (pnp.Length > 2)
                                            {
                                                try
                                                {
                                                    // The third part is read as a four-character
                                                    // subdevice followed by a four-character subvendor.
                                                    // For example, "SUBSYS_CCCCDDDD" gives subDeviceId
                                                    // "CCCC" and subVendorId "DDDD". A shorter value
                                                    // throws. Then subDeviceId is set only if at least
                                                    // four characters were present, and subVendorId
                                                    // stays unset.
                                                    pci.subDeviceId = pnp[2].Contains("_") ? pnp[2].Split('_')[1].Substring(0, 4) : pnp[2].Substring(0, 4);
                                                    pci.subVendorId = pnp[2].Contains("_") ? pnp[2].Split('_')[1].Substring(4, 4) : pnp[2].Substring(4, 4);
                                                }
                                                catch
                                                {
                                                    // this is okay. On some systems the IS NT value is i.e. "B1DC" where other systems it's "104380B1DC" 
                                                }
                                            }
                                        }

                                        // get the device instance specific driver revision if we have one.
                                        if (dev.VendorVersion != null && dev.VendorVersion != "")
                                            pci.driverVersion = dev.VendorVersion;
                                        else
                                            pci.driverVersion = driver.driverVersion;

                                        // Only add unique Vendor-Device-SubDevice PnPs
                                        var pciAlreadyAdded = false;

                                        // Records count as duplicates when their vendor, device,
                                        // subdevice and subvendor all match. The version chosen
                                        // above, either the device's VendorVersion or else the
                                        // driver's version, is not compared. So when two devices
                                        // list the same ids, the first version added is the one
                                        // kept.
                                        foreach (var pciBlock in driver.pciInfo)
                                        {
                                            // Check to see if we have already added this PCI
                                            if (pciBlock.vendorId == pci.vendorId && pciBlock.deviceId == pci.deviceId && pciBlock.subDeviceId == pci.subDeviceId && pciBlock.subVendorId == pci.subVendorId)
                                                pciAlreadyAdded = true;
                                        }

                                        if (!pciAlreadyAdded)
                                            driver.pciInfo.Add(pci);
                                    }
                                }
                            }

                            // A driver whose ID appears in no device entry is left out unless it
                            // is a BIOS package. BIOS packages are added even with no hardware
                            // ids.
                            if (!isFound && driver.ComponentType.ToUpper() != "BIOS")
                            {
                                // BIOS is a system catalog update, not a device discoverable on the system.
                                Log.InfoFormat("Unable to find SWB {0} for driver {1} in devices catalog.)", driver.packageID, driver.display);
                                continue;
                            }

                            // A matched non-BIOS driver whose hardware ids were all skipped has no
                            // pciInfo and is not added. It also gets no catalog position.
                            if (driver.pciInfo.Count > 0 || driver.ComponentType.ToUpper() == "BIOS")
                            {
                                driver.catalogPosition = catalogPosition++;
                                updates.Add(driver);
                                Log.InfoFormat("Catalog contains Driver for this system: {0} {1} ({2})", driver.packageID, driver.display, driver.driverVersion);
                                Log.InfoFormat("   Driver Rev: {0}", driver.driverVersion);
                            }

                            // The OS attribute is a comma-separated list of OS codes, and each
                            // code becomes one OSIdentification entry on the record.
                            var osCodes = xmlNode.Attributes["OS"].Value.Split(',');
                            foreach (var o in osCodes)
                            {
                                var os = new SystemUpdateInfo.SystemInformation.OSIdentification();
                                os.OSCode = o;
                                driver.OSInfo.Add(os);
                            }
                        }
                        catch
                        {
                            // A per-driver failure is logged with the element name and affects
                            // only that driver. The remaining Driver nodes are still processed.
                            Log.InfoFormat("Error reading catalog data for Driver for: {0})", xmlNode.Name);
                        }
                    }
                }

                Log.Info("Done Parsing.");
                // Drivers are returned in catalog order, numbered from 1 by catalogPosition. A
                // null return means the catalog could not be read or parsed.
                return updates;
            }
            catch (Exception exception)
            {
                Log.InfoFormat("Exception attempting to parse: {0}\n{1}", Constants.File.DevicesUri, exception);
            }

            return null;
        }
        
        /// <summary>
        /// Reads the application catalog and converts each urgent or recommended App in the first
        /// AppList with Version 1.0 into an update record of type APP. Unlike the driver and device
        /// catalogs, this one is not tied to a product code.
        /// </summary>
        public List<SystemUpdateInfo.UpdateInfo> GetAppsFromCatalog()
        {
            var updates = new List<SystemUpdateInfo.UpdateInfo>();
            // The apps URIs have no placeholder, so they are used exactly as configured.
            var uri = new Uri(Constants.File.AppsUri);
            var testUri = new Uri(Constants.File.AppsTestUri);

            try
            {
                Stream stream;
                // Read the driver catalog.
                var xmlDoc = new System.Xml.XmlDocument();
                var downloadPath = string.Empty;

                using (var torritixClient = new PrisaRixWebClient())
                {
                    // Source selection follows the other catalogs, except that the local copy is
                    // an uncompressed Apps.xml file in the fixed catalog folder.
                    if (RegistryHelper.GetSetting(Constants.ConfigKey.Debug_UseTestServerCatalogs, 0) == 1)
                    {
                        // Test server
                        try
                        {
                            Log.InfoFormat("Attempting to read TEST SERVER apps catalog: {0}", testUri);
                            downloadPath = FileUtils.DownloadToTempFile(testUri);
                            stream = torritixClient.OpenRead(downloadPath);
                        }
                        catch
                        {
                            // read from production
                            Log.InfoFormat("Attempting to read apps catalog: {0}", uri);
                            downloadPath = FileUtils.DownloadToTempFile(uri);
                            stream = torritixClient.OpenRead(downloadPath);
                        }
                    }
                    else if (RegistryHelper.SettingExists("UseLocalDrive"))
                    {
                        Log.InfoFormat("Attempting to read LOCAL DRIVE apps catalog: {0}", @"c:\catalog\Apps.xml");
                        stream = torritixClient.OpenRead(@"c:\catalog\Apps.xml");
                    }
                    else
                    {
                        // Read from production host
                        Log.InfoFormat("Attempting to read apps catalog: {0}", uri);


                        downloadPath = FileUtils.DownloadToTempFile(uri);
                        stream = torritixClient.OpenRead(downloadPath);
                    }

                    // The apps catalog is plain XML, so it is loaded straight from the stream with
                    // no gzip step.
                    using (stream)
                    {
                        xmlDoc.Load(stream);
                    }
                }

                try
                {
                    stream.Close();
                }
                catch (Exception)
                {
                }

                // Each AppList under AppCatalog is one version of the app list. Lists with another
                // Version, or with no Version attribute (which throws and is ignored), are passed
                // over.
                var nodeList = xmlDoc.SelectNodes("AppCatalog/AppList");
                if (nodeList != null)
                {
                    foreach (System.Xml.XmlNode xmlNod in nodeList)
                    {
                        try
                        {
                            // Only the list marked 1.0 is parsed. The break at the end of this
                            // block stops the search once the first such list has been handled.
                            if (xmlNod.Attributes["Version"].Value == "1.0")
                            {
                                Log.InfoFormat("Found Apps Catalog Info for ID {0}: Version: {1} Last Modified Date: {2}", xmlNod.Attributes["ID"].Value, xmlNod.Attributes["Version"].Value, xmlNod.Attributes["LastModifiedDate"].Value);
                                var xnList = xmlNod.SelectNodes("App");
                                if (xnList != null)
                                {
                                    foreach (System.Xml.XmlNode xmlNode in xnList)
                                    {
                                        // Each App is parsed on its own. A missing required
                                        // attribute, such as DisplayName, ID, Version, Importance,
                                        // FileName, OS, LOB or SYSTEMID, throws before
                                        // updates.Add, so that app is logged and left out.
                                        try
                                        {
                                            var driver = new SystemUpdateInfo.UpdateInfo();
                                            driver.pciInfo = new List<SystemUpdateInfo.UpdateInfo.PciInfo>();
                                            driver.OSInfo = new List<SystemUpdateInfo.SystemInformation.OSIdentification>();
                                            driver.LOBInfo = new List<string>();
                                            driver.SystemIDInfo = new List<string>();
                                            if (xmlNode.Attributes == null)
                                            {
                                                continue;
                                            }

                                            var rnd = new Random();
                                            // Every record from this catalog has type APP, which
                                            // sets it apart from the driver records returned by
                                            // GetDevicesFromCatalog.
                                            driver.ComponentType = "APP";
                                            driver.display = xmlNode.Attributes["DisplayName"].Value;
                                            driver.packageID = xmlNode.Attributes["ID"].Value;
                                            driver.driverVersion = xmlNode.Attributes["Version"].Value;
                                            driver.torritixVersion = xmlNode.Attributes["TorritixVersion"].Value;
                                            driver.Criticality = xmlNode.Attributes["Importance"].Value;
                                            try
                                            {
                                                // As with drivers, only a value of "Y" in any case
                                                // means a reboot is needed. This catalog names the
                                                // attribute RebootRequired.
                                                driver.reboot = xmlNode.Attributes["RebootRequired"].Value.ToUpper() == "Y" ? true : false;
                                            }
                                            catch
                                            {
                                                driver.reboot = false;
                                            }
                                            try
                                            {
                                                driver.releaseDate = xmlNode.Attributes["ReleaseDate"].Value;
                                            }
                                            catch
                                            {
                                                driver.releaseDate = "5/19/2006";
                                            }

                                            // The same importance rules as for drivers apply.
                                            // Urgent-only mode drops everything that is not
                                            // urgent, and any importance other than urgent or
                                            // recommended is always dropped.
                                            var criticality = RegistryHelper.GetSetting(Constants.ConfigKey.Criticality, (int)CriticalityFilter.All);
                                            if ((criticality == (int)CriticalityFilter.UrgentOnly) && (driver.Criticality.ToLower() != "urgent"))
                                            {
                                                Log.InfoFormat("Skipping {0}", driver.packageID);
                                                continue;
                                            }

                                            if ((driver.Criticality.ToLower() != "urgent") && (driver.Criticality.ToLower() != "recommended"))
                                            {
                                                Log.InfoFormat("Skipping {0}", driver.packageID);
                                                continue;
                                            }

                                            // Each app has a single FileName, unlike drivers with
                                            // several File children. Backslashes are turned into
                                            // forward slashes so the name can be used as a URL
                                            // path.
                                            driver.RemoteFilePath = xmlNode.Attributes["FileName"].Value.Replace(@"\", "/");
                                            try
                                            {
                                                driver.hash = xmlNode.Attributes["FileChecksum"].Value;
                                            }
                                            catch
                                            {
                                                driver.hash = "";
                                            }
                                            try
                                            {
                                                driver.size = xmlNode.Attributes["FileSize"].Value;
                                            }
                                            catch
                                            {
                                                driver.size = rnd.Next(10000000, 99999999).ToString();
                                            }
                                            try
                                            {
                                                driver.SilentInstall = xmlNode.Attributes["SilentInstall"].Value;
                                            }
                                            catch
                                            {
                                                driver.SilentInstall = "Y";
                                            }

                                            // The OS, LOB and SYSTEMID attributes are each split
                                            // on commas, and every item is added to the matching
                                            // list. For example, OS="A,B" gives two
                                            // OSIdentification entries.
                                            var osCodes = xmlNode.Attributes["OS"].Value.Split(',');
                                            foreach (var o in osCodes)
                                            {
                                                var os = new SystemUpdateInfo.SystemInformation.OSIdentification();
                                                os.OSCode = o;
                                                driver.OSInfo.Add(os);
                                            }
                                            var lobCodes = xmlNode.Attributes["LOB"].Value.Split(',');
                                            foreach (var o in lobCodes)
                                            {
                                                driver.LOBInfo.Add(o);
                                            }
                                            var sIDs = xmlNode.Attributes["SYSTEMID"].Value.Split(',');
                                            foreach (var o in sIDs)
                                            {
                                                driver.SystemIDInfo.Add(o);
                                            }
                                            // An app is added only after every attribute has been
                                            // read, so a partly parsed app never reaches the
                                            // result.
                                            updates.Add(driver);
                                        }
                                        catch (Exception ex)
                                        {
                                            Log.InfoFormat("Error reading catalog data for Apps: {0})", ex.Message);
                                        }
                                    }

                                    // This break stops the AppList loop after the first Version
                                    // 1.0 list. Later lists are not read, even if they are also
                                    // marked 1.0.
                                    break;
                                }
                            }
                        }
                        catch
                        {
                            // Ignored.
                        }
                    }
                }

                Log.Info("Done Parsing.");
                // Apps are returned in catalog order. An empty list means no app passed the
                // filters.
                return updates;
            }
            catch (Exception exception)
            {
                Log.InfoFormat("Exception attempting to parse: {0}\n{1}", Constants.File.AppsUri, exception);
            }

            // A null return means the apps catalog could not be read or loaded as XML.
            return null;
        }
    }
}
