// Stand-in of PowerPoint's object model (type GradientStops).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Core
{
    public class GradientStops : Microsoft.Office.Interop.PowerPoint.ComObject, IEnumerable
    {
        List<GradientStop> List
        {
            get
            {
                var o = Peers != null ? (GradientStops)Peers[0] : this;
                if (!o.Props.TryGetValue("List", out var l)) o.Props["List"] = l = new List<GradientStop>();
                return (List<GradientStop>)l;
            }
        }

        public int Count => List.Count;
        public GradientStop Item(int Index) => List[Index - 1];
        [IndexerName("_Default")] public GradientStop this[int Index] => Item(Index);
        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();

        public void Insert(int RGB, float Position, float Transparency = 0, int Index = -1)
        {
            var s = new GradientStop { Owner = this };
            s.Color.RGB = RGB;
            s.Position = Position;
            s.Transparency = Transparency;
            List.Insert(Index < 1 ? List.Count : Math.Min(Index - 1, List.Count), s);
        }

        /// <summary>
        /// This removes down to no stops; PowerPoint refuses to leave fewer than two.
        /// </summary>
        public void Delete(int Index = -1) => List.RemoveAt(Index < 1 ? List.Count - 1 : Index - 1);

        internal void Reset(int fore, int back)
        {
            if (Peers != null) { foreach (GradientStops p in Peers) p.Reset(fore, back); return; }
            List.Clear();
            Insert(fore, 0f);
            Insert(back, 1f);
        }
    }
}
