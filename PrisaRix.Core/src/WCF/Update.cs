using System.Runtime.Serialization;

namespace PrisaRix.Core.WCF {
    /// <summary>
    /// One update offered to the tray app (a driver, app or BIOS package of the scan).
    /// </summary>
    [DataContract]
    public class Update {
        [DataMember] public string UniqueID { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string Type { get; set; }
        [DataMember] public string Version { get; set; }
        [DataMember] public string Size { get; set; }
        [DataMember] public Criticality Criticality { get; set; }
        [DataMember] public UpdateStatus Status { get; set; }
        [DataMember] public string DownloadUrl { get; set; }
        [DataMember] public string LocalPath { get; set; }
    }
}
