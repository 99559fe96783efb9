using System;
using System.Linq;
using System.Xml;

namespace AutoMate.Plugins
{
    public static class AmPluginComponent
    {
        /// <summary>
        /// Reads one step's markup: the element's name is the action tag and its ACTIVITY attribute
        /// the activity id ("" when there is none). A block's unclosed start tag, such as
        /// "&lt;AMIF EXPRESSION="1"&gt;", is closed with a '/' before its last '&gt;' first.
        /// </summary>
        public static AmlParam CreateParam(string aml)
        {
            var doc = new XmlDocument();
            try
            {
                doc.LoadXml(aml);
            }
            catch (XmlException)
            {
                doc.LoadXml(aml.Insert(aml.LastIndexOf('>'), "/"));
            }

            return new AmlParam
            {
                ActionTag = doc.DocumentElement.Name,
                ActivityId = doc.DocumentElement.GetAttribute("ACTIVITY")
            };
        }

        /// <summary>
        /// The first attribute of type T on the type, or null when it has none.
        /// </summary>
        public static T GetFirstAttribute<T>(Type type) where T : Attribute
        {
            return type.GetCustomAttributes(typeof(T), true).FirstOrDefault() as T;
        }
    }
}
