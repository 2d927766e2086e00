// Stand-in of PowerPoint's object model (type DocumentWindows).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class DocumentWindows : ComObject, IEnumerable
    {
        readonly List<DocumentWindow> list;

        internal DocumentWindows(IEnumerable<DocumentWindow> windows) { list = windows.ToList(); }

        public int Count => list.Count;
        public DocumentWindow Item(int Index) => list[Index - 1];
        [IndexerName("_Default")] public DocumentWindow this[int Index] => Item(Index);
        public IEnumerator GetEnumerator() => list.GetEnumerator();
    }
}
