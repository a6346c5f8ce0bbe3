/*
 * Holds a download's generic state together with its transferred and total byte counts, and
 * converts them to and from XML by hand through IXmlSerializable. WriteXml emits one DownloadState
 * element that carries the three values as attributes, and ReadXml takes them back from that
 * element's attributes. The setters are private, so values come only from the constructor or from
 * ReadXml.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace PrisaRix.WindowsService
{
    public class DownloadState : IXmlSerializable
    {
        private DownloadManagerImpl.GenericDownloadState state;
        private UInt64 bytesTransferred;
        private UInt64 bytesTotal;

        public DownloadManagerImpl.GenericDownloadState State
        {
            get { return state; }
            private set { state = value; }
        }
        public UInt64 BytesTransferred
        {
            get { return bytesTransferred; }
            private set { bytesTransferred = value; }
        }
        public UInt64 BytesTotal
        {
            get { return bytesTotal; }
            private set { bytesTotal = value; }
        }

        /// <summary>
        /// Leaves the state at its default and both counts at zero until ReadXml fills them in.
        /// </summary>
        public DownloadState() : base() {}

        public DownloadState(DownloadManagerImpl.GenericDownloadState state, UInt64 bytesTransferred, UInt64 bytesTotal)
        {
            this.State = state;
            this.BytesTransferred = bytesTransferred;
            this.BytesTotal = bytesTotal;
        }

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return (null);
        }

        /// <summary>
        /// An exception while reading is thrown to the caller.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            // When Read finds no further node, the object keeps its current values.
            if (reader.Read())
            {
                // Enum.Parse expects the enum name that WriteXml produces with ToString; a missing
                // attribute gives null and makes the parse throw.
                this.State = (DownloadManagerImpl.GenericDownloadState)Enum.Parse(typeof(DownloadManagerImpl.GenericDownloadState), reader.GetAttribute("state"));
                this.BytesTransferred = UInt64.Parse(reader.GetAttribute("trnsf"));
                this.BytesTotal = UInt64.Parse(reader.GetAttribute("total"));
                // This consumes the element's start tag and checks that its name is DownloadState,
                // then ReadEndElement expects its closing tag.
                reader.ReadStartElement("DownloadState");
                reader.ReadEndElement();
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("DownloadState");
            writer.WriteAttributeString("state", this.State.ToString());
            writer.WriteAttributeString("trnsf", this.BytesTransferred.ToString());
            writer.WriteAttributeString("total", this.BytesTotal.ToString());
            writer.WriteEndElement();
        }

    }
}
