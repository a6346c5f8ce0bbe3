using System.Collections.Generic;

namespace PrisaRix.WindowsService.Drivers.RemoteServices
{
    /// <summary>
    /// One device of a product's devices catalog: its driver ID, the vendor's version and its PnP IDs.
    /// </summary>
    public class Device
    {
        public string ID { get; set; }
        public string VendorVersion { get; set; }
        public List<string> PnP { get; set; }
    }
}
