/*
 * Stand-in for the maker's XML library (MPProject.XMLLibrary): the interface that the library's
 * XML savers implement, reading from an XmlNode and writing to an XmlWriter.
 */
using System.Xml;

namespace MPProject.XMLLibrary
{
    public interface IExtendedXmlSerializable
    {
        void ReadXml(XmlNode xmlNode);
        void WriteXml(XmlWriter writer);
    }
}
