// Stand-in of PowerPoint's object model (type CustomXMLPart).
using System.Xml.Linq;

namespace Microsoft.Office.Core
{
    public class CustomXMLPart : Microsoft.Office.Interop.PowerPoint.ComObject
    {
        readonly CustomXMLParts parts;

        internal CustomXMLPart(CustomXMLParts parts, string xml) { this.parts = parts; XML = xml; }

        public string XML { get; }
        public string NamespaceURI => string.IsNullOrEmpty(XML) ? "" : XDocument.Parse(XML).Root.Name.NamespaceName;
        public void Delete() => parts.list.Remove(this);
    }
}
