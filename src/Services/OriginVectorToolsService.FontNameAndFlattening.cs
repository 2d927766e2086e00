/*
 * Sets a font name on a shape's text, and flattens lists of PowerPoint shapes into their non-group
 * leaves. Flattening walks each root, descends into groups recursively, and passes every leaf to
 * AddShapeUnique with a seen set that is new for each root.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class OriginVectorToolsService
    {
        private static bool TrySetShapeFontName(Shape shape, string fontName)
        {
            bool changed = false;
            // Each text interface has its own try block, so a failure on the first still lets the
            // second run; the result is true if either assignment succeeded.
            try
            {
                if ((int)shape.HasTextFrame == MsoTrue && (int)shape.TextFrame.HasText == MsoTrue)
                {
                    shape.TextFrame.TextRange.Font.Name = fontName;
                    changed = true;
                }
            }
            catch { }
            try
            {
                var tf2 = shape.TextFrame2;
                if (tf2 != null && (int)tf2.HasText == MsoTrue)
                {
                    tf2.TextRange.Font.Name = fontName;
                    changed = true;
                }
            }
            catch { }
            return changed;
        }

        internal static List<Shape> CollectFlattenedShapes(IReadOnlyList<Shape> roots)
        {
            var shapes = new List<Shape>();
            foreach (var root in roots ?? Array.Empty<Shape>())
            {
                FlattenShape(root, shapes);
            }
            return shapes;
        }

        private static void FlattenShape(Shape shape, List<Shape> sink)
        {
            if (shape == null || sink == null) return;
            // Because this set is created per root, it is shared only within one root's tree, not
            // across the whole list.
            var seen = new HashSet<int>();
            if (IsGroup(shape))
            {
                CollectGroupItemsRecursive(shape, sink, seen);
            }
            else
            {
                AddShapeUnique(shape, sink, seen);
            }
        }

        private static void CollectGroupItemsRecursive(Shape group, List<Shape> sink, HashSet<int> seen)
        {
            try
            {
                int count = group.GroupItems.Count;
                // Office collections are 1-based, so the loop runs from 1 through Count inclusive;
                // any exception silently ends this group's walk and keeps the children already
                // added.
                for (int i = 1; i <= count; i++)
                {
                    Shape child = group.GroupItems[i];
                    if (IsGroup(child))
                    {
                        CollectGroupItemsRecursive(child, sink, seen);
                    }
                    else
                    {
                        AddShapeUnique(child, sink, seen);
                    }
                }
            }
            catch { }
        }
    }
}
