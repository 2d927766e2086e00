// Stand-in of PowerPoint's object model (type CustomXMLParts).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace Microsoft.Office.Core
{
    public class CustomXMLParts : Microsoft.Office.Interop.PowerPoint.ComObject, IEnumerable
    {
        internal List<CustomXMLPart> list = new List<CustomXMLPart>();
        CustomXMLParts owner;

        public int Count => list.Count;
        public CustomXMLPart Item(object Index) => list[System.Convert.ToInt32(Index) - 1];
        [IndexerName("_Default")] public CustomXMLPart this[object Index] => Item(Index);
        public IEnumerator GetEnumerator() => list.ToList().GetEnumerator();

        public CustomXMLPart Add(string XML = "", object SchemaCollection = null)
        {
            // XML and SchemaCollection are not checked here, so malformed text is stored, while
            // Office rejects it on Add.
            var part = new CustomXMLPart(owner ?? this, XML);
            (owner ?? this).list.Add(part);
            return part;
        }

        public CustomXMLParts SelectByNamespace(string NamespaceURI) =>
            new CustomXMLParts { owner = owner ?? this, list = list.Where(p => p.NamespaceURI == NamespaceURI).ToList() };
    }
}
