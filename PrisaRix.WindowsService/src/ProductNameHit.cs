/*
 * Holds one XmlNode together with an integer weight, as a plain mutable pair with no logic of its
 * own.
 */
using PrisaRix.Core.Drivers.Models;
using System.Xml;

namespace PrisaRix.WindowsService
{
    public class ProductNameHit
    {
        private XmlNode _hitNode;
        private int _weight;

        public XmlNode hitNode
        {
            get { return _hitNode; }
            set { _hitNode = value; }
        }
        public int weight
        {
            get { return _weight; }
            set { _weight = value; }
        }
    }
}
