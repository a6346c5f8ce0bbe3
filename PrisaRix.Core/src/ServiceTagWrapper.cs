namespace PrisaRix.Core {
    /// <summary>
    /// The machine's service tag: the serial number the BIOS reports.
    /// </summary>
    public static class ServiceTagWrapper {
        /// <summary>
        /// The service tag, or null when the BIOS reports none.
        /// </summary>
        public static string GetServiceTag() {
            string serial = WMIUtils.QueryFirst(WMIUtils.CimV2Namespace, "SELECT SerialNumber FROM Win32_BIOS", "SerialNumber");
            return serial.Length > 0 ? serial : null;
        }
    }
}
