/*
 * Exposes one XML attribute's value as searchable text, together with where that value begins in
 * the source markup. Text is read and written in escaped form: the getter escapes the value, the
 * setter unescapes its input before storing it, and m_Replaced caches the last value seen.
 */
using System;
using System.Xml;
using System.Xml.Linq;

namespace AutoMate.Tasks.Search
{
    public class AttributeSearchToken : SearchToken
    {
        private String m_Replaced = String.Empty;
        public XAttribute Attribute { get; set; }

        public override int LineNumber
        {
            // The line comes from the line info stored at parse time and reads 0 if the document
            // was parsed without it.
            get { if (Attribute != null) { return ((IXmlLineInfo)Attribute).LineNumber; } else return -1; }
        }

        public override int LinePosition
        {
            get
            {
                // Adds the index of the first quote in the name="value" form to the attribute's
                // start column. Example: for name="x" the quote is at index 4, so 4 is added.
                if (Attribute != null)
                {
                    //return lastPath length plus length to beginning of attribute value
                    return ((IXmlLineInfo)Attribute).LinePosition + Attribute.ToString().IndexOf('\"');
                }
                else return -1;
            }
        }

        public override string Text
        {
            get
            {
                if (Attribute != null)
                {
                    // An empty cache is refilled from the attribute on every read, so an attribute
                    // with an empty value is read again each time.
                    if (m_Replaced == String.Empty)
                    {
                        m_Replaced = Attribute.Value;
                    }
                    return XmlEscape(m_Replaced);
                }
                else return String.Empty;
            }
            set
            {
                if (Attribute != null)
                {
                    Attribute.Value = XmlUnescape(value);
                    m_Replaced = Attribute.Value;
                }
            }
        }
    }
}
