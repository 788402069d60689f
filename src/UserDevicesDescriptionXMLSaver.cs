/*
 * Loads and saves the user device description list as XML, under an element whose name is given to
 * the constructor. ReadXml(XmlNode) rebuilds UserDeviceDescription from the children of that
 * element. WriteXml writes each entry back as an "Elem" element with attributes. The XmlReader
 * read and GetSchema throw, so only the XmlNode path loads data.
 */
using MPProject.XMLLibrary;
using System;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.ComponentModel;

namespace Calmelia.CanSnifferModel
{
    public class UserDevicesDescriptionXMLSaver:IExtendedXmlSerializable, IXmlSerializable
    {
        /// <summary>
        /// These attribute names are shared by ReadXml and WriteXml. If they differ between the
        /// two, saved entries stop loading.
        /// </summary>
        private const string COMXML = "com";
        private const string MACXML = "MAC";
        private const string DescriptionXML = "Description";
        private string nodeName;


        public UserDevicesDescription UserDeviceDescription
        {
            get;
            private set;
        }

        public UserDevicesDescriptionXMLSaver(string nodeName)
        {
            this.nodeName = nodeName;
            
            // Starting with an empty list means WriteXml and callers never see null before any
            // load.
            UserDeviceDescription = new UserDevicesDescription();
        }

        #region IExtendedXmlSerializable Members

        public void ReadXml(XmlNode xmlNode)
        {
            XmlNode node = xmlNode[nodeName];
            // If the named element is missing, the current list is kept unchanged.
            if (node != null)
            {
                UserDeviceDescription = new UserDevicesDescription();
                foreach (XmlNode deviceNode in node.ChildNodes)
                {
                    // A child is loaded only if it has a Description attribute and at least a com
                    // or MAC attribute. Child element names are not checked.
                    if (deviceNode.Attributes[COMXML]!=null||deviceNode.Attributes[MACXML]!=null)
                    {
                        if (deviceNode.Attributes[DescriptionXML] != null)
                        {
                            UserDevicesDescription.DeviceInfo deviceInfo = new UserDevicesDescription.DeviceInfo() { Description = deviceNode.Attributes[DescriptionXML].Value };
                            if (deviceNode.Attributes[COMXML] != null)
                            {
                                deviceInfo.COM = deviceNode.Attributes[COMXML].Value;
                            }
                            if (deviceNode.Attributes[MACXML] != null)
                            {
                                deviceInfo.MAC = deviceNode.Attributes[MACXML].Value;
                            }
                            UserDeviceDescription.Ports.Add(deviceInfo);
                        }
                    }
                }
            }
        }

        public XmlSchema GetSchema()
        {
            throw new NotSupportedException();
        }

        public void ReadXml(System.Xml.XmlReader reader)
        {
            throw new NotSupportedException();
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement(nodeName);
            foreach (UserDevicesDescription.DeviceInfo info in UserDeviceDescription.Ports)
            {
                writer.WriteStartElement("Elem");
                writer.WriteAttributeString(COMXML, info.COM);
                writer.WriteAttributeString(DescriptionXML,info.Description);
                // MAC is written only when it is set. For example, an entry with COM "COM3",
                // Description "Bench" and MAC null reloads with MAC still null.
                if (info.MAC != null)
                {
                    writer.WriteAttributeString(MACXML, info.MAC);
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        #endregion
    }
}
