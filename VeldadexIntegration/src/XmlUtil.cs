using System.Xml;

namespace Veldadex.Integration
{
    public static class XmlUtil
    {
        /// <summary>
        /// Appends one child element holding the value's text; a null value gives an empty element.
        /// </summary>
        public static XmlElement AddSubElement(XmlDocument doc, XmlNode parent, string name, object value)
        {
            var element = doc.CreateElement(name);
            element.InnerText = value?.ToString() ?? "";
            parent.AppendChild(element);
            return element;
        }
    }
}
