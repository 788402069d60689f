//****************************************************************************
//
//  File Name:       TextXmlSaver.cs
//  Class/Namespace: TextXmlSaver / Calmelia.CanSnifferModel
//
//****************************************************************************
//
//  Description:
//      Xml saver for notepad text
//
//****************************************************************************

using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using System.Xml;

using MPProject.XMLLibrary;

namespace Calmelia.CanSnifferModel
{
    /// <summary>
    /// Xml Saver for notepad text
    /// </summary>
    public class TextXMlSaver : IExtendedXmlSerializable, IXmlSerializable, INotifyPropertyChanged
    {
        #region Members

        /// <summary>
        /// Raises PropertyChanged on every assignment, including the one made by ReadXml.
        /// </summary>
        public string Text
        {
            get { return text; }
            set
            {
                text = value;
                NotifyPropertyChange("Text");
            }
        }

        private string text;
        /// <summary>
        /// Name of the element that holds the text, used both for writing and for reading back.
        /// </summary>
        private string mainNode;

        #endregion

        #region Constructors/Destructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="mainNode">XML main node for saving</param>
        public TextXMlSaver(string mainNode)
        {
            this.mainNode = mainNode;
        }

        #endregion

        #region IExtendedXmlSerializable Members

        /// <summary>
        /// Looks for a direct child element named mainNode under the given node. If there is none,
        /// Text keeps its current value.
        /// </summary>
        public virtual void ReadXml(XmlNode xmlNode)
        {
            //Return if main node doesnt exists
            var mainNode = xmlNode[this.mainNode];
            // The multiline pattern removes each whitespace-only line together with the line
            // breaks after it. For example, "a\r\n   \r\nb" becomes "a\r\nb", while a line with
            // text after leading spaces stays.
            if (mainNode != null && mainNode.InnerText != null)
            {
                //Delete whitespace-only lines from xml text
                this.Text = Regex.Replace(
                    mainNode.InnerText, "^\\s+$[\\r\\n]*", "", RegexOptions.Multiline);
            }
        }

        #endregion

        #region IXmlSerializable Members

        /// <summary>
        /// Reading works only through ReadXml(XmlNode). The schema and reader-based members of
        /// IXmlSerializable throw NotSupportedException.
        /// </summary>
        public virtual XmlSchema GetSchema()
        {
            throw new NotSupportedException();
        }

        public virtual void ReadXml(System.Xml.XmlReader reader)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Writes one element named mainNode holding the escaped text, which is the shape
        /// ReadXml(XmlNode) expects as a child of the node it receives.
        /// </summary>
        public virtual void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement(mainNode);
            writer.WriteValue(Text);
            writer.WriteEndElement();
        }

        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChange(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
