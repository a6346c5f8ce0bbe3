/*
 * Builds an XML description of the local machine and returns it as a string. A single XmlDocument
 * creates every element, and a SystemSnapShot root collects one child per section. Most sections
 * run a WMI query in root\CIMV2 and copy selected properties into attributes. Network data comes
 * from an external helper, screens from Windows Forms joined with EnumDisplayDevices results, and
 * error entries from three event logs; the helpers receive the same document and root and append
 * their own children. Most sections catch their own exceptions, so a failure leaves only that
 * section out. The root is attached last, an indented copy is written to a fixed file, and the
 * compact XML is returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using PrisaRix.ExtApi;
using Microsoft.Win32;

namespace PrisaRix.WindowsService
{
    /// <summary>
    /// This class represents a system snapshot as found by letting wmi quiry for system data.
    /// </summary>
    class SystemSnapShot
    {
        /// <summary>
        /// To access the screen informations.
        /// </summary>
        /// <param name="lpDevice">Device- or DisplayName</param>
        /// <param name="dwFlags">Flags.</param>
        /// <param name="iDevNum">The device number.</param>
        /// <param name="lpDisplayDevice">Reference to a display device instance.</param>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern bool EnumDisplayDevices(string lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

        /// <summary>
        /// Mirrors the Win32 DISPLAY_DEVICE layout, with the strings as fixed inline buffers of 32
        /// and 128 characters. CharSet.Auto matches the DllImport so that both pick the same
        /// character width, and Marshal.SizeOf then gives the size the API expects in cb.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto, Pack = 1)]
        public struct DISPLAY_DEVICE
        {
            /// <summary>
            /// Must hold the marshalled size of this struct before every EnumDisplayDevices call;
            /// GetDisplays resets it before each call.
            /// </summary>
            [MarshalAs(UnmanagedType.U4)]
            public int cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceString;
            [MarshalAs(UnmanagedType.U4)]
            public DisplayDeviceStateFlags StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceKey;
        }

        /// <summary>
        /// Bit values that the API combines in StateFlags. Because of [Flags], ToString lists the
        /// set names, so 0x5 prints as "AttachedToDesktop, PrimaryDevice". A value with any bit
        /// that has no name here prints as a plain decimal number instead.
        /// </summary>
        [Flags()]
        public enum DisplayDeviceStateFlags : int
        {
            AttachedToDesktop = 0x1,
            MultiDriver = 0x2,
            PrimaryDevice = 0x4,
            MirroringDriver = 0x8,
            VGACompatible = 0x10,
            Removable = 0x20,
            ModesPruned = 0x8000000,
            Remote = 0x4000000,
            Disconnect = 0x2000000
        }

        /// <summary>
        /// A named list of DISPLAY_DEVICE structs with no added members. Since the items are
        /// structs, the list holds its own copies of the values added.
        /// </summary>
        public class DisplayDeviceCollection : List<DISPLAY_DEVICE>
        {

        }

        /// <summary>
        /// Uses wmi to grab system informations from a machine.
        /// </summary>
        /// <returns>Xml SystemSnapShot node.</returns>
        public static string GetSystemSnapShot()
        {
            // Every element must be created by this one document, because XmlDocument refuses to
            // append nodes that belong to another document; the helpers are handed this instance
            // for that reason.
            XmlDocument dom = new XmlDocument();
            // The root stays detached until the end of the method; the sections and helpers only
            // append children to it.
            XmlElement SnapShotNode = dom.CreateElement("SystemSnapShot");
            #region ComputerSystem
            System.Xml.XmlElement ComputerSystemNode;
            // One try covers both the ComputerSystem and the OperatingSystem regions. An exception
            // in the first region therefore skips the OperatingSystem element as well.
            // ComputerSystem is kept only if the append at the end of its region is reached.
            try
            {
                ComputerSystemNode = dom.CreateElement("ComputerSystem");

                ManagementObjectSearcher query;
                query = new ManagementObjectSearcher(@"root\CIMV2",
                    "SELECT * FROM Win32_ComputerSystem");
                // SetAttribute replaces an attribute of the same name. If the query returned more
                // than one instance, the values of the last instance would remain.
                foreach (ManagementObject mo in query.Get())
                {
                    string attValue;
                    // A null WMI property becomes an empty string and is then skipped, so a
                    // missing property produces no attribute rather than an empty one.
                    attValue = (mo["Name"] != null) ? mo["Name"] as string : string.Empty;
                    if (attValue != "") ComputerSystemNode.SetAttribute("Name", attValue);
                    attValue = (mo["Manufacturer"] != null) ? mo["Manufacturer"] as string : string.Empty;
                    if (attValue != "") ComputerSystemNode.SetAttribute("Manufacturer", attValue.Trim());
                    attValue = (mo["Model"] != null) ? mo["Model"] as string : string.Empty;
                    if (attValue != "") ComputerSystemNode.SetAttribute("Model", attValue);
                    // The unboxing cast needs the boxed value to be exactly uint; any other type
                    // throws InvalidCastException and ends the whole shared try block.
                    attValue = (mo["NumberOfLogicalProcessors"] != null) ? Convert.ToString((uint)mo["NumberOfLogicalProcessors"]) : string.Empty;
                    if (attValue != "") ComputerSystemNode.SetAttribute("NumberOfLogicalProcessors", attValue);
                    attValue = (mo["SystemType"] != null) ? mo["SystemType"] as string : string.Empty;
                    if (attValue != "") ComputerSystemNode.SetAttribute("SystemType", attValue);
                    // The ulong is written as a plain decimal string with no unit conversion.
                    attValue = (mo["TotalPhysicalMemory"] != null) ? Convert.ToString((ulong)mo["TotalPhysicalMemory"]) : string.Empty;
                    if (attValue != "") ComputerSystemNode.SetAttribute("TotalPhysicalMemory", attValue);
                }
                // Has its own try so that a missing or unreadable file only leaves out
                // ActualMachineBuildDate and the rest of the computer data is kept. The attribute
                // gets the first line of the file as it is.
                try
                {
                    if (File.Exists(@"c:\windows\CSUP.txt"))
                    {
                        StreamReader rdr = new StreamReader(@"c:\windows\CSUP.txt");
                        ComputerSystemNode.SetAttribute("ActualMachineBuildDate", rdr.ReadLine());
                        rdr.Close();
                    }
                }
                catch { }
                SnapShotNode.AppendChild(ComputerSystemNode);
            #endregion
            #region OperatingSystem
                System.Xml.XmlElement OperatingSystemNode = dom.CreateElement("OperatingSystem");

                query = new ManagementObjectSearcher(@"root\CIMV2",
                    "SELECT * FROM Win32_OperatingSystem");
                foreach (ManagementObject mo in query.Get())
                {
                    string attValue;
                    // The OS Caption is stored under the attribute name "Name".
                    attValue = (mo["Caption"] != null) ? mo["Caption"] as string : string.Empty;
                    if (attValue != "") OperatingSystemNode.SetAttribute("Name", attValue);
                    attValue = (mo["CountryCode"] != null) ? mo["CountryCode"] as string : string.Empty;
                    if (attValue != "") OperatingSystemNode.SetAttribute("CountryCode", attValue);
                    attValue = (mo["Locale"] != null) ? mo["Locale"] as string : string.Empty;
                    if (attValue != "") OperatingSystemNode.SetAttribute("Locale", attValue);
                    // OperatingSystemSKU and OSLanguage are numeric codes. They are stored as
                    // decimal strings and are not mapped to names.
                    attValue = (mo["OperatingSystemSKU"] != null) ? Convert.ToString((uint)mo["OperatingSystemSKU"]) : string.Empty;
                    if (attValue != "") OperatingSystemNode.SetAttribute("OperatingSystemSKU", attValue);
                    attValue = (mo["OSArchitecture"] != null) ? mo["OSArchitecture"] as string : string.Empty;
                    if (attValue != "") OperatingSystemNode.SetAttribute("OSArchitecture", attValue);
                    attValue = (mo["OSLanguage"] != null) ? Convert.ToString((uint)mo["OSLanguage"]) : string.Empty;
                    if (attValue != "") OperatingSystemNode.SetAttribute("OSLanguage", attValue);
                    attValue = (mo["Version"] != null) ? mo["Version"] as string : string.Empty;
                    if (attValue != "") OperatingSystemNode.SetAttribute("Version", attValue);
                }
                SnapShotNode.AppendChild(OperatingSystemNode);
            }
            catch { }
            #endregion
            #region BIOS

            // BIOS has its own try, so a failure here drops only the BIOS element.
            try
            {
                System.Xml.XmlElement BIOSNode = dom.CreateElement("BIOS");

                ManagementObjectSearcher query;
                query = new ManagementObjectSearcher(@"root\CIMV2",
                    "SELECT * FROM Win32_BIOS");
                foreach (ManagementObject mo in query.Get())
                {
                    string attValue;
                    // SMBIOSBIOSVersion is stored under "Version".
                    attValue = (mo["SMBIOSBIOSVersion"] != null) ? mo["SMBIOSBIOSVersion"] as string : string.Empty;
                    if (attValue != "") BIOSNode.SetAttribute("Version", attValue);
                    attValue = (mo["InstallDate"] != null) ? mo["InstallDate"] as string : string.Empty;
                    if (attValue != "") BIOSNode.SetAttribute("InstallDate", attValue);
                    attValue = (mo["ReleaseDate"] != null) ? mo["ReleaseDate"] as string : string.Empty;
                    // ReleaseDate is a WMI datetime string; only its first eight characters are
                    // kept, so "20190415000000.000000+000" becomes "20190415". A non-empty value
                    // shorter than eight characters makes Substring throw, and the catch then
                    // drops the whole BIOS element.
                    if (attValue != "") BIOSNode.SetAttribute("ReleaseDate", attValue.Substring(0, 8));
                    attValue = (mo["Manufacturer"] != null) ? mo["Manufacturer"] as string : string.Empty;
                    if (attValue != "") BIOSNode.SetAttribute("Manufacturer", attValue.Trim());
                }
                SnapShotNode.AppendChild(BIOSNode);
            }
            catch { }

            #endregion
            #region Network
            // This call sits outside any try block; GetNetworkInfo catches its own failures and
            // then leaves the Network node out.
            NetworkUtilsApi.GetNetworkInfo(ref dom, ref SnapShotNode);
            #endregion
            #region Drives
            try
            {
                System.Xml.XmlElement DrivesNode = dom.CreateElement("Drives");
                // The drive array is read once and then searched for the logical disk of each
                // physical disk.
                System.IO.DriveInfo[] drives = System.IO.DriveInfo.GetDrives();           
                ManagementObjectSearcher query;
                query = new ManagementObjectSearcher(@"root\CIMV2",
                    "SELECT * FROM Win32_DiskDrive");
                // Produces one Drive element for each physical disk that WMI reports.
                foreach (ManagementObject mo in query.Get())
                {
                    try
                    {
                        System.Xml.XmlElement DriveNode = dom.CreateElement("Drive");
                        string attValue;
                        attValue = (mo["Caption"] != null) ? mo["Caption"] as string : string.Empty;
                        if (attValue != "") DriveNode.SetAttribute("Name", attValue);
                        attValue = (mo["InterfaceType"] != null) ? mo["InterfaceType"] as string : string.Empty;
                        if (attValue != "") DriveNode.SetAttribute("InterfaceType", attValue);
                        // The disk index ties this physical disk to its partitions. A missing
                        // Index falls back to 0 and so matches the partitions of Disk #0.
                        uint index = (mo["Index"] != null) ? (uint)mo["Index"] : 0;
                        // The mapped drive is the first logical disk on a partition of this disk,
                        // whose WMI ID is "Disk #<index>, Partition #<n>".
                        System.IO.DriveInfo drive = null;
                        // The link query runs again for every disk. For example, with index 1, an
                        // Antecedent containing "Disk #1, Partition #0" matches. The trailing
                        // comma in the pattern keeps Disk #1 from matching Disk #10. The Dependent
                        // text, split on quotes, gives "C:" at position 1, and that is compared
                        // with the DriveInfo name "C:\" after its backslash is trimmed.
                        foreach (ManagementObject link in new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_LogicalDiskToPartition").Get())
                            if (drive == null && link["Antecedent"].ToString().Contains("\"Disk #" + index + ","))
                                drive = Array.Find(drives, d => d.Name.TrimEnd('\\') == link["Dependent"].ToString().Split('"')[1]);
                        // A disk with no logical disk, or a drive that is not ready when its size
                        // or format is read, throws. The inner catch then drops only that Drive
                        // element, and the other drives are still processed.
                        DriveNode.SetAttribute("MappedDrive", drive.Name);
                        // Sizes come from DriveInfo in bytes and are written as decimal strings.
                        DriveNode.SetAttribute("TotalSize", Convert.ToString(drive.TotalSize));                    
                        DriveNode.SetAttribute("AvailableFreeSpace", Convert.ToString(drive.AvailableFreeSpace));
                        DriveNode.SetAttribute("DriveFormat", drive.DriveFormat);
                        DriveNode.SetAttribute("DriveType", drive.DriveType.ToString());
                        // The element is appended only after all attributes are set, so a disk
                        // that fails partway never appears half filled.
                        DrivesNode.AppendChild(DriveNode);
                    }
                    catch { }
                }
                // Drives is appended even when every disk was skipped; it then has no children.
                SnapShotNode.AppendChild(DrivesNode);
            }
            catch { }
            #endregion
            #region SoundDevice
            try
            {
                System.Xml.XmlElement SoundDevicesNode = dom.CreateElement("SoundDevices");

                ManagementObjectSearcher query;
                query = new ManagementObjectSearcher(@"root\CIMV2",
                    "SELECT * FROM Win32_SoundDevice");
                foreach (ManagementObject mo in query.Get())
                {
                    // Every sound device gets an element, even one where neither Name nor
                    // Manufacturer was present.
                    System.Xml.XmlElement SoundDeviceNode = dom.CreateElement("SoundDevice");
                    string attValue;
                    attValue = (mo["Name"] != null) ? mo["Name"] as string : string.Empty;
                    if (attValue != "") SoundDeviceNode.SetAttribute("Name", attValue);
                    attValue = (mo["Manufacturer"] != null) ? mo["Manufacturer"] as string : string.Empty;
                    if (attValue != "") SoundDeviceNode.SetAttribute("Manufacturer", attValue);
                    SoundDevicesNode.AppendChild(SoundDeviceNode);
                }
                SnapShotNode.AppendChild(SoundDevicesNode);
            }
            catch { }
            #endregion
            #region VideoControler
            try
            {
                System.Xml.XmlElement VideoControllersNode = dom.CreateElement("VideoControllers");

                ManagementObjectSearcher query;
                query = new ManagementObjectSearcher(@"root\CIMV2",
                    "SELECT * FROM Win32_VideoController");
                foreach (ManagementObject mo in query.Get())
                {
                    // The video values are unboxed as uint or ushort. If any one has a different
                    // boxed type, the cast throws and the catch drops all VideoControllers.
                    System.Xml.XmlElement VideoControllerNode = dom.CreateElement("VideoController");
                    string attValue;
                    attValue = (mo["Name"] != null) ? mo["Name"] as string : string.Empty;
                    if (attValue != "") VideoControllerNode.SetAttribute("Name", attValue);
                    attValue = (mo["AdapterRAM"] != null) ? Convert.ToString((uint)mo["AdapterRAM"]) : string.Empty;
                    if (attValue != "") VideoControllerNode.SetAttribute("AdapterRAM", attValue);
                    attValue = (mo["MaxRefreshRate"] != null) ? Convert.ToString((uint)mo["MaxRefreshRate"]) : string.Empty;
                    if (attValue != "") VideoControllerNode.SetAttribute("MaxRefreshRate", attValue);
                    attValue = (mo["MinRefreshRate"] != null) ? Convert.ToString((uint)mo["MinRefreshRate"]) : string.Empty;
                    if (attValue != "") VideoControllerNode.SetAttribute("MinRefreshRate", attValue);
                    // VideoArchitecture and VideoMemoryType are written as raw numeric codes.
                    attValue = (mo["VideoArchitecture"] != null) ? Convert.ToString((ushort)mo["VideoArchitecture"]) : string.Empty;
                    if (attValue != "") VideoControllerNode.SetAttribute("VideoArchitecture", attValue);
                    attValue = (mo["VideoMemoryType"] != null) ? Convert.ToString((ushort)mo["VideoMemoryType"]) : string.Empty;
                    if (attValue != "") VideoControllerNode.SetAttribute("VideoMemoryType", attValue);
                    VideoControllersNode.AppendChild(VideoControllerNode);
                }
                SnapShotNode.AppendChild(VideoControllersNode);
            }
            catch { }
            #endregion
            #region Displays
            try
            {
                System.Xml.XmlElement DisplaysNode = dom.CreateElement("Displays");
                // Adapters and monitors are enumerated once here; the loop below matches each
                // screen against this list.
                DisplayDeviceCollection displayDevices = GetDisplays();
                foreach (Screen screen in Screen.AllScreens)
                {
                    System.Xml.XmlElement ScreenNode = dom.CreateElement("Display");
                    ScreenNode.SetAttribute("DeviceName", screen.DeviceName);
                    foreach (var display in displayDevices)
                    {
                        // Monitor entries carry names that extend the screen's adapter name, which
                        // is why Contains is used. When several monitors match one screen, each
                        // match overwrites the same four attributes, and the last match remains.
                        if (display.DeviceName.Contains(screen.DeviceName))
                        {
                            ScreenNode.SetAttribute("FriendlyName", display.DeviceString);
                            ScreenNode.SetAttribute("DeviceID", display.DeviceID);
                            ScreenNode.SetAttribute("DeviceKey", display.DeviceKey);
                            ScreenNode.SetAttribute("StateFlags", display.StateFlags.ToString());
                        }
                    }
                    // Rectangle.ToString writes the form "{X=0,Y=0,Width=1920,Height=1080}".
                    ScreenNode.SetAttribute("Bounds", screen.Bounds.ToString());
                    // This is the .NET type name of the Screen object, so it is the same text for
                    // every display.
                    ScreenNode.SetAttribute("Type", screen.GetType().ToString());
                    ScreenNode.SetAttribute("WorkingArea", screen.WorkingArea.ToString());
                    // Written as "True" or "False".
                    ScreenNode.SetAttribute("PrimaryScreen", screen.Primary.ToString());
                    DisplaysNode.AppendChild(ScreenNode);
                }
                SnapShotNode.AppendChild(DisplaysNode);
            }
            catch { }
            #endregion
            #region Printers
            try
            {
                System.Xml.XmlElement PrintersNode = dom.CreateElement("Printers");

                ManagementObjectSearcher query;
                query = new ManagementObjectSearcher(@"root\CIMV2",
                    "SELECT * FROM Win32_Printer");
                foreach (ManagementObject mo in query.Get())
                {
                    System.Xml.XmlElement PrinterNode = dom.CreateElement("Printer");
                    string attValue;
                    attValue = (mo["Name"] != null) ? mo["Name"] as string : string.Empty;
                    if (attValue != "") PrinterNode.SetAttribute("Name", attValue);
                    attValue = (mo["DriverName"] != null) ? mo["DriverName"] as string : string.Empty;
                    // The driver name is trimmed of surrounding whitespace; the printer name is
                    // stored as it is.
                    if (attValue != "") PrinterNode.SetAttribute("DriverName", attValue.Trim());
                    attValue = (mo["HorizontalResolution"] != null) ? Convert.ToString((uint)mo["HorizontalResolution"]) : string.Empty;
                    if (attValue != "") PrinterNode.SetAttribute("HorizontalResolution", attValue);
                    attValue = (mo["VerticalResolution"] != null) ? Convert.ToString((uint)mo["VerticalResolution"]) : string.Empty;
                    if (attValue != "") PrinterNode.SetAttribute("VerticalResolution", attValue);
                    PrintersNode.AppendChild(PrinterNode);
                }
                SnapShotNode.AppendChild(PrintersNode);
            }
            catch { }
            #endregion
            #region Drivers
            try
            {
                System.Xml.XmlElement DriversNode = dom.CreateElement("Drivers");

                ManagementObjectSearcher query;
                query = new ManagementObjectSearcher(@"root\CIMV2",
                    "SELECT * FROM Win32_PnPSignedDriver");
                foreach (ManagementObject mo in query.Get())
                {                    
                    string Version = "";
                    string PnPID = "";
                    string DriverName = "";
                    string Date = "";
                    // Reading the properties of one driver is guarded on its own. A failure skips
                    // only that driver, and the loop continues with the next one.
                    try
                    {
                        Version = (mo["DriverVersion"] != null) ? mo["DriverVersion"].ToString() : string.Empty;
                        PnPID= (mo["HardWareID"] != null) ? mo["HardWareID"].ToString() : string.Empty;
                        DriverName = (mo["Description"] != null) ? mo["Description"].ToString() : string.Empty;
                        Date = (mo["DriverDate"] != null) ? mo["DriverDate"].ToString() : string.Empty;
                    }
                    catch
                    {                       
                       continue;
                    }
                    // Drivers without a version or a description are left out. PnPID and the date
                    // may still be empty in the elements that are written.
                    if (Version == "" || DriverName == "") continue;
                    System.Xml.XmlElement DriverNode = dom.CreateElement("Driver");
                    DriverNode.SetAttribute("Name", DriverName);
                    DriverNode.SetAttribute("PnPID", PnPID);
                    DriverNode.SetAttribute("Version", Version);
                    // DriverDate is cut to its first eight characters, the date part; a shorter or
                    // empty date is kept as it is.
                    DriverNode.SetAttribute("ReleaseDate", Date.Length > 8 ? Date.Substring(0, 8) : Date);
                    DriversNode.AppendChild(DriverNode);
                }
                SnapShotNode.AppendChild(DriversNode);
            }
            catch { }
            #endregion
            #region EventErrors
            // Unlike the other sections, this call has no surrounding try, and GetEventErrors
            // catches nothing. An exception there therefore leaves this method before the file is
            // written or anything is returned.
            GetEventErrors(ref dom, ref SnapShotNode);
            #endregion
            // The root becomes the document element only now, after every section has appended to
            // it.
            dom.AppendChild(SnapShotNode);
            // Indentation is applied only to the copy written to the file; the returned string is
            // the compact OuterXml.
            var ssout = FormatXml(dom.OuterXml);
            // WriteAllText replaces any existing file. An IO or permission failure throws out of
            // the method, and no XML is then returned.
            File.WriteAllText(@"C:\snapshot.txt", ssout);
            return dom.OuterXml;
        }

        /// <summary>
        /// A method which formats the xml file.
        /// </summary>
        /// <param name="xml">Xml string to be formatedt.</param>
        private static string FormatXml(string xml)
        {
            try
            {
                // Parsing into an XDocument and calling ToString yields indented XML. On a parse
                // failure the input is returned unchanged, so the caller still has something to
                // write.
                XDocument doc = XDocument.Parse(xml);
                return doc.ToString();                
            }
            catch (Exception)
            {
                return xml;
            }
        }

        /// <summary>
        /// This methods grabs the errors in the event logs.
        /// </summary>
        public static void GetEventErrors(ref System.Xml.XmlDocument xmlDoc, ref System.Xml.XmlElement SnapShotNode)
        {
            // Builds EventErrors with three children in a fixed order: System, Application and
            // Security. Each child holds only the entries whose type is Error.
            System.Xml.XmlElement errors = xmlDoc.CreateElement("EventErrors");
            #region SystemErrors
            System.Xml.XmlElement SystemErrors = xmlDoc.CreateElement("SystemEventErrors");
            // "." names the local machine. Entries enumerates the whole log, so the work grows
            // with the size of the log.
            EventLog myNewLog = new EventLog("system", ".");
            EventLogEntryCollection logEntryCollection = myNewLog.Entries;
            foreach (EventLogEntry entry in logEntryCollection)
            {
                if (entry.EntryType == EventLogEntryType.Error)
                {
                    System.Xml.XmlElement SystemErrorNode = xmlDoc.CreateElement("SystemEventError");
                    // InstanceId is used, which is the full resource identifier and can differ
                    // from the short event number when qualifier bits are set.
                    SystemErrorNode.SetAttribute("EventID", entry.InstanceId.ToString());
                    SystemErrorNode.SetAttribute("Source", entry.Source);
                    // The short date and time formats of the current culture are joined with a
                    // space, so seconds are dropped and the text varies with the culture.
                    SystemErrorNode.SetAttribute("TimeGenerated", entry.TimeGenerated.ToShortDateString() + " " + entry.TimeGenerated.ToShortTimeString());
                    SystemErrorNode.SetAttribute("Message", entry.Message);
                    SystemErrors.AppendChild(SystemErrorNode);
                }
            }
            // The log is disposed before the variable is reused for the next log.
            myNewLog.Dispose();
            errors.AppendChild(SystemErrors);
            #endregion
            #region ApplicationErrors
            System.Xml.XmlElement ApplicationErrors = xmlDoc.CreateElement("ApplicationEventErrors");
            myNewLog = new EventLog("application", ".");
            logEntryCollection = myNewLog.Entries;
            foreach (EventLogEntry entry in logEntryCollection)
            {
                if (entry.EntryType == EventLogEntryType.Error)
                {
                    System.Xml.XmlElement SystemErrorNode = xmlDoc.CreateElement("ApplicationEventError");
                    SystemErrorNode.SetAttribute("EventID", entry.InstanceId.ToString());
                    SystemErrorNode.SetAttribute("Source", entry.Source);
                    SystemErrorNode.SetAttribute("TimeGenerated", entry.TimeGenerated.ToShortDateString() + " " + entry.TimeGenerated.ToShortTimeString());
                    SystemErrorNode.SetAttribute("Message", entry.Message);
                    ApplicationErrors.AppendChild(SystemErrorNode);
                }
            }
            myNewLog.Dispose();
            errors.AppendChild(ApplicationErrors);
            #endregion
            #region SecurityErrors
            System.Xml.XmlElement SecurityErrors = xmlDoc.CreateElement("SecurityEventErrors");
            // The same Error filter applies here, so entries of the audit types in this log are
            // not taken.
            myNewLog = new EventLog("security", ".");
            logEntryCollection = myNewLog.Entries;
            foreach (EventLogEntry entry in logEntryCollection)
            {
                if (entry.EntryType == EventLogEntryType.Error)
                {
                    System.Xml.XmlElement SystemErrorNode = xmlDoc.CreateElement("SecurityEventError");
                    SystemErrorNode.SetAttribute("EventID", entry.InstanceId.ToString());
                    SystemErrorNode.SetAttribute("Source", entry.Source);
                    SystemErrorNode.SetAttribute("TimeGenerated", entry.TimeGenerated.ToShortDateString() + " " + entry.TimeGenerated.ToShortTimeString());
                    SystemErrorNode.SetAttribute("Message", entry.Message);
                    SecurityErrors.AppendChild(SystemErrorNode);
                }
            }
            myNewLog.Dispose();
            errors.AppendChild(SecurityErrors);
            #endregion
            // The combined element is appended to the caller's root, which is the same object the
            // caller later attaches to the document.
            SnapShotNode.AppendChild(errors);
        }

        /// <summary>
        /// This method returns a collection with monitor informations.
        /// </summary>
        public static DisplayDeviceCollection GetDisplays()
        {
            // Enumerates in two levels: the outer loop walks display adapters by passing a null
            // device, and the inner loop walks the monitors attached to each adapter name. Only
            // inner (monitor) entries are added to the collection.
            DisplayDeviceCollection collDisplayDevices = new DisplayDeviceCollection();

            DISPLAY_DEVICE d;
            d = new DISPLAY_DEVICE();
            // cb must be set before the first call, or the API cannot tell the size of the struct.
            d.cb = Marshal.SizeOf(d);
            try
            {
                // The loop stops at the first index for which the API returns false, meaning no
                // device exists at that position.
                for (uint id = 0; EnumDisplayDevices(null, id, ref d, 1); id++)
                {
                    d.cb = Marshal.SizeOf(d);
                    // The adapter name is copied first, because the inner calls overwrite d in
                    // place with monitor data.
                    String DeviceName = d.DeviceName;
                    for (uint id2 = 0; EnumDisplayDevices(DeviceName, id2, ref d, 0); id2++)
                    {
                        // e copies the current monitor's fields out of d before the next inner
                        // call refills d.
                        DISPLAY_DEVICE e;
                        e = new DISPLAY_DEVICE();
                        e.cb = d.cb;
                        e.DeviceName = d.DeviceName;
                        e.DeviceString = d.DeviceString;
                        e.StateFlags = d.StateFlags;
                        e.DeviceID = d.DeviceID;
                        e.DeviceKey = d.DeviceKey;
                        collDisplayDevices.Add(e);
                        // cb is reset before each further call, so the API always receives the
                        // struct size.
                        d.cb = Marshal.SizeOf(d);
                    }
                    d.cb = Marshal.SizeOf(d);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are written to the console, and whatever was gathered before the
                // failure is still returned.
                Console.WriteLine(ex.ToString());
            }
            // May be empty; the Displays section then writes each screen without FriendlyName,
            // DeviceID, DeviceKey or StateFlags.
            return collDisplayDevices;
        }
    }
}
