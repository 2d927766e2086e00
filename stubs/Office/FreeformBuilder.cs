// Stand-in of PowerPoint's object model (type FreeformBuilder).
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class FreeformBuilder : ComObject
    {
        readonly _Slide slide;
        readonly List<NodePoint> nodes = new List<NodePoint>();

        internal FreeformBuilder(_Slide slide, MsoEditingType editing, float x, float y)
        {
            this.slide = slide;
            nodes.Add(new NodePoint { X = x, Y = y, Editing = editing });
        }

        public dynamic Parent => slide;

        public void AddNodes(MsoSegmentType SegmentType, MsoEditingType EditingType, float X1, float Y1, float X2 = 0, float Y2 = 0, float X3 = 0, float Y3 = 0)
        {
            if (SegmentType == MsoSegmentType.msoSegmentCurve && EditingType == MsoEditingType.msoEditingCorner)
            {
                nodes.Add(new NodePoint { X = X1, Y = Y1, Segment = SegmentType, Editing = EditingType, Control = true });
                nodes.Add(new NodePoint { X = X2, Y = Y2, Segment = SegmentType, Editing = EditingType, Control = true });
                X1 = X3; Y1 = Y3;
            }
            nodes.Add(new NodePoint { X = X1, Y = Y1, Segment = SegmentType, Editing = EditingType });
        }

        public Shape ConvertToShape()
        {
            var s = slide.NewShape(MsoShapeType.msoFreeform, 0, 0, 0, 0, "Freeform");
            s.NodeList = nodes.Select(n => n.Clone()).ToList();
            s.RefW = s.RefH = 0;
            ShapeNodes.Refit(s, s.NodeList.Select(n => (n.X, n.Y)).ToList());
            return s;
        }
    }
}
