// Stand-in of PowerPoint's object model (type NodePoint: one node of a freeform, kept relative to its shape).
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    internal class NodePoint
    {
        internal float X, Y;
        internal MsoSegmentType Segment;
        internal MsoEditingType Editing;
        internal bool Control;

        internal NodePoint Clone() => (NodePoint)MemberwiseClone();
    }
}
