// Stand-in of PowerPoint's object model (type ShapeNode).
using System;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class ShapeNode : ComObject
    {
        readonly Shape shape;
        readonly NodePoint node;

        internal ShapeNode(Shape shape, NodePoint node) { this.shape = shape; this.node = node; Owner = shape; }

        public dynamic Parent => shape;
        public MsoSegmentType SegmentType => node.Segment;
        public MsoEditingType EditingType => node.Editing;

        // A 1 x 2 array counted from 1, as COM hands it over.
        public dynamic Points
        {
            get
            {
                var p = ShapeNodes.Absolute(shape)[shape.NodeList.IndexOf(node)];
                var a = Array.CreateInstance(typeof(float), new[] { 1, 2 }, new[] { 1, 1 });
                a.SetValue(p.X, 1, 1);
                a.SetValue(p.Y, 1, 2);
                return a;
            }
        }
    }
}
