/*
 * Checks NetworkUtilsApi.GetNetworkInfo on the Linux machine that runs the tests. On success it
 * must append a Network element whose Adapter names equal the interfaces that /sys/class/net
 * reports as up; given a null document it must neither throw nor add anything.
 */
using System.IO;
using System.Linq;
using System.Xml;
using PrisaRix.ExtApi;
using Xunit;

namespace PrisaRix.Tests
{
    public class NetworkUtilsApiTests
    {
        // The machine's connected interfaces as Linux reports them: operstate "up", loopback excluded.
        private static string[] UpInterfaces()
        {
            // Each directory under /sys/class/net is one interface, and its operstate file holds
            // its state; the names are sorted to compare with the sorted adapter names.
            return Directory.GetDirectories("/sys/class/net").Select(Path.GetFileName)
                .Where(n => n != "lo" && File.ReadAllText("/sys/class/net/" + n + "/operstate").Trim() == "up")
                .OrderBy(n => n).ToArray();
        }

        [Fact]
        public void GetNetworkInfo_AppendsNetworkNodeWithConnectedAdapters()
        {
            // As SystemSnapShot.GetSystemSnapShot calls it.
            var dom = new XmlDocument();
            XmlElement snapShotNode = dom.CreateElement("SystemSnapShot");

            NetworkUtilsApi.GetNetworkInfo(ref dom, ref snapShotNode);

            var network = (XmlElement)snapShotNode.SelectSingleNode("Network");
            Assert.NotNull(network);
            string[] up = UpInterfaces();
            Assert.Equal(up, network.SelectNodes("Adapter").Cast<XmlElement>()
                .Select(a => a.GetAttribute("Name")).OrderBy(n => n).ToArray());
            // bool.ToString gives "True" or "False", so Connected is "True" only when some
            // non-loopback interface is up.
            Assert.Equal((up.Length > 0).ToString(), network.GetAttribute("Connected"));
        }

        [Fact]
        public void GetNetworkInfo_FailureLeavesSnapshotUnchanged()
        {
            // The snapshot does not catch around this call, so a failure must not throw.
            XmlDocument noDocument = null;
            XmlElement snapShotNode = new XmlDocument().CreateElement("SystemSnapShot");

            // No element can be made without a document, so the call has to return normally with
            // the node left empty.
            NetworkUtilsApi.GetNetworkInfo(ref noDocument, ref snapShotNode);

            Assert.False(snapShotNode.HasChildNodes);
        }
    }
}
