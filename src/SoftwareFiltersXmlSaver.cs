//****************************************************************************
//
//  File Name:       SoftwareFiltersXmlSaver.cs
//  Class/Namespace: SoftwareFiltersXmlSaver / Calmelia.CanSnifferModel
//
//****************************************************************************
//
//  Description:
//      Xml saver of software filters
//
//****************************************************************************

using System;

using System.Xml.Schema;
using System.Xml.Serialization;
using System.IO;
using Extended = MPProject.XMLLibrary;

namespace Calmelia.CanSnifferModel
{
    /// <summary>
    /// Saves and loads the manager's filters as Filter elements inside a SoftwareFilters element.
    /// XmlSerializer handles each entry, so the stored values are the public FilterForm, Comment
    /// and IsUsed properties.
    /// </summary>
    public class SoftwareFiltersXmlSaver : Extended.IExtendedXmlSerializable, IXmlSerializable
    {
        #region Constants

        private const string MainNode = "SoftwareFilters";
        private const string FilterType = "FilterType";

        #endregion

        #region Members

        private SoftwareFiltersManager softwareFilterManager;

        #endregion

        #region Constructors/Destructors

        public SoftwareFiltersXmlSaver(SoftwareFiltersManager softwareFilterManager)
        {
            this.softwareFilterManager = softwareFilterManager;
        }

        #endregion

        #region IExtendedXmlSerializable Members

        public void ReadXml(System.Xml.XmlNode xmlNode)
        {
            // Loading appends to the current filters without clearing them first. If there is no
            // SoftwareFilters child, nothing happens.
            var mainNode = xmlNode[MainNode];
            if (mainNode != null)
            {
                var serializer = new XmlSerializer(typeof(Filter));

                // Each child is read on its own from its outer XML. A child that fails to
                // deserialize is skipped, and the others still load.
                foreach (System.Xml.XmlNode childNode in mainNode.ChildNodes)
                    using (var node = new StringReader(childNode.OuterXml))
                        try {
                            // Deserialization has already set IsUsed when Add runs, so a used
                            // filter goes straight into the comparers.
                            softwareFilterManager.Add((Filter)serializer.Deserialize(node));
                        }
                        catch {}
            }
        }
        
        #endregion
        
        #region IXmlSerializable Members

        /// <summary>
        /// Only the XmlNode-based ReadXml is supported for reading; GetSchema and the reader-based
        /// ReadXml throw NotSupportedException.
        /// </summary>
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            throw new NotSupportedException();
        }

        public void ReadXml(System.Xml.XmlReader reader)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Filters are written in manager order, which is the order in which ReadXml adds them
        /// back.
        /// </summary>
        public void WriteXml(System.Xml.XmlWriter writer)
        {
            writer.WriteStartElement(MainNode);


            var serializator = new XmlSerializer(typeof(Filter));

            foreach (Filter filter in softwareFilterManager.Filters)
                serializator.Serialize(writer, filter);
   
           writer.WriteEndElement();
        }

        #endregion
    }
}
