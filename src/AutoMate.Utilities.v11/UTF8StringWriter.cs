using System.IO;
using System.Text;

namespace AutoMate.Utilities.v11
{
    /// <summary>
    /// A StringWriter that reports UTF-8, so that markup written through it declares utf-8.
    /// </summary>
    public class UTF8StringWriter : StringWriter
    {
        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }
    }
}
