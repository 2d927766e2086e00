// Stand-in of PowerPoint's object model (type DocumentProperties).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Core
{
    public class DocumentProperties : Microsoft.Office.Interop.PowerPoint.ComObject, IEnumerable
    {
        List<DocumentProperty> List => (List<DocumentProperty>)(Props.TryGetValue("List", out var l) ? l : Props["List"] = new List<DocumentProperty>());

        public int Count => List.Count;
        public DocumentProperty Item(object Index) => Index is string n ? List.First(p => string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase)) : List[Convert.ToInt32(Index) - 1];
        [IndexerName("_Default")] public DocumentProperty this[object Index] => Item(Index);
        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();

        /// <summary>
        /// Type, LinkToContent and LinkSource are ignored here and a repeated name is kept, while
        /// Office records the type and refuses a duplicate name.
        /// </summary>
        public DocumentProperty Add(string Name, bool LinkToContent, object Type = null, object Value = null, object LinkSource = null)
        {
            var p = new DocumentProperty { Owner = this };
            p.Props["Name"] = Name;
            p.Props["Value"] = Value;
            List.Add(p);
            return p;
        }
    }
}
