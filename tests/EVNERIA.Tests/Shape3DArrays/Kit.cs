/*
 * Shape builders and lookups for the array tests. Box makes a square with extrusion depth 10, and
 * Ball makes an oval with round top and bottom bevels. Select selects shapes by name as one range,
 * and Find searches a control tree for exact text.
 */
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Tests.Shape3DArrays
{
    internal static class Kit
    {
        internal static Shape Box(Slide slide, float left, float top, float size = 40f)
        {
            var s = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, left, top, size, size);
            s.ThreeD.Depth = 10f;
            return s;
        }

        internal static Shape Ball(Slide slide, float cx, float cy, float diameter)
        {
            var s = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeOval, cx - diameter / 2, cy - diameter / 2, diameter, diameter);
            s.ThreeD.BevelTopType = MsoBevelType.msoBevelCircle;
            // Inset and depth equal to the radius round each face fully; cx and cy are the centre,
            // not the corner.
            s.ThreeD.BevelTopInset = diameter / 2;
            s.ThreeD.BevelTopDepth = diameter / 2;
            s.ThreeD.BevelBottomType = MsoBevelType.msoBevelCircle;
            s.ThreeD.BevelBottomInset = diameter / 2;
            s.ThreeD.BevelBottomDepth = diameter / 2;
            return s;
        }

        internal static void Select(Slide slide, params Shape[] shapes)
        {
            slide.Shapes.Range(shapes.Select(s => s.Name).ToArray()).Select();
        }

        internal static T Find<T>(Control root, string text) where T : Control
        {
            // The search is depth-first and returns the first control of type T whose Text matches
            // exactly, or null.
            foreach (Control c in root.Controls)
            {
                if (c is T t && c.Text == text) return t;
                var inner = Find<T>(c, text);
                if (inner != null) return inner;
            }
            return null;
        }
    }
}
