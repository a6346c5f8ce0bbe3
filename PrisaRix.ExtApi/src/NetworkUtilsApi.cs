using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Xml;

namespace PrisaRix.ExtApi
{
    /// <summary>
    /// Network state for the tray (whether to download, whether to ask first on mobile broadband) and for the
    /// system snapshot, read from the machine's network interfaces.
    /// </summary>
    public static class NetworkUtilsApi
    {
        #region Connection state

        /// <summary>
        /// True when any interface other than loopback is up.
        /// </summary>
        public static bool IsNetworkConnected()
        {
            return GetConnectedInterfaces().Count > 0;
        }

        /// <summary>
        /// True when a mobile broadband (WWAN) interface is up.
        /// </summary>
        public static bool NetworkConnectionIsWwan()
        {
            foreach (NetworkInterface ni in GetConnectedInterfaces())
            {
                if (IsWwan(ni))
                    return true;
            }
            return false;
        }

        #endregion

        #region Snapshot

        /// <summary>
        /// Appends a Network node to the snapshot: connection state and one Adapter per connected interface.
        /// Never throws (the snapshot's caller does not catch); a failure leaves the Network node out.
        /// </summary>
        public static void GetNetworkInfo(ref XmlDocument xmlDoc, ref XmlElement snapShotNode)
        {
            try
            {
                List<NetworkInterface> connected = GetConnectedInterfaces();
                XmlElement networkNode = xmlDoc.CreateElement("Network");
                networkNode.SetAttribute("Connected", (connected.Count > 0).ToString());
                networkNode.SetAttribute("WWAN", NetworkConnectionIsWwan().ToString());

                foreach (NetworkInterface ni in connected)
                {
                    XmlElement adapterNode = xmlDoc.CreateElement("Adapter");
                    adapterNode.SetAttribute("Name", ni.Name);
                    if (!string.IsNullOrEmpty(ni.Description))
                        adapterNode.SetAttribute("Description", ni.Description);
                    adapterNode.SetAttribute("Type", ni.NetworkInterfaceType.ToString());
                    networkNode.AppendChild(adapterNode);
                }

                snapShotNode.AppendChild(networkNode);
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Helpers

        private static List<NetworkInterface> GetConnectedInterfaces()
        {
            var connected = new List<NetworkInterface>();
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus == OperationalStatus.Up &&
                    ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    connected.Add(ni);
            }
            return connected;
        }

        private static bool IsWwan(NetworkInterface ni)
        {
            return ni.NetworkInterfaceType == NetworkInterfaceType.Wwanpp ||
                   ni.NetworkInterfaceType == NetworkInterfaceType.Wwanpp2;
        }

        #endregion
    }
}
