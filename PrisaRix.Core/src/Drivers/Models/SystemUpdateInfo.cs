using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PrisaRix.Core.WCF;

namespace PrisaRix.Core.Drivers.Models {
    /// <summary>
    /// What a scan found on this system (system, BIOS, devices), and the update entries of the catalogs, which
    /// share the <see cref="UpdateInfo"/> model with the scanned devices.
    /// </summary>
    public class SystemUpdateInfo {
        public SystemInformation systemInformation;
        public BiosInformation biosInformation;
        public List<UpdateInfo> pnpDevices;

        #region System and BIOS

        public class SystemInformation {
            public string productName;
            public OSIdentification osIdentification;

            public class OSIdentification {
                public string OSCode;
                public string name;
                public string vendor;
                public string architecture;
                public string majorVersion;
                public string minorVersion;
                public string spMajorVersion;
                public string spMinorversion;
                public string locale;
            }
        }

        public class BiosInformation {
            public string version;
        }

        #endregion

        #region Update

        /// <summary>
        /// One scanned device, or one driver, application or BIOS package of the catalogs, or one queued download
        /// or installation.
        /// </summary>
        public class UpdateInfo {
            public List<PciInfo> pciInfo;
            public List<SystemInformation.OSIdentification> OSInfo;
            public List<string> LOBInfo;
            public List<string> SystemIDInfo;
            private string _pnpIdString;
            public string display;
            public string packageID;
            public string packageType;
            public string ComponentType;
            public string driverVersion;
            public string torritixVersion;
            public string releaseDate;
            public string dateTime;
            public string Criticality;
            public string RemoteFilePath;
            public string DownloadUrl;
            public string hash;
            public string size;
            public string SilentInstall;
            public bool reboot;
            public long catalogPosition;
            public UpdateStatus status;
            public bool Installed;

            public UpdateInfo() {
            }

            public UpdateInfo(UpdateInfo other) {
                pciInfo = other.pciInfo;
                OSInfo = other.OSInfo;
                LOBInfo = other.LOBInfo;
                SystemIDInfo = other.SystemIDInfo;
                pnpIdString = other.pnpIdString;
                display = other.display;
                packageID = other.packageID;
                packageType = other.packageType;
                ComponentType = other.ComponentType;
                driverVersion = other.driverVersion;
                torritixVersion = other.torritixVersion;
                releaseDate = other.releaseDate;
                dateTime = other.dateTime;
                Criticality = other.Criticality;
                RemoteFilePath = other.RemoteFilePath;
                DownloadUrl = other.DownloadUrl;
                hash = other.hash;
                size = other.size;
                SilentInstall = other.SilentInstall;
                reboot = other.reboot;
                catalogPosition = other.catalogPosition;
                status = other.status;
                Installed = other.Installed;
            }

            /// <summary>
            /// The ID of the scanned device a driver is for; an app or BIOS package has none, so its package ID stands
            /// in (the Controller and the tray tell the updates apart by it: Update.UniqueID).
            /// </summary>
            public string pnpIdString {
                get { return _pnpIdString ?? packageID; }
                set { _pnpIdString = value; }
            }

            /// <summary>
            /// The package's download folder: one folder per package under the product's data folder.
            /// </summary>
            public string LocalDestinationDirectory {
                get { return Path.Combine(Constants.File.AppDataPath, "Downloads", packageID ?? string.Empty); }
            }

            public string LocalDestinationFile {
                get { return Path.Combine(LocalDestinationDirectory, Path.GetFileName((RemoteFilePath ?? DownloadUrl ?? string.Empty).Replace('\\', '/'))); }
            }

            /// <summary>
            /// The digits of the package ID ("R123456" gives 123456), 0 when it has none.
            /// </summary>
            public long PackageIdNumeric {
                get {
                    string digits = new string((packageID ?? string.Empty).Where(char.IsDigit).ToArray());
                    long id;
                    return long.TryParse(digits, out id) ? id : 0;
                }
            }

            /// <summary>
            /// The catalog's checksum is the MD5 of the package file, in hex.
            /// </summary>
            public bool MatchesExpectedHash() {
                if (string.IsNullOrEmpty(hash) || !System.IO.File.Exists(LocalDestinationFile))
                    return false;
                using (var md5 = MD5.Create())
                using (var stream = System.IO.File.OpenRead(LocalDestinationFile)) {
                    string actual = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty);
                    return string.Equals(actual, hash.Trim(), StringComparison.OrdinalIgnoreCase);
                }
            }

            /// <summary>
            /// The package file carries an Authenticode signature whose signer names Torritix and whose certificate
            /// is within its validity period.
            /// </summary>
            public bool IsSignedByTorritix() {
                try {
                    var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(LocalDestinationFile));
                    return signer.Subject.IndexOf("Torritix", StringComparison.OrdinalIgnoreCase) >= 0
                           && DateTime.Now >= signer.NotBefore && DateTime.Now <= signer.NotAfter;
                }
                catch (Exception) {
                    return false;
                }
            }

            public static Guid GetBigId(UpdateInfo pnpDevice) {
                if (pnpDevice == null)
                    return Guid.Empty;
                return MiscUtils.MakeGuid(pnpDevice.PackageIdNumeric, Convert.ToInt64(pnpDevice.size));
            }

            public class PciInfo {
                public string vendorId;
                public string deviceId;
                public string subDeviceId;
                public string subVendorId;
                public string driverVersion;
            }
        }

        #endregion
    }

    /// <summary>
    /// The updates found by the last scan (kept in the service's State settings).
    /// </summary>
    public class PnpDeviceList {
        public List<SystemUpdateInfo.UpdateInfo> PnPDeviceList { get; set; }

        public PnpDeviceList() {
            PnPDeviceList = new List<SystemUpdateInfo.UpdateInfo>();
        }
    }
}
