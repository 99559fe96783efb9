/*
 * Exposes an element's text as a searchable token. Its position is taken once, when Element is
 * set: the line comes from the element, and the column comes from its first child node, where the
 * text begins.
 */
using System;
using System.Xml;
using System.Xml.Linq;

namespace AutoMate.Tasks.Search
{
    public class ElementSearchToken : SearchToken
    {
        public XElement Element
        {
            get { return m_Element; }
            set
            {
                m_Element = value;
                // Needs an element that has at least one child node and line info. The stored
                // position does not follow later edits to the tree.
                linePos = ((IXmlLineInfo)Element.FirstNode).LinePosition;
                lineNum = ((IXmlLineInfo)Element).LineNumber;
            }
        }

        private XElement m_Element;
        private int linePos;
        private int lineNum;

        public override int LineNumber
        {
            get { if (Element != null) { return lineNum; } else return -1; }
        }

        public override int LinePosition
        {
            get
            {
                if (Element != null)
                {
                    return linePos - 1;
                }
                else return -1;
            }
        }

        public override string Text
        {
            // Value joins all descendant text. Setting it replaces the element's children with a
            // single text node.
            get { if (Element != null) { return Element.Value; } else return String.Empty; }
            set
            {
                if (Element != null)
                {
                    Element.Value = value;
                }
            }
        }
    }
}
