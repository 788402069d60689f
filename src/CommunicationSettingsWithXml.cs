/*
 * Reads and writes a CommunicationSettings object as one XML element, with its CAN speed, time
 * stamp, sent-returning and Bluetooth values stored as attributes. Writing goes through an
 * XmlWriter, but reading works only from an already loaded XmlNode; the XmlReader and schema
 * members of IXmlSerializable throw NotSupportedException. Reading changes the wrapped settings
 * object in place, so its setters, and any change notifications they raise, run for each value
 * read.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using MPProject.XMLLibrary;

namespace Calmelia.CanSnifferModel
{
    [Obsolete]
    public class CommunicationSettingsWithXml : IExtendedXmlSerializable, IXmlSerializable
    {
        public const string MainNode = "CommunicationSettings";
        private const string CANSpeed = "CANSpeed";
        private const string TimeStamp = "TimeStamp";
        private const string SentReturning = "SentReturning";
        private const string BlueTooth = "BlueTooth";

        private CommunicationSettings communicationSettings;

        public CommunicationSettingsWithXml(CommunicationSettings communicationSettings)
        {
            this.communicationSettings = communicationSettings;
        }

        /// <summary>
        /// Expects the parent of the settings element, not the element itself. When no child has
        /// that name, nothing changes.
        /// </summary>
        public void ReadXml(XmlNode xmlNode)
        {
            var main = xmlNode[MainNode];
            if (main != null)
            {
                bool tsValue;
                // A missing attribute is read as "false", so absent flags are reset rather than
                // kept. Text that bool.TryParse rejects leaves the current value as it was.
                if (bool.TryParse(main.Attributes[TimeStamp] != null ? main.Attributes[TimeStamp].Value : "false", out tsValue))
                    communicationSettings.TimeStamp = tsValue;

                bool sentValue;
                if (bool.TryParse(main.Attributes[SentReturning] != null ? main.Attributes[SentReturning].Value : "false", out sentValue))
                    communicationSettings.SentReturning = sentValue;

                bool bT;
                if (bool.TryParse(main.Attributes[BlueTooth] != null ? main.Attributes[BlueTooth].Value : "false", out bT))
                    communicationSettings.BlueTooth = bT;

                CANSpeed canSpeedValue;
                // A missing speed is read as "None". The speed changes only when that text, or the
                // attribute's own text, parses as a CANSpeed member name or number.
                if (Enum.TryParse<CANSpeed>(main.Attributes[CANSpeed] != null ? main.Attributes[CANSpeed].Value : "None",
                    out canSpeedValue))
                    communicationSettings.CANSpeed = canSpeedValue;
            }
        }

        public XmlSchema GetSchema()
        {
            throw new NotSupportedException();
        }

        public void ReadXml(XmlReader reader)
        {
            throw new NotSupportedException();
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement(MainNode);

            // Values are written with ToString, which gives "True"/"False" and enum member names.
            // The parsing in ReadXml accepts these back.
            writer.WriteAttributeString(CANSpeed, communicationSettings.CANSpeed.ToString());
            writer.WriteAttributeString(TimeStamp, communicationSettings.TimeStamp.ToString());
            writer.WriteAttributeString(SentReturning, communicationSettings.SentReturning.ToString());
            writer.WriteAttributeString(BlueTooth, communicationSettings.BlueTooth.ToString());

            writer.WriteEndElement();
        }
    }
}
