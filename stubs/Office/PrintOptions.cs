// Stand-in of PowerPoint's object model (types PrintOptions, PrintRanges, PrintRange).
using System.Collections.Generic;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class PrintOptions : ComObject
    {
        public PrintRanges Ranges => Part<PrintRanges>();
    }

    public class PrintRanges : ComObject
    {
        internal List<PrintRange> list = new List<PrintRange>();

        public int Count => list.Count;
        public void ClearAll() => list.Clear();
        public PrintRange Add(int Start, int End) { var r = new PrintRange { Start = Start, End = End }; list.Add(r); return r; }
        /// <summary>
        /// A bad 1-based index throws ArgumentOutOfRangeException, where PowerPoint raises a
        /// COMException.
        /// </summary>
        public PrintRange Item(int Index) => list[Index - 1];
    }

    public class PrintRange : ComObject
    {
        public int Start { get; internal set; }
        public int End { get; internal set; }
    }
}
