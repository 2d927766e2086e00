// Stand-in of PowerPoint's object model (type CustomLayouts).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class CustomLayouts : ComObject, IEnumerable
    {
        /// <summary>
        /// Every master gets these same seven layouts in this order, whatever the design holds, and
        /// nothing here adds or removes one.
        /// </summary>
        static readonly (string Name, PpSlideLayout Layout)[] Office =
        {
            ("Title Slide", PpSlideLayout.ppLayoutTitle), ("Title and Content", PpSlideLayout.ppLayoutText), ("Section Header", PpSlideLayout.ppLayoutCustom),
            ("Two Content", PpSlideLayout.ppLayoutTwoColumnText), ("Comparison", PpSlideLayout.ppLayoutCustom), ("Title Only", PpSlideLayout.ppLayoutTitleOnly),
            ("Blank", PpSlideLayout.ppLayoutBlank),
        };
        readonly List<CustomLayout> list;

        internal CustomLayouts(Master master)
        {
            Owner = master;
            list = Office.Select(o => new CustomLayout(master, o.Name, o.Layout)).ToList();
        }

        internal int IndexOf(PpSlideLayout layout) => Math.Max(0, list.FindIndex(l => l.Layout == layout)) + 1;

        public dynamic Parent => Owner;
        public int Count => list.Count;
        public CustomLayout Item(object Index) => Index is string n ? list.First(l => l.Name == n) : list[Convert.ToInt32(Index) - 1];
        [IndexerName("_Default")] public CustomLayout this[object Index] => Item(Index);
        public IEnumerator GetEnumerator() => list.GetEnumerator();
    }
}
