/*
 * Collects a snapshot of the machine for update matching. WMI supplies the product name, OS
 * identity, architecture, locale, BIOS version and the list of signed PnP drivers, and SetupAPI
 * supplies each driver's hardware IDs. A CDCI controller session can add one more firmware entry.
 * GetDeviceDrivers runs these steps in a fixed order, and GetFirmwareDevices must follow
 * GetPnpDevices because it appends to the list that call creates. While walking devices, the
 * scanner keeps State.Default.YellowBangs in step with each device's install state and logs a Daws
 * event whenever an ID is added or removed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Management;
using System.Text;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using PrisaRix.Core;
using PrisaRix.Core.Drivers.Models;
using DawsClient;
using log4net;
using UpdateInfo = PrisaRix.Core.Drivers.Models.SystemUpdateInfo.UpdateInfo;

namespace PrisaRix.WindowsService.Scanning
{
    public class DeviceDriversScanner
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        public static SystemUpdateInfo GetDeviceDrivers()
        {
            SystemUpdateInfo systemInfo = new SystemUpdateInfo();

            // The order matters only for the last two calls: pnpDevices must exist before the
            // firmware step appends to it.
            systemInfo.systemInformation = GetSystemInformation();
            systemInfo.biosInformation = GetBiosInformation();
            systemInfo.pnpDevices = GetPnpDevices();
            GetFirmwareDevices(ref systemInfo);
            return systemInfo;
        }
        /// <summary>
        /// GEt the system informatgion
        /// </summary>
        /// <returns></returns>
        private static SystemUpdateInfo.SystemInformation GetSystemInformation()
        {
            // When WMI returns several rows for a class, each loop overwrites the fields and the
            // last row wins. With no rows, the fields keep their defaults.
            SystemUpdateInfo.SystemInformation systemInfo = new SystemUpdateInfo.SystemInformation();
            systemInfo.osIdentification = new SystemUpdateInfo.SystemInformation.OSIdentification();
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2",
                "SELECT * FROM Win32_ComputerSystemProduct");

            foreach (ManagementObject queryObj in searcher.Get())
            {
                systemInfo.productName = queryObj["Name"] != null ? queryObj["Name"].ToString().Trim() : string.Empty; 
            }

            searcher = new ManagementObjectSearcher("root\\CIMV2",
                "SELECT * FROM Win32_OperatingSystem");

            foreach (ManagementObject queryObj in searcher.Get())
            {
                string versionNo = queryObj["Version"] != null ? queryObj["Version"].ToString() : string.Empty;//Version number 10.0.12052
                // An empty or malformed Version string becomes 0.0.0 (Scanning.Version).
                Version verObj = new Version(versionNo);
                // Major and Minor read fixed positions. A matched version has at least two parts
                // and the fallback has three, so these reads have the entries they need.
                systemInfo.osIdentification.majorVersion = verObj.Major.ToString(); //10
                systemInfo.osIdentification.minorVersion = verObj.Minor.ToString(); //0
                var caption = queryObj["Caption"] != null ? queryObj["Caption"].ToString() : string.Empty; //Microsoft Windows 8 Pro
                // The caption is split on spaces and its second and third words are joined with no
                // separator, so "Microsoft Windows 11 Home" gives "Windows11".
                string[] captions = caption.Split(' ');
                systemInfo.osIdentification.name = captions[1] + captions[2];//Windows8
                systemInfo.osIdentification.spMajorVersion = queryObj["ServicePackMajorVersion"] != null ? queryObj["ServicePackMajorVersion"].ToString() : string.Empty;
                systemInfo.osIdentification.spMinorversion = queryObj["ServicePackMinorVersion"] != null ? queryObj["ServicePackMinorVersion"].ToString() : string.Empty;
                systemInfo.osIdentification.vendor = queryObj["Manufacturer"] != null ? queryObj["Manufacturer"].ToString() : string.Empty; //Microsoft Corporation
            }

            searcher = new ManagementObjectSearcher("root\\CIMV2",
                "SELECT * FROM Win32_ComputerSystem");

            foreach (ManagementObject queryObj in searcher.Get())
            {
                string queryArchiStr = queryObj["SystemType"] != null ? queryObj["SystemType"].ToString() : string.Empty; //x64-based PC 
                // Only the text before the first hyphen is kept, so "X86-based PC" gives "X86".
                string[] queryArchiAttrs = queryArchiStr.Split(new char[] { '-' });
                if (queryArchiAttrs.Length > 0)
                {
                    systemInfo.osIdentification.architecture = queryArchiAttrs[0];//x64
                }
            }

            systemInfo.osIdentification.locale = System.Globalization.CultureInfo.CurrentCulture.ToString();//zh-CN

            return systemInfo;
        }
        /// <summary>
        /// get the bios information
        /// </summary>
        /// <returns></returns>
        public static SystemUpdateInfo.BiosInformation GetBiosInformation()
        {
            SystemUpdateInfo.BiosInformation biosInfo = new SystemUpdateInfo.BiosInformation();

            ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2",
               "SELECT * FROM Win32_BIOS");

            foreach (ManagementObject queryObj in searcher.Get())
            {
                // The as cast yields null if WMI returns a value that is not a string, so version
                // can end up null as well as empty.
                biosInfo.version = (queryObj["SMBIOSBIOSVersion"] != null) ?
                    queryObj["SMBIOSBIOSVersion"] as string : string.Empty;
            }

            return biosInfo;
        }

        #region "APP SCANNING FUNCTIONS "

        /// <summary>
        /// get driver information from the system
        /// </summary>
        /// <returns></returns>
        private static List<UpdateInfo> GetPnpDevices()
        {
            // A Win32_PnPSignedDriver row becomes one UpdateInfo only if a present SetupAPI device
            // has a hardware ID contained in the row's HardWareID. That device's hardware ID list
            // is then parsed into pciInfo. Rows with no HardWareID, no matching device, no
            // parsable ID or any exception are left out of the result. MAXBUFFERSIZE only sizes
            // the first buffer, which is passed with size zero.
            const uint MAXBUFFERSIZE = 16000;
            List<UpdateInfo> pnpDevices = new List<UpdateInfo>();
            //DP-CF-032-01 DU-WMI-101-01
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2",
               "SELECT * FROM Win32_PnPSignedDriver");

            //Create and array list of PciInfo objects
            foreach (ManagementObject queryObj in searcher.Get())
            {
                //Write to the pnp info.
                UpdateInfo pnpDevice = new UpdateInfo();

                try
                {
                    pnpDevice.driverVersion = queryObj["DriverVersion"] != null ? queryObj["DriverVersion"].ToString() : string.Empty;
                    pnpDevice.pnpIdString = queryObj["HardWareID"] != null ? queryObj["HardWareID"].ToString() : string.Empty;
                    pnpDevice.display = queryObj["Description"] != null ? queryObj["Description"].ToString() : string.Empty;
                    pnpDevice.releaseDate = queryObj["DriverDate"] != null ? queryObj["DriverDate"].ToString() : string.Empty;

                    string compatId = queryObj["CompatID"] != null ? queryObj["CompatID"].ToString() : string.Empty;
                    string deviceId = queryObj["DeviceID"] != null ? queryObj["DeviceID"].ToString() : string.Empty;
                    Log.DebugFormat("Found CompatID on System: {0} and DeviceID: {1}", compatId, deviceId);

                    // Missing WMI values get fixed fallbacks, so later matching gets a version,
                    // name and date string even when WMI had none.
                    if (string.IsNullOrEmpty(pnpDevice.driverVersion))
                        pnpDevice.driverVersion = "0.0.0";

                    if (string.IsNullOrEmpty(pnpDevice.display))
                        pnpDevice.display = "Unknown Device";

                    if (string.IsNullOrEmpty(pnpDevice.releaseDate))
                        pnpDevice.releaseDate = "5/19/2011";

                    //If the pnp id string is not empty then parse it and create an array of PciInfo objects


                    if (!string.IsNullOrEmpty(pnpDevice.pnpIdString))
                    {
                        try
                        {
                            Win32Helper.SP_DEVINFO_DATA devInfo; // Device information
                            string[] pnpArray = null; // Pnp ID String
                            uint requiredSize = 0; // Temp holder for the required buffer size
                            uint propertyReg = 0; // Required for the function call, contains property identifier
                            uint propertyRegDataType = 0; // Receives the registry data type of the property
                            uint reqSize = MAXBUFFERSIZE; // Required buffer size
                            byte[] readBuffer = new byte[reqSize];
                            // A new list of all present devices is opened for every WMI row and
                            // released after the walk below.
                            IntPtr HDEVINFO = Win32Helper.SetupDiGetClassDevs(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, (uint)(Win32Helper.DiGetClassFlags.DIGCF_ALLCLASSES | Win32Helper.DiGetClassFlags.DIGCF_PRESENT));

                            // -1 is INVALID_HANDLE_VALUE; ToInt64 holds a handle of a 32-bit or
                            // 64-bit process.
                            if (HDEVINFO.ToInt64() != -1)
                            {
                                devInfo = new Win32Helper.SP_DEVINFO_DATA();
                                // SetupDiEnumDeviceInfo requires cbSize to hold the structure's
                                // marshalled size before it will fill the structure.
                                devInfo.cbSize = (uint)Marshal.SizeOf(devInfo);
                                bool succeeded = true;

                                uint i = 0;
                                // The index i runs from 0 until SetupDiEnumDeviceInfo fails, which
                                // ends the walk once no devices remain.
                                while (succeeded)
                                {
                                    succeeded = Win32Helper.SetupDiEnumDeviceInfo(HDEVINFO, i, ref devInfo);

                                    if (succeeded)
                                    {
                                        propertyReg = (uint)Win32Helper.SetupDiGetDeviceRegistryPropertyEnum.SPDRP_HARDWAREID;
                                        // pciInfo is reset for every enumerated device, so only
                                        // IDs from the device that matches are kept.
                                        pnpDevice.pciInfo = new List<UpdateInfo.PciInfo>();
                                        // This first call passes a buffer size of 0 only to learn
                                        // requiredSize. Error 122 lets the code go on to allocate
                                        // a buffer of that size and read again, while any other
                                        // error skips to the next device.
                                        if (!Win32Helper.SetupDiGetDeviceRegistryProperty(HDEVINFO, ref devInfo, propertyReg, ref propertyRegDataType, readBuffer, 0, ref requiredSize))
                                        {
                                            int errcode = Win32Helper.GetLastError();

                                            if (errcode != 122)
                                            {
                                                i++;
                                                continue;
                                            }
                                        }

                                        // The buffer is resized to the exact length reported by
                                        // the size query, so the second call can read the whole
                                        // multi-string.
                                        readBuffer = new byte[requiredSize];

                                        if (Win32Helper.SetupDiGetDeviceRegistryProperty(HDEVINFO, ref devInfo, propertyReg, ref propertyRegDataType, readBuffer, requiredSize, ref requiredSize))
                                        {
                                            // The property is a UTF-16 multi-string, so splitting
                                            // on NUL gives each ID followed by empty entries, and
                                            // the first empty entry ends the parsing loop below.
                                            pnpArray = Encoding.Unicode.GetString(readBuffer).Split(new char[] { '\0' });
                                        }

                                        if (pnpArray != null && pnpArray.Length > 0)
                                        {
                                            foreach (string pnpId in pnpArray)
                                            {
                                                if (!String.IsNullOrEmpty(pnpId))
                                                {
                                                    // Contains is a substring test, so a less specific
                                                    // ID such as PCI\VEN_8086&DEV_1234 matches a WMI
                                                    // HardWareID that includes it.
                                                    if ((pnpId != string.Empty) &&
                                                            pnpDevice.pnpIdString.Contains(pnpId))//Catalog.DP-CF-017-01
                                                    {
                                                        // Once one ID matches, every ID of this device is
                                                        // parsed, not only the matching one.
                                                        foreach (string hardwareTuple in pnpArray)
                                                        {
                                                            UpdateInfo.PciInfo pciInfo = new UpdateInfo.PciInfo();

                                                            if (!String.IsNullOrEmpty(hardwareTuple))
                                                            {
                                                                // IDs starting with * or ACPI are kept whole in
                                                                // vendorId, and the other three fields stay unset.
                                                                if (hardwareTuple[0] == '*' || hardwareTuple.ToUpper().StartsWith("ACPI")) // HHDC002 and PCI are examples of legacy data.
                                                                {
                                                                    // *PNP0D80   will be the only value containing * character.
                                                                    pciInfo.vendorId = hardwareTuple;
                                                                }
                                                                else
                                                                {
                                                                    // Only the segment after the first backslash is
                                                                    // parsed. For example,
                                                                    // PCI\VEN_8086&DEV_1234&SUBSYS_56789ABC&REV_01 gives
                                                                    // vendorId 8086, deviceId 1234, subDeviceId 5678 and
                                                                    // subVendorId 9ABC, and REV_01 is not used.
                                                                    var tuple = hardwareTuple.Contains(@"\") ? hardwareTuple.Split('\\')[1] : hardwareTuple;
                                                                    var tupleItems = tuple.Split('&');

                                                                    // BUT. If part 1 is missing, we don't have anything useful for this Tuple.
                                                                    // Hardware Id always = part 1.
                                                                    if (tupleItems.Length < 2)
                                                                    {
                                                                        // An ID with a single token, such as PCI\CC_0300,
                                                                        // adds nothing, and the loop moves on to the next
                                                                        // ID.
                                                                        continue;
                                                                    }

                                                                    // The first token also needs a little extra processing; If it contains "<tag>_", 
                                                                    // this prefix should be stripped off. (For example, "<abcd>_VEN..." 
                                                                    // should be converted to "VEN...".

                                                                    if (tupleItems.Length > 0)
                                                                    {
                                                                        // Only the text after the first underscore is kept,
                                                                        // so VEN_8086 becomes 8086, and a token with no
                                                                        // underscore is used as it is.
                                                                        pciInfo.vendorId = tupleItems[0].Contains("_") ? tupleItems[0].Split('_')[1] : tupleItems[0];
                                                                    }

                                                                    // Device Id is exactly the same. If we have _A and B, then Device Id = B.
                                                                    if (tupleItems.Length > 1)
                                                                    {
                                                                        pciInfo.deviceId = tupleItems[1].Contains("_") ? tupleItems[1].Split('_')[1] : tupleItems[1];
                                                                    }

                                                                    if (tupleItems.Length > 2)
                                                                    {
                                                                        try
                                                                        {
                                                                            // The first four characters after any prefix become
                                                                            // subDeviceId and the next four become subVendorId.
                                                                            // If 4 to 7 characters remain, Substring throws
                                                                            // after subDeviceId is set; with fewer than 4, both
                                                                            // stay unset. The empty catch keeps whatever was
                                                                            // set.
                                                                            pciInfo.subDeviceId = !tupleItems[2].Contains("_") ? tupleItems[2].Substring(0, 4) : tupleItems[2].Split('_')[1].Substring(0, 4);
                                                                            pciInfo.subVendorId = !tupleItems[2].Contains("_") ? tupleItems[2].Substring(4, 4) : tupleItems[2].Split('_')[1].Substring(4, 4);
                                                                        }
                                                                        catch
                                                                        {
                                                                        }
                                                                    }
                                                                }

                                                                // Entries equal on all four fields are dropped. This
                                                                // happens when two IDs of a device reduce to the
                                                                // same tokens, for example the same ID with and
                                                                // without REV_01.
                                                                if (!alreadyInList(pciInfo, pnpDevice))
                                                                {
                                                                    pnpDevice.pciInfo.Add(pciInfo);
                                                                    Log.DebugFormat("Found PnPID on System: {0} {1} {2} {3} with version: {4}",
                                                                        pciInfo.vendorId,
                                                                        pciInfo.deviceId,
                                                                        pciInfo.subVendorId,
                                                                        pciInfo.subDeviceId,
                                                                        pnpDevice.driverVersion);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                break;
                                                            }
                                                        }


                                                        // Getting driver status from registry
                                                        uint CmDeviceRegProp = (uint)Win32Helper.SetupDiGetDeviceRegistryPropertyEnum.SPDRP_INSTALL_STATE;
                                                        // SPDRP_INSTALL_STATE is read as a 4-byte value; a
                                                        // nonzero status is treated as a device problem,
                                                        // shown as a yellow bang.
                                                        byte[] statusBuffer = new byte[4];
                                                        if (Win32Helper.SetupDiGetDeviceRegistryProperty(HDEVINFO, ref devInfo, CmDeviceRegProp, ref propertyRegDataType, statusBuffer, 4, ref requiredSize))
                                                        {
                                                            // The four status bytes are read in machine byte
                                                            // order, and only zero versus nonzero matters below.
                                                            uint status = BitConverter.ToUInt32(statusBuffer, 0);

                                                            if (status != 0)
                                                            {
                                                                Log.DebugFormat("driver status: {0} for driver: {1}", status.ToString(), pnpDevice.display);
                                                                // YellowBangs holds the IDs already recorded with a
                                                                // nonzero state, so each ID is added and reported
                                                                // once, not again on every scan while the problem
                                                                // lasts.
                                                                bool foundit = false;
                                                                if (State.Default.YellowBangs != null)
                                                                {
                                                                    foreach (string yellowbang in State.Default.YellowBangs)
                                                                    {
                                                                        if (yellowbang == pnpId)
                                                                        {
                                                                            foundit = true;
                                                                            break;
                                                                        }
                                                                    }
                                                                }
                                                                if (!foundit)
                                                                {
                                                                    // The event carries the device description as
                                                                    // ItemName and the matched hardware ID as
                                                                    // AdditionalData1, and the same fields are used for
                                                                    // the removal event.
                                                                    Log.InfoFormat("Found yellow bang for: {0} PnPID: {1}", pnpDevice.display, pnpId);

                                                                    if (State.Default.YellowBangs == null)
                                                                        State.Default.YellowBangs = new StringCollection();
                                                                    State.Default.YellowBangs.Add(pnpId);
                                                                    Event evt = new Event();
                                                                    evt.EventType = EventType.ScanAddedYellowBang;
                                                                    evt.ItemName = pnpDevice.display;
                                                                    evt.AdditionalData1 = pnpId;

                                                                    MiscUtils.LogEventToDaws(evt, true);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // A zero state clears the ID if it was recorded
                                                                // earlier and logs a removal event. The break right
                                                                // after Remove stops the foreach before it continues
                                                                // over the changed collection.
                                                                if (State.Default.YellowBangs != null)
                                                                {
                                                                    foreach (string yellowBang in State.Default.YellowBangs)
                                                                    {
                                                                        if (yellowBang == pnpId)
                                                                        {
                                                                            State.Default.YellowBangs.Remove(yellowBang);
                                                                            Event evt = new Event();
                                                                            evt.EventType = EventType.ScanRemovedYellowBang;
                                                                            evt.ItemName = pnpDevice.display;
                                                                            evt.AdditionalData1 = pnpId;
                                                                            MiscUtils.LogEventToDaws(evt, true);
                                                                            break;
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }

                                                        // Only the first matching ID of a device drives the
                                                        // parsing and the yellow-bang check, and this break
                                                        // leaves the pnpArray loop.
                                                        break;

                                                    }
                                                }
                                            }
                                        }

                                        // if we get here then we found something so we can move on to the next stuff. - This will work because only
                                        // one DP driver will be installed at a time
                                        if (pnpDevice.pciInfo.Count > 0)
                                        {
                                            // A match with at least one parsed ID ends the device
                                            // walk for this WMI row. A match that produced no IDs
                                            // lets the walk go on to the next device.
                                            pnpDevices.Add(pnpDevice);
                                            break;
                                        }
                                    }
                                    i++;
                                } // While(succeeded)
                                Win32Helper.SetupDiDestroyDeviceInfoList(HDEVINFO);
                            }

                        }
                        catch
                        {
                            // Just skip this and continue with the rest of the sections.
                        }
                    }
                }
                catch 
                {
                    
                }
            }
            return pnpDevices;
        }
        #endregion


        /// <summary>
        /// A linear scan that compares all four ID fields as strings with ==. The comparison is
        /// case-sensitive, so abcd and ABCD count as different.
        /// </summary>
        private static bool alreadyInList(UpdateInfo.PciInfo pciInfo, UpdateInfo pnpDevice)
        {
            foreach (UpdateInfo.PciInfo pinfo in pnpDevice.pciInfo)
            {
                if (pciInfo.deviceId == pinfo.deviceId && pciInfo.subDeviceId == pinfo.subDeviceId && pciInfo.vendorId == pinfo.vendorId && pciInfo.subVendorId == pinfo.subVendorId)
                    return true;
            }
            return false;
        }


        #region "FIRMWARE FUNCTIONS"
        /// <summary>
        /// Appends one firmware entry when a CDCI controller answers and leaves
        /// systemInfo.pnpDevices unchanged otherwise, and any exception is swallowed. The revision
        /// goes into subDeviceId, and the release date is a fixed value.
        /// </summary>
        private static void GetFirmwareDevices(ref SystemUpdateInfo systemInfo)
        {
            try
            {
                ushort Vendor = 0;
                ushort ProductID = 0;
                ushort revisionID = 0;
                uint packRatId = 0;
                string description = "";
                if (getCDCIFWInfo(ref description, ref Vendor, ref ProductID, ref revisionID, ref packRatId))
                {
                    UpdateInfo pnpDevice = new UpdateInfo();
                    pnpDevice.pciInfo = new List<UpdateInfo.PciInfo>();
                    pnpDevice.releaseDate = "5/19/2011";
                    pnpDevice.display = description;

                    //Add the pciInfo
                    UpdateInfo.PciInfo pciInfo = new UpdateInfo.PciInfo();
                    // Convert.ToString of a ushort gives decimal text, so a vendor value of 0x1234
                    // is stored as 4660.
                    pciInfo.deviceId = Convert.ToString(ProductID);
                    pciInfo.vendorId = Convert.ToString(Vendor);
                    pciInfo.subDeviceId = Convert.ToString(revisionID);
                    // The pack ID becomes the version with ".0" appended, for example 70000 gives
                    // 70000.0, and pciInfo and the device share that value.
                    pciInfo.driverVersion = Convert.ToString(packRatId) + ".0";

                    //Add the driver version
                    pnpDevice.driverVersion = pciInfo.driverVersion;

                    pnpDevice.pciInfo.Add(pciInfo);
                    Log.InfoFormat("Found firmware {0} scanning System - vendorId: {1} productID: {2} packRatID : {3} revisionID:  {4}",
                                        pnpDevice.display,
                                        pciInfo.vendorId,
                                        pciInfo.deviceId,
                                        pciInfo.driverVersion,
                                        pciInfo.subDeviceId);

                    //Add to the list of firmware
                    systemInfo.pnpDevices.Add(pnpDevice);
                }
            }
            catch { }
        }

        /// <summary>
        /// Opens a CDCI session and powers the target off and back on, with HID over I2C configured
        /// in between. It then switches the GPIO interface to USB and reads the controller info and
        /// the pack ID. It returns true only when both reads succeed. On false, the ref outputs may
        /// already hold controller values from a partly successful read.
        /// </summary>
        private static bool getCDCIFWInfo(ref string description, ref ushort vendorID, ref ushort productID, ref ushort revisionID, ref uint packRatID)
        {
            IntPtr handle = IntPtr.Zero;
            try
            {
                // A zero handle means initialization failed, and the method returns before
                // anything needs to be released.
                handle = Win32Helper.CDCI_Initialize();

                //On init failure
                if (handle == IntPtr.Zero)
                    return false;

                //create session
                int result = Win32Helper.CDCI_CreateByCdciType(Win32Helper.CDCI_TYPE_GTHID, handle);
                // Connect is attempted only if the session was created; either failure returns
                // false after releasing the handle.
                if (result == Win32Helper.CDCI_SUCCESS)
                    result = Win32Helper.CDCI_Connect(handle);
                // A failure to create or connect the session only uninitializes the handle,
                // without the GPIO reset that the other exit paths do.
                if (result != Win32Helper.CDCI_SUCCESS)
                {
                    Win32Helper.CDCI_Uninitialize(handle);
                    return false;
                }

                // The two 500 ms sleeps come after power-off and after power-on, before the next
                // command is sent.
                Win32Helper.CDCI_PowerOff(handle, 0, Win32Helper.CDCI_IO_TIMEOUT);

                System.Threading.Thread.Sleep(500);

                Win32Helper.CDCI_ConfigHidOverI2C(handle, 0, Win32Helper.CDCI_HID_OVER_I2C_SIGNAL_TYPE_SHARE, 0, 0, Win32Helper.CDCI_HID_OVER_I2C_ADD_SPEED_IN_KHZ, 0x03, Win32Helper.CDCI_IO_TIMEOUT);

                Win32Helper.CDCI_PowerOnVoltage(handle, 0, Win32Helper.CDCI_EC_DEF_VCC_VOLTAGE, Win32Helper.CDCI_EC_DEF_3P3V_VOLTAGE, Win32Helper.CDCI_EC_DEF_ADAPTER_VOLTAGE, Win32Helper.CDCI_IO_TIMEOUT);

                System.Threading.Thread.Sleep(500);

                result = Win32Helper.CDCI_SetTargetOptionAsUInteger32(handle, 0, Win32Helper.CDCI_HID_TARGET_OPTION_GPIO_INTERFACE, Win32Helper.CDCI_HID_GPIO_INTERFACE_TYPE_USB, Win32Helper.CDCI_IO_TIMEOUT);


                byte[] buffer = new byte[1];
                buffer[0] = 0;
                uint sizeWritten = 0;

                result = Win32Helper.CDCI_WriteRegister8DataAddressMode(handle, 0, 0, Win32Helper.CDCI_TARGET_ADDRESS_EC, 0xFF, buffer, 0x01, ref sizeWritten, Win32Helper.CDCI_IO_TIMEOUT);
                result = Win32Helper.CDCI_ReadRegister8DataAddressMode(handle, 0, 0, Win32Helper.CDCI_TARGET_ADDRESS_EC, 0xFF, buffer, 0x01, ref sizeWritten, Win32Helper.CDCI_IO_TIMEOUT);

                {
                    // Allocate space to hold the values
                    ushort certificateKey = 0;
                    uint Length = 0;
                    uint Payload = 0;
                    uint Components = 0;
                    uint OEMID = 0;
                    StringBuilder projName = new StringBuilder(256);
                    uint certType = 0;
                    uint certVersionFormat = 0;
                    uint vendor = 0;
                    uint product = 0;
                    uint revision = 0;


                    // Get the versioning info from the firmware.
                    result = Win32Helper.CDCI_GetControllerInfoHid(handle, ref certificateKey, ref Length, ref Payload, ref Components, ref OEMID, projName, ref certType, ref certVersionFormat, ref vendor, ref product, ref revision);

                    if (result == Win32Helper.CDCI_SUCCESS)
                    {
                        // These narrowing casts keep only the low 16 bits, so 0x12345 becomes
                        // 0x2345.
                        vendorID = (ushort)vendor;
                        productID = (ushort)product;
                        revisionID = (ushort)revision;
                        description = projName.ToString();

                        //Read the packRatID
                        if (getPackRatID(handle, ref packRatID))
                        {
                            try
                            {
                                // The success path switches GPIO back to I2C, releases the handle
                                // and returns, so the shared cleanup below runs only on failure.
                                if (handle != IntPtr.Zero)
                                {
                                    Win32Helper.CDCI_SetTargetOptionAsUInteger32(handle, 0, Win32Helper.CDCI_HID_TARGET_OPTION_GPIO_INTERFACE, Win32Helper.CDCI_HID_GPIO_INTERFACE_TYPE_I2C, Win32Helper.CDCI_IO_TIMEOUT);
                                    Win32Helper.CDCI_Uninitialize(handle);
                                }
                            }
                            catch { }
                            return true;
                        }
                    }
                }
            }
            catch { }
            // Reached after any failed read or exception. The handle check skips cleanup when
            // initialization threw before a handle was returned.
            try
            {
                if (handle != IntPtr.Zero)
                {
                    Win32Helper.CDCI_SetTargetOptionAsUInteger32(handle, 0, Win32Helper.CDCI_HID_TARGET_OPTION_GPIO_INTERFACE, Win32Helper.CDCI_HID_GPIO_INTERFACE_TYPE_I2C, Win32Helper.CDCI_IO_TIMEOUT);
                    Win32Helper.CDCI_Uninitialize(handle);
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Scans 6-byte entries downward at offsets 233, 227, 221, 215, 209, 203 and 197 (the next
        /// one, 191, fails the test against 192) for an entry whose sixth byte is 1, and takes that
        /// entry's first byte as a base address. If no entry has the flag, the base stays 0. The ID
        /// is then read from the 3 bytes at base + 18.
        /// </summary>
        private static bool getPackRatID(IntPtr handle, ref uint packRatID)
        {
            ushort readAddress = 0;
            uint sizeToRead = 6;
            uint sizeRead = 0;
            byte[] readBuffer = new byte[sizeToRead];
            try
            {
                //Find the Service section in the EEPROM - Start at a location (233) where the CDI/OUI get's stored and decrement by the size of the structure (6 bytes)
                for (ushort offset = 233; offset > 192; offset -= 6) //loop will break out once the Service section is found.
                {
                    int result = Win32Helper.CDCI_ReadRegister8DataAddressMode(handle, 0, 0, Win32Helper.CDCI_TARGET_ADDRESS_EC, offset, readBuffer, sizeToRead, ref sizeRead, Win32Helper.CDCI_IO_TIMEOUT);
                    if (result != Win32Helper.CDCI_SUCCESS)
                    {
                        // A failed read at any offset aborts the search and leaves packRatID
                        // unchanged.
                        return false;
                    }
                    if (readBuffer[5] == 1)
                    {
                        readAddress = readBuffer[0];
                        break;
                    }
                }

                //Read the three bytes for the packRatID
                sizeToRead = 3;
                byte[] packBuffer = new byte[sizeToRead];
                // With a base of 0x40, the read starts at 0x52. With no flagged entry, it starts
                // at 18.
                readAddress += 18;
                if (Win32Helper.CDCI_ReadRegister8DataAddressMode(handle, 0, 0, Win32Helper.CDCI_TARGET_ADDRESS_EC, readAddress, packBuffer, sizeToRead, ref sizeRead, Win32Helper.CDCI_IO_TIMEOUT) != Win32Helper.CDCI_SUCCESS)
                {
                    return false;
                }
                // The bytes are assembled low byte first, so the hex bytes 10 27 00 give 0x002710,
                // which is 10000.
                packRatID = (UInt32)(packBuffer[2] << 16) | (UInt32)(packBuffer[1] << 8) | packBuffer[0];
                return true;
            }
            catch { }
            return false;
        }
        #endregion

        }
}
