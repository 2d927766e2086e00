// Stand-in of PowerPoint's object model (type ShapeNodes).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class ShapeNodes : ComObject, IEnumerable
    {
        readonly Shape shape;

        internal ShapeNodes(Shape shape) { this.shape = shape; Owner = shape; }

        List<NodePoint> List => shape.NodeList ?? (shape.NodeList = new List<NodePoint>());

        public dynamic Parent => shape;
        public int Count => List.Count;
        public ShapeNode Item(object Index) => new ShapeNode(shape, List[Convert.ToInt32(Index) - 1]);
        [IndexerName("_Default")] public ShapeNode this[object Index] => Item(Index);
        public IEnumerator GetEnumerator() => List.Select(n => new ShapeNode(shape, n)).ToList().GetEnumerator();

        public void Insert(int Index, MsoSegmentType SegmentType, MsoEditingType EditingType, float X1, float Y1, float X2 = 0, float Y2 = 0, float X3 = 0, float Y3 = 0)
        {
            var abs = Absolute(shape);
            var add = new List<NodePoint>();
            if (SegmentType == MsoSegmentType.msoSegmentCurve && EditingType == MsoEditingType.msoEditingCorner)
            {
                add.Add(new NodePoint { X = X1, Y = Y1, Segment = SegmentType, Editing = EditingType, Control = true });
                add.Add(new NodePoint { X = X2, Y = Y2, Segment = SegmentType, Editing = EditingType, Control = true });
                X1 = X3; Y1 = Y3;
            }
            add.Add(new NodePoint { X = X1, Y = Y1, Segment = SegmentType, Editing = EditingType });
            List.InsertRange(Index, add);
            abs.InsertRange(Index, add.Select(n => (n.X, n.Y)));
            Refit(shape, abs);
        }

        public void Delete(int Index)
        {
            var abs = Absolute(shape);
            List.RemoveAt(Index - 1);
            abs.RemoveAt(Index - 1);
            Refit(shape, abs);
        }



        internal static List<(float X, float Y)> Absolute(Shape s)
        {
            float sx = s.RefW != 0 ? s.width / s.RefW : 1f, sy = s.RefH != 0 ? s.height / s.RefH : 1f;
            return (s.NodeList ?? new List<NodePoint>()).Select(n => (s.left + n.X * sx, s.top + n.Y * sy)).ToList();
        }

        // The shape's frame is the box around its nodes.
        internal static void Refit(Shape s, List<(float X, float Y)> abs)
        {
            if (abs.Count == 0) return;
            float l = abs.Min(p => p.X), t = abs.Min(p => p.Y);
            s.left = l; s.top = t;
            s.width = s.RefW = abs.Max(p => p.X) - l;
            s.height = s.RefH = abs.Max(p => p.Y) - t;
            for (int i = 0; i < abs.Count; i++) { s.NodeList[i].X = abs[i].X - l; s.NodeList[i].Y = abs[i].Y - t; }
            s.group?.FitToItems();
        }
    }
}
