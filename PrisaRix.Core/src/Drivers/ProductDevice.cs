using PrisaRix.Core.Drivers.Models;

namespace PrisaRix.Core.Drivers {
    /// <summary>
    /// A catalog driver that matches a scanned device, with how many parts of the PnP ID matched.
    /// </summary>
    public class ProductDevice {
        public int numPnpIdPartMatches { get; set; }
        public SystemUpdateInfo.UpdateInfo PnpDevice { get; set; }
        public SystemUpdateInfo.UpdateInfo ScannedPnpDevice { get; set; }
        public string scannedVersion { get; set; }
    }
}
