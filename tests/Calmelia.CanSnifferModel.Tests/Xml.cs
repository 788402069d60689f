using System;
using System.Text;
using System.Xml;

namespace Calmelia.CanSnifferModel.Tests
{
    internal static class Xml
    {
        /// <summary>
        /// Lets write fill a root element, and gives that element back as read from the text.
        /// </summary>
        public static XmlElement Write(Action<XmlWriter> write)
        {
            var text = new StringBuilder();
            using (var writer = XmlWriter.Create(text))
            {
                writer.WriteStartElement("Settings");
                write(writer);
                writer.WriteEndElement();
            }
            var document = new XmlDocument();
            document.LoadXml(text.ToString());
            return document.DocumentElement;
        }
    }
}
