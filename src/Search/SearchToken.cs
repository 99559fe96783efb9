/*
 * Base class for the searchable pieces of an XML document. Each token supplies its text and source
 * position, and it also carries cursor state that a searcher keeps per token.
 */
using System;
using System.Xml;

namespace AutoMate.Tasks.Search
{
    public abstract class SearchToken
    {
        public abstract String Text
        {
            get;
            set;
        }
        public abstract int LineNumber { get; }
        public abstract int LinePosition { get; }

        public int LastOccurrencePosition { get; set; }
        public int Offset { get; set; }
        public Boolean NeedsDirectionChange { get; set; }

        /// <summary>
        /// Escapes by setting the text of a throwaway element and reading its markup back. Example:
        /// '&lt;' comes back as "&amp;lt;".
        /// </summary>
        public static string XmlEscape(string unescaped)
        {
            XmlDocument doc = new XmlDocument();
            XmlNode node = doc.CreateElement("root");
            node.InnerText = unescaped;
            return node.InnerXml;
        }

        /// <summary>
        /// Works in reverse by parsing the input as element content, so input that is not
        /// well-formed markup throws an XmlException.
        /// </summary>
        public static string XmlUnescape(string escaped)
        {
            XmlDocument doc = new XmlDocument();
            XmlNode node = doc.CreateElement("root");
            node.InnerXml = escaped;
            return node.InnerText;
        }
    }
}
